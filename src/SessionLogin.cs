/*
 * Runs the QR-code login flow for the main window and keeps its state. SecurityLogin obtains the
 * activator and moves to LOGINCHECK. The dispatcher timer then calls the login check every 500 ms
 * until it succeeds, fails or reaches 1800 tries. Success fills the query info and then either
 * opens settings or runs LoginInit, which initializes the SDK, saves the check response locally
 * and moves to LOGINSUCCSEE. The constructor registers the instance as SDKwrapper.Session, which
 * the summary query relies on.
 */
using log4net;
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;

namespace LoginQueryTicketPrinting
{
    public class SessionLogin
    {
        private readonly static ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int _tdExpiredTime = 1000 * 60 * 5;
        /// <summary>
        /// At 500 ms each, 1800 polls allow 900 seconds, that is 15 minutes, for the user to
        /// confirm.
        /// </summary>
        private const int _loginPollingtimes = 1800;
        private const int _loginPollingInterval = 500;


        public LoginMsgStored SLoginMsgStored { get; set; } = new LoginMsgStored();
        public ManagerType LoginManagerType;

        /// <summary>
        /// Ticks on the dispatcher thread, so the handler can show message boxes and touch the
        /// window directly.
        /// </summary>
        public DispatcherTimer CheckDispatcherTimer { get; set; } = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(_loginPollingInterval) };

        private MainWindow _mainWindow;

        public SessionLogin(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
            CheckDispatcherTimer.Tick += LoginCheckTimerHandler;
            SDKwrapper.Session = this;
        }
        public int CheckPollingTimesCount { get; set; }
        public int QueryPollingTimesCount { get; set; }

        public DateTime LoginTime { get; set; }

        public LocalConfigureFileMeta Localcfm
        {
            get
            {
                return LocalConfigureFileMeta.GetObject();
            }
        }
        public LoginState CurrentState { get; set; }

        /// <summary>
        /// Stops polling and drops the manager type; stored login data stays in SLoginMsgStored.
        /// </summary>
        public void ClearSessionLogin()
        {
            CheckDispatcherTimer.Stop();
            LoginManagerType = ManagerType.kManagerTypeNotManager;
        }

        /// <summary>
        /// Returns 0 after storing the response and moving to LOGINCHECK, and -1 on any SDK error.
        /// It does not start the check timer.
        /// </summary>
        public int SecurityLogin()
        {
            try
            {
                var loginResponse = SDKwrapper.CloudPaySecurityLogin(SLoginMsgStored.RequestInfo);
                log.Info("受理成功：" + Utility.GetJson<LoginResponse>(loginResponse));
                SLoginMsgStored.ResponseInfo = loginResponse;
                CurrentState = LoginState.LOGINCHECK;
                return 0;
            }
            catch (SDKException se)
            {
                // -100 is the initial code that CloudPaySecurityLogin reports when the native call
                // threw, which means the library could not be loaded; the application is then shut
                // down.
                if (se.ErrCode == -100)
                {
                    MessageBoxResult result = MessageBox.Show("无法加载云支付DLL", "", MessageBoxButton.OK, MessageBoxImage.Hand);
                    if (result == MessageBoxResult.OK)
                    {
                        // OK 的默认按钮方式是将窗口关闭
                        Application.Current.Shutdown(); // 这个是关闭真个应用程序 (如果是关闭当前窗口可以使用 this.Close())
                    }
                }
                else
                {
                    String msg = se.Message;
                    String errMsg = "获取登入二维码出错！";
                    log.Error("调用security_login出错，SDK错误信息:" + msg);
                    // sub_mch_id is tested first because it contains mch_id; in the other order,
                    // every sub-merchant error would be reported as a service-merchant one.
                    if (msg.Contains("sub_mch_id"))
                    {
                        errMsg += "商户号不正确";
                    }
                    else if (msg.Contains("mch_id"))
                    {
                        errMsg += "服务商商户号不正确";
                    }
                    else
                    {
                        errMsg += "详细原因：" + msg;
                    }
                    MessageBox.Show(errMsg, "", MessageBoxButton.OK);
                }

            }
            return -1;
        }

