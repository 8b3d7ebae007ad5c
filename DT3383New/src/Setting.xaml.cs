using System.Windows;

namespace DT_3383New
{
    /// <summary>
    /// Setting.xaml 的交互逻辑
    /// </summary>
    public partial class Setting : Window
    {
        public Setting()
        {
            InitializeComponent();
            txtSamplingRate.Text = new xmlConfig().ReadConfig("SamplingRateSec");
        }

        /// <summary>
        /// MainWindow sets the sampling timer to this many seconds times 1000, which must be a
        /// positive int, so anything else is refused and nothing is saved.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            int seconds;
            if (!int.TryParse(txtSamplingRate.Text, out seconds) || seconds < 1 || seconds > int.MaxValue / 1000)
            {
                MessageBox.Show(this.FindResource("msgSamplingRate").ToString());
                return;
            }
            new xmlConfig().WriteConfig("SamplingRateSec", seconds.ToString());
            DialogResult = true;
        }
    }
}
