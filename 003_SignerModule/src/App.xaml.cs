/*
 * Starts the WPF application and offers shared UI helpers: message boxes titled with the program's
 * name, one modeless progress window over the main window, and an application-wide wait cursor.
 * The constructor publishes the instance through the static MainApp so other code can reach these
 * helpers without a reference to the application.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SignerModule.Properties;

namespace SignerModule
{
    /// <summary>
    /// The program's start, and the message boxes, progress window and wait cursor that the view
    /// models use.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Null while no progress window is shown; ShowProgressWindow and HideProgressWindow keep
        /// it that way.
        /// </summary>
        private Window progressWindow = null;

        public App()
        {
            // Set before the main window and its view model are made, since they use it.
            MainApp = this;
        }

        public static App MainApp
        {
            get;
            private set;
        }

        public void ShowMessageBox(String text)
        {
            MessageBox.Show(text, Strings.SignerModule_Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public void ShowMessageBoxError(String text)
        {
            MessageBox.Show(text, Strings.SignerModule_Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void ShowMessageBoxWarning(String text)
        {
            MessageBox.Show(text, Strings.SignerModule_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public MessageBoxResult ShowMessageBoxQuestion(String text)
        {
            // Returns MessageBoxResult.Yes or MessageBoxResult.No, depending on the button the
            // user pressed.
            return MessageBox.Show(text, Strings.SignerModule_Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        public void ShowProgressWindow()
        {
            // While a window is already shown, a further call does nothing, so repeated calls
            // never stack windows.
            if (progressWindow == null)
            {
                progressWindow = new Window();
                progressWindow.Title = Strings.SignerModule_Title;
                progressWindow.Content = new TextBlock { Text = Strings.SignerModule_Processing_Text, Margin = new Thickness(24) };
                progressWindow.SizeToContent = SizeToContent.WidthAndHeight;
                progressWindow.ResizeMode = ResizeMode.NoResize;
                progressWindow.WindowStyle = WindowStyle.ToolWindow;
                progressWindow.ShowInTaskbar = false;
                // Owning the window through MainWindow keeps it above the main window and centres
                // it there. Show is modeless, so the caller's work goes on while it is visible.
                progressWindow.Owner = MainWindow;
                progressWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                progressWindow.Show();
            }
        }

        // Hiding when nothing is shown does nothing.
        public void HideProgressWindow()
        {
            if (progressWindow != null)
            {
                progressWindow.Close();
                progressWindow = null;
            }
        }

        public void EnableWaitCursor(bool enable)
        {
            // The override applies across the whole application until it is cleared; false sets
            // null, which restores each element's own cursor.
            Mouse.OverrideCursor = enable ? Cursors.Wait : null;
        }
    }
}
