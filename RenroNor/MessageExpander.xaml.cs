/*
 * Shows a message with an expandable details section and up to three buttons, with labels and a
 * button count the caller chooses, then records which button closed the window. Callers configure
 * it through SetMessage and SetButton before showing it, and read MessageExpanderResult afterward.
 * As in the error dialog, the window-style hook removes the title-bar system menu, so the buttons
 * are the intended way to close the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RenroNor
{
    /// <summary>
    /// MessageExpander.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MessageExpander : Window
    {

        public enum Result { Btn1, Btn2, Btn3 }
        
        
        /// <summary>
        /// Defaults to Btn1, so if the window closes without a button press, the result reads as
        /// the first button.
        /// </summary>
        private Result mMessageExpanderResult;
        public Result MessageExpanderResult { get { return mMessageExpanderResult; } }
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x00080000;

        internal static class NativeMethods
        {
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        }
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var currentStyle = NativeMethods.GetWindowLong(hwnd, GWL_STYLE);
            currentStyle = (currentStyle & ~WS_SYSMENU);
            NativeMethods.SetWindowLong(hwnd, GWL_STYLE, currentStyle);
        }


        public MessageExpander()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// Shared by all three buttons; a sender matching none of them leaves the result unchanged,
        /// but the window still closes.
        /// </summary>
        private void button_Close_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;

            if (btn == button1)
            {
                mMessageExpanderResult = Result.Btn1;
            }
            else if (btn == button2)
            {
                mMessageExpanderResult = Result.Btn2;
            }
            else if (btn == button3)
            {
                mMessageExpanderResult = Result.Btn3;
            }
            this.Close();
        }

        /// <summary>
        /// A null or empty label keeps the button's existing content. ButtonNum only hides buttons
        /// from the end: 1 keeps button1 alone, 2 keeps buttons 1 and 2, and any other value, such
        /// as 3 or 0, leaves all three visible. Collapsed also frees their layout space, and
        /// nothing here makes a button visible again.
        /// </summary>
        public void SetButton(int ButtonNum, string Button1Content, string Button2Content, string Button3Content)
        {
            if (!string.IsNullOrEmpty(Button1Content))
            {
                button1.Content = Button1Content;
            }
            if (!string.IsNullOrEmpty(Button2Content))
            {
                button2.Content = Button2Content;
            }
            if (!string.IsNullOrEmpty(Button3Content))
            {
                button3.Content = Button3Content;
            }

            if (ButtonNum == 1)
            {
                button2.Visibility = System.Windows.Visibility.Collapsed;
                button3.Visibility = System.Windows.Visibility.Collapsed;
            }

            if(ButtonNum == 2)
            {
                button3.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        public void SetMessage(string Title, string Message, string ExpanderHeader, string ExpanderMessage)
        {
            this.Title = Title;
            // Startup location only matters if it is set before the window is shown.
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            textBlock_Message.Text = Message;
            expander_Content.Header = ExpanderHeader;
            textBox_Expander.Text = ExpanderMessage;
        }
    }
}
