using System.Windows;
using System.Windows.Controls;
using SignerModule.ViewModels;

namespace SignerModule.Views
{
    /// <summary>
    /// A PasswordBox can't be bound, so its changes hand the secure password to the view model.
    /// </summary>
    public partial class InformationPageView : UserControl
    {
        public InformationPageView()
        {
            InitializeComponent();
        }

        private void SignerPasswordChanged(object sender, RoutedEventArgs e)
        {
            ((InformationPageViewModel)DataContext).SignerPassword = ((PasswordBox)sender).SecurePassword;
        }

        private void SignerConfirmPasswordChanged(object sender, RoutedEventArgs e)
        {
            ((InformationPageViewModel)DataContext).SignerConfirmPassword = ((PasswordBox)sender).SecurePassword;
        }
    }
}
