/*
 * Keeps the terminal's local settings in memory as a ConfigureFile and saves or loads them as
 * UTF-8 JSON in a file under the working directory. A static singleton, built with the
 * configuration file name, is shared by the models and requests through GetObject. It also holds
 * code-to-text dictionaries for platforms, order types, trade types and order or refund states.
 * GetState reads the order and refund state dictionaries through the nested Dict list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;

namespace LoginQueryTicketPrinting
{

    public class LocalConfigureFileMeta
    {
        /// <summary>
        /// The property names are written to and read from the JSON file exactly as they appear.
        /// </summary>
        public class ConfigureFile
        {
            public string out_sub_mch_id { get; set; }
            public string out_shop_name { get; set; }
            public string out_merchant_name { get; set; }
            public string out_sub_merchant_name { get; set; }
            public string out_mch_id { get; set; }

            public string proxy_url { get; set; }
            public string proxy_userpwd { get; set; }

            public bool use_printer { get; set; }
            public string printer_name { get; set; }
            public int print_num { get; set; }
            public int print_interval_seconds { get; set; }
            public int print_width_type { get; set; }
        }

        /// <summary>
        /// Static field initializers run in textual order, so this field must stay above _conf.
        /// Otherwise the singleton would be built with a null path.
        /// </summary>
        private static string _localMsgfile = "configuefile.conf";
        private static LocalConfigureFileMeta _conf = new LocalConfigureFileMeta(_localMsgfile);

        /// <summary>
        /// Caches a positive result of the file probe in the bool conversion. DeleteFile clears it,
        /// and IsExist can also set it.
        /// </summary>
        bool _isExist;
        public ConfigureFile StoredMsg { get; set; } = new ConfigureFile();

        #region 状态显示字典
        public Dictionary<int,string> PayPlatform { get; } = new Dictionary<int, string>()
        {
            {0,"全部" },
            {1, "微信支付" },
            {2, "支付宝" }
        };

        public Dictionary<int, string> QueryOrderType { get; } = new Dictionary<int, string>()
        {
            {1,"支付单"},
            {2,"退款单"},
            {3,"全部"}
        };

        public Dictionary<int, string> TradeType { get; } = new Dictionary<int, string>()
        {
            {0,"全部"},
            {1,"刷卡支付"},
            {2,"扫码支付"},
            {3,"公众号支付"},
            {4,"APP支付"},
            {5,"声波支付"},
            {6,"手机网站支付"},
            {7,"自建支付"},
            {8,"一码支付" }
        };

        public Dictionary<int, string> WxOrderState { get; } = new Dictionary<int, string>()
        {
            {1,"订单初始态"},
            {2,"刷卡支付，成功"},
            {3,"扫码支付，支付成功"},
            {4,"已转入退款"},
            {5,"刷卡支付，顾客停止支付" },
            {6,"扫码支付，代顾客支付" },
            {7,"扫码支付，订单已关闭"},
            {8,"刷卡支付，已撤单" },
            {9,"刷卡支付，用户支付中" },
            {10,"刷卡支付，支付错误" },
            {11,"作废状态" }
        };

        public Dictionary<int, string> AliOrderState { get; } = new Dictionary<int, string>()
        {
            {1,"订单初始态"},
            {2,"成功"},
            {3,"已转入退款" },
            {4,"等待用户支付"},
            {5,"已关闭,或者已退款"},
            {6,"交易结束，不可退款" },
            {7,"订单不存在" }
        };

        public Dictionary<int, string> AliRefundOrderState { get; } = new Dictionary<int, string>()
        {
            {1,"退款单初始态" },
            {2,"退款单成功态" },
            {3,"申请退款失败" }
        };

        public Dictionary<int, string> WxRefundOrderState { get; } = new Dictionary<int, string>()
        {
            {1,"退款单初始态" },
            {2,"退款成功" },
            {3,"退款失败" },
            {4,"退款处理中" },
            {5,"转入代发" },
            {6,"作废状态" }
        };

        #endregion

        /// <summary>
        /// The outer index is payPlatform - 1 (0 for WeChat, 1 for Alipay) and the inner index is
        /// orderType - 1 (0 for orders, 1 for refunds). Only the path constructor fills this list,
        /// and GetState needs it.
        /// </summary>
        List<List<Dictionary<int, string>>> Dict;
        public LocalConfigureFileMeta(string filePath)
        {
            FilePath = filePath;

            Dict = new List<List<Dictionary<int, string>>>();
            Dict.Add(new List<Dictionary<int, string>>()
            {
                WxOrderState,WxRefundOrderState
            });
            Dict.Add(new List<Dictionary<int, string>>()
            {
                AliOrderState,AliRefundOrderState
            });
        }

        public LocalConfigureFileMeta()
        {

        }

        /// <summary>
        /// Probes for the file under the current directory. A true result is cached, while false is
        /// checked again on every conversion.
        /// </summary>
        public static implicit operator bool(LocalConfigureFileMeta localExist)
        {
            if (!localExist._isExist)
            {
                return localExist._isExist = File.Exists(System.Environment.CurrentDirectory + "\\"  + localExist.FilePath);
            }
            return localExist._isExist;
        }

        /// <summary>
        /// File.Delete does nothing when a file is missing, so failures here come from I/O or
        /// access errors. They are reported in a message box rather than thrown.
        /// </summary>
        public void DeleteFile()
        {
            try
            {
                string cloud_pay_security_key = "cloud_pay_security_key.encrpyt";
                string cloud_pay_security_login = "cloud_pay_security_login.encrpyt";
                string localMsgFile = "configuefile.conf";
                string path = System.Environment.CurrentDirectory + "\\";

                File.Delete(path + cloud_pay_security_key);
                File.Delete(path + cloud_pay_security_login);
                File.Delete(path + localMsgFile);
                _isExist = false;
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("删除文件错误" + ex.Message);

            }
        }

        /// <summary>
        /// Deleting first and then appending replaces the whole file. A relative FilePath resolves
        /// against the current directory, the same place the bool probe checks.
        /// </summary>
        public void Store()
        {
            string jsonStr = JsonConvert.SerializeObject(StoredMsg);
            File.Delete(FilePath);
            File.AppendAllText(FilePath,jsonStr,Encoding.UTF8);
        }

        /// <summary>
        /// Each JSONPath that does not match gives null. `[:1]` takes the first shop's name. The
        /// proxy and printer fields keep their current values.
        /// </summary>
        public void Store(LoginCheckResponse resp)
        {
            StoredMsg.out_sub_mch_id = resp.GetValue("$.sub_mch_info.out_sub_mch_id");
            StoredMsg.out_shop_name = resp.GetValue("$.shop_infos[:1].shop_name");
            StoredMsg.out_merchant_name = resp.GetValue("$.mch_info.merchant_name");
            StoredMsg.out_sub_merchant_name = resp.GetValue("$.sub_mch_info.merchant_name");
            StoredMsg.out_mch_id = resp.GetValue("$.mch_info.out_mch_id");
            Store();
        }

        /// <summary>
        /// Leaves out_mch_id and the proxy and printer fields as they are.
        /// </summary>
        public void Store(string osmid, string shopName, string mname, string smname)
        {
            StoredMsg.out_sub_mch_id = osmid;
            StoredMsg.out_shop_name = shopName;
            StoredMsg.out_merchant_name = mname;
            StoredMsg.out_sub_merchant_name = smname;
            Store();
        }

        /// <summary>
        /// Replaces StoredMsg with a new object. File.ReadAllText throws when the file is missing,
        /// so existence is checked through the bool conversion first.
        /// </summary>
        public void Load()
        {
            string jsonStr = File.ReadAllText(FilePath,Encoding.UTF8);
            StoredMsg = JsonConvert.DeserializeObject<ConfigureFile>(jsonStr);
        }

        public string FilePath { get; set; }
        public bool IsExist
        {
            get
            {
                return _isExist;
            }

            set
            {
                _isExist = value;
            }
        }

        public static LocalConfigureFileMeta GetObject()
        {
            return _conf;
        }

        /// <summary>
        /// Both payPlatform and orderType must be 1 or 2; any other value throws from the list
        /// indexer. For example, GetState(2, 2, 3) reads AliRefundOrderState[3], while a state code
        /// missing from the table returns "未知".
        /// </summary>
        public string GetState(int payPlatform,int orderType,int state)
        {
            var dict = Dict[payPlatform - 1][orderType - 1];
            if (dict.ContainsKey(state))
            {
                return dict[state];
            }
            return "未知";
        }
    }
}
