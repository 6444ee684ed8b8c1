/*
 * Code-behind for the welcome page; it only loads the layout defined in XAML.
 */
using System.Windows.Controls;

namespace SignerModule.Views
{
    public partial class WelcomePageView : UserControl
    {
        public WelcomePageView()
        {
            InitializeComponent();
        }
    }
}
