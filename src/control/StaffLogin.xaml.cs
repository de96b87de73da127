/*
 * Runs a staff QR-code login: the click handler stops existing query and setting work if already
 * logged in, puts a new request on the shared session, and on a zero result from the login call
 * shows the QR image and tips, hides the button and starts the session's check timer.
 */
using System.Windows;
using System.Windows.Controls;

namespace LoginQueryTicketPrinting.control
{
    /// <summary>
    /// StaffLogin.xaml 的交互逻辑
    /// </summary>
    public partial class StaffLogin : UserControl
    {
        public StaffLogin()
        {
            this.InitializeComponent();
        }

        public void TDCodeGenerate_Click(object sender, RoutedEventArgs e)
        {
            // 已经登录，则要停止定时任务
            if (StaffSessionLogin.CurrentState == LoginState.LOGINSUCCSEE)
            {
                StaffSessionLogin.DisableQueryAndSetting();
            }

            LoginRequest loginReq = new LoginRequest();
            StaffSessionLogin.SLoginMsgStored.RequestInfo = loginReq;

            // Any non-zero result leaves the controls unchanged and no timer started.
            if (StaffSessionLogin.SecurityLogin() == 0)
            {
                tdImage.Source = Utility.CreateTDCode(StaffSessionLogin.SLoginMsgStored.ResponseInfo.QrCodeUrl, 5);
                TDCodeVisible();
                tips_msg.Visibility = Visibility.Visible;
                GetTDcode.Visibility = Visibility.Hidden;

                StaffSessionLogin.CheckDispatcherTimer.Start();
            }
		}

        public void GetTDCodeVisible()
        {
            GetTDcode.Visibility = Visibility.Visible;
        }

        public void TDCodeVisible()
        {
            tdImage.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Collapsed takes both controls out of the layout, unlike the Hidden used in the click
        /// handler, which keeps their space.
        /// </summary>
        public void TDCodeVisibilityCollapsed()
        {
            GetTDcode.Visibility = Visibility.Collapsed;
            tdImage.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Must be assigned before the button is clicked, or the handler's first access throws
        /// NullReferenceException.
        /// </summary>
        public SessionLogin StaffSessionLogin { set; get; }
    }
}
