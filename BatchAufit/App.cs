using System.Windows;

namespace BatchAufit
{ 
    public partial class App : Application
    {
    }
}
