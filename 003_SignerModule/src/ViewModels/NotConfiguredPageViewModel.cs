/*
 * Gives the not-configured page three commands over a shared SignerModuleViewModel: save a backup,
 * save a certificate and save source code; it has no data properties of its own. The two save
 * commands build a save dialog that lists removable drives as shortcuts and starts in the model's
 * last used folder. They store the chosen file's folder back into the model, hand the path to the
 * model, and show any failure in an error box. The source-code command calls the model directly,
 * with no dialog and no error handling.
 */
using System;
using System.Windows.Input;
using System.Windows;
using Microsoft.Win32;
using SignerModule.Properties;
using System.IO;
using SignerModule.Command;

namespace SignerModule.ViewModels
{
    public class NotConfiguredPageViewModel : WizardPageViewModelBase
    {
        #region ViewModel Variables

        /// <summary>
        /// Shared with the other pages, so the remembered dialog folder carries across them;
        /// nothing here checks it for null.
        /// </summary>
        private SignerModuleViewModel signerModuleViewModel;

        #endregion

        #region Button Commands

        /// <summary>
        /// Each command is created on first read of its property and then reused.
        /// </summary>
        private CommandHandler saveBackupButtonCommand;
        private CommandHandler saveCertButtonCommand;
        private CommandHandler sourceCodeButtonCommand;

        #endregion

        #region Constructor

        public NotConfiguredPageViewModel(SignerModuleViewModel signerModule)
        {
            this.signerModuleViewModel = signerModule;
        }

        #endregion

        #region Commands

        /// <summary>
        /// Save Backup Button Command
        /// </summary>
        public ICommand SaveBackupButtonCommand
        {
            get
            {
                if (this.saveBackupButtonCommand == null)
                {
                    // The predicate always returns true, so this class never disables the command.
                    this.saveBackupButtonCommand = new CommandHandler(() => this.SaveBackupFile(), () => this.CanSaveBackupFile);
                }

                return this.saveBackupButtonCommand;
            }
        }

        private bool CanSaveBackupFile
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Public here, so other code may also call it directly; it runs the same dialog flow as
        /// the command.
        /// </summary>
        public void SaveBackupFile()
        {
            SaveFileDialog dialog = null;
            bool? dialogResult = false;

            try
            {
                dialog = new SaveFileDialog();
                dialog.Title = Strings.SignerModule_Backup_Save_Title;
                dialog.DefaultExt = Strings.SignerModule_Backup_Extension;
                dialog.Filter = Strings.SignerModule_Backup_Filter;
                dialog.InitialDirectory = this.signerModuleViewModel.DialogInitialDirectory;

                // Clearing first leaves only removable drives as shortcuts; with none present the
                // list is empty.
                dialog.CustomPlaces.Clear();
                DriveInfo[] driveInfo = DriveInfo.GetDrives();
                foreach (DriveInfo drive in driveInfo)
                {
                    if (drive.DriveType == DriveType.Removable)
                    {
                        dialog.CustomPlaces.Add(new FileDialogCustomPlace(drive.RootDirectory.ToString()));
                    }
                }

                // A null result from ShowDialog counts as false, so only an explicit confirmation
                // saves.
                dialogResult = dialog.ShowDialog();
                if (dialogResult == null)
                {
                    dialogResult = false;
                }
                if (dialogResult == true)
                {
                    // The folder is stored before the save, so it is remembered even if saving
                    // then fails; a choice of E:\keys\file stores E:\keys.
                    this.signerModuleViewModel.DialogInitialDirectory = new FileInfo(dialog.FileName).DirectoryName;
                    this.signerModuleViewModel.SaveBackupFile(dialog.FileName);

                }
            }
            catch (Exception ex)
            {
                // Every exception in the flow, including one from the model's save, ends here as
                // an error box and is not rethrown.
                App.MainApp.ShowMessageBoxError(ex.Message);
            }
        }

        /// <summary>
        /// Save CA Cert Button Command
        /// </summary>
        public ICommand SaveCertButtonCommand
        {
            get
            {
                if (this.saveCertButtonCommand == null)
                {
                    this.saveCertButtonCommand = new CommandHandler(() => this.SaveCertificateFile(), () => this.CanSaveCertificateFile);
                }

                return this.saveCertButtonCommand;
            }
        }

        private bool CanSaveCertificateFile
        {
            get
            {
                return true;
            }
        }

        private void SaveCertificateFile()
        {
            SaveFileDialog dialog = null;
            bool? dialogResult = false;

            try
            {
                dialog = new SaveFileDialog();
                dialog.Title = Strings.SignerModule_Cert_Save_Title;
                dialog.DefaultExt = Strings.SignerModule_Cert_Extension;
                dialog.Filter = Strings.SignerModule_Cert_Filter;
                // Same flow as SaveBackupFile, with the certificate title, extension and filter.
                dialog.InitialDirectory = this.signerModuleViewModel.DialogInitialDirectory;

                dialog.CustomPlaces.Clear();
                DriveInfo[] driveInfo = DriveInfo.GetDrives();
                foreach (DriveInfo drive in driveInfo)
                {
                    if (drive.DriveType == DriveType.Removable)
                    {
                        dialog.CustomPlaces.Add(new FileDialogCustomPlace(drive.RootDirectory.ToString()));
                    }
                }

                dialogResult = dialog.ShowDialog();
                if (dialogResult == null)
                {
                    dialogResult = false;
                }
                if (dialogResult == true)
                {
                    // The folder is stored first, then the model's SaveCertificateFile writes to
                    // the chosen path.
                    this.signerModuleViewModel.DialogInitialDirectory = new FileInfo(dialog.FileName).DirectoryName;
                    this.signerModuleViewModel.SaveCertificateFile(dialog.FileName); 
                }
            }
            catch (Exception ex)
            {
                App.MainApp.ShowMessageBoxError(ex.Message);
            }
        }

        /// <summary>
        /// Source Code Button Command
        /// </summary>
        public ICommand SourceCodeButtonCommand
        {
            get
            {
                if (this.sourceCodeButtonCommand == null)
                {
                    this.sourceCodeButtonCommand = new CommandHandler(() => this.SaveSourceCodeFiles(), () => this.CanSaveSourceCodeFiles);
                }

                return this.sourceCodeButtonCommand;
            }
        }

        private bool CanSaveSourceCodeFiles
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Has no try block, so an exception from the model's SaveSourceCodeFiles reaches whoever
        /// invoked the command.
        /// </summary>
        public void SaveSourceCodeFiles()
        {
            this.signerModuleViewModel.SaveSourceCodeFiles();
        }

        #endregion
    }
}
