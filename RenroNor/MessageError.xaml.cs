/*
 * Shows an error message in a window without a title-bar system menu, and records which of three
 * buttons the user pressed. The caller sets the title and text with ShowMessage before showing the
 * window, then reads MessageErrorResult after it closes. The shared click handler stores the
 * choice and closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RenroNor
{
    /// <summary>
    /// MessageError.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MessageError : Window
    {
        public enum Result { Continue, AllContinue, Abort }
        /// <summary>
        /// Starts as Continue, the enum's default, so a window closed by any means other than the
        /// three buttons reports Continue.
        /// </summary>
        private Result mMessageErrorResult;
        public Result MessageErrorResult { get { return mMessageErrorResult; } }
        
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x00080000;

        internal static class NativeMethods
        {
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        }
        /// <summary>
        /// Runs once the Win32 handle exists; clearing WS_SYSMENU from the window style removes the
        /// title-bar system menu and its close button.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var currentStyle = NativeMethods.GetWindowLong(hwnd, GWL_STYLE);
            currentStyle = (currentStyle & ~WS_SYSMENU);
            NativeMethods.SetWindowLong(hwnd, GWL_STYLE, currentStyle);
        }


        public MessageError()
        {
            InitializeComponent();
        }

        private void button_Close_Click(object sender, RoutedEventArgs e)
        {
            // The cast throws if anything other than a Button raises this handler.
            Button btn = (Button)sender;
            if (btn == button_Continue)
                mMessageErrorResult = Result.Continue;
            if (btn == button_AllContinue)
                mMessageErrorResult = Result.AllContinue;
            if (btn == button_Abort)
                mMessageErrorResult = Result.Abort;

            this.Close();
        }

        public void ShowMessage(string Title, string Message)
        {
            this.Title = Title;
            // Startup location only takes effect if it is set before the window is shown.
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            textBlock_Message.Text = Message;
        }
    }
}
