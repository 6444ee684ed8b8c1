/*
 * Wraps one OpenFolderDialog so callers set its title and starting folder, show it over the main
 * window, then read the chosen path.
 */
using System;
using System.Windows;
using Microsoft.Win32;

namespace SignerModule.Views.Controls
{
    /// <summary>
    /// Folder selection over WPF's OpenFolderDialog.
    /// </summary>
    public class ModuleFolderSelectDialog
    {
        /// <summary>
        /// One dialog per instance, so properties set before ShowDialog carry into it and
        /// FolderPath reads its result afterwards.
        /// </summary>
        private OpenFolderDialog dialog = new OpenFolderDialog();

        public string Title
        {
            get { return this.dialog.Title; }
            set { this.dialog.Title = value; }
        }

        public string InitialDirectory
        {
            get { return this.dialog.InitialDirectory; }
            set { this.dialog.InitialDirectory = value; }
        }

        public string FolderPath
        {
            get { return this.dialog.FolderName; }
        }

        public bool? ShowDialog()
        {
            // Passing the main window as owner makes the dialog modal over it.
            return this.dialog.ShowDialog(Application.Current.MainWindow);
        }

        /// <summary>
        /// The dialog needs the common item dialogs of Windows Vista (6.0) or later.
        /// </summary>
        public static bool IsFolderSelectDialogSupported()
        {
            // Both checks must hold: an NT platform at major version 5 yields false.
            return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6;
        }
    }
}
