using System.Windows;
using System.Windows.Controls;

namespace RenroNor
{
    /// <summary>
    /// AddNode.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class AddNode : Window
    {
        /// <summary>
        /// Only InitializeComponent runs here; OK and Cancel have no handlers wired in this file.
        /// </summary>
        public AddNode()
        {
            InitializeComponent();
        }
    }
}