        /// <summary>
        /// Each tick first checks the attempt limit. At 1800 it stops the timer, tells the window
        /// about the timeout and resets the counter for a later login.
        /// </summary>
        private void LoginCheckTimerHandler(object obj, EventArgs args)
        {

            if (CheckPollingTimesCount >= _loginPollingtimes)
            {
                CheckDispatcherTimer.Stop();
                _mainWindow.LoginCheckTimeout();
                CheckPollingTimesCount = 0;
                return;
            }
            try
            {
                var checkRsp = SDKwrapper.CloudPaySecurityLoginCheck(SLoginMsgStored.CheckReqInfo);
                log.Info("check成功" + checkRsp.ToString()); 
                SLoginMsgStored.CheckRespInfo = checkRsp;
                CheckDispatcherTimer.Stop();
                CurrentState = LoginState.LOGINCHECKED;

                LoginCheckSuccess();
            }
            catch (SDKException se)
            {
                // -2 means the user has not confirmed yet: the timer keeps running and one more
                // attempt is counted. Any other code stops polling and shows the error.
                if (se.ErrCode == -2)
                {
                    log.Debug("cloud_pay_security_login_check continue.");
                    ++CheckPollingTimesCount;

                }
                else
                {
                    CheckDispatcherTimer.Stop();
                    log.Error("check错误：" + se.ToString());
                    MessageBox.Show(se.ToString(), "", MessageBoxButton.OK);
                }
            }
        }
        /// <summary>
        /// The query info is filled before the branch because the permission test reads its manager
        /// types.
        /// </summary>
        public void LoginCheckSuccess()
        {
            SLoginMsgStored.InitQueryInfo();
            // When the local configuration tests false, only a shop or merchant manager may go on;
            // that user is sent to settings and the login menu is disabled. No SDK init happens on
            // this path.
            if (!Localcfm)
            {
                var managerTypes = SLoginMsgStored.OrderQueryInfo.ManagerType;
                if(!managerTypes.Contains((int)ManagerType.kManagerTypeShopManager) && !managerTypes.Contains((int)ManagerType.kManagerTypeMchManager) )
                {
                    MessageBox.Show("登陆用户不具有配置权限");
                    return;
                }
                _mainWindow.SoftWareSetting_Click(null, null);
                _mainWindow.SetButtonDisable(_mainWindow.Login_Menu);
                return;
            }
            // After a successful init, the window gets shop bindings, enabled menus and the order
            // query view, and the login time is recorded.
            int ret = LoginInit();
            if (ret == 0)
            {
                _mainWindow.ShopBinding();
                SwitchFromLogin = true;
                _mainWindow.MenuEnabled();
                _mainWindow.OrderQuery_Click(null, null);

                CurrentState = LoginState.LOGINSUCCSEE;
                LoginTime = DateTime.Now;
            }
        } 

        /// <summary>
        /// Chooses the init JSON. When the check flagged first-time setup, it builds one locally.
        /// Otherwise it takes the reply's conf and replaces the proxy URL and credentials with the
        /// local values, or with empty strings when none are stored, so only local proxy settings
        /// take effect. Returns 0 after init and saving, or -1 after showing the error.
        /// </summary>
        public int LoginInit()
        {
            string initInfo; 
            if (SLoginMsgStored.CheckRespInfo.Init)
            {
                log.InfoFormat("首次配置信息返回值为：{0}", SLoginMsgStored.CheckRespInfo.ToString());
                initInfo = SLoginMsgStored.InitInfo;
            }
            else
            {
                JToken jt = SLoginMsgStored.CheckRespInfo.GetToken("conf");
                if (!String.IsNullOrEmpty(Localcfm.StoredMsg.proxy_url))
                {
                    jt["common_conf"]["https_proxy_url"] = Localcfm.StoredMsg.proxy_url;
                }
                else
                {
                    jt["common_conf"]["https_proxy_url"] = "";
                }
                if (!String.IsNullOrEmpty(Localcfm.StoredMsg.proxy_userpwd))
                {
                    jt["common_conf"]["https_proxy_userpwd"] = Localcfm.StoredMsg.proxy_userpwd;
                }
                else
                {
                    jt["common_conf"]["https_proxy_userpwd"] = "";
                }
                initInfo = jt.ToString();
                log.InfoFormat("原始云支付配置：conf={0}", MaskSecrets(initInfo));
            }
            try
            {
                log.Info("配置信息为: " + MaskSecrets(initInfo));
                SDKwrapper.CloudPaySecurityInit(initInfo);
                String subMchName = SLoginMsgStored.CheckRespInfo.GetValue("$.sub_mch_info.merchant_name");

                // The check response is saved only after init succeeds. A save failure lands in
                // the general catch and returns -1 even though init already ran.
                Localcfm.Store(SLoginMsgStored.CheckRespInfo);

                log.Info("init完成");
                return 0;
            }
            catch (SDKException sex)
            {
                MessageBox.Show(sex.ToString(), "", MessageBoxButton.OK);
                log.Error("init错误：" + sex);
            }
            catch (Exception esx)
            {
                MessageBox.Show("无法保存信息到本地: " + esx.Message, "", MessageBoxButton.OK);
                log.Error("无法保存信息到本地: "+esx.Message);
            }
            return -1;
        }

        /// <summary>
        /// Replaces every authen_key and https_proxy_userpwd value at any depth with ***. The
        /// property list is copied with ToList first so that replacing values does not change the
        /// sequence being enumerated. Input that is not a JSON object or array yields *** alone.
        /// </summary>
        private static string MaskSecrets(string json)
        {
            try
            {
                JContainer token = (JContainer)JToken.Parse(json);
                foreach (JProperty prop in token.Descendants().OfType<JProperty>().ToList())
                {
                    if (prop.Name == "authen_key" || prop.Name == "https_proxy_userpwd")
                    {
                        prop.Value = "***";
                    }
                }
                return token.ToString();
            }
            catch (Exception)
            {
                return "***";
            }
        }


        /// <summary>
        /// Returns to the initial login state and reopens the login view.
        /// </summary>
        public void JumpLogin()
        {
            CurrentState = LoginState.PROLOGIN;
            _mainWindow.Login_Click(null, null);
            _mainWindow.SetButtonNormal(_mainWindow.Login_Menu);
        }

        public void DisableQueryAndSetting()
        {
            _mainWindow.MenuVisibilityCollapsed();
        }

        public MainWindow MainWindow
        {
            get
            {
                return _mainWindow;
            }
        }

        public bool SwitchFromLogin { get; set; }

    }
}
