/*
 * Holds one login session's data as it moves through the login steps: the request, the response
 * whose activator feeds each check request, the check response, and query data derived from it.
 * InitQueryInfo and InitInfo both read CheckRespInfo, so they work only after a successful login
 * check has stored it. InitInfo also reads RequestInfo, authenKey and the stored local
 * configuration to build the JSON passed to SDK init.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LoginQueryTicketPrinting
{
    public class LoginMsgStored
    {
        public LoginRequest RequestInfo { get; set; }
        public LoginResponse ResponseInfo { get; set; }
        /// <summary>
        /// Built fresh on every read from ResponseInfo.Activator, so ResponseInfo must already be
        /// set by a successful login call.
        /// </summary>
        public LoginCheckRequest CheckReqInfo
        {
            get
            {
                return new LoginCheckRequest { activator = ResponseInfo.Activator };
            }
        }
        public LoginCheckResponse CheckRespInfo { get; set; }

        public QueryInfo OrderQueryInfo { get; set; } = new QueryInfo();


        /// <summary>
        /// Rebuilds the shop and staff lists from the check response. The Clear calls make a
        /// repeated login replace the lists rather than append to them. Shops without a staff_infos
        /// array get no staff entry.
        /// </summary>
        public void InitQueryInfo()
        {
            var managerTypels = CheckRespInfo.GetToken("manager_type").Select(s => (int)s).ToList();
            OrderQueryInfo.ManagerType = new HashSet<int>(managerTypels);
            OrderQueryInfo.SubMchName = CheckRespInfo.GetValue("$.sub_mch_info.merchant_name");
            var staffId = (string)CheckRespInfo.GetToken("staff_id");
            OrderQueryInfo.ShopInfos.Clear();
            OrderQueryInfo.StaffInfos.Clear();

            foreach (JToken shopItem in (JArray)CheckRespInfo.GetToken("shop_infos"))
            {
                int isDef = 0;
                var shopInfo = new QueryInfo.ShopInfo();
                var staffInfols = ((JArray)shopItem["staff_infos"])?.Select(s => s.ToObject<QueryInfo.StaffInfo>()).ToList(); 
                shopInfo.ShopId = (string)shopItem["out_shop_id"];
                shopInfo.ShopName = (string)shopItem["shop_name"];
                if (staffInfols != null)
                {
                    OrderQueryInfo.StaffInfos[shopInfo.ShopId] = staffInfols;
                }
                if (isDef != 0)
                {
                    OrderQueryInfo.ShopInfos.Insert(0, shopInfo);
                }
                else
                {
                    OrderQueryInfo.ShopInfos.Add(shopInfo);
                }
            }
        }

        /// <summary>
        /// Produces JSON of the form {common_conf, trade_conf}. Proxy settings are added only when
        /// a proxy URL is stored locally. trade_conf stays an empty object unless the request
        /// carried out_sub_mch_id; in that case mch_id and sub_mch_id repeat the out_ identifiers
        /// from the check response.
        /// </summary>
        public string InitInfo
        {
            get
            {
                JObject cmnConf = new JObject();
                JObject commonConf = new JObject();
                JObject tradeConf = new JObject();
                var storedMsg = LocalConfigureFileMeta.GetObject().StoredMsg;
                if (!String.IsNullOrEmpty(storedMsg.proxy_url))
                {
                    commonConf["https_proxy_url"] = storedMsg.proxy_url;
                    commonConf["https_proxy_userpwd"] = storedMsg.proxy_userpwd;
                }
                commonConf["channel"] = 300; // 默认为300调大范围
                cmnConf["common_conf"] = commonConf;
                if (!String.IsNullOrEmpty(RequestInfo.out_sub_mch_id))
                {
                    tradeConf["out_mch_id"] = CheckRespInfo.GetToken("mch_info")["out_mch_id"];
                    tradeConf["out_sub_mch_id"] = CheckRespInfo.GetToken("sub_mch_info")["out_sub_mch_id"];
                    tradeConf["authen_type"] = 1;
                    tradeConf["authen_key"] = authenKey;
                    tradeConf["sign_type"] = 1;
                    tradeConf["mch_id"] = CheckRespInfo.GetToken("mch_info")["out_mch_id"];
                    tradeConf["sub_mch_id"] = CheckRespInfo.GetToken("sub_mch_info")["out_sub_mch_id"];
                    tradeConf["decive_name"] = "myDeviceType";
                }
                cmnConf["trade_conf"] = tradeConf;

                return cmnConf.ToString();
            }
        }


        public string authenKey { get; set; }

        public string deviceId { get; set; }

        /// <summary>
        /// Drops the per-login values; OrderQueryInfo keeps its contents until the next
        /// InitQueryInfo.
        /// </summary>
        public void Clear()
        {
            RequestInfo = null;
            ResponseInfo = null;
            CheckRespInfo = null;
            authenKey = null;
            deviceId = null;
        }
    }



    /// <summary>
    /// Order detail row extended with start and end times.
    /// </summary>
    public class my_PayOrder : OrderDetailSdk {
        public UInt64 start_time { get; set; }
        public UInt64 end_time { get; set; }
    }
}
