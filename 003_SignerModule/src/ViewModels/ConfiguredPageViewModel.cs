/*
 * Exposes the signing limit, password fields and update-prompt visibility of a shared
 * SignerModuleViewModel to a page, and offers three commands: save a backup, save a certificate
 * and save source code. Every property reads and writes straight through to that model, so this
 * class keeps no data of its own beyond the lazily built commands. The two save commands show a
 * save dialog that starts in the model's last used folder. They store the chosen file's folder
 * back into the model and then hand the path to the model. The source-code command calls the model
 * directly, with no dialog.
 */
using System;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using SignerModule.Properties;
using SignerModule.Command;

namespace SignerModule.ViewModels
{
    /// <summary>
    /// ViewModel for configured page of SignerModule functionality.
    /// Visible after module installed.
    /// </summary>
    public class ConfiguredPageViewModel : WizardPageViewModelBase
    {
        #region ViewModel Variables

        /// <summary>
        /// Shared with the other page view models, so a folder remembered here is the starting
        /// folder of their dialogs too; no member checks it for null, so it must be supplied to the
        /// constructor.
        /// </summary>
        private SignerModuleViewModel signerModuleViewModel;

        #endregion

        #region Button Commands

        /// <summary>
        /// Each command is built on the first read of its property and reused afterwards, so a
        /// binding always gets the same instance.
        /// </summary>
        private CommandHandler sourceCodeButtonCommand;
        private CommandHandler saveBackupButtonCommand;
        private CommandHandler saveCertButtonCommand;

        #endregion

        #region Constructor

        public ConfiguredPageViewModel(SignerModuleViewModel signerModule)
        {
            this.signerModuleViewModel = signerModule;
        }

        #endregion

        #region Properties

        #region Main Data

        public string SignerSigningLimit
        {
            // Renders the model's unsigned limit as decimal text for the view.
            get { return Convert.ToString(this.signerModuleViewModel.SignerSigningLimit); }
            // Convert.ToUInt32 throws FormatException for empty or non-numeric text and
            // OverflowException for negative text or text above UInt32.MaxValue, and then nothing
            // reaches the model; no check against the signing maximum is made on this page.
            set { this.signerModuleViewModel.SignerSigningLimit = Convert.ToUInt32(value); }
        }

        public SecureString SignerPassword
        {
            get { return this.signerModuleViewModel.SignerPassword; }
            set { this.signerModuleViewModel.SignerPassword = value; }
        }

        public SecureString SignerConfirmPassword
        {
            get { return this.signerModuleViewModel.SignerConfirmPassword; }
            set { this.signerModuleViewModel.SignerConfirmPassword = value; }
        }

        #endregion

        #region Visibilities

        public Visibility IsPressUpdateTextVisible
        {
            get 
            { 
                // Hidden rather than Collapsed keeps the text's layout space, so the page does not
                // shift when the prompt appears or goes.
                if (this.signerModuleViewModel.IsPressUpdateTextVisible == true)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Hidden;
                }
            }
        }

        #endregion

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
                    // The predicate always returns true, so nothing in this class ever disables
                    // the command.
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

        private void SaveBackupFile()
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

                // Clearing first leaves only the removable drives found below as shortcuts; with
                // no removable drive present the list stays empty.
                dialog.CustomPlaces.Clear();
                DriveInfo[] driveInfo = DriveInfo.GetDrives();
                foreach (DriveInfo drive in driveInfo)
                {
                    if (drive.DriveType == DriveType.Removable)
                    {
                        dialog.CustomPlaces.Add(new FileDialogCustomPlace(drive.RootDirectory.ToString()));
                    }
                }

                // ShowDialog returns bool?; a null result is folded into false, so only an
                // explicit confirmation leads to a save.
                dialogResult = dialog.ShowDialog();
                if (dialogResult == null)
                {
                    dialogResult = false;
                }
                if (dialogResult == true)
                {
                    // The folder is stored before the save, so it is remembered for the next
                    // dialog even when the save then fails; for E:\keys\file the stored value is
                    // E:\keys.
                    this.signerModuleViewModel.DialogInitialDirectory = new FileInfo(dialog.FileName).DirectoryName;
                    this.signerModuleViewModel.SaveBackupFile(dialog.FileName);
                }
            }
            catch (Exception ex)
            {
                // Any exception from drive enumeration, the dialog or the model's save is shown as
                // an error box and not rethrown, so the command's caller never sees it.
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
                // Same flow as SaveBackupFile, using the certificate title, extension and filter,
                // and ending in the model's SaveCertificateFile.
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
        /// Has no try block, so unlike the two save commands, an exception from the model's
        /// SaveSourceCodeFiles reaches whoever invoked the command.
        /// </summary>
        public void SaveSourceCodeFiles()
        {
            this.signerModuleViewModel.SaveSourceCodeFiles();
        }

        #endregion
    }
}
