/*
 * Hosts the wizard. It sets the top view model as the DataContext, and once the native window
 * handle exists it registers that handle for USB device notifications. It also hooks the message
 * loop so that every Windows message reaches UsbNotification, and it unregisters when the window
 * closes.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using SignerModule.ViewModels;

namespace SignerModule
{
    /// <summary>
    /// The wizard's window: it shows the current page and passes the USB device messages on.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new SignerModuleViewModel();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            HwndSource source = (HwndSource)PresentationSource.FromVisual(this);
            // The handle only exists from OnSourceInitialized on, so registration can't move into
            // the constructor.
            UsbNotification.UsbNotification.RegisterUsbDeviceNotification(source.Handle);
            source.AddHook(WndProc);
        }

        protected override void OnClosed(EventArgs e)
        {
            UsbNotification.UsbNotification.UnregisterUsbDeviceNotification();
            base.OnClosed(e);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            UsbNotification.UsbNotification.ProcessWindowsMessage(msg, wParam, lParam, ref handled);
            // WPF only uses this return value when handled ends up true; here it is always zero.
            return IntPtr.Zero;
        }
    }
}
