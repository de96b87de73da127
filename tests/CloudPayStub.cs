/*
 * A test fixture that gives each test its own folder and stub data file. Because it changes the
 * process's working directory and an environment variable, test parallelization is switched off
 * for the assembly. The data holds one merchant, one sub-merchant (2000001) and two shops, of
 * which only S001 has staff, plus the logged-in staff, the manager types, the number of unscanned
 * login checks and the orders. Order builds one pay or refund record. Dispose restores the
 * directory, clears the variable and deletes the folder.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace LoginQueryTicketPrinting.Tests
{
    /// <summary>
    /// Writes a data file for the payment SDK stand-in in a new temporary folder, which also becomes
    /// the working directory, and points CLOUDPAY_STUB_DATA at it.
    /// </summary>
    public class CloudPayStub : IDisposable
    {
        private readonly string _oldDirectory = Environment.CurrentDirectory;

        public CloudPayStub(JArray orders, int unscannedChecks = 0)
        {
            Directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            System.IO.Directory.CreateDirectory(Directory);
            // Relative paths used by the code under test, such as order_info.txt and the
            // configuration files, land in this folder.
            Environment.CurrentDirectory = Directory;
            DataPath = Path.Combine(Directory, "cloudpay_stub.json");
            Environment.SetEnvironmentVariable("CLOUDPAY_STUB_DATA", DataPath);
            var data = JObject.Parse(@"{
                mch_info: { out_mch_id: '1000001', merchant_name: '示例服务商' },
                sub_mch_info: { out_sub_mch_id: '2000001', merchant_name: '示例商户' },
                shop_infos: [
                    { out_shop_id: 'S001', shop_name: '南山店', staff_infos: [ { staff_id: 'U01', staff_name: '张三' } ] },
                    { out_shop_id: 'S002', shop_name: '福田店' } ],
                staff_id: 'U01', manager_type: [ 2, 3 ] }");
            // LoginTests show that a login check fails with code -2 this many times before it
            // succeeds.
            data["unscanned_checks"] = unscannedChecks;
            data["orders"] = orders;
            File.WriteAllText(DataPath, data.ToString());
        }

        public string Directory { get; }

        public string DataPath { get; }

        /// <summary>
        /// With a creation timestamp t and shop S001, last_update_time is t+60 and time_end is
        /// t+10. The trade number is "T" + t + "S001", so two orders of one shop need different
        /// creation seconds. Any shop other than S001 gets the second shop's name.
        /// </summary>
        public static JObject Order(string shop, int platform, int orderType, int tradeType, long fee, int state, DateTime created, string staff = "U01")
        {
            long createTime = Utility.GetTimestamp(created);
            var order = new JObject
            {
                ["pay_platform"] = platform, ["out_shop_id"] = shop, ["shop_name"] = shop == "S001" ? "南山店" : "福田店",
                ["order_type"] = orderType, ["trade_type"] = tradeType, ["create_time"] = createTime,
                ["last_update_time"] = createTime + 60, ["time_end"] = createTime + 10,
                ["out_trade_no"] = "T" + createTime + shop, ["transaction_id"] = "TX" + createTime + shop
            };
            // An order type of 1 makes a pay record. Any other value makes a refund record with
            // refund fields and refund_order_state.
            if (orderType == 1)
            {
                // A chained assignment, so the total, cash and settlement fees all equal fee.
                order["total_fee"] = order["cash_fee"] = order["settlement_total_fee"] = fee;
                order["order_state"] = state;
            }
            else
            {
                order["out_refund_no"] = "R" + createTime + shop;
                order["refund_fee"] = order["settlement_refund_fee"] = fee;
                order["refund_order_state"] = state;
            }
            // Passing null leaves out the staff fields. OrderQueryTests shows such an order coming
            // back with "_".
            if (staff != null)
            {
                order["staff_id"] = staff;
                order["staff_name"] = "张三";
            }
            return order;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _oldDirectory;
            Environment.SetEnvironmentVariable("CLOUDPAY_STUB_DATA", null);
            // Deletes recursively, so it also removes files that the code under test wrote into
            // the working directory.
            System.IO.Directory.Delete(Directory, true);
        }
    }
}
