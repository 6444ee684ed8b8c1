/*
 * Backs the page shown before the module is configured. It forwards names and passwords to a
 * shared SignerModuleViewModel, validates the signing limit, and runs an advanced dialog for the
 * signing limit, signer and device expiration, and backup loading. The page object becomes the
 * dialog's data context, so the dialog edits these same properties. ShowAdvancedDialog snapshots
 * those values first and restores them unless the dialog ends with true. The OK, Cancel and Load
 * commands close the dialog held in a field, so they depend on ShowAdvancedDialog having created
 * it. The expiration radio options switch the year lists on and off, and choosing None zeroes the
 * model's expiration.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq.Expressions;
using System.Security;
using System.Windows;
using System.Windows.Input;
using CAModuleLibrary;
using Microsoft.Win32;
using SignerModule.Properties;
using SignerModule.Views;
using SignerModule.Command;

namespace SignerModule.ViewModels
{
    /// <summary>
    /// ViewModel for information page of SignerModule functionality.
    /// Visible after module installed and it's not configured yet.
    /// </summary>
    internal class InformationPageViewModel : WizardPageViewModelBase
    {
        #region ViewModel Variables

        /// <summary>
        /// Single source of truth for all page data; every forwarding property dereferences it, so
        /// the constructor must receive a non-null model.
        /// </summary>
        private SignerModuleViewModel signerModuleViewModel;

        // Advanced Dialog
        private AdvancedInformationDialog dialog;
        // Advanced Information Data
        private bool isSignerExpirationChecked;
        /// <summary>
        /// None starts selected for both signer and device while both combo-box flags start false,
        /// so both year lists begin disabled; these radio flags live only here, and the model holds
        /// just the resulting expiration.
        /// </summary>
        private bool isSignerExpirationNoneChecked = true;
        private bool isDeviceExpirationChecked;
        private bool isDeviceExpirationNoneChecked = true;
        private ObservableCollection<string> expirationYears;
        private bool isSignerComboBoxEnabled;
        private bool isDeviceComboBoxEnabled;

        // Stored Information on Entering Advanced Configuration
        private string signerSigningLimit = string.Empty;
        /// <summary>
        /// Snapshot written by ShowAdvancedDialog on entry and read only on its cancel path; the
        /// limit is kept as the text that SignerSigningLimit returned.
        /// </summary>
        private bool signerExpirationChecked;
        private bool deviceExpirationChecked;
        private int signerSelectedItem;
        private int deviceSelectedItem;
        

        #endregion

        #region Button Commands

        /// <summary>
        /// Built lazily by their properties and reused; the OK, Cancel and Load handlers all act on
        /// the dialog field.
        /// </summary>
        private CommandHandler advancedButtonCommand;
        private CommandHandler loadButtonCommand;
        private CommandHandler okButtonCommand;
        private CommandHandler cancelButtonCommand;
        

        #endregion

        #region Constructor

        public InformationPageViewModel(SignerModuleViewModel signerModule)
        {
            this.signerModuleViewModel = signerModule;

            // Expiration Years
            this.expirationYears = new ObservableCollection<string>();
            // Fills the list with the years 1 to MaxExpirationYears as text, so a maximum of 3
            // gives "1", "2", "3"; a maximum below 1 leaves it empty. The signer and device lists
            // share this one collection.
            for (int i = 1; i <= CAModule.MaxExpirationYears; i++)
            {
                this.expirationYears.Add(Convert.ToString(i));
            }
        }

        #endregion

        #region Properties

        #region Informations

        public string AdvancedInformationTitle
        {
            get
            {
                return string.Format("{0} - {1}", Strings.SignerModule_Title, Strings.SignerModule_Advanced_Configuration_Title);
            }
        }

        public bool IsBackupFileLoaded
        {
            get 
            {
                // Returns the inverse of the model's flag: true only while the model reports that
                // no backup is loaded.
                if (this.signerModuleViewModel.IsBackupFileLoaded == false)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public string ModuleName
        {
            get { return this.signerModuleViewModel.ModuleName; }
            set 
            {
                this.signerModuleViewModel.ModuleName = value;
                // Every assignment marks the name as updated, even when the new text equals the
                // old one.
                this.signerModuleViewModel.ModuleNameUpdated = true;
            }
        }

        #endregion

        #region Main Data

        public string SignerCommonName
        {
            get { return this.signerModuleViewModel.SignerCommonName; }
            set { this.signerModuleViewModel.SignerCommonName = value; }
        }

        public string DeviceCommonName
        {
            get { return this.signerModuleViewModel.DeviceCommonName; }
            set { this.signerModuleViewModel.DeviceCommonName = value; }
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

        #region Advanced Configuration

        public string SignerSigningLimitText
        {
            // Inserts the current MaxSigningLimit into the localized hint, so the text follows
            // that constant.
            get { return String.Format(Strings.SignerModule_Signer_Signing_Limit_Text, CAModule.MaxSigningLimit); }
        }

        public string SignerSigningLimit
        {
            get { return Convert.ToString(this.signerModuleViewModel.SignerSigningLimit); }
            set
            {
                // Empty or null input stores 0 in the model before throwing, so the previous limit
                // is not kept once the field is cleared.
                if (string.IsNullOrEmpty(value))
                {
                    this.signerModuleViewModel.SignerSigningLimit = 0;
                    throw new ApplicationException(Strings.SignerModule_Error_Signer_Signing_Limit_Hint);
                }

                // Non-numeric, negative or above-UInt32 text throws from Convert.ToUInt32 before
                // anything is stored, leaving the previous limit in the model.
                UInt32 newSigningLimit = Convert.ToUInt32(value);
                // The limit is stored before the range check, so a rejected value such as 0 or
                // MaxSigningLimit + 1 stays in the model while the setter throws.
                this.signerModuleViewModel.SignerSigningLimit = newSigningLimit;

                if (newSigningLimit == 0 || newSigningLimit > CAModule.MaxSigningLimit)
                {
                    throw new ApplicationException(Strings.SignerModule_Error_Signer_Signing_Limit_Hint);
                }
            }
        }

        public int SignerSigningLimitLength
        {
            // Number of decimal digits in MaxSigningLimit; a maximum of 5000 gives 4.
            get { return Convert.ToString(CAModule.MaxSigningLimit).Length; }
        }

        public bool IsSignerSigningLimitEnabled
        {
            get { return this.signerModuleViewModel.IsSignerSigningLimitEnabled; }
        }

        public ObservableCollection<string> SignerComboBoxItems
        {
            // Both year lists bind to the same collection built in the constructor.
            get { return this.expirationYears; }
        }

        public bool IsSignerExpirationNoneChecked
        {
            get { return this.isSignerExpirationNoneChecked; }
            set
            {
                // Only a true assignment has side effects: it sets the model's signer expiration
                // to 0 and disables the year list. Setting false changes just this flag and leaves
                // the model untouched.
                this.isSignerExpirationNoneChecked = value;
                if (this.isSignerExpirationNoneChecked == true)
                {
                    this.signerModuleViewModel.SignerExpiration = 0;
                    this.IsSignerComboBoxEnabled = false;
                }
            }
        }

        public bool IsSignerExpirationChecked
        {
            get { return this.isSignerExpirationChecked; }
            set
            {
                this.isSignerExpirationChecked = value;
                // A true assignment only enables the year list; the model's expiration keeps its
                // value until a year is chosen.
                if (this.isSignerExpirationChecked == true)
                {
                    this.IsSignerComboBoxEnabled = true;
                }
            }
        }

        public bool IsDeviceExpirationNoneChecked
        {
            get { return this.isDeviceExpirationNoneChecked; }
            set
            {
                this.isDeviceExpirationNoneChecked = value;
                // Same rules as the signer None option, applied to the device expiration and the
                // device year list.
                if (this.isDeviceExpirationNoneChecked == true)
                {
                    this.signerModuleViewModel.DeviceExpiration = 0;
                    this.IsDeviceComboBoxEnabled = false;
                }
            }
        }

        public bool IsDeviceExpirationChecked
        {
            get { return this.isDeviceExpirationChecked; }
            set
            {
                this.isDeviceExpirationChecked = value;
                // A true assignment only enables the device year list; the device expiration is
                // left as it is.
                if (this.isDeviceExpirationChecked == true)
                {
                    this.IsDeviceComboBoxEnabled = true;
                }
            }
        }

        public bool IsSignerComboBoxEnabled
        {
            get { return this.isSignerComboBoxEnabled; }
            set 
            {
                this.isSignerComboBoxEnabled = value;
                // In this class only the two combo-box flags raise PropertyChanged, so code-driven
                // changes such as the cancel restore reach the view through them.
                this.RaisePropertyChanged(() => this.IsSignerComboBoxEnabled);
            }
        }

        public bool IsDeviceComboBoxEnabled
        {
            get { return this.isDeviceComboBoxEnabled; }
            set 
            {
                this.isDeviceComboBoxEnabled = value;
                this.RaisePropertyChanged(() => this.IsDeviceComboBoxEnabled);
            }
        }

        public int SignerComboxBoxSelectedItem
        {
            get { return this.signerModuleViewModel.SignerExpiration; }
            // The (byte) cast keeps only the low 8 bits in the default unchecked context, so 257
            // would become 1; the getter returns the model's value widened to int.
            set { this.signerModuleViewModel.SignerExpiration = (byte)value; }
        }

        public int DeviceComboxBoxSelectedItem
        {
            get { return this.signerModuleViewModel.DeviceExpiration; }
            // Same conversion as the signer item, applied to the device expiration.
            set { this.signerModuleViewModel.DeviceExpiration = (byte)value; }
        }

        #endregion

        #region Visibilities

        public Visibility IsPressConfigureTextVisible
        {
            get 
            { 
                // Hidden rather than Collapsed keeps the prompt's layout space when it is not
                // shown.
                if (this.signerModuleViewModel.IsPressConfigureTextVisible == true)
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
        /// Advanced Button Command
        /// </summary>
        public ICommand AdvancedButtonCommand
        {
            get
            {
                if (this.advancedButtonCommand == null)
                {
                    // The predicate always returns true, so the advanced dialog can be opened at
                    // any time.
                    this.advancedButtonCommand = new CommandHandler(() => this.ShowAdvancedDialog(), () => this.CanShowAdvanced);
                }

                return this.advancedButtonCommand;
            }
        }

        private bool CanShowAdvanced
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Opens the advanced dialog with this object as its data context, so edits reach the model
        /// while it is open. The values are captured first and written back when the dialog ends
        /// with false or null; loading a backup ends it with true.
        /// </summary>
        private void ShowAdvancedDialog()
        {
            bool? buttonStatus = false;

            // Create Dialog
            this.dialog = new AdvancedInformationDialog();

            // Bind Stored Information
            this.dialog.DataContext = this;

            // Store Information On Entering Advanced Configuration
            this.signerSigningLimit = this.SignerSigningLimit;
            // Taken after the data context is set but before the dialog opens, so the snapshot
            // holds the values as they were on entry.
            this.signerExpirationChecked = this.IsSignerExpirationChecked;
            this.deviceExpirationChecked = this.IsDeviceExpirationChecked;
            this.signerSelectedItem = this.SignerComboxBoxSelectedItem;
            this.deviceSelectedItem = this.DeviceComboxBoxSelectedItem;

            // Show Dialog
            buttonStatus = this.dialog.ShowModalDialog();
            // A null result is treated exactly like Cancel, so the entry values are restored.
            if (buttonStatus == null)
            {
                buttonStatus = false;
            }

            // Handle Dialog Button Results
            if (buttonStatus == false)
            {
                // Cancel Button
                // Retrieve Stored Information On Entering Advanced Configuration

                // Signing Limits -- written to the model directly, as the stored limit may be one
                // that the validating setter rejects, such as 0.
                this.signerModuleViewModel.SignerSigningLimit = Convert.ToUInt32(this.signerSigningLimit);

                // Expiration -- Signer
                if (this.signerExpirationChecked == true)
                {
                    // The flags are set before the year so that nothing after it resets the
                    // restored expiration; setting None to false does not touch the model.
                    this.IsSignerExpirationChecked = true;
                    this.IsSignerExpirationNoneChecked = false;
                    this.SignerComboxBoxSelectedItem = this.signerSelectedItem;
                }
                else
                {
                    // Setting None to true already zeroes the model's expiration and disables the
                    // list; the explicit 0 below repeats that.
                    this.IsSignerExpirationChecked = false;
                    this.IsSignerExpirationNoneChecked = true;
                    this.SignerComboxBoxSelectedItem = 0;
                }

                // Expiration -- Device
                if (this.deviceExpirationChecked == true)
                {
                    // Mirrors the signer restore for the device: flags first, then the stored
                    // year.
                    this.IsDeviceExpirationChecked = true;
                    this.IsDeviceExpirationNoneChecked = false;
                    this.DeviceComboxBoxSelectedItem = this.deviceSelectedItem;
                }
                else
                {
                    // Restores the device None state; its setter zeroes the device expiration and
                    // disables the device list.
                    this.IsDeviceExpirationChecked = false;
                    this.IsDeviceExpirationNoneChecked = true;
                    this.DeviceComboxBoxSelectedItem = 0;
                }
            }
            else
            {
                // Ok Button

                // Expiration -- None selected
                if (this.IsSignerExpirationNoneChecked == true)
                {
                    // On acceptance None takes precedence over whatever year the combo box last
                    // wrote, so the stored expiration is 0.
                    this.SignerComboxBoxSelectedItem = 0;
                }

                // Expiration -- None selected
                if (this.IsDeviceExpirationNoneChecked == true)
                {
                    // Same precedence for the device expiration.
                    this.DeviceComboxBoxSelectedItem = 0;
                }
            }
        }

        /// <summary>
        /// Load Button Command
        /// </summary>
        public ICommand LoadButtonCommand
        {
            get
            {
                if (this.loadButtonCommand == null)
                {
                    this.loadButtonCommand = new CommandHandler(() => this.LoadBackupFile(), () => this.CanLoadBackupFile);
                }

                return this.loadButtonCommand;
            }
        }

        private bool CanLoadBackupFile
        {
            get
            {
                return true;
            }
        }

        private void LoadBackupFile()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            bool? dialogResult = false;

            try
            {
                dialog.Title = Strings.SignerModule_Backup_Open_Title;
                dialog.DefaultExt = Strings.SignerModule_Backup_Extension;
                dialog.Filter = Strings.SignerModule_Backup_Filter;
                dialog.InitialDirectory = this.signerModuleViewModel.DialogInitialDirectory;

                dialog.CustomPlaces.Clear();
                DriveInfo[] driveInfo = DriveInfo.GetDrives();
                foreach (DriveInfo drive in driveInfo)
                {
                    // Unlike the save dialogs, optical drives are offered as shortcuts here as
                    // well as removable ones.
                    if (drive.DriveType == DriveType.Removable || drive.DriveType == DriveType.CDRom)
                    {
                        dialog.CustomPlaces.Add(new FileDialogCustomPlace(drive.RootDirectory.ToString()));
                    }
                }

                // A null result is folded into false, so nothing is closed or loaded unless a file
                // was confirmed.
                dialogResult = dialog.ShowDialog();
                if (dialogResult == null)
                {
                    dialogResult = false;
                }
                if (dialogResult == true)
                {
                    // This is the advanced dialog field, not the local OpenFileDialog. It is
                    // closed before the backup is loaded, with a true result so that the Cancel
                    // branch does not restore the values that the backup brings.
                    this.dialog.DialogResult = true;
                    this.dialog.Close();
                    // The folder is remembered before the load. If the load fails, the catch below
                    // reports it after the advanced dialog has already closed with true, so the
                    // snapshot is not restored.
                    this.signerModuleViewModel.DialogInitialDirectory = new FileInfo(dialog.FileName).DirectoryName;
                    this.signerModuleViewModel.LoadBackupFile(dialog.FileName);
                }
            }
            catch (Exception ex)
            {
                App.MainApp.ShowMessageBoxError(ex.Message);
            }
        }

        /// <summary>
        /// Ok Button Command
        /// </summary>
        public ICommand OkButtonCommand
        {
            get
            {
                if (this.okButtonCommand == null)
                {
                    this.okButtonCommand = new CommandHandler(() => this.OkButtonSelected(), () => this.CanOkButton);
                }

                return this.okButtonCommand;
            }
        }

        private bool CanOkButton
        {
            get
            {
                // OK is enabled only while the model reports the configure prompt as visible.
                Visibility visibility = this.IsPressConfigureTextVisible;

                if (visibility != Visibility.Visible)
                { 
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        private void OkButtonSelected()
        {
            // True makes ShowAdvancedDialog keep the edits and apply only its None zeroing.
            this.dialog.DialogResult = true;
            this.dialog.Close();
        }

        /// <summary>
        /// Cancel Button Command
        /// </summary>
        public ICommand CancelButtonCommand
        {
            get
            {
                if (this.cancelButtonCommand == null)
                {
                    this.cancelButtonCommand = new CommandHandler(() => this.CancelButtonSelected(), () => this.CanCancelButton);
                }

                return this.cancelButtonCommand;
            }
        }

        private bool CanCancelButton
        {
            get
            {
                return true;
            }
        }

        private void CancelButtonSelected()
        {
            // False makes ShowAdvancedDialog restore the values captured on entry.
            this.dialog.DialogResult = false;
            this.dialog.Close();
        }

        #endregion
    }
}
