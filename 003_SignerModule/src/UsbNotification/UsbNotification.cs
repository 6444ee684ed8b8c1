using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;

namespace SignerModule.UsbNotification
{
    /// <summary>
    /// Carries no device details, so handlers cannot tell which device changed.
    /// </summary>
    public class UsbDeviceEventArgs : EventArgs
    {
    }
    
    /// <summary>
    /// Exposes events that can be subscribed to
    /// for notifications of any USB devices that are plugged into or removed from the machine
    /// </summary>
    public static class UsbNotification
    {
        public delegate void UsbDeviceEventHandler(object sender, UsbDeviceEventArgs e);


        #region DBT Defines
        /// <summary>
        /// device type
        /// </summary>
        private enum DbtDevTyp : uint
        {
            DBT_DEVTYP_OEM = 0x00000000,  // oem-defined device type
            DBT_DEVTYP_VOLUME = 0x00000002,  // drive volume
            DBT_DEVTYP_PORT = 0x00000003,  // serial, parallel
            DBT_DEVTYP_DEVICEINTERFACE = 0x00000005,  // device interface class
            DBT_DEVTYP_HANDLE = 0x00000006,  // file system handle
        }

        /// <summary>
        /// device events
        /// </summary>
        private enum DbtDevice : uint
        {
            DBT_DEVNODES_CHANGED = 0x0007,
            DBT_DEVICEARRIVAL = 0x8000,
            DBT_DEVICEQUERYREMOVE = 0x8001,
            DBT_DEVICEQUERYREMOVEFAILED = 0x8002,
            DBT_DEVICEREMOVEPENDING = 0x8003,
            DBT_DEVICEREMOVECOMPLETE = 0x8004,
            DBT_DEVICETYPESPECIFIC = 0x8005,
        }

        /// <summary>
        /// interface guid
        /// </summary>
        private static readonly Guid GuidDevinterfaceUSBDevice = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED"); // USB devices


        /// <summary>
        /// class for detecting devices
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class DEV_BROADCAST_DEVICEINTERFACE
        {
            internal int dbcc_size;
            internal int dbcc_devicetype;
            internal int dbcc_reserved;
            internal Guid dbcc_classguid;
            internal short dbcc_name;
        }

        /// <summary>
        /// for detecting when the devices have been changed
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;

        #endregion

        #region Set up Device notification

        public static event UsbDeviceEventHandler UsbDeviceInserted;
        public static event UsbDeviceEventHandler UsbDeviceRemoved;

        /// <summary>
        /// Only one registration is held; registering again replaces the stored handle.
        /// </summary>
        private static IntPtr notificationHandle = IntPtr.Zero;

        /// <summary>
        /// Registers a window to receive notifications when USB devices are plugged or unplugged.
        /// </summary>
        /// <param name="windowHandle">Handle to the window receiving notifications.</param>
        public static void RegisterUsbDeviceNotification(IntPtr windowHandle)
        {
            // Filtering by device interface type and the USB interface class GUID limits
            // notifications to USB device interfaces.
            DEV_BROADCAST_DEVICEINTERFACE dbi = new DEV_BROADCAST_DEVICEINTERFACE
            {
                dbcc_devicetype = (int)DbtDevTyp.DBT_DEVTYP_DEVICEINTERFACE,
                dbcc_reserved = 0,
                dbcc_classguid = GuidDevinterfaceUSBDevice,
                dbcc_name = 0
            };

            // dbcc_size must equal the marshaled size of the structure before it is copied,
            // because that is the size the buffer is allocated with.
            dbi.dbcc_size = Marshal.SizeOf(dbi);
            IntPtr buffer = Marshal.AllocHGlobal(dbi.dbcc_size);
            Marshal.StructureToPtr(dbi, buffer, true);

            // Flags value 0 marks the recipient as a window handle, so notifications arrive as
            // WM_DEVICECHANGE messages to that window.
            notificationHandle = RegisterDeviceNotification(windowHandle, buffer, 0);
            // The filter is copied by the call, so the buffer is freed once it returns.
            Marshal.FreeHGlobal(buffer);
        }
        #endregion

        #region Unregister
        /// <summary>
        /// Unregisters the window for USB device notifications
        /// </summary>
        public static void UnregisterUsbDeviceNotification()
        {
            UnregisterDeviceNotification(notificationHandle);
            notificationHandle = IntPtr.Zero;
        }

        #endregion

        #region PInvoke Declarations
        /// <summary>
        /// devices events using PInvoke
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr RegisterDeviceNotification(IntPtr Recipient, IntPtr NotificationFilter, Int32 Flags);

        /// <summary>
        /// PInvoke
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool UnregisterDeviceNotification(IntPtr Handle);

        #endregion

        #region WndProc

        /// <summary>
        /// Message handling method that must be called from the window's message hook.
        /// </summary>
        public static void ProcessWindowsMessage(int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Other messages stay unhandled, so WPF's default window processing still runs for
            // them.
            handled = false;

            if (message != WM_DEVICECHANGE)
                return;

            UsbDeviceEventArgs eventArgs = new UsbDeviceEventArgs();
            // Only arrival and remove-complete are acted on; every other device-change code leaves
            // handled false.
            switch (wParam.ToInt32())
            {


                case (int)DbtDevice.DBT_DEVICEARRIVAL:
                    // This runs on the thread that pumps the window's messages, so the window
                    // stops responding for these 200 ms.
                    Thread.Sleep(200); //wait for the drive to be recognized by device driver. 
                    // The event is raised without a null check, so a handler must be attached
                    // before messages arrive.
                    UsbDeviceInserted(App.MainApp, eventArgs);
                    handled = true;
                    break;


                case (int)DbtDevice.DBT_DEVICEREMOVECOMPLETE:
                    UsbDeviceRemoved(App.MainApp, eventArgs);
                    handled = true;
                    break;
            }
        }

        #endregion
    }
}
