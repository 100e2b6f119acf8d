/*
 * Shows a status dialog with a title, a message text and an optional Cancel button. Pass the
 * cancel flag to the constructor, call ShowMessage to set the title, centring and text, then call
 * UpdateMessage to replace the text; IsCancel turns true only when Cancel closes the window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RenroNor
{
    /// <summary>
    /// MessageStatus.xaml の相互作用ロジック
    /// </summary>
    public partial class MessageStatus : Window
    {
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x00080000;

        internal static class NativeMethods
        {
            [DllImport("user32.dll")]
            public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

            [DllImport("user32.dll")]
            public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        }

        public bool IsCancel { get; set; }


        /// <summary>
        /// The native handle exists only once the source is initialised, so the style is changed
        /// here and not in the constructor; clearing WS_SYSMENU removes the system menu and close
        /// box, so the window cannot be closed from its caption.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var handle = new WindowInteropHelper(this).Handle;

            int style = NativeMethods.GetWindowLong(handle, GWL_STYLE);

            style = style & ~WS_SYSMENU;

            NativeMethods.SetWindowLong(handle, GWL_STYLE, style);
        }

        public MessageStatus(bool Cancel)
        {
            InitializeComponent();
            IsCancel = false;
            if (!Cancel)
            {
                button_Cancel.IsEnabled = false;
            }
        }

        private void button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            IsCancel = true;
            this.Close();
        }


        public void ShowMessage(string Title, string Message)
        {
            this.Title = Title;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            textBlock_Message.Text = Message;
        }

        public void UpdateMessage(string Message)
        {
            textBlock_Message.Text = Message;
        }
    }
}
