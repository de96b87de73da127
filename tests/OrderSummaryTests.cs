/*
 * Builds an order statistics request and decodes the raw answer from the stub. The window is three
 * days from midnight and limited to platform 1, so the S002 order on platform 2 never counts. The
 * tests check one row per shop and one row per day, including a day with no orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LoginQueryTicketPrinting.Tests
{
    public class OrderSummaryTests
    {
        private static readonly DateTime Day = new DateTime(2026, 12, 1);

        /// <summary>
        /// The steps of SDKwrapper.OrderSummaryAllSDK up to its row decoration, which Mono cannot load
        /// because it reads SDKwrapper.Session, whose class holds a MainWindow.
        /// </summary>
        private static OrderSummaryResponse Summary(int statRole, int statType, params string[] shops)
        {
            var req = new OrderSummaryRequest
            {
                shops = new List<string>(shops),
                pay_platform = 1,
                trade_type = 0,
                start_time = (ulong)Utility.GetTimestamp(Day),
                end_time = (ulong)Utility.GetTimestamp(Day.AddDays(3)),
                page_num = 1,
                page_size = 10,
                stat_role = statRole,
                stat_type = statType
            };
            // The answer buffer is 64 KiB per page row: 10 × 65536 = 655360 bytes.
            byte[] buf = new byte[req.page_size * 64 * 1024];
            // The request goes out as UTF-8 JSON, and 0 is the success code.
            Assert.Equal(0, SDKwrapper.cloud_pay_order_stat(Utility.String2Utf8(Utility.GetJson(req)), buf, buf.Length));
            return Utility.Json2Object<OrderSummaryResponse>(buf);
        }

        private static JArray Orders()
        {
            // For S001 there are 1000 (state 2) on day 0, 2000 (state 3) on day 1 and a refund of
            // 300 on day 1. For S002 there is 4000 on day 2 plus 8000 on platform 2, which the
            // request excludes.
            return new JArray(
                CloudPayStub.Order("S001", 1, 1, 1, 1000, 2, Day.AddHours(10)),
                CloudPayStub.Order("S001", 1, 1, 2, 2000, 3, Day.AddDays(1).AddHours(10)),
                CloudPayStub.Order("S001", 1, 2, 1, 300, 2, Day.AddDays(1).AddHours(11)),
                CloudPayStub.Order("S002", 1, 1, 1, 4000, 2, Day.AddDays(2).AddHours(10)),
                CloudPayStub.Order("S002", 2, 1, 1, 8000, 2, Day.AddDays(2).AddHours(11)));
        }

        [Fact]
        public void ByShopGivesOneRowPerShop()
        {
            using (new CloudPayStub(Orders()))
            {
                var resp = Summary((int)StateRole.kRoleShop, (int)StateType.kDailySum, "S001", "S002");
                Assert.Equal(2, resp.total_count);
                var south = resp.details[0];
                Assert.Equal("S001", south.out_shop_id);
                // S001: 1000+2000 = 3000 from two orders, minus the 300 refund, gives a net of
                // 2700.
                Assert.Equal(3000, south.success_amount);
                Assert.Equal(2, south.success_count);
                Assert.Equal(300, south.refund_amount);
                Assert.Equal(2700, south.net_amount);
                Assert.Equal("S002", resp.details[1].out_shop_id);
                Assert.Equal(4000, resp.details[1].success_amount);
                // 3000 + 4000 = 7000 from three orders. The 8000 on platform 2 is left out.
                Assert.Equal(7000, resp.overview.success_amount);
                Assert.Equal(3, resp.overview.success_count);
            }
        }

        [Fact]
        public void ByDayGivesOneRowPerDayOfTheChosenShops()
        {
            using (new CloudPayStub(Orders()))
            {
                var resp = Summary((int)StateRole.kRoleSubMch, (int)StateType.kDailyEach, "S001");
                // One row for each of the three days in the window, even the last day, which has
                // no S001 orders.
                Assert.Equal(3, resp.total_count);
                Assert.Equal(new long[] { 1000, 2000, 0 }, resp.details.Select(d => d.success_amount));
                Assert.Equal(new long[] { 0, 300, 0 }, resp.details.Select(d => d.refund_amount));
                // A day row's date is the timestamp of that day's midnight.
                Assert.Equal(Utility.GetTimestamp(Day.AddDays(1)), (long)resp.details[1].date);
                Assert.Equal(3000, resp.overview.success_amount);
            }
        }
    }
}
