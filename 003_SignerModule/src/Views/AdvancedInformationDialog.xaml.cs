using System.Windows;

namespace SignerModule.Views
{
    /// <summary>
    /// The advanced configuration dialog; its DataContext is the information page's view model.
    /// </summary>
    public partial class AdvancedInformationDialog : Window
    {
        public AdvancedInformationDialog()
        {
            InitializeComponent();
        }

        // Shows the dialog modally over the main window and returns its result.
        public bool? ShowModalDialog()
        {
            Owner = Application.Current.MainWindow;
            return ShowDialog();
        }
    }
}
