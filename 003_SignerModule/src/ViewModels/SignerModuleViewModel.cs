/*
 * Drives a four-page WPF wizard that configures a USB signer device against an attached root
 * device, changes its password, and exports its backup, certificate and generated C source files.
 * UsbDeviceChanged runs on every insertion or removal. It records the single root and signer it
 * finds, and those records decide whether CanMoveToNextPage enables the Next button.
 * Configuration, password update and the file exports run in a BackgroundWorker while the UI
 * thread keeps pumping the dispatcher. Each worker starts with CheckValidModules and puts a
 * resource string in e.Result, which its Completed handler shows as information or as an error.
 * ResetApplication restores all state and rebuilds the page models.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SignerModule.Command;
using SignerModule.Properties;
using SignerModule.UsbNotification;
using SignerModule.Views.Controls;

namespace SignerModule.ViewModels
{
    /// <summary>
    /// Hosts the page view models in Pages. Setters raise change notifications on specific page
    /// models through Pages[i].RaisePropertyChanged, so the page showing a value is told when it
    /// changes. Many setters also raise CanMoveToNextPage on this object so the Next command is
    /// evaluated again.
    /// </summary>
    public class SignerModuleViewModel : WizardPageViewModelBase
    {
        #region Constant

        /// <summary>
        /// The device counts accepted as valid, both 1. They size the module arrays in
        /// ResetApplication and CheckValidModules. UsbDeviceChanged enumerates only when a reported
        /// count equals them exactly, and it resets the wizard when more devices are attached.
        /// </summary>
        private const int SupportedNumberRootModules  = 1;
        private const int SupportedNumberSignerModules  = 1;

        /// <summary>
        /// Line break and two-space indent used to lay out the multi-line module information text
        /// shown on the Welcome page.
        /// </summary>
        private const String NewLine = "\r\n";
        private const String Tab = "  ";

        /// <summary>
        /// Values used with Pages[...] and compared with CurrentPageIndex in the navigation
        /// switches.
        /// </summary>
        private const int WelcomePage = 0;
        private const int InformationPage = 1;
        private const int NotConfiguredPage = 2;
        private const int ConfiguredPage = 3;

        #endregion // Constant

        #region Private fields

        /// <summary>
        /// Slot array filled by GetRootModules in UsbDeviceChanged; element 0 is the root that
        /// every later operation uses. rootModuleFound is true only when exactly one root was
        /// enumerated successfully and it reported MODSTAT_CONFIGURED.
        /// </summary>
        private CAModuleLibrary.CAModule.Module[]       rootModules = null;
        private bool                                    rootModuleFound = false;

        /// <summary>
        /// Signer counterpart of rootModules. signerModuleFound is set when exactly one signer was
        /// enumerated successfully, whatever its status, and CheckValidModules refuses work unless
        /// it is set.
        /// </summary>
        private CAModuleLibrary.CAModule.Module[]       signerModules = null;
        private bool                                    signerModuleFound = false;

        /// <summary>
        /// Text built by UsbDeviceChanged for the Welcome page. An empty string means the device is
        /// absent, which is exactly what the Is*Inserted and Is*NotInserted visibilities test.
        /// </summary>
        private String                                  signerModuleInformation = String.Empty;
        private String                                  rootModuleInformation = String.Empty;

        /// <summary>
        /// Backing flags for the prompts telling the user to press Next, Configure or Update.
        /// CanMoveToNextPage rewrites them each time it is evaluated.
        /// </summary>
        private bool                                    isPressNextTextVisible = false;
        private bool                                    isPressConfigureTextVisible = false;
        private bool                                    isPressUpdateTextVisible = false;

        /// <summary>
        /// Values entered on the information page or filled from a loaded backup. The password
        /// fields are SecureString and only become plain strings through GetPassword, when they are
        /// compared or passed to the library.
        /// </summary>
        private String                                  moduleName = String.Empty;
        private String                                  signerCommonName = String.Empty;
        private String                                  deviceCommonName = String.Empty;
        private SecureString                            signerPassword = null;
        private SecureString                            signerConfirmPassword = null;
        /// <summary>
        /// SignerSigningLimit must lie in 1..MaxSigningLimit for the Configure step. For an
        /// initialised or configured signer it is overwritten with the remaining count read from
        /// the device.
        /// </summary>
        private UInt32                                  signerSigningLimit = 0;
        private Byte                                    signerExpiration = 0;
        private Byte                                    deviceExpiration = 0;

        /// <summary>
        /// Set by LoadBackupFileDoWork after a successful parse and cleared by ResetApplication.
        /// While it is true, ConfigureSignerDoWork builds the configuration from SignerBackup and
        /// SignerCommonName no longer rewrites ModuleName.
        /// </summary>
        private bool                                    isBackupFileLoaded = false;

        #endregion // Private fields

        #region Constructors

        /// <summary>
        /// Both USB events use the same handler, so any insertion or removal reruns the full
        /// detection. ResetApplication must come first because it allocates the module arrays and
        /// pages that UsbDeviceChanged writes to. The direct call then picks up devices already
        /// attached at start-up; its null event arguments are never read by the handler.
        /// </summary>
        public SignerModuleViewModel()
        {
            UsbNotification.UsbNotification.UsbDeviceInserted += UsbDeviceChanged;
            UsbNotification.UsbNotification.UsbDeviceRemoved += UsbDeviceChanged;

            ResetApplication();
            UsbDeviceChanged(this, null);
        }

        #endregion // Constructors

        #region Public properties

        /// <summary>
        /// Replaced as a whole by ResetApplication. UsbDeviceChanged fills the existing array in
        /// place, and CheckValidModules compares its element 0 with a fresh enumeration.
        /// </summary>
        public CAModuleLibrary.CAModule.Module[] RootModules
        {
            get { return rootModules; }
            set { rootModules = value; }
        }

        public CAModuleLibrary.CAModule.Module[] SignerModules
        {
            get { return signerModules; }
            set { signerModules = value; }
        }

        /// <summary>
        /// Output object passed to GetDefaultSignerConfig or GetCustomSignerConfig and then written
        /// to the signer by ConfigSignerModule; every reset creates a new instance.
        /// </summary>
        public CAModuleLibrary.CAModule.SignerModuleConfig SignerFullConfig
        {
            get; set;
        }

        /// <summary>
        /// Filled by SignerParseBackup when a backup is loaded. Its fields seed the information
        /// page and, with the edited name and limit, drive GetCustomSignerConfig.
        /// </summary>
        public CAModuleLibrary.CAModule.SignerBackup SignerBackup
        {
            get; set;
        }

        //Visibility definitions
        public Visibility IsSeparatorVisible
        {
            // Computed from the current page and has no setter to raise a change, so
            // MoveToPreviousPage, MoveToNextPage and ResetApplication raise it after navigating.
            // Hidden rather than Collapsed keeps the separator's layout space on the Welcome page.
            get
            {
                if (CurrentPageIndex == WelcomePage)
                {
                    return Visibility.Hidden;
                }

                return Visibility.Visible;
            }
        }
        
        /// <summary>
        /// The change is raised on the Welcome page model, which shows this prompt, and
        /// CanMoveToNextPage is raised on this object as well.
        /// </summary>
        public bool IsPressNextTextVisible
        {
            get { return isPressNextTextVisible; }
            set 
            { 
                isPressNextTextVisible = value;
                Pages[WelcomePage].RaisePropertyChanged(() => IsPressNextTextVisible);
                RaisePropertyChanged(() => CanMoveToNextPage);
            }
        }

        /// <summary>
        /// Same pattern as IsPressNextTextVisible, notified on the Information page, which carries
        /// the Configure prompt.
        /// </summary>
        public bool IsPressConfigureTextVisible
        {
            get { return isPressConfigureTextVisible; }
            set 
            { 
                isPressConfigureTextVisible = value;
                Pages[InformationPage].RaisePropertyChanged(() => IsPressConfigureTextVisible);
                RaisePropertyChanged(() => CanMoveToNextPage);
            }
        }

        /// <summary>
        /// Notified on the Configured page, where Next is labelled Update.
        /// </summary>
        public bool IsPressUpdateTextVisible
        {
            get { return isPressUpdateTextVisible; }
            set 
            {
                isPressUpdateTextVisible = value;
                Pages[ConfiguredPage].RaisePropertyChanged(() => IsPressUpdateTextVisible);
                RaisePropertyChanged(() => CanMoveToNextPage);
            }
        }

        //Properties used to update the module information in the pages
        public String SignerModuleInformation
        {
            get { return signerModuleInformation; }
            // IsSignerModuleInserted and IsSignerModuleNotInserted are derived from this text, so
            // their changes are raised here too. Switching between empty and non-empty flips both
            // visibilities at once.
            set
            {
                signerModuleInformation = value;
                Pages[WelcomePage].RaisePropertyChanged(() => SignerModuleInformation);
                Pages[WelcomePage].RaisePropertyChanged(() => IsSignerModuleInserted);
                Pages[WelcomePage].RaisePropertyChanged(() => IsSignerModuleNotInserted);
                RaisePropertyChanged(() => CanMoveToNextPage);
            }
        }

        public String RootModuleInformation
        {
            get { return rootModuleInformation; }
            // Root counterpart of SignerModuleInformation, raising the same pair of derived
            // visibilities.
            set
            {
                rootModuleInformation = value;
                Pages[WelcomePage].RaisePropertyChanged(() => RootModuleInformation);
                Pages[WelcomePage].RaisePropertyChanged(() => IsRootModuleInserted);
                Pages[WelcomePage].RaisePropertyChanged(() => IsRootModuleNotInserted);
                RaisePropertyChanged(() => CanMoveToNextPage);
            }
        }

        /// <summary>
        /// Visible whenever information text exists; IsSignerModuleNotInserted is its exact
        /// complement. Hidden, not Collapsed, keeps the layout stable while devices come and go.
        /// </summary>
        public Visibility IsSignerModuleInserted
        {
            get 
            {
                if (!String.IsNullOrEmpty(SignerModuleInformation))
                {
                    return Visibility.Visible;
                }

                return Visibility.Hidden;
            }
        }

        public Visibility IsSignerModuleNotInserted
        {
            get 
            {
                if (String.IsNullOrEmpty(SignerModuleInformation))
                {
                    return Visibility.Visible;
                }

                return Visibility.Hidden;
            }
        }

        /// <summary>
        /// Root counterparts of the two signer visibilities, driven by RootModuleInformation.
        /// </summary>
        public Visibility IsRootModuleInserted
        {
            get
            {
                if (!String.IsNullOrEmpty(RootModuleInformation))
                {
                    return Visibility.Visible;
                }

                return Visibility.Hidden;
            }
        }

        public Visibility IsRootModuleNotInserted
        {
            get
            {
                if (String.IsNullOrEmpty(RootModuleInformation))
                {
                    return Visibility.Visible;
                }

                return Visibility.Hidden;
            }
        }

        //Properties used during configuration
        public String ModuleName
        {
            get { return moduleName; }
            // A value longer than NameSize - 1 characters is cut to its first NameSize - 1
            // characters, so a name exactly NameSize characters long loses its last character.
            // Null is not accepted, because Length is read without a check.
            set
            {
                moduleName = value;

                if (moduleName.Length > (CAModuleLibrary.CAModule.NameSize - 1))
                {
                    moduleName = moduleName.Substring(0, (int)CAModuleLibrary.CAModule.NameSize - 1);
                }

                Pages[InformationPage].RaisePropertyChanged(() => ModuleName);
            }
        }

        public bool ModuleNameUpdated
        {
            get;
            set;
        }

        public String SignerCommonName
        {
            get { return signerCommonName; }
            // CanMoveToNextPage is raised because an empty common name blocks the Configure step.
            set 
            { 
                signerCommonName = value;
                Pages[InformationPage].RaisePropertyChanged(() => SignerCommonName);
                RaisePropertyChanged(() => CanMoveToNextPage);

                // The module name follows the signer common name until a backup is loaded or
                // ModuleNameUpdated is set. ResetApplication clears ModuleNameUpdated and
                // IsBackupFileLoaded before assigning the example common name, so after a reset
                // ModuleName equals that example text.
                if (!IsBackupFileLoaded && !ModuleNameUpdated)
                {
                    ModuleName = String.Format("{0}", SignerCommonName);
                }
            }
        }

        public String DeviceCommonName
        {
            get { return deviceCommonName; }
            set
            {
                // Used as deviceCommonName in the basic configuration, and an empty value blocks
                // the Configure step in CanMoveToNextPage.
                deviceCommonName = value;
                Pages[InformationPage].RaisePropertyChanged(() => DeviceCommonName);
            }
        }

        public SecureString SignerPassword
        {
            get { return signerPassword; }
            // ResetApplication installs empty SecureString instances. GetPassword needs a non-null
            // value, since the marshal call throws ArgumentNullException on null.
            set 
            { 
                signerPassword = value;
                Pages[InformationPage].RaisePropertyChanged(() => SignerPassword);
            }
        }

        public SecureString SignerConfirmPassword
        {
            get { return signerConfirmPassword; }
            set
            {
                signerConfirmPassword = value;
                Pages[InformationPage].RaisePropertyChanged(() => SignerConfirmPassword);
            }
        }

        public UInt32 SignerSigningLimit
        {
            get { return signerSigningLimit; }
            // Raised on two pages: the Information page edits the limit before configuration, and
            // the Configured page shows the remaining count read from a configured signer.
            set
            {
                signerSigningLimit = value;
                Pages[InformationPage].RaisePropertyChanged(() => SignerSigningLimit);
                Pages[ConfiguredPage].RaisePropertyChanged(() => SignerSigningLimit);
            }
        }

        /// <summary>
        /// Like SignerExpiration, only the basic configuration path uses it, as the expiry years.
        /// The backup path does not use either value, and a reset sets both to 0.
        /// </summary>
        public Byte SignerExpiration
        {
            get { return signerExpiration; }
            set
            {
                signerExpiration = value;
                Pages[InformationPage].RaisePropertyChanged(() => SignerExpiration);
            }
        }

        public Byte DeviceExpiration
        {
            get { return deviceExpiration; }
            set
            {
                deviceExpiration = value;
                Pages[InformationPage].RaisePropertyChanged(() => DeviceExpiration);
            }
        }

        //Properties set during backup file loading
        public bool IsBackupFileLoaded
        {
            // Plain field wrapper with no notification. It is written from the worker thread in
            // LoadBackupFileDoWork. LoadBackupFile then raises the change on the Information page
            // itself, once the loaded values are copied.
            get { return isBackupFileLoaded; }
            set { isBackupFileLoaded = value; }
        }

        /// <summary>
        /// True after a reset and for an uninitialised signer, false once the signer already stores
        /// a count. It raises no change notification.
        /// </summary>
        public bool IsSignerSigningLimitEnabled
        {
            get;
            set;
        }

        /// <summary>
        /// Starting folder for the Vista-style dialog in SaveSourceCodeFiles. The Windows Forms
        /// fallback ignores it and starts at My Computer. ResetApplication sets it to the user's
        /// Personal folder.
        /// </summary>
        public String DialogInitialDirectory
        {
            get;
            set;
        }

        public String VersionString
        {
            get 
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                String appVersion = String.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);

                return String.Format("{0} {1}", Strings.SignerModule_Version, appVersion);
            }
        }

        #endregion // Public properties

        #region UI properties

        /// <summary>
        /// Only the private setter changes it, so navigation happens only inside this class.
        /// </summary>
        WizardPageViewModelBase currentPage;
        public WizardPageViewModelBase CurrentPage
        {
            get
            {
                return currentPage;
            }

            // Assigning the page that is already current does nothing. Otherwise the outgoing
            // page's IsCurrentPage is cleared before the incoming page's is set.
            private set
            {
                if (value == currentPage)
                    return;

                if (currentPage != null)
                {
                    currentPage.IsCurrentPage = false;
                }

                currentPage = value;

                if (currentPage != null)
                {
                    currentPage.IsCurrentPage = true;
                }

                RaisePropertyChanged(() => CurrentPage);
            }
        }

        /// <summary>
        /// Created lazily by the Pages getter. ResetApplication nulls it so that the next access
        /// builds fresh page models.
        /// </summary>
        ReadOnlyCollection<WizardPageViewModelBase> modulePages;
        public ReadOnlyCollection<WizardPageViewModelBase> Pages
        {
            get
            {
                if (modulePages == null)
                {
                    CreateModulePages();
                }

                return modulePages;
            }
        }

        /// <summary>
        /// Position of CurrentPage in Pages, or -1 when it is not one of them, for example while
        /// currentPage is still null during the first ResetApplication. The value -1 falls into the
        /// default branches of the navigation switches.
        /// </summary>
        int CurrentPageIndex
        {
            get
            {
                return Pages.IndexOf(CurrentPage);
            }
        }

        #endregion // UI properties

        #region "Previous" button

        /// <summary>
        /// Created on first access and cached. The CanExecute lambda reads CanMoveToPreviousPage
        /// again on each query.
        /// </summary>
        CommandHandler previousButtonCommand;
        public ICommand PreviousButtonCommand
        {
            get
            {
                if (previousButtonCommand == null)
                    previousButtonCommand = new CommandHandler(() => MoveToPreviousPage(), () => CanMoveToPreviousPage);

                return previousButtonCommand;
            }
        }

        /// <summary>
        /// Back is allowed only from the Information and Configured pages.
        /// InvalidateRequerySuggested asks WPF to query every command's CanExecute again, so the
        /// buttons follow state that changes outside normal input.
        /// </summary>
        bool CanMoveToPreviousPage
        {
            get
            {
                CommandManager.InvalidateRequerySuggested();

                switch (CurrentPageIndex)
                {
                    case WelcomePage:
                        return false;
                    case InformationPage:
                        return true;
                    case NotConfiguredPage:
                        return false;
                    case ConfiguredPage:
                        return true;
                    default:
                        return false;
                }
            }
        }
        
        /// <summary>
        /// Both the Information and the Configured page lead back to Welcome. The separator
        /// visibility is raised afterwards because it depends on the page index.
        /// </summary>
        void MoveToPreviousPage()
        {
            if (CanMoveToPreviousPage)
            {
                switch (CurrentPageIndex)
                {
                    case InformationPage:
                        CurrentPage = Pages[WelcomePage];
                        break;
                    case NotConfiguredPage:
                        CurrentPage = Pages[InformationPage];
                        break;
                    case ConfiguredPage:
                        CurrentPage = Pages[WelcomePage];
                        break;
                    default:
                        break;
                }

                RaisePropertyChanged(() => IsSeparatorVisible);
            }
        }

        #endregion // "Previous" button

        #region "Next" button

        /// <summary>
        /// Set from CanMoveToNextPage according to the current page: Next on Welcome and
        /// NotConfigured, Configure on Information, Update on Configured.
        /// </summary>
        String nextButtonLabel = String.Empty;
        public String NextButtonLabel
        {
            get
            {
                return nextButtonLabel;
            }
            set
            {
                nextButtonLabel = value;
                RaisePropertyChanged(() => NextButtonLabel);
            }
        }
        
        CommandHandler nextButtonCommand;
        public ICommand NextButtonCommand
        {
            get
            {
                if (nextButtonCommand == null)
                    nextButtonCommand = new CommandHandler(() => MoveToNextPage(), () => CanMoveToNextPage);

                return nextButtonCommand;
            }
        }
        
        /// <summary>
        /// Besides answering the command's CanExecute, this getter sets NextButtonLabel and the
        /// matching prompt flag for the current page, so both refresh whenever the command is
        /// queried. For an index outside 0..3 it returns false and changes nothing.
        /// </summary>
        bool CanMoveToNextPage
        {
            get
            {
                bool canMoveToNextPage = false;
                // These locals shadow the password fields and hold the plain-text copies produced
                // by GetPassword.
                String signerPassword = String.Empty;
                String signerConfirmPassword = String.Empty;
                bool passwordsMatch = false;
                
                CommandManager.InvalidateRequerySuggested();

                switch (CurrentPageIndex)
                {
                    case WelcomePage:
                        
                        // Welcome needs both a configured root and a signer, as recorded by
                        // UsbDeviceChanged. The prompt flag mirrors the result.
                        NextButtonLabel = Strings.SignerModule_Next_Button_Label;

                        //Cant move to the next page if no module or not root module is inserted
                        canMoveToNextPage = (rootModuleFound && signerModuleFound) ? true : false;

                        if (canMoveToNextPage)
                        {
                            IsPressNextTextVisible = true;
                        }
                        else
                        {
                            IsPressNextTextVisible = false;
                        }

                        break;
                    case InformationPage:

                        NextButtonLabel = Strings.SignerModule_Configure_Button_Label;

                        signerPassword = GetPassword(SignerPassword);
                        signerConfirmPassword = GetPassword(SignerConfirmPassword);

                        // Two empty passwords count as matching; otherwise the plain texts must be
                        // equal.
                        if (signerPassword.Length == 0 && signerConfirmPassword.Length == 0)
                        {
                            passwordsMatch = true;
                        }
                        else if (signerPassword == signerConfirmPassword)
                        {
                            passwordsMatch = true;
                        }
                        else
                        {
                            passwordsMatch = false;
                        }

                        // Configure needs both devices present, both common names non-empty, the
                        // limit in 1..MaxSigningLimit and matching passwords. The limit is
                        // unsigned, so the <= 0 test only rejects 0. For example, 0 or
                        // MaxSigningLimit + 1 keeps the button disabled, while 1 or
                        // MaxSigningLimit passes.
                        canMoveToNextPage = (!rootModuleFound || !signerModuleFound ||
                                             String.IsNullOrEmpty(SignerCommonName) ||
                                             String.IsNullOrEmpty(DeviceCommonName) ||
                                             (SignerSigningLimit <= 0 || SignerSigningLimit > CAModuleLibrary.CAModule.MaxSigningLimit) ||
                                             !passwordsMatch) ? false : true;

                        if (canMoveToNextPage)
                        {
                            IsPressConfigureTextVisible = true;
                        }
                        else
                        {
                            IsPressConfigureTextVisible = false;
                        }

                        break;
                    case NotConfiguredPage:

                        // The wizard reaches this page after a successful configuration, and both
                        // Next and Back are disabled on it.
                        NextButtonLabel = Strings.SignerModule_Next_Button_Label;

                        //Cant move to the next page
                        canMoveToNextPage = false;
                        
                        break;
                    case ConfiguredPage:

                        NextButtonLabel = Strings.SignerModule_Update_Button_Label;

                        signerPassword = GetPassword(SignerPassword);
                        signerConfirmPassword = GetPassword(SignerConfirmPassword);

                        // Only equality is checked here, so two empty passwords enable Update.
                        // Update also needs both devices still recorded as found, but it does not
                        // check the names or the limit.
                        if (signerPassword == signerConfirmPassword)
                        {
                            passwordsMatch = true;
                        }
                        else
                        {
                            passwordsMatch = false;
                        }

                        //Cant move to the next page if no module or not root module is inserted
                        canMoveToNextPage = (!rootModuleFound || !signerModuleFound) ? false : passwordsMatch;

                        if (canMoveToNextPage)
                        {
                            IsPressUpdateTextVisible = true;
                        }
                        else
                        {
                            IsPressUpdateTextVisible = false;
                        }

                        break;
                }

                return canMoveToNextPage;
            }
        }
        
        /// <summary>
        /// Checks CanMoveToNextPage again before acting, so the page rules also guard direct calls.
        /// </summary>
        void MoveToNextPage()
        {
            int status = CAModuleLibrary.CAModuleError.CAMod_E_Error;
            MessageBoxResult ret = MessageBoxResult.None;
            UInt32 signerSigningLimit = 0;
            BackgroundWorker backgroundWorker = null;

            if (CanMoveToNextPage)
            {
                switch (CurrentPageIndex)
                {
                    case WelcomePage:

                        // A signer that is not fully configured, including a MODSTAT_INITIALIZED
                        // one, goes to the information page. A MODSTAT_CONFIGURED one first reads
                        // its remaining signing count. If that read fails, the wizard stays on
                        // Welcome and shows an error.
                        if (SignerModules[0].status != CAModuleLibrary.CAModule.ModuleStatus.MODSTAT_CONFIGURED)
                        {
                            CurrentPage = Pages[InformationPage];
                        }
                        else
                        {
                            // The local signerSigningLimit receives the device's remaining count
                            // and is copied into the property only on success.
                            status = CAModuleLibrary.CAModule.GetRemainingSigningCount(SignerModules[0], ref signerSigningLimit);

                            if (status == CAModuleLibrary.CAModuleError.CAMod_E_Success)
                            {
                                SignerSigningLimit = signerSigningLimit;
                                CurrentPage = Pages[ConfiguredPage];
                            }
                            else
                            {
                                App.MainApp.ShowMessageBoxError(Strings.SignerModule_Error_Signing_Limit);
                            }
                        }
                        
                        break;
                    case InformationPage:

                        // Configuration is attempted only while the signer is not yet
                        // MODSTAT_CONFIGURED. Otherwise pressing Configure only refreshes the
                        // separator.
                        if (SignerModules[0].status != CAModuleLibrary.CAModule.ModuleStatus.MODSTAT_CONFIGURED)
                        {
                            try
                            {
                                // The user sees the warning and then a question. Only Yes starts
                                // the worker; any other answer leaves the wizard on the
                                // Information page.
                                backgroundWorker = new BackgroundWorker();
                                backgroundWorker.DoWork += ConfigureSignerDoWork;
                                backgroundWorker.RunWorkerCompleted += ConfigureSignerCompleted;

                                App.MainApp.ShowMessageBoxWarning(Strings.SignerModule_Configure_Signer_Module_Warning_Text);
                                ret = App.MainApp.ShowMessageBoxQuestion(Strings.SignerModule_Configure_Question_Text);

                                if (ret == MessageBoxResult.Yes)
                                {
                                    App.MainApp.ShowProgressWindow();
                                    backgroundWorker.RunWorkerAsync();

                                    // Busy-wait that keeps the UI thread pumping. ProcessEvents
                                    // lets the progress window render and lets the worker's
                                    // completion handler run on this thread, so the result message
                                    // appears during this loop.
                                    while (backgroundWorker.IsBusy)
                                    {
                                        ProcessEvents();
                                    }

                                    App.MainApp.HideProgressWindow();

                                    // Reads the status held on the signer's Module object after
                                    // the worker finished. Only MODSTAT_CONFIGURED leads to the
                                    // source export and the next page; otherwise the wizard stays
                                    // on the Information page after the error message.
                                    if (signerModules[0].status == CAModuleLibrary.CAModule.ModuleStatus.MODSTAT_CONFIGURED)
                                    {
                                        App.MainApp.ShowMessageBox(Strings.SignerModule_Configure_Save_Source_Code_Text);

                                        // SaveSourceCodeFiles asks for a folder itself and handles
                                        // its own errors, so a cancelled or failed export still
                                        // moves on to the NotConfigured page.
                                        SaveSourceCodeFiles();
                                        CurrentPage = Pages[NotConfiguredPage];
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                App.MainApp.ShowMessageBoxError(Strings.SignerModule_Error_Configure_Signer_Module);
                            }

                            // Repeated after the try block so the progress window is also hidden
                            // when an exception ends the work early.
                            App.MainApp.HideProgressWindow();
                        }
                        
                        break;
                    case ConfiguredPage:

                        try
                        {
                            backgroundWorker = new BackgroundWorker();
                            backgroundWorker.DoWork += UpdatePasswordDoWork;
                            backgroundWorker.RunWorkerCompleted += UpdatePasswordCompleted;

                            // Only Yes starts ChangeSignerPassword. The wizard stays on the
                            // Configured page whatever the outcome, and UpdatePasswordCompleted
                            // shows the result.
                            ret = App.MainApp.ShowMessageBoxQuestion(Strings.SignerModule_Update_Password_Question_Text);

                            if (ret == MessageBoxResult.Yes)
                            {
                                App.MainApp.ShowProgressWindow();
                                backgroundWorker.RunWorkerAsync();

                                while (backgroundWorker.IsBusy)
                                {
                                    ProcessEvents();
                                }

                                App.MainApp.HideProgressWindow();
                            }
                        }
                        catch (Exception)
                        {
                            App.MainApp.ShowMessageBoxError(Strings.SignerModule_Error_Update_Password);
                        }

                        App.MainApp.HideProgressWindow();

                        break;

                    default:
                        break;
                }

                // Raised after every branch, including those that did not change page, because
                // IsSeparatorVisible is computed from the index.
                RaisePropertyChanged(() => IsSeparatorVisible);
            }
        }

        #endregion // "Next" button

        #region "Exit" button

        CommandHandler exitButtonCommand;
        public ICommand ExitButtonCommand
        {
            get
            {
                if (exitButtonCommand == null)
                    exitButtonCommand = new CommandHandler(() => ExitApplication(), () => CanExitApplication);

                return exitButtonCommand;
            }
        }

        bool CanExitApplication
        {
            get
            {
                return true;
            }
        }

        void ExitApplication()
        {
            // Closing the main window is the only thing Exit does, and CanExitApplication is
            // always true.
            Application.Current.MainWindow.Close();
        }

        #endregion // "Exit" button

        #region "Website" button

        CommandHandler websiteButtonCommand;
        public ICommand WebsiteButtonCommand
        {
            get
            {
                if (websiteButtonCommand == null)
                    websiteButtonCommand = new CommandHandler(() => OpenWebsite(), () => CanOpenWebsite);

                return websiteButtonCommand;
            }
        }

        bool CanOpenWebsite
        {
            get
            {
                return true;
            }
        }

        void OpenWebsite()
        {
            // UseShellExecute makes the shell open the target named in the resource string with
            // its associated program, rather than start it as an executable.
            ProcessStartInfo sInfo = new ProcessStartInfo(Strings.SignerModule_Navigate_Website);
            sInfo.UseShellExecute = true;
            Process.Start(sInfo);
        }

        #endregion // "Website" button

        #region Load/Save Backup Public

        /// <summary>
        /// Takes the path of an existing backup file and parses it on a worker. After the pump
        /// loop, the backup's name, common names and limit are copied into the properties.
        /// ModuleName is assigned first and IsBackupFileLoaded is already true, so the
        /// SignerCommonName setter leaves the loaded name in place.
        /// </summary>
        public void LoadBackupFile(String fileName)
        {
            BackgroundWorker backgroundWorker = null;

            try
            {
                backgroundWorker = new BackgroundWorker();
                backgroundWorker.DoWork += LoadBackupFileDoWork;
                backgroundWorker.RunWorkerCompleted += LoadBackupFileCompleted;

                App.MainApp.ShowProgressWindow();
                backgroundWorker.RunWorkerAsync(fileName);

                while (backgroundWorker.IsBusy)
                {
                    ProcessEvents();
                }

                App.MainApp.HideProgressWindow();

                if (IsBackupFileLoaded)
                {
                    ModuleName = SignerBackup.name;
                    SignerCommonName = SignerBackup.signerCommonName;
                    DeviceCommonName = SignerBackup.deviceCommonName;
                    SignerSigningLimit = SignerBackup.signingLimit;

                    // IsBackupFileLoaded has no notifying setter, so the Information page is told
                    // here, after all loaded values are in place.
                    Pages[InformationPage].RaisePropertyChanged(() => IsBackupFileLoaded);
                }
            }
            catch (Exception)
            {
                App.MainApp.ShowMessageBoxError(Strings.SignerModule_Error_Load_Backup_File);
            }
        }

        /// <summary>
        /// Same worker pattern as LoadBackupFile. A backup generated by the signer is written to
        /// fileName, and SaveBackupFileCompleted reports the result.
        /// </summary>
        public void SaveBackupFile(String fileName)
        {
            BackgroundWorker backgroundWorker = null;

            try
            {
                backgroundWorker = new BackgroundWorker();
                backgroundWorker.DoWork += SaveBackupFileDoWork;
                backgroundWorker.RunWorkerCompleted += SaveBackupFileCompleted;

                App.MainApp.ShowProgressWindow();
                backgroundWorker.RunWorkerAsync(fileName);

                while (backgroundWorker.IsBusy)
                {
                    ProcessEvents();
                }

                App.MainApp.HideProgressWindow();
            }
            catch (Exception)
            {
                App.MainApp.ShowMessageBoxError(Strings.SignerModule_Error_Save_Backup_File);
            }
        }

        #endregion // Load/Save Backup Public

        #region Save Source Code Public

        /// <summary>
        /// Lets the user pick a folder and then writes the generated C sources into it. A cancelled
        /// dialog leaves fileName empty, so nothing is written or reported.
        /// </summary>
        public void SaveSourceCodeFiles()
        {
            String fileName = String.Empty;
            BackgroundWorker backgroundWorker = null;

            try
            {
                // Uses the Vista-style folder picker when IsFolderSelectDialogSupported allows it,
                // otherwise the Windows Forms FolderBrowserDialog rooted at My Computer.
                if (ModuleFolderSelectDialog.IsFolderSelectDialogSupported())
                {
                    ModuleFolderSelectDialog folderDialog = new ModuleFolderSelectDialog();
                    folderDialog.Title = Strings.SignerModule_Folder_Select_Title;
                    folderDialog.InitialDirectory = DialogInitialDirectory;
            
                    if (folderDialog.ShowDialog() == true)
                    {
                        fileName = folderDialog.FolderPath;
                    }
                }
                else
                {
                    System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog();
                    folderDialog.RootFolder = Environment.SpecialFolder.MyComputer;
                    folderDialog.Description = Strings.SignerModule_Folder_Description_Dialog_Text;

                    System.Windows.Forms.DialogResult ret = folderDialog.ShowDialog();

                    if (ret == System.Windows.Forms.DialogResult.OK)
                    {
                        fileName = folderDialog.SelectedPath;
                    }
                }

                if (!String.IsNullOrEmpty(fileName))
                {
                    backgroundWorker = new BackgroundWorker();
                    backgroundWorker.DoWork += SaveSourceCodeFilesDoWork;
                    backgroundWorker.RunWorkerCompleted += SaveSourceCodeFilesCompleted;

                    App.MainApp.ShowProgressWindow();
                    backgroundWorker.RunWorkerAsync(fileName);

                    while (backgroundWorker.IsBusy)
                    {
                        ProcessEvents();
                    }

                    App.MainApp.HideProgressWindow();
                }
            }
            catch (Exception)
            {
                App.MainApp.ShowMessageBoxError(Strings.SignerModule_Error_Save_Source_Code_Files);
            }

            App.MainApp.HideProgressWindow();
        }

        #endregion // Save Source Code Public

        #region Save Certificate File Public

        /// <summary>
        /// Writes the signer's certificate bytes to fileName through a worker, and
        /// SaveCertificateFileCompleted reports the result. The progress window is hidden on both
        /// the normal and the exception path.
        /// </summary>
        public void SaveCertificateFile(String fileName)
        {
            BackgroundWorker backgroundWorker = null;

            try
            {
                backgroundWorker = new BackgroundWorker();
                backgroundWorker.DoWork += SaveCertificateFileDoWork;
                backgroundWorker.RunWorkerCompleted += SaveCertificateFileCompleted;

                App.MainApp.ShowProgressWindow();
                backgroundWorker.RunWorkerAsync(fileName);

                while (backgroundWorker.IsBusy)
                {
                    ProcessEvents();
                }

                App.MainApp.HideProgressWindow();
            }
            catch (Exception)
            {
                App.MainApp.ShowMessageBoxError(Strings.SignerModule_Error_Save_Cert_File);
            }

            App.MainApp.HideProgressWindow();
        }

        #endregion // Save Certificate File Public

        #region Usb event implementation

        /// <summary>
        /// Detects all devices again on each USB change. The signer section runs first and may call
        /// ResetApplication; the root section then works on whatever state remains. For example,
        /// one root and no signer gives a reset followed by root detection, so the Welcome page
        /// shows the root and marks the signer as missing. The wait cursor is switched off again
        /// after an exception, whose message is shown.
        /// </summary>
        public void UsbDeviceChanged(Object sender, UsbDeviceEventArgs e)
        {
            int status = CAModuleLibrary.CAModuleError.CAMod_E_Error;
            UInt32 numRootModules = 0;
            UInt32 numSignerModules = 0;
            UInt32 signerSigningLimit = 0;

	        App.MainApp.EnableWaitCursor(true);

            try
	        {
		        status = CheckNumberModules(ref numRootModules, ref numSignerModules);

                // When counting fails nothing is changed, so the previous detection results stay
                // in place.
                if (status == CAModuleLibrary.CAModuleError.CAMod_E_Success)
		        {
                    /*
                        * Signer module
                        */

                    signerModuleFound = false;
                    // Cleared before enumeration, so a removed signer leaves the found flag false
                    // and the text empty.
                    SignerModuleInformation = String.Empty;

			        if (numSignerModules == SupportedNumberSignerModules)
                    {
                        // The array length is passed by ref as the starting count for the
                        // enumeration.
                        numSignerModules = (UInt32)SignerModules.Length;
                        status = CAModuleLibrary.CAModule.GetSignerModules(SignerModules, ref numSignerModules);

                        if (status == CAModuleLibrary.CAModuleError.CAMod_E_Success)
				        {
                            Hexstrings.Hexstring moduleSN = new Hexstrings.Hexstring(SignerModules[0].moduleSN);
                            String signerModuleStatus = String.Empty;
                            signerModuleFound = true;

                            // An uninitialised signer gets a placeholder name and an editable
                            // limit. An initialised signer already stores a count, which is read
                            // back into SignerSigningLimit and locked; if that read fails, the
                            // previous limit stays. Any other status, MODSTAT_CONFIGURED included,
                            // is shown as configured, with the limit locked.
                            switch (SignerModules[0].status)
                            {
                                case CAModuleLibrary.CAModule.ModuleStatus.MODSTAT_UNINITIALIZED:

                                    SignerModules[0].name = Strings.SignerModule_Unknown_Name_Text;

                                    signerModuleStatus = Strings.SignerModule_Not_Configured_Text;
                                    IsSignerSigningLimitEnabled = true;

                                    break;
                                case CAModuleLibrary.CAModule.ModuleStatus.MODSTAT_INITIALIZED:

                                    SignerModules[0].name = Strings.SignerModule_Unknown_Name_Text;

                                    signerModuleStatus = Strings.SignerModule_Not_Configured_Text;
                                    status = CAModuleLibrary.CAModule.GetRemainingSigningCount(SignerModules[0], ref signerSigningLimit);

                                    if (status == CAModuleLibrary.CAModuleError.CAMod_E_Success)
                                    {
                                        SignerSigningLimit = signerSigningLimit;
                                    }

                                    IsSignerSigningLimitEnabled = false;

                                    break;
                                default:

                                    signerModuleStatus = Strings.SignerModule_Configured_Text;
                                    IsSignerSigningLimitEnabled = false;

                                    break;
                            }

                            // Produces three blocks separated by blank lines: the description with
                            // the indented name, the serial number from
                            // Hexstring.ToDataString(16), and the status with its indented text.
                            SignerModuleInformation = Strings.SignerModule_Description_Small_Text + NewLine + Tab + 
                                                      SignerModules[0].name + NewLine + NewLine + 
                                                      Strings.SignerModule_Serial_Number_Text + Tab + moduleSN.ToDataString(16) + NewLine + NewLine +
                                                      Strings.SignerModule_Status_Text + NewLine + Tab + signerModuleStatus;

                            RaisePropertyChanged(() => CanMoveToNextPage);
                        }
                        else
                        {
                            ResetApplication();
                        }
                    }
		            else if (numSignerModules > SupportedNumberSignerModules)
                    {
			            // More than one signer resets the wizard state and shows an error; root
			            // detection below still runs afterwards.
			            ResetApplication();

				        App.MainApp.ShowMessageBoxError(Strings.SignerModule_Error_Multiple_Signer_Modules_Inserted);
                    }
                    else if (numSignerModules == 0 && numRootModules > 0)
                    {
			            // No signer while a root is present resets the wizard to a clean Welcome
			            // page. With no devices at all, nothing is reset beyond the cleared signer
			            // flag and text.
			            ResetApplication();
                    }

                    /*
                        * Root Module
                        */

                    rootModuleFound = false;
                    // Cleared first for the same reason as the signer text.
                    RootModuleInformation = String.Empty;

		            if (numRootModules == SupportedNumberRootModules)
                    {
                        numRootModules = (UInt32)RootModules.Length;
                        status = CAModuleLibrary.CAModule.GetRootModules(RootModules, ref numRootModules);

                        if (status == CAModuleLibrary.CAModuleError.CAMod_E_Success)
                        {
                            Hexstrings.Hexstring moduleSN = new Hexstrings.Hexstring(RootModules[0].moduleSN);
                                
                            rootModuleFound = true;

                            // A root is accepted only in MODSTAT_CONFIGURED. An unconfigured root
                            // leaves rootModuleFound false and the text empty, and it shows an
                            // error every time the handler runs while it is attached.
                            if (RootModules[0].status == CAModuleLibrary.CAModule.ModuleStatus.MODSTAT_CONFIGURED)
                            {
                                rootModuleFound = true;
                                RootModuleInformation = Strings.SignerModule_Description_Small_Text + NewLine + Tab + 
                                                        RootModules[0].name + NewLine + NewLine + 
                                                        Strings.SignerModule_Serial_Number_Text + Tab + moduleSN.ToDataString(16);

                                RaisePropertyChanged(() => CanMoveToNextPage);
                            }
                            else
                            {
                                rootModuleFound = false;
                                
                                if (!rootModuleFound)
                                {
                                    App.MainApp.ShowMessageBoxError(Strings.SignerModule_Error_Not_Configured_Root_Module_Inserted);
                                }
                            }
                        }
                    }
		            else if (numRootModules > SupportedNumberRootModules)
                    {
			            // Several roots reset everything, which also discards the signer detected
			            // above, before the error is shown.
			            ResetApplication();

				        App.MainApp.ShowMessageBoxError(Strings.SignerModule_Error_Multiple_Root_Modules_Inserted);
                    }
                }
	        }
	        catch (Exception ex)
	        {
                App.MainApp.ShowMessageBoxError(ex.Message);
	        }

	        App.MainApp.EnableWaitCursor(false);
        }

        #endregion // Usb event implementation

        #region Configure Signer Module Private

        /// <summary>
        /// Runs on a worker thread and needs the detected devices to still be attached. A
        /// MODSTAT_UNINITIALIZED signer is initialised with the signing limit first. The
        /// configuration is then built from the loaded backup or from the entered names,
        /// expirations and password, and written to the signer.
        /// </summary>
        private void ConfigureSignerDoWork(Object sender, DoWorkEventArgs e)
        {
            int status = CAModuleLibrary.CAModuleError.CAMod_E_Error;
            CAModuleLibrary.CAModule.SignerBackup signerBackup = null;
            CAModuleLibrary.CAModule.BasicSignerConfig basicSignerConfig = null;
            byte[] signerCert = null;

            try
            {
                status = CheckValidModules();

                // Validation codes map to their own messages, and any other code maps to the
                // signer-validation message. The other workers repeat this mapping.
                switch (status)
                {
                    case CAModuleLibrary.CAModuleError.CAMod_E_Success:

                        // Only a fresh module is initialised with the signing limit. A
                        // MODSTAT_INITIALIZED module skips this step and keeps the count already
                        // stored on it, which UsbDeviceChanged read back and locked in the UI.
                        if (SignerModules[0].status == CAModuleLibrary.CAModule.ModuleStatus.MODSTAT_UNINITIALIZED)
                        {
                            status = CAModuleLibrary.CAModule.InitSignerModule(SignerModules[0], SignerSigningLimit);

                            if (status != CAModuleLibrary.CAModuleError.CAMod_E_Success)
                            {
                                e.Result = Strings.SignerModule_Error_Init_Signer_Module;
                                break;
                            }
                        }

                        // Reached for uninitialised and initialised signers. A signer that already
                        // reads MODSTAT_CONFIGURED ends with the configure error string.
                        if (SignerModules[0].status != CAModuleLibrary.CAModule.ModuleStatus.MODSTAT_CONFIGURED)
                        {
                            if (IsBackupFileLoaded)
                            {
                                // signerBackup refers to the SignerBackup object itself, so the
                                // name and limit from the page are written into it before
                                // GetCustomSignerConfig reads it.
                                signerBackup = SignerBackup;
                                signerBackup.name = ModuleName;
                                signerBackup.signingLimit = SignerSigningLimit;

                                status = CAModuleLibrary.CAModule.GetCustomSignerConfig(
                                            SignerModules[0],
                                            RootModules[0],
                                            signerBackup,
                                            GetPassword(SignerPassword),
                                            SignerFullConfig);
                            }
                            else
                            {
                                // Without a backup, the configuration is assembled from the page
                                // values, and the password goes into it as plain text.
                                basicSignerConfig = new CAModuleLibrary.CAModule.BasicSignerConfig();
                                basicSignerConfig.name = ModuleName;
                                basicSignerConfig.signingPassword = GetPassword(SignerPassword);
                                basicSignerConfig.signerCommonName = SignerCommonName;
                                basicSignerConfig.signerExpireYears = SignerExpiration;
                                basicSignerConfig.deviceCommonName = DeviceCommonName;
                                basicSignerConfig.deviceExpireYears = DeviceExpiration;

                                status = CAModuleLibrary.CAModule.GetDefaultSignerConfig(
                                            SignerModules[0],
                                            RootModules[0],
                                            basicSignerConfig, 
                                            SignerFullConfig);
                            }

                            if (status == CAModuleLibrary.CAModuleError.CAMod_E_Success)
                            {
                                // Writes the full configuration to the signer. The success string
                                // results only when both building and writing succeed.
                                status = CAModuleLibrary.CAModule.ConfigSignerModule(SignerModules[0], SignerFullConfig, signerCert);

                                if (status == CAModuleLibrary.CAModuleError.CAMod_E_Success)
                                {
                                    e.Result = Strings.SignerModule_Successful_Configure_Signer_Module;
                                }
                                else
                                {
                                    e.Result = Strings.SignerModule_Error_Configure_Signer_Module;
                                }
                            }
                            else
                            {
                                e.Result = Strings.SignerModule_Error_Configure_Signer_Module;
                            }
                        }
                        else
                        {
                            e.Result = Strings.SignerModule_Error_Configure_Signer_Module;
                        }

                        break;
                    case CAModuleLibrary.CAModuleError.CAMod_E_Root_Module_Validation:
                        e.Result = Strings.SignerModule_Error_Root_Module_Validation;
                        break;
                    case CAModuleLibrary.CAModuleError.CAMod_E_Signer_Module_Validation:
                        e.Result = Strings.SignerModule_Error_Signer_Module_Validation;
                        break;
                    default:
                        e.Result = Strings.SignerModule_Error_Signer_Module_Validation;
                        break;
                }
            }
            catch (Exception)
            {
                // Any exception becomes the configure error string, so e.Result holds a string on
                // every path and the Completed handler's cast holds.
                e.Result = Strings.SignerModule_Error_Configure_Signer_Module;
            }
        }

        private void ConfigureSignerCompleted(Object sender, RunWorkerCompletedEventArgs e)
        {
            // Success is recognised by comparing with the exact resource string the worker
            // returns. Any other string, a validation message included, is shown as an error.
            if ((String)e.Result == Strings.SignerModule_Successful_Configure_Signer_Module)
            {
                App.MainApp.ShowMessageBox((String)e.Result);
            }
            else
            {
                App.MainApp.ShowMessageBoxError((String)e.Result);
            }
        }

        #endregion // Configure Signer Module Private

        #region Load Backup File Private
        
        private void LoadBackupFileDoWork(Object sender, DoWorkEventArgs e)
        {
            int status = CAModuleLibrary.CAModuleError.CAMod_E_Error;
            byte[] signerBackupBytes = null;
            sbyte[] signerBackupData = null;
            CAModuleLibrary.CAModule.Messages signerBackupParsed = null;
            FileStream fileStream = null;
            BinaryReader binaryReader = null;
            long fileLength = 0;

            try
            {
                // Same validation gate and message mapping as ConfigureSignerDoWork, so a backup
                // is parsed only while the detected devices are still attached.
                status = CheckValidModules();

                switch (status)
                {
                    case CAModuleLibrary.CAModuleError.CAMod_E_Success:

                        // The file is opened before its length is read through FileInfo. An empty
                        // file is reported as a load error without parsing.
                        fileStream = new FileStream((String)e.Argument, FileMode.Open, FileAccess.Read);
                        binaryReader = new BinaryReader(fileStream);
                        fileLength = (new FileInfo((String)e.Argument)).Length;

                        if (fileLength > 0)
                        {
                            signerBackupBytes = binaryReader.ReadBytes((int)fileLength);
                            // The parser takes signed bytes, so each byte is reinterpreted with
                            // its bit pattern unchanged: 0x80..0xFF become -128..-1.
                            signerBackupData = Array.ConvertAll<byte, sbyte>(signerBackupBytes, delegate(byte element) { return (sbyte)element; });
                            signerBackupParsed = new CAModuleLibrary.CAModule.Messages();

                            // LoadBackupFile reads the parsed fields from SignerBackup afterwards.
                            status = CAModuleLibrary.CAModule.SignerParseBackup(signerBackupData, SignerBackup, signerBackupParsed);

                            if (status == CAModuleLibrary.CAModuleError.CAMod_E_Success)
                            {
                                // Set on the worker thread. LoadBackupFile reads it only after its
                                // pump loop sees the worker finished.
                                IsBackupFileLoaded = true;
                                e.Result = Strings.SignerModule_Successful_Load_Backup_File;
                            }
                            else
                            {
                                e.Result = Strings.SignerModule_Error_Load_Backup_File;
                            }
                        }
                        else
                        {
                            e.Result = Strings.SignerModule_Error_Load_Backup_File;
                        }

                        // Closing the reader also closes the underlying file stream; the finally
                        // block closes it when an exception comes first.
                        binaryReader.Close();

                        break;
                    case CAModuleLibrary.CAModuleError.CAMod_E_Root_Module_Validation:
                        e.Result = Strings.SignerModule_Error_Root_Module_Validation;
                        break;
                    case CAModuleLibrary.CAModuleError.CAMod_E_Signer_Module_Validation:
                        e.Result = Strings.SignerModule_Error_Signer_Module_Validation;
                        break;
                    default:
                        e.Result = Strings.SignerModule_Error_Signer_Module_Validation;
                        break;
                }
            }
            catch (Exception)
            {
                e.Result = Strings.SignerModule_Error_Load_Backup_File;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
        }

        /// <summary>
        /// Like the other Completed handlers, it shows an information box only for the exact
        /// success string.
        /// </summary>
        private void LoadBackupFileCompleted(Object sender, RunWorkerCompletedEventArgs e)
        {
            if ((String)e.Result == Strings.SignerModule_Successful_Load_Backup_File)
            {
                App.MainApp.ShowMessageBox((String)e.Result);
            }
            else
            {
                App.MainApp.ShowMessageBoxError((String)e.Result);
            }
        }

        #endregion // Load Backup File Private

        #region Save Backup File Private

        private void SaveBackupFileDoWork(Object sender, DoWorkEventArgs e)
        {
            int status = CAModuleLibrary.CAModuleError.CAMod_E_Error;
            UInt32 signerBackupLength = 0;
            byte[] signerBackup = null;
            FileStream fileStream = null;
            BinaryWriter binaryWriter = null;

            try
            {
                status = CheckValidModules();

                switch (status)
                {
                    case CAModuleLibrary.CAModuleError.CAMod_E_Success:

                        // The read takes two steps: the size query sizes the buffer, and
                        // GenerateSignerBackup then fills it.
                        status = CAModuleLibrary.CAModule.GetSignerBackupSize(SignerModules[0], ref signerBackupLength);

                        if (status == CAModuleLibrary.CAModuleError.CAMod_E_Success)
                        {
                            signerBackup = new byte[signerBackupLength];
                            status = CAModuleLibrary.CAModule.GenerateSignerBackup(SignerModules[0], signerBackup, ref signerBackupLength);

                            if (status == CAModuleLibrary.CAModuleError.CAMod_E_Success)
                            {
                                // FileMode.Create replaces any existing file at the chosen path.
                                fileStream = new FileStream((String)e.Argument, FileMode.Create, FileAccess.Write);
                                binaryWriter = new BinaryWriter(fileStream);
                                binaryWriter.Write(signerBackup);
                                binaryWriter.Close();

                                e.Result = Strings.SignerModule_Successful_Save_Backup_File;
                            }
                            else
                            {
                                e.Result = Strings.SignerModule_Error_Save_Backup_File;
                            }
                        }
                        else
                        {
                            e.Result = Strings.SignerModule_Error_Save_Backup_File;
                        }

                        break;
                    case CAModuleLibrary.CAModuleError.CAMod_E_Root_Module_Validation:
                        e.Result = Strings.SignerModule_Error_Root_Module_Validation;
                        break;
                    case CAModuleLibrary.CAModuleError.CAMod_E_Signer_Module_Validation:
                        e.Result = Strings.SignerModule_Error_Signer_Module_Validation;
                        break;
                    default:
                        e.Result = Strings.SignerModule_Error_Signer_Module_Validation;
                        break;
                }
            }
            catch (Exception)
            {
                e.Result = Strings.SignerModule_Error_Save_Backup_File;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
        }

        private void SaveBackupFileCompleted(Object sender, RunWorkerCompletedEventArgs e)
        {
            if ((String)e.Result == Strings.SignerModule_Successful_Save_Backup_File)
            {
                App.MainApp.ShowMessageBox((String)e.Result);
            }
            else
            {
                App.MainApp.ShowMessageBoxError((String)e.Result);
            }
        }

        #endregion // Save Backup File Private

        #region Save Source Code Private

        private void SaveSourceCodeFilesDoWork(Object sender, DoWorkEventArgs e)
        {
            int status = CAModuleLibrary.CAModuleError.CAMod_E_Error;
            CAModuleLibrary.CAModule.HCFileBuffers signerFilebuffer = null;
            CAModuleLibrary.CAModule.HCFileBuffers certdefdataFilebuffer = null;
            CAModuleLibrary.CAModule.HCFileBuffers appPublickeyFilebuffer = null;

            try
            {
                status = CheckValidModules();

                switch (status)
                {
                    case CAModuleLibrary.CAModuleError.CAMod_E_Success:

                        signerFilebuffer = new CAModuleLibrary.CAModule.HCFileBuffers();
                        certdefdataFilebuffer = new CAModuleLibrary.CAModule.HCFileBuffers();
                        appPublickeyFilebuffer = new CAModuleLibrary.CAModule.HCFileBuffers();

                        // Provision data needs both devices. The certificate definition step runs
                        // only if that call succeeded, and files are written only when both
                        // succeed.
                        status = CAModuleLibrary.CAModule.GetProvisionDataFromRoot(SignerModules[0], RootModules[0], signerFilebuffer);

                        if (status == CAModuleLibrary.CAModuleError.CAMod_E_Success)
                        {
                            status = CAModuleLibrary.CAModule.GetCertDefData(SignerModules[0], certdefdataFilebuffer, appPublickeyFilebuffer);
                        }

                        if (status == CAModuleLibrary.CAModuleError.CAMod_E_Success)
                        {
                            // Six files result: a .c and a .h for each of the three buffers, named
                            // after each buffer's fileName inside the chosen folder. An exception
                            // partway leaves the files already written and reports the export
                            // error.
                            SaveSourceCodeFile(Path.Combine((String)e.Argument, signerFilebuffer.fileName + ".c"), signerFilebuffer.cFileContents);
                            SaveSourceCodeFile(Path.Combine((String)e.Argument, signerFilebuffer.fileName + ".h"), signerFilebuffer.hFileContents);

                            SaveSourceCodeFile(Path.Combine((String)e.Argument, certdefdataFilebuffer.fileName + ".c"), certdefdataFilebuffer.cFileContents);
                            SaveSourceCodeFile(Path.Combine((String)e.Argument, certdefdataFilebuffer.fileName + ".h"), certdefdataFilebuffer.hFileContents);

                            SaveSourceCodeFile(Path.Combine((String)e.Argument, appPublickeyFilebuffer.fileName + ".c"), appPublickeyFilebuffer.cFileContents);
                            SaveSourceCodeFile(Path.Combine((String)e.Argument, appPublickeyFilebuffer.fileName + ".h"), appPublickeyFilebuffer.hFileContents);

                            e.Result = Strings.SignerModule_Successful_Save_Source_Code_Files;
                        }
                        else
                        {
                            e.Result = Strings.SignerModule_Error_Save_Source_Code_Files;
                        }

                        break;
                    case CAModuleLibrary.CAModuleError.CAMod_E_Root_Module_Validation:
                        e.Result = Strings.SignerModule_Error_Root_Module_Validation;
                        break;
                    case CAModuleLibrary.CAModuleError.CAMod_E_Signer_Module_Validation:
                        e.Result = Strings.SignerModule_Error_Signer_Module_Validation;
                        break;
                    default:
                        e.Result = Strings.SignerModule_Error_Signer_Module_Validation;
                        break;
                }
            }
            catch (Exception)
            {
                e.Result = Strings.SignerModule_Error_Save_Source_Code_Files;
            }
        }

        private void SaveSourceCodeFilesCompleted(Object sender, RunWorkerCompletedEventArgs e)
        {
            if ((String)e.Result == Strings.SignerModule_Successful_Save_Source_Code_Files)
            {
                App.MainApp.ShowMessageBox((String)e.Result);
            }
            else
            {
                App.MainApp.ShowMessageBoxError((String)e.Result);
            }
        }

        #endregion // Save Source Code Private

        #region Save Certificate File Private

        private void SaveCertificateFileDoWork(Object sender, DoWorkEventArgs e)
        {
            int status = CAModuleLibrary.CAModuleError.CAMod_E_Error;
            byte[] signerCert = null;
            UInt32 signerCertSize = 0;
            FileStream fileStream = null;
            BinaryWriter binaryWriter = null;

            try
            {
                status = CheckValidModules();

                switch (status)
                {
                    case CAModuleLibrary.CAModuleError.CAMod_E_Success:

                        // The buffer holds MaxCertificateSize bytes, and its length is passed by
                        // ref as the starting size for GetSignerCert.
                        signerCert = new byte[CAModuleLibrary.CAModule.MaxCertificateSize];
                        signerCertSize = (UInt32)signerCert.Length;

                        status = CAModuleLibrary.CAModule.GetSignerCert(SignerModules[0], signerCert, ref signerCertSize);

                        if (status == CAModuleLibrary.CAModuleError.CAMod_E_Success)
                        {
                            fileStream = new FileStream((String)e.Argument, FileMode.Create, FileAccess.Write);
                            binaryWriter = new BinaryWriter(fileStream);
                            // Math.Min caps the write at the buffer length, so a reported size
                            // larger than the buffer cannot make Write read past its end.
                            binaryWriter.Write(signerCert, 0, (int)Math.Min(signerCertSize, (UInt32)signerCert.Length));
                            binaryWriter.Close();

                            e.Result = Strings.SignerModule_Successful_Saved_Cert_File;
                        }
                        else
                        {
                            e.Result = Strings.SignerModule_Error_Save_Cert_File;
                        }

                        break;
                    case CAModuleLibrary.CAModuleError.CAMod_E_Root_Module_Validation:
                        e.Result = Strings.SignerModule_Error_Root_Module_Validation;
                        break;
                    case CAModuleLibrary.CAModuleError.CAMod_E_Signer_Module_Validation:
                        e.Result = Strings.SignerModule_Error_Signer_Module_Validation;
                        break;
                    default:
                        e.Result = Strings.SignerModule_Error_Signer_Module_Validation;
                        break;
                }
            }
            catch (Exception)
            {
                e.Result = Strings.SignerModule_Error_Save_Cert_File;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
        }

        private void SaveCertificateFileCompleted(Object sender, RunWorkerCompletedEventArgs e)
        {
            if ((String)e.Result == Strings.SignerModule_Successful_Saved_Cert_File)
            {
                App.MainApp.ShowMessageBox((String)e.Result);
            }
            else
            {
                App.MainApp.ShowMessageBoxError((String)e.Result);
            }
        }

        #endregion // Save Certificate File Private

        #region Update Password Private

        private void UpdatePasswordDoWork(Object sender, DoWorkEventArgs e)
        {
            int status = CAModuleLibrary.CAModuleError.CAMod_E_Error;
            
            try
            {
                status = CheckValidModules();

                switch (status)                {

                    case CAModuleLibrary.CAModuleError.CAMod_E_Success:

                        // Both the signer and the root are passed to ChangeSignerPassword, with
                        // the new password as plain text from GetPassword.
                        status = CAModuleLibrary.CAModule.ChangeSignerPassword(SignerModules[0], RootModules[0], GetPassword(SignerPassword));

                        if (status == CAModuleLibrary.CAModuleError.CAMod_E_Success)
                        {
                            e.Result = Strings.SignerModule_Successful_Update_Password;
                        }
                        else
                        {
                            e.Result = Strings.SignerModule_Error_Update_Password;
                        }

                        break;
                    case CAModuleLibrary.CAModuleError.CAMod_E_Root_Module_Validation:
                        e.Result = Strings.SignerModule_Error_Root_Module_Validation;
                        break;
                    case CAModuleLibrary.CAModuleError.CAMod_E_Signer_Module_Validation:
                        e.Result = Strings.SignerModule_Error_Signer_Module_Validation;
                        break;
                    default:
                        e.Result = Strings.SignerModule_Error_Signer_Module_Validation;
                        break;
                }
            }
            catch (Exception)
            {
                e.Result = Strings.SignerModule_Error_Update_Password;
            }
        }

        private void UpdatePasswordCompleted(Object sender, RunWorkerCompletedEventArgs e)
        {
            if ((String)e.Result == Strings.SignerModule_Successful_Update_Password)
            {
                App.MainApp.ShowMessageBox((String)e.Result);
            }
            else
            {
                App.MainApp.ShowMessageBoxError((String)e.Result);
            }
        }

        #endregion // Update Password Private

        #region Private methods

        /// <summary>
        /// Queues an empty delegate at Background priority and waits for it. Background ranks below
        /// input and render, so the call returns only after pending work of those priorities has
        /// run, which keeps the UI responsive in the busy-wait loops.
        /// </summary>
        private void ProcessEvents()
        {
            Application.Current.Dispatcher.Invoke(
                DispatcherPriority.Background,
                new Action(delegate { }));
        }
        
        /// <summary>
        /// Restores every field to its start-up state. The notifying setters here make Pages create
        /// page models if none exist. Nulling modulePages afterwards discards those, so
        /// Pages[WelcomePage] builds a fresh set and becomes the current page.
        /// </summary>
        private void ResetApplication()
        {
            rootModuleFound = false;
            // Fresh one-slot arrays of empty Module objects give enumeration objects to fill and
            // drop earlier device data.
            RootModules = new CAModuleLibrary.CAModule.Module[SupportedNumberRootModules];

            for (int index = 0; index < RootModules.Length; index++)
            {
                RootModules[index] = new CAModuleLibrary.CAModule.Module();
            }

            signerModuleFound = false;
            SignerModules = new CAModuleLibrary.CAModule.Module[SupportedNumberSignerModules];

            for (int index = 0; index < SignerModules.Length; index++)
            {
                SignerModules[index] = new CAModuleLibrary.CAModule.Module();
            }

            SignerFullConfig = new CAModuleLibrary.CAModule.SignerModuleConfig();
            SignerBackup = new CAModuleLibrary.CAModule.SignerBackup();

            IsSignerSigningLimitEnabled = true;
            SignerModuleInformation = String.Empty;
            RootModuleInformation = String.Empty;

            ModuleNameUpdated = false;
            IsBackupFileLoaded = false;
            ModuleName = String.Empty;
            SignerCommonName = Strings.SignerModule_Example_Signer_Common_Name_Text;
            DeviceCommonName = Strings.SignerModule_Example_Device_Common_Name_Text;
            
            SignerPassword = new SecureString();
            SignerConfirmPassword = new SecureString();
            
            // Written to the field rather than the property, so no page notification is raised for
            // the limit.
            signerSigningLimit = CAModuleLibrary.CAModule.MaxSigningLimit;
            SignerExpiration = 0;
            DeviceExpiration = 0;
            
            DialogInitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            modulePages = null;
            CurrentPage = Pages[WelcomePage];

            // Announces the derived properties after the page switch so bound controls read them
            // again.
            RaisePropertyChanged(() => CanMoveToPreviousPage);
            RaisePropertyChanged(() => CanMoveToNextPage);
            RaisePropertyChanged(() => IsSeparatorVisible);
        }

        /// <summary>
        /// Copies the counts to the ref parameters only on success. On failure the caller's values
        /// stay as they were, which is 0 in both callers.
        /// </summary>
        private int CheckNumberModules(ref UInt32 rootModules, ref UInt32 signerModules)
        {
            uint numRootModules = 0;
            uint numSignerModules = 0;
            int status = CAModuleLibrary.CAModuleError.CAMod_E_Error;

            status = CAModuleLibrary.CAModule.GetNumModules(ref numRootModules, ref numSignerModules);

            if (status == CAModuleLibrary.CAModuleError.CAMod_E_Success)
            {
                rootModules = numRootModules;
                signerModules = numSignerModules;
            }

            return status;
        }

        /// <summary>
        /// Enumerates the connected devices again into fresh arrays and compares their serial
        /// numbers with those captured by UsbDeviceChanged. Work is refused if a device was swapped
        /// since it was detected. The signer is checked first: a wrong or missing signer returns
        /// CAMod_E_Signer_Module_Validation even when the root is also wrong, and the root is only
        /// queried when exactly one signer was found. Example: the same signer with a different
        /// root gives CAMod_E_Root_Module_Validation. When both match, the last library status is
        /// returned, which is then CAMod_E_Success.
        /// </summary>
        int CheckValidModules()
        {
            int status = CAModuleLibrary.CAModuleError.CAMod_E_Error;
            uint numRootModules = 0;
            uint numSignerModules = 0;
            // These local arrays shadow the fields, so enumerating again never overwrites the
            // modules captured at detection; the stored and fresh copies are then compared.
            CAModuleLibrary.CAModule.Module[] rootModules = new CAModuleLibrary.CAModule.Module[SupportedNumberRootModules];
            CAModuleLibrary.CAModule.Module[] signerModules = new CAModuleLibrary.CAModule.Module[SupportedNumberSignerModules];
            bool isRightRootModule = false;
            bool isRightSignerModule = false;

            for (int index = 0; index < rootModules.Length; index++)
            {
                rootModules[index] = new CAModuleLibrary.CAModule.Module();
            }

            for (int index = 0; index < signerModules.Length; index++)
            {
                signerModules[index] = new CAModuleLibrary.CAModule.Module();
            }

            status = CheckNumberModules(ref numRootModules, ref numSignerModules);

            if (status == CAModuleLibrary.CAModuleError.CAMod_E_Success)
            {
                // Also needs signerModuleFound from detection, and likewise rootModuleFound for
                // the root, so a device that detection did not record fails validation even while
                // attached.
                if (signerModuleFound && numSignerModules == SupportedNumberSignerModules)
                {
                    numSignerModules = (uint)signerModules.Length;
                    status = CAModuleLibrary.CAModule.GetSignerModules(signerModules, ref numSignerModules);

                    if (status == CAModuleLibrary.CAModuleError.CAMod_E_Success)
                    {
                        isRightSignerModule = CompareModules(SignerModules[0], signerModules[0]);
                    }
                    
                    if (rootModuleFound && numRootModules == SupportedNumberRootModules)
                    {
                        numRootModules = (uint)rootModules.Length;
                        status = CAModuleLibrary.CAModule.GetRootModules(rootModules, ref numRootModules);

                        if (status == CAModuleLibrary.CAModuleError.CAMod_E_Success)
                        {
                            isRightRootModule = CompareModules(RootModules[0], rootModules[0]);
                        }
                    }
                }
            }

            if (!isRightSignerModule)
            {
                return CAModuleLibrary.CAModuleError.CAMod_E_Signer_Module_Validation;
            }
            
            if (!isRightRootModule)
            {
                return CAModuleLibrary.CAModuleError.CAMod_E_Root_Module_Validation;
            }

            return status;
        }

        bool CompareModules(CAModuleLibrary.CAModule.Module first, CAModuleLibrary.CAModule.Module second)
        {
            // Structural comparison matches serials by content, so the stored and freshly
            // enumerated copies are equal when they carry the same serial, even though they are
            // different objects.
            return StructuralComparisons.StructuralEqualityComparer.Equals(first.moduleSN, second.moduleSN);
        }

        private String GetPassword(SecureString secure)
        {
            // The secret is copied to an unmanaged buffer and turned into a managed string, and
            // the buffer is zeroed before it is freed. The result is an ordinary managed string,
            // and an empty SecureString gives an empty string.
            IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(secure);
            String str = Marshal.PtrToStringUni(ptr);
            Marshal.ZeroFreeGlobalAllocUnicode(ptr);

            return str;
        }
        
        /// <summary>
        /// Writes data as ASCII bytes, and Encoding.ASCII turns any character outside ASCII into
        /// '?'. FileMode.Create truncates an existing file. The finally block closes the stream
        /// when Write throws, and the exception still reaches SaveSourceCodeFilesDoWork.
        /// </summary>
        private void SaveSourceCodeFile(String fileName, String data)
        {
            FileStream fileStream = null;
            BinaryWriter binaryWriter = null;

            try
            {
                fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
                binaryWriter = new BinaryWriter(fileStream);
                binaryWriter.Write(Encoding.ASCII.GetBytes(data));
                binaryWriter.Close();
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
        }

        #endregion // Private methods

        /// <summary>
        /// The Add order fixes each page's index and must match WelcomePage, InformationPage,
        /// NotConfiguredPage and ConfiguredPage. Each page model receives this view model in its
        /// constructor.
        /// </summary>
        private void CreateModulePages()
        {
            List<WizardPageViewModelBase> pages = new List<WizardPageViewModelBase>();

            pages.Add(new WelcomePageViewModel(this));
            pages.Add(new InformationPageViewModel(this));
            pages.Add(new NotConfiguredPageViewModel(this));
            pages.Add(new ConfiguredPageViewModel(this));

            modulePages = new ReadOnlyCollection<WizardPageViewModelBase>(pages);
        }
    }
}
