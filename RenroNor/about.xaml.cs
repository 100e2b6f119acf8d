using Fluent;
using System;
using System.Windows;
using System.Windows.Controls;

namespace RenroNor
{
    /// <summary>
    /// about.xaml の相互作用ロジック
    /// </summary>
    public partial class About : Window
    {
        public About()
        {
            // InitializeComponent must run first so the named text blocks exist before they are
            // written.
            InitializeComponent();
            System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            // If the assembly has no title attribute, GetCustomAttribute returns null and reading
            // Title throws.
            string product = ((System.Reflection.AssemblyTitleAttribute)Attribute.GetCustomAttribute(myAssembly, typeof(System.Reflection.AssemblyTitleAttribute), false)).Title;
            System.Version version = myAssembly.GetName().Version;
            string Version = version.Major.ToString() +"."+ version.Minor.ToString();
            // Appends to whatever heading text the markup already set.
            this.textBlock_about_head.Text += (product + " Ver. " + Version);

            string copyright = ((System.Reflection.AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(myAssembly, typeof(System.Reflection.AssemblyCopyrightAttribute), false)).Copyright;
            this.textBlock_about_CopyRight.Text += copyright;

            // LICENSE.txt
            System.IO.Stream licenseTxtStream = Application.GetResourceStream(new Uri(string.Format("/{0};component/Resources/LICENSE.txt", myAssembly.GetName().Name), UriKind.Relative)).Stream;
            // Reads LICENSE.txt embedded as a resource under Resources; the resource must be
            // included in the build or GetResourceStream fails.
            using (System.IO.StreamReader licenseTxt = new System.IO.StreamReader(licenseTxtStream))
            {
                // Disposing the reader also closes the resource stream.
                textBox_about_license.Text = licenseTxt.ReadToEnd();
            }
        }

        private void button_about_close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
