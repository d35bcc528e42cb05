/*
 * Adds an empty public constructor to the generated settings class.
 */
namespace BatchAufit.Properties
{
    internal sealed partial class Settings
    {

        public Settings()
        {
        }
    }
}
