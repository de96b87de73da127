/*
 * Queries order details from the stub over one day starting at Day, across both platforms, with
 * the overview switched on. The tests check paging, the handling of missing staff, refund queries
 * limited to a shop, and that an empty result keeps the overview null.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LoginQueryTicketPrinting.Tests
{
    public class OrderQueryTests
    {
        /// <summary>
        /// The window runs from 09:00 to 09:00 the next day, so the order two days later falls
        /// outside it.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2026, 12, 1, 9, 0, 0);

        private static OrderDetailRequest Request(int queryOrderType, uint pageNum, uint pageSize, string shop = null)
        {
            return new OrderDetailRequest
            {
                pay_platform = 0,
                query_order_type = queryOrderType,
                start_time = (ulong)Utility.GetTimestamp(Day),
                end_time = (ulong)Utility.GetTimestamp(Day.AddDays(1)),
                out_shop_id = shop,
                page_num = pageNum,
                page_size = pageSize,
                enable_overview = true
            };
        }

        [Fact]
        public void PagesRefundsAndOverviewOfTheMatchingOrders()
        {
            // In the window are four pay orders (1000, 2000, 3000 and 400) and one refund of 500.
            // Newest first, that gives 400, 3000, 2000 and 1000, so page 2 of size 2 is 2000 then
            // 1000.
            var orders = new JArray(
                CloudPayStub.Order("S001", 1, 1, 1, 1000, 2, Day.AddHours(1)),
                CloudPayStub.Order("S001", 2, 1, 2, 2000, 2, Day.AddHours(2), staff: null),
                CloudPayStub.Order("S002", 1, 1, 3, 3000, 3, Day.AddHours(3)),
                CloudPayStub.Order("S001", 1, 1, 1, 400, 1, Day.AddHours(4)),
                CloudPayStub.Order("S001", 1, 2, 1, 500, 2, Day.AddHours(5)),
                CloudPayStub.Order("S001", 1, 1, 1, 9000, 2, Day.AddDays(2)));
            using (new CloudPayStub(orders))
            {
                var secondPage = SDKwrapper.CloudPayOrderDetail(Request(1, 2, 2));
                Assert.Equal(4, secondPage.TotalCount);
                Assert.Equal(new long[] { 2000, 1000 }, secondPage.OrderDetails.Select(o => o.total_fee));
                // The order built without staff comes back with "_" for both the staff id and the
                // staff name.
                Assert.Equal("_", secondPage.OrderDetails[0].staff_id);
                Assert.Equal("_", secondPage.OrderDetails[0].staff_name);
                Assert.Equal("U01", secondPage.OrderDetails[1].staff_id);
                // The overview covers all four matches, not just the page: 1000+2000+3000+400 =
                // 6400. Success counts states 2 and 3 but not state 1, giving 6000 from three
                // orders.
                Assert.Equal(6400, secondPage.overview.total_amount);
                Assert.Equal(4, secondPage.overview.total_count);
                Assert.Equal(6000, secondPage.overview.success_amount);
                Assert.Equal(3, secondPage.overview.success_count);

                var refunds = SDKwrapper.CloudPayOrderDetail(Request(2, 1, 10, "S001"));
                Assert.Equal(1, refunds.TotalCount);
                Assert.Equal(500, refunds.OrderDetails.Single().refund_fee);
                Assert.Equal(500, refunds.overview.refund_amount);
                Assert.Equal(1, refunds.overview.refund_count);
                // In a refund query the refund amount and count are filled while the pay totals
                // stay 0.
                Assert.Equal(0, refunds.overview.total_count);
            }
        }

        [Fact]
        public void NoMatchGivesAnEmptyPage()
        {
            using (new CloudPayStub(new JArray(CloudPayStub.Order("S002", 1, 1, 1, 100, 2, Day.AddHours(1)))))
            {
                var request = Request(1, 1, 10, "S001");
                request.enable_overview = false;
                var resp = SDKwrapper.CloudPayOrderDetail(request);
                Assert.Equal(0, resp.TotalCount);
                Assert.Empty(resp.OrderDetails);
                // With enable_overview false the overview is null.
                Assert.Null(resp.overview);
            }
        }
    }
}
