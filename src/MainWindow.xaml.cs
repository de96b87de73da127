/*
 * Shows one of four pages at a time (staff login, order query, order summary and software
 * settings) by making the chosen page visible and collapsing the others. The constructor fills the
 * login page's merchant names from the local configuration when its file exists, then builds a
 * single SessionLogin that it hands to every page and opens on the login page. The public methods
 * for menus, shop binding and login timeout are not called within this class. Enabling the menus
 * also starts ticket printing when the stored configuration asks for it, and collapsing them stops
 * printing. The proxy dialog is kept between uses and rebuilt only after it has been closed.
 */
using System.Windows;
using System.Windows.Controls;

namespace LoginQueryTicketPrinting
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created only after the configuration has been loaded, and shared by all four pages so
        /// that they see the same login state.
        /// </summary>
        private readonly SessionLogin _sessionLogin;
        private ProxySettingWindows _proxySettingWindow;

        /// <summary>
        /// Holds the three function buttons but not the login button, so MenuEnabled and
        /// MenuVisibilityCollapsed never touch the way back to login. A new array is built on each
        /// read.
        /// </summary>
        private Button[] FunctionMenus
        {
            get { return new[] { OrderQuery_Menu, OrderSummary_Menu, SoftWareSetting_Menu }; }
        }

        public MainWindow()
        {
            InitializeComponent();
            LocalConfigureFileMeta localcfm = LocalConfigureFileMeta.GetObject();
            // Uses the object's conversion to bool. The settings tests show it is false until the
            // file has been written, so Load runs and the names are filled only when a
            // configuration file exists.
            if (localcfm)
            {
                localcfm.Load();
                StaffLoginPage.merchant_name_block.Text = localcfm.StoredMsg.out_merchant_name;
                StaffLoginPage.submchname_shopname_block.Text = localcfm.StoredMsg.out_sub_merchant_name + " " + localcfm.StoredMsg.out_shop_name;
            }
            _sessionLogin = new SessionLogin(this);
            StaffLoginPage.StaffSessionLogin = _sessionLogin;
            OrderQureyPage.QuerySessionLogin = _sessionLogin;
            OrderSummaryPage.SummarySessionLogin = _sessionLogin;
            SoftWareSettingPage.SettingSessionLogin = _sessionLogin;
            StaffLoginPage.StaffLoginProxySetting.Click += ProxySetting_Click;
            // Both arguments are ignored, so the window starts on the login page with a fresh code
            // unless the session is already in LOGINCHECK.
            Login_Click(null, null);
        }

        private void ShowPage(UIElement page)
        {
            foreach (UIElement item in new UIElement[] { StaffLoginPage, OrderQureyPage, OrderSummaryPage, SoftWareSettingPage })
            {
                // Compares by reference, so exactly one of the four pages is visible afterwards.
                item.Visibility = item == page ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public void Login_Click(object sender, RoutedEventArgs e)
        {
            // While a scan is being checked, the code shown stays as it is. In any other state it
            // is collapsed and requested again, so a new code replaces any earlier one.
            if (_sessionLogin.CurrentState != LoginState.LOGINCHECK)
            {
                StaffLoginPage.TDCodeVisibilityCollapsed();
                StaffLoginPage.GetTDCodeVisible();
            }
            ShowPage(StaffLoginPage);
        }

        public void OrderQuery_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(OrderQureyPage);
        }

        private void OrderSummary_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(OrderSummaryPage);
        }

        public void SoftWareSetting_Click(object sender, RoutedEventArgs e)
        {
            // Reloads the printer list and the stored choices each time, so the page reflects
            // printers installed since the last visit.
            SoftWareSettingPage.LoadSetting();
            ShowPage(SoftWareSettingPage);
        }

        public void SetButtonDisable(Button button)
        {
            button.IsEnabled = false;
        }

        public void SetButtonNormal(Button button)
        {
            button.IsEnabled = true;
        }

        public void MenuEnabled()
        {
            foreach (Button menu in FunctionMenus)
            {
                menu.Visibility = Visibility.Visible;
                menu.IsEnabled = true;
            }
            // Reads the shared configuration object, so a change saved on the settings page takes
            // effect the next time the menus are enabled.
            LocalConfigureFileMeta.ConfigureFile storedMsg = LocalConfigureFileMeta.GetObject().StoredMsg;
            if (storedMsg.use_printer)
            {
                SmallTicketPrinting.printer_name = storedMsg.printer_name;
                SmallTicketPrinting.shop_name = storedMsg.out_shop_name;
                // The shop comes from the query page's shop box. The cast yields null when the
                // selected value is not a string.
                SmallTicketPrinting.printer_start(OrderQureyPage.ShopName_Box.SelectedValue as string);
            }
        }

        public void MenuVisibilityCollapsed()
        {
            foreach (Button menu in FunctionMenus)
            {
                menu.Visibility = Visibility.Collapsed;
            }
            // Printing is stopped together with hiding the menus.
            SmallTicketPrinting.printer_stop();
        }

        public void ShopBinding()
        {
            OrderQureyPage.ShopBinding();
            OrderSummaryPage.ShopBinding();
            // Both pages show the sub-merchant name from the current login's query info. Shops are
            // bound first.
            string subMchName = _sessionLogin.SLoginMsgStored.OrderQueryInfo.SubMchName;
            OrderQureyPage.OutSubMchName.Content = subMchName;
            OrderSummaryPage.OutSubMchName.Content = subMchName;
        }

        public void LoginCheckTimeout()
        {
            MessageBox.Show("登录二维码已过期，请重新获取");
            StaffLoginPage.TDCodeVisibilityCollapsed();
            StaffLoginPage.GetTDCodeVisible();
        }

        private void ProxySetting_Click(object sender, RoutedEventArgs e)
        {
            // A closed WPF window cannot be shown again, so the Closed handler clears the field
            // and the next click builds a new dialog. Hiding, which is what the dialog's own
            // buttons do, keeps it for reuse.
            if (_proxySettingWindow == null)
            {
                _proxySettingWindow = new ProxySettingWindows { Owner = this };
                _proxySettingWindow.Closed += (s, args) => _proxySettingWindow = null;
            }
            LocalConfigureFileMeta localcfm = LocalConfigureFileMeta.GetObject();
            // Splits on the first colon only, so a password may hold colons: "user:se:cret" gives
            // "user" and "se:cret". A null value becomes "", which yields one empty element and
            // therefore an empty password.
            string[] userpwd = (localcfm.StoredMsg.proxy_userpwd ?? "").Split(new[] { ':' }, 2);
            _proxySettingWindow.ProxyUrl_Box.Text = localcfm.StoredMsg.proxy_url;
            _proxySettingWindow.ProxyUserName_Box.Text = userpwd[0];
            _proxySettingWindow.ProxyPassword_Box.Password = userpwd.Length > 1 ? userpwd[1] : "";
            // Cancel leaves Setted untouched, so it must be reset before every showing. Otherwise
            // a confirm from an earlier showing would save the values again.
            _proxySettingWindow.Setted = false;
            _proxySettingWindow.ShowDialog();
            // The field is null when the dialog was closed rather than hidden during ShowDialog.
            if (_proxySettingWindow == null || !_proxySettingWindow.Setted)
            {
                return;
            }
            string userName = _proxySettingWindow.ProxyUserName_Box.Text;
            localcfm.StoredMsg.proxy_url = _proxySettingWindow.ProxyUrl_Box.Text;
            // An empty user name stores "" and drops the password.
            localcfm.StoredMsg.proxy_userpwd = userName == "" ? "" : userName + ":" + _proxySettingWindow.ProxyPassword_Box.Password;
            // The new proxy values are always kept in memory, but they are written to disk only
            // when the configuration file already exists.
            if (localcfm)
            {
                localcfm.Store();
            }
        }
    }
}
