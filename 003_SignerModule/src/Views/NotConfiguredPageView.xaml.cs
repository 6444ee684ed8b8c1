/*
 * Code-behind for the not-configured page; it only loads the layout defined in XAML.
 */
using System.Windows.Controls;

namespace SignerModule.Views
{
    public partial class NotConfiguredPageView : UserControl
    {
        public NotConfiguredPageView()
        {
            InitializeComponent();
        }
    }
}
