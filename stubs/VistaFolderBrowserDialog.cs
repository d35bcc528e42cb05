// Stands in for VistaFolderBrowserDialog of the Ookii.Dialogs.Wpf package, which the package
// registry here does not serve. It offers only the members the two MainWindows use and hands the
// work on to the Windows Forms folder dialog.

using System;
using System.Windows;
using System.Windows.Interop;

namespace Ookii.Dialogs.Wpf
{
    internal class VistaFolderBrowserDialog
    {
        public string Description { get; set; }
        public bool UseDescriptionForTitle { get; set; }
        public string SelectedPath { get; set; }

        /// <summary>
        /// Returns true when the user picked a folder, which is then in SelectedPath.
        /// </summary>
        public bool? ShowDialog(Window owner)
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                // The Forms dialog has no title of its own; the description is shown above the
                // folder tree instead.
                dialog.Description = Description;

                System.Windows.Forms.DialogResult result =
                    dialog.ShowDialog(new OwnerHandle(new WindowInteropHelper(owner).Handle));
                if (result != System.Windows.Forms.DialogResult.OK)
                    return false;

                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }

        /// <summary>
        /// Lets the Forms dialog take the WPF window as its owner.
        /// </summary>
        private class OwnerHandle : System.Windows.Forms.IWin32Window
        {
            private readonly IntPtr _handle;

            public OwnerHandle(IntPtr handle)
            {
                _handle = handle;
            }

            public IntPtr Handle
            {
                get { return _handle; }
            }
        }
    }
}
