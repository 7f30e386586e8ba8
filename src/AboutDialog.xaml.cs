using System.Windows;

namespace EBEditor
{
    /// <summary>
    /// The version dialog: the program's title and the build text handed in by MainWindow.
    /// </summary>
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();
        }

        private void btn_ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
