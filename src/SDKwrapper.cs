/*
 * Wraps the native cloud-pay library. Each method serializes a request to UTF-8 JSON, then calls a
 * native function that writes a JSON reply into a byte buffer sized by the caller, then parses
 * that reply. A failing return code is turned into an SDKException carrying the code and the text
 * read through GetErrMsg. Order summaries also read the static Session, which the SessionLogin
 * constructor sets, so a SessionLogin must exist and its query info must be filled before
 * OrderSummaryAllSDK runs.
 */
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace LoginQueryTicketPrinting
{
    public class SDKwrapper
    {
        private readonly static ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Set by the SessionLogin constructor and read by OrderSummaryAllSDK to look up shop
        /// names.
        /// </summary>
        public static SessionLogin Session = null;

        [DllImport("CloudPayAPI_SDK_CPP.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern int cloud_pay_security_login(byte[] req, byte[] buf, int length);

        [DllImport("CloudPayAPI_SDK_CPP.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern int cloud_pay_security_login_check(byte[] req, byte[] buf, int length);

        [DllImport("CloudPayAPI_SDK_CPP.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, EntryPoint = "cloud_pay_security_init")]
        static private extern int cloud_pay_security_init(byte[] req);

        [DllImport("CloudPayAPI_SDK_CPP.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern int cloud_pay_order_detail(byte[] req, byte[] buf, int length);

        [DllImport("CloudPayAPI_SDK_CPP.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern int cloud_pay_order_stat(byte[] req, byte[] buf, int length);

        [DllImport("CloudPayAPI_SDK_CPP.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto, EntryPoint = "cloud_pay_get_errmsg")]
        static private extern IntPtr cloud_pay_get_errmsg();

        [DllImport("CloudPayAPI_SDK_CPP.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern int cloud_pay_app_log_upload(byte[] req);


        /// <summary>
        /// Serializes the request object and delegates to the string overload.
        /// </summary>
        public static LoginResponse CloudPaySecurityLogin(LoginRequest loginReq)
        {
            return CloudPaySecurityLogin(Utility.GetJson<LoginRequest>(loginReq));
        }

        /// <summary>
        /// Reads activator and qr_code_url from a 2048-byte reply buffer. retCode starts at -100
        /// and keeps that value when the native call itself throws, so load failures surface with
        /// code -100, which SessionLogin.SecurityLogin uses to detect a library that cannot be
        /// loaded. Any nonzero return falls through to the error-message path.
        /// </summary>
        public static LoginResponse CloudPaySecurityLogin(string loginjson = "{ }")
        {
            LoginResponse respInfo = new LoginResponse();
            byte[] buf = new byte[2048];
            byte[] byteArray = Utility.String2Utf8(loginjson);

            int retCode = -100;
            String msg = "";
            try
            {
                // Passes buf.Length so the native side knows how much it may write.
                retCode = SDKwrapper.cloud_pay_security_login(byteArray, buf, buf.Length);
                if (retCode == 0)
                {
                    JToken jt = JObject.Parse(Utility.GetString(buf));
                    respInfo.Activator = (String)jt.SelectToken("activator");
                    respInfo.QrCodeUrl = (String)jt.SelectToken("qr_code_url");
                    return respInfo;
                }
            } 
            catch(DllNotFoundException )
            {
                throw new SDKException("没找到云支付DLL！",retCode);
            }
            catch (BadImageFormatException )
            {
                throw new SDKException("请以X86为目标平台，否者无法正确加载云支付DLL！",retCode);
            }

            msg = SDKwrapper.GetErrMsg();
            throw new SDKException(msg, retCode);
        }
        public static LoginCheckResponse CloudPaySecurityLoginCheck(string actor)
        {
            return CloudPaySecurityLoginCheck(new LoginCheckRequest { activator = actor });
        }
        /// <summary>
        /// A return of 0 or more is success. A positive value sets Init, which makes LoginInit
        /// build a first-time configuration instead of using the reply's conf. The reply buffer is
        /// 1,024,000 bytes. Negative codes, including the -2 that the login poll treats as not yet
        /// confirmed, become an SDKException.
        /// </summary>
        public static LoginCheckResponse CloudPaySecurityLoginCheck(LoginCheckRequest lcr)
        {
            byte[] reqByteArray = Utility.String2Utf8(Utility.GetJson<LoginCheckRequest>(lcr));
            byte[] buf = new byte[1024 * 1000];
            int ret = cloud_pay_security_login_check(reqByteArray, buf, buf.Length);
            if (ret >= 0)
            {
                return new LoginCheckResponse(Utility.GetString(buf)) { Init = ret > 0 };
            }
            throw new SDKException(GetErrMsg(), ret);
        }
        /// <summary>
        /// Passes the configuration JSON to native init; any nonzero code throws.
        /// </summary>
        public static void CloudPaySecurityInit(string init)
        {
            int ret = cloud_pay_security_init(Utility.String2Utf8(init));
            if (ret != 0)
            {
                throw new SDKException(GetErrMsg(), ret);
            }
        }

        /// <summary>
        /// Allocates 64 KiB of reply space per requested page row; for example, page_size 20 gives
        /// 1,310,720 bytes, and a page_size of 0 gives an empty buffer.
        /// </summary>
        public static OrderDetailAllSdk CloudPayOrderDetail(OrderDetailRequest req)
        {
            OrderDetailAllSdk allSdk;
            byte[] buf = new byte[req.page_size * 64 * 1024];
            string reqJson = Utility.GetJson<OrderDetailRequest>(req);
            log.Info("查询请求：" + reqJson);
            int ret = cloud_pay_order_detail(Utility.String2Utf8(reqJson), buf, buf.Length);
            if (ret == 0)
            {
                String res = Utility.GetString(buf);
                log.Info("查询响应" + res);
                JObject jo = JObject.Parse(res);
                allSdk = new OrderDetailAllSdk();
                allSdk.TotalCount = (int)jo["total_count"];
                JArray jArray = (JArray)jo["order_detail"];
                var myOrders = new System.Collections.Generic.List<OrderDetailSdk>();
                String defString = "_";
                // With no order_detail array, the result carries only TotalCount; OrderDetails and
                // overview stay unset.
                if (jArray == null) {
                    return allSdk;
                }
                foreach (JToken item in jArray)
                {
                    var sdkItem = item.ToObject<OrderDetailSdk>();
                    // Rows without a staff_id get "_" as both staff id and staff name, so these
                    // fields are never null in the returned list.
                    if (sdkItem.staff_id == null)
                    {
                        sdkItem.staff_id = defString;
                        sdkItem.staff_name = defString;
                    }
                    myOrders.Add(sdkItem);
                }
                // The summary is copied only when the request asked for it and the reply contains
                // an overview object.
                if (req.enable_overview)
                {
                    OrderSummaryItem orderSummary = new OrderSummaryItem();
                    if (jo["overview"] != null)
                    {
                        orderSummary.total_amount = (long)jo["overview"]["total_amount"];
                        orderSummary.total_count = (long)jo["overview"]["total_count"];
                        orderSummary.success_amount = (long)jo["overview"]["success_amount"];
                        orderSummary.refund_amount = (long)jo["overview"]["refund_amount"];
                        orderSummary.success_count = (long)jo["overview"]["success_count"];
                        orderSummary.refund_count = (long)jo["overview"]["refund_count"];
                        allSdk.overview = orderSummary;
                    }
                }

                allSdk.OrderDetails = myOrders; 
                return allSdk;
            }
            //订单查询出错
            throw new SDKException(GetErrMsg(), ret);
        }

        /// <summary>
        /// Fetches statistics with the same per-row buffer sizing as order details. It then fills
        /// each detail row with merchant identity from the stored local configuration, platform and
        /// trade type from the request, and a shop name looked up in the session's query info ("_"
        /// when unknown). A total_count of 0 returns the parsed reply without this enrichment.
        /// </summary>
        public static OrderSummaryResponse OrderSummaryAllSDK(OrderSummaryRequest req) {
            OrderSummaryResponse allSdk;
            byte[] buf = new byte[req.page_size * 64 * 1024];
            string reqJson = Utility.GetJson<OrderSummaryRequest>(req);
            log.Info("汇总查询请求：" + reqJson);
            int ret = cloud_pay_order_stat(Utility.String2Utf8(reqJson), buf, buf.Length);
            if (ret == 0)
            {
                String res = Utility.GetString(buf);
                log.Info("汇总查询响应" + res);
                allSdk = Utility.Json2Object<OrderSummaryResponse>(res);
                if (allSdk.total_count == 0) {
                    return allSdk;
                }
                var storeMsg = LocalConfigureFileMeta.GetObject().StoredMsg;
                var queryInfo = Session.SLoginMsgStored.OrderQueryInfo;

                foreach (var item in allSdk.details)
                {
                    item.out_mch_id = storeMsg.out_mch_id;
                    item.out_sub_mch_id = storeMsg.out_sub_mch_id;
                    item.out_merchant_name = storeMsg.out_merchant_name;
                    item.out_sub_merchant_name = storeMsg.out_sub_merchant_name;
                    item.pay_platform = req.pay_platform;
                    item.trade_type = req.trade_type;
                    String shopName = queryInfo.GetShopName(item.out_shop_id);
                    item.shop_name = shopName != null ? shopName : "_";
                    // For shop-role statistics, every row shows the whole requested range.
                    // Otherwise each row's date starts the period, and the end adds one day, seven
                    // days or one month depending on stat_type; other stat types leave both times
                    // unset. The invariant culture keeps the formatting independent of the
                    // machine's locale.
                    if (req.stat_role == (int)StateRole.kRoleShop) {
                        item.StartTime = Utility.NewDate((long)req.start_time).ToString("yyyy年MM月dd日", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                        item.EndTime = Utility.NewDate((long)req.end_time).ToString("yyyy年MM月dd日", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    } else if(req.stat_type == (int)StateType.kDailyEach) {
                        DateTime dt = Utility.NewDate((long)item.date);
                        item.StartTime = dt.ToString("yyyy年MM月dd日", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                        item.EndTime = dt.AddDays(1).ToString("yyyy年MM月dd日", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    }else if (req.stat_type == (int)StateType.kWeeklyEach) {
                        DateTime dt = Utility.NewDate((long)item.date);
                        item.StartTime = dt.ToString("yyyy年MM月dd日", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                        item.EndTime = dt.AddDays(7).ToString("yyyy年MM月dd日", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    } else if (req.stat_type == (int)StateType.kMonthlyEach)
                    {
                        DateTime dt = Utility.NewDate((long)item.date);
                        item.StartTime = dt.ToString("yyyy年MM月dd日", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                        item.EndTime = dt.AddMonths(1).ToString("yyyy年MM月dd日", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    }
                }
                return allSdk;
            }
            //订单查询出错
            throw new SDKException(GetErrMsg(), ret);
        }

        /// <summary>
        /// Copies a fixed 4096-byte block from the pointer the native library returns and decodes
        /// it with Utility.GetString, so a message is limited to that size.
        /// </summary>
        public static string GetErrMsg()
        {
            IntPtr ptr = cloud_pay_get_errmsg();
            const int ERROR_MSG_SIZE = 1024 * 4;
            byte[] dst = new byte[ERROR_MSG_SIZE];

            Marshal.Copy(ptr, dst, 0, ERROR_MSG_SIZE);
            return Utility.GetString(dst);
        }

    }
}
