/*
 * Welcome page view model that hands the shared SignerModuleViewModel's module texts and
 * visibility flags to the page's bindings. It stores no values of its own: every getter reads
 * through on each call. The view therefore refreshes only when PropertyChanged is raised on this
 * page for the matching name, which another view model can do through RaisePropertyChanged.
 */
using System;
using System.Windows;

namespace SignerModule.ViewModels
{
    /// <summary>
    /// ViewModel for welcome page of SignerModule functionality.
    /// Shows the inserted modules.
    /// </summary>
    public class WelcomePageViewModel : WizardPageViewModelBase
    {
        #region ViewModel Variables

        /// <summary>
        /// The shared wizard view model that every property below delegates to; if the constructor
        /// is given null, the first binding read throws.
        /// </summary>
        private SignerModuleViewModel signerModuleViewModel;

        #endregion

        #region Constructor

        public WelcomePageViewModel(SignerModuleViewModel signerModule)
        {
            this.signerModuleViewModel = signerModule;
        }

        #endregion

        #region Properties

        public string SignerModuleInformation
        {
            get { return this.signerModuleViewModel.SignerModuleInformation; }
        }

        public string RootModuleInformation
        {
            get { return this.signerModuleViewModel.RootModuleInformation; }
        }

        public Visibility IsSignerModuleInserted
        {
            get { return this.signerModuleViewModel.IsSignerModuleInserted; }
        }

        public Visibility IsSignerModuleNotInserted
        {
            get { return this.signerModuleViewModel.IsSignerModuleNotInserted; }
        }

        public Visibility IsRootModuleInserted
        {
            get { return this.signerModuleViewModel.IsRootModuleInserted; }
        }

        public Visibility IsRootModuleNotInserted
        {
            get { return this.signerModuleViewModel.IsRootModuleNotInserted; }
        }

        /// <summary>
        /// Turns the shared bool into a Visibility.
        /// </summary>
        public Visibility IsPressNextTextVisible
        {
            get
            {
                if (this.signerModuleViewModel.IsPressNextTextVisible == true)
                {
                    return Visibility.Visible;
                }
                else
                {
                    // Hidden rather than Collapsed, so the text keeps its layout space while
                    // invisible.
                    return Visibility.Hidden;
                }
            }
        }

        #endregion
    }
}
