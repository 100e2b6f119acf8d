/*
 * Shows a progress window: ShowMessage sets the title, message and maximum and starts an
 * indeterminate bar, then each UpdateMessage call switches to a determinate bar with count and
 * percentage. Cancel only sets IsCancel for callers to poll.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenroNor.control
{
    /// <summary>
    /// ProgressMessage.xaml 的交互逻辑
    /// </summary>
    public partial class ProgressMessage : Window
    {
        /// <summary>
        /// Set only by the Cancel button; nothing here closes the window or resets it.
        /// </summary>
        public bool IsCancel = false;

        public ProgressMessage()
        {
            InitializeComponent();
        }

        // 取消
        private void button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            IsCancel = true;
        }

        public void ShowMessage(string Title, string Message, int Max)
        {
            this.Title = Title;
            textBlock_Message.Text = Message;
            progressBar_State.IsIndeterminate = true;
            progressBar_State.Maximum = Max;

            textBlock_ProgressRate.Text = "0%";
            textBlock_ProgressState.Text = string.Format("0/{0}", Max);
        }

        public void UpdateMessage(string Message, int Num)
        {
            // A null or empty message keeps the previous text.
            if (!string.IsNullOrEmpty(Message))
            {
                textBlock_Message.Text = Message;
            }
            // Maximum is a double, so the division is not integer division: Num 3 of Max 8 gives
            // 37.5, truncated to 37.
            var rate = (int)(Num / progressBar_State.Maximum * 100);
            progressBar_State.IsIndeterminate = false;
            progressBar_State.Value = Num;

            textBlock_ProgressRate.Text = rate.ToString() + "%";
            textBlock_ProgressState.Text = string.Format("{0}/{1}", Num, progressBar_State.Maximum.ToString());
        }
    }
}
