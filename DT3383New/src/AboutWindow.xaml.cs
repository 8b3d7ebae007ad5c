/*
 * Sets up the About window and fills its two labels with the running application's product name
 * and version.
 */
namespace DT_3383New
{
  using System.Windows;
  using System.Windows.Controls;

  public partial class AboutWindow
  {
    public AboutWindow()
    {
      this.InitializeComponent();
      
      this.lblName.Content = System.Windows.Forms.Application.ProductName;
      this.lblVersion.Content = System.Windows.Forms.Application.ProductVersion;
    }
  }
}
