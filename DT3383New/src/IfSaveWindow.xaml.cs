/*
 * A yes/no dialog: each button sets DialogResult, which closes a window opened with ShowDialog and
 * returns true for Yes and false for No.
 */
using System.Windows;

namespace DT_3383New
{
    /// <summary>
    /// IfSaveWindow.xaml 的交互逻辑
    /// </summary>
    public partial class IfSaveWindow : Window
    {
        public IfSaveWindow()
        {
            InitializeComponent();
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
