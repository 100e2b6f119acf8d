/*
 * Shows a progress dialog with two bars, one for the current item's progress and one for the
 * overall count, plus a message and an optional Cancel button. ShowMessage sets the title, both
 * maxima and the zero texts, and leaves both bars indeterminate. Each UpdateMessage call then
 * makes the bars determinate and fills in their values. Removing the system menu and tracking
 * IsCancel work as in the plain status dialog.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RenroNor
{
    /// <summary>
    /// MessageStatusProgress.xaml の相互作用ロジック
    /// </summary>
    public partial class MessageStatusProgress : Window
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


        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var handle = new WindowInteropHelper(this).Handle;

            int style = NativeMethods.GetWindowLong(handle, GWL_STYLE);

            style = style & ~WS_SYSMENU;

            NativeMethods.SetWindowLong(handle, GWL_STYLE, style);
        }

        public MessageStatusProgress(bool Cancel)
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


        public void ShowMessage(string Title, string Message, int Max, int AllMax)
        {
            this.Title = Title;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            textBlock_Message.Text = Message;

            Status_Progress.IsIndeterminate = true;
            Status_Progress.Maximum = Max;
            Status_Progress.Visibility = Visibility.Visible;

            textBlock_Progress_State.Text = "0 % ";

            Status_Progress_All.IsIndeterminate = true;
            Status_Progress_All.Maximum = AllMax;
            Status_Progress_All.Visibility = Visibility.Visible;

            textBlock_Progress_State_All.Text = "0 / " + Status_Progress_All.Maximum.ToString();
        }

        /// <summary>
        /// A negative argument keeps the current setting: Max or AllMax of -1 keeps the previous
        /// maximum, and AllValue of -1 leaves the overall bar's value and its text unchanged,
        /// although that bar still becomes determinate.
        /// </summary>
        public void UpdateMessage(string Message, int Value, int AllValue = -1, int Max = -1, int AllMax = -1)
        {
            if (Max > -1)
            {
                Status_Progress.Maximum = Max;
            }
            textBlock_Message.Text = Message;
            Status_Progress.IsIndeterminate = false;
            Status_Progress.Value = Value;
            Status_Progress.Visibility = Visibility.Visible;

            // Maximum is a double, so the division is not truncated: Value 30 with Maximum 120
            // gives 0.25 × 100 = 25 and shows "25 % ". A new Max is applied above first, so the
            // percentage uses it.
            textBlock_Progress_State.Text = ((int)(Value / Status_Progress.Maximum * 100)).ToString() + " % ";

            if (AllMax > -1)
            {
                Status_Progress_All.Maximum = AllMax;
            }
            Status_Progress_All.IsIndeterminate = false;
            if (AllValue > -1)
            {
                Status_Progress_All.Value = AllValue;
                textBlock_Progress_State_All.Text = AllValue.ToString() + " / " + Status_Progress_All.Maximum.ToString();
            }
            Status_Progress_All.Visibility = Visibility.Visible;
        }
    }
}
