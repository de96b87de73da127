/*
 * Proxy dialog whose confirm button sets Setted and hides the window, while cancel only hides it
 * and leaves any earlier Setted value in place. Because the window is hidden rather than closed,
 * the caller can still read its fields and show it again.
 */
namespace LoginQueryTicketPrinting
{
    /// <summary>
    /// ProxySettingWindows.xaml 的交互逻辑
    /// </summary>
    public partial class ProxySettingWindows
    {

        public ProxySettingWindows()
        {
            InitializeComponent();
        }

        public bool Setted
        {
            get;set;
        }

        private void ProxySetting_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Setted = true;
            this.Hide();
        }

        private void ProxyCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Hide();
        }
    }
}
