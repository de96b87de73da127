/*
 * Defines the request and result shapes for order detail and order summary queries, plus the shop
 * and staff context a query needs. OrderSummaryItem converts each integer amount into a double
 * display value by dividing by 100. Its platform and trade type setters fill display text from the
 * LocalConfigureFileMeta singleton's dictionaries. Both request classes can copy themselves so
 * that a caller can change a copy without touching the original.
 */
using System;
using System.Collections.Generic;

namespace LoginQueryTicketPrinting
{
    public class OrderDetailRequest
    {
        public int pay_platform { get; set; }
        public string out_shop_id { get; set; }
        public int query_cashier_type { get; set; }
        public string staff_id { get; set; }
        public int query_order_type { get; set; }
        public int trade_type { get; set; }
        public UInt64 start_time { get; set; }
        public UInt64 end_time { get; set; }
        public UInt32 page_num { get; set; }
        public UInt32 page_size { get; set; }

        //特殊扫描网上用的 汇总数据项
        public bool enable_overview { get; set; }

        /// <summary>
        /// Every member is a value type or a string, so this shallow copy is fully independent of
        /// the original.
        /// </summary>
        public OrderDetailRequest ODClone()
        {
            return this.MemberwiseClone() as OrderDetailRequest;
        }

    }

    //一条订单返回字段
    public class OrderDetailSdk
    {
        public int pay_platform { get; set; }

        public string out_mch_id { get; set; }
        public string out_merchant_name { get; set; }
        public string out_sub_mch_id { get; set; }
        public string out_sub_merchant_name { get; set; }
        public string out_shop_id { get; set; }
        public string shop_name { get; set; }

        public string device_id { get; set; }
        public string staff_id { get; set; }
        public string staff_name { get; set; }


        public int order_type { get; set; }
        public int trade_type { get; set; }
        public UInt64 create_time { get; set; }
        public UInt64 last_update_time { get; set; }

        //支付部分
        public string out_trade_no { get; set; }
        public string transaction_id { get; set; }
        public Int64 total_fee { get; set; }
        public string fee_type { get; set; }
        public Int64 cash_fee { get; set; }
        public string cash_fee_type { get; set; }
        public Int64 settlement_total_fee { get; set; }
        public UInt64 time_end { get; set; }
        public Int64 coupon_fee { get; set; }
        public int order_state { get; set; }

        //退款部分
        public string out_refund_no { get; set; }
        public string refund_id { get; set; }
        public Int64 refund_fee { get; set; }
        public string refund_fee_type { get; set; }
        public Int64 cash_refund_fee { get; set; }
        public Int64 settlement_refund_fee { get; set; }
        public Int64 coupon_refund_fee { get; set; }
        public int refund_order_state { get; set; }
    }

    //查询订单返回结果
    public class OrderDetailAllSdk
    {
        public int TotalCount
        {
            get; set;
        }

        public OrderSummaryItem overview { get; set; }
        public List<OrderDetailSdk> OrderDetails
        {
            get;set;
        }
    }

    //查询所需要的组织等等数据
    public class QueryInfo
    {
        public class ShopInfo
        {
            public string ShopName { get; set; }
            public string ShopId { get; set; }
        }

        public class StaffInfo
        {
            public string staff_id { get; set; }
            public string staff_name { get; set; }
        }

        /// <summary>
        /// Placeholder that the staff and device fields hold until real values are assigned.
        /// </summary>
        public const string unknown = "xxxxx";

        /// <summary>
        /// Null until it is assigned, and IsOnlyStaff reads it without a null check.
        /// </summary>
        public HashSet<int> ManagerType { get; set; }

        /// <summary>
        /// True only when the set is exactly {3}; for example {1, 3} gives false.
        /// </summary>
        public bool IsOnlyStaff()
        {
            return ManagerType.Count == 1 && ManagerType.Contains((int)LoginQueryTicketPrinting.ManagerType.kManagerTypeShopStaff);
        }

        public string StaffName { get; set; } = unknown;
        public string StaffID { get; set; } = unknown;

        public string DeviceName { get; set; } = unknown;
        public string DeviceId { get; set; } = unknown;

        public string SubMchName { get; set; }

        public List<ShopInfo> ShopInfos { get; set; } = new List<ShopInfo>();

        public Dictionary<string, List<StaffInfo>> StaffInfos { get; set; } = new Dictionary<string, List<StaffInfo>>();

        /// <summary>
        /// Linear scan that returns the first matching shop's name, or null when no ShopId matches.
        /// </summary>
        public string GetShopName(string shop_id)
        {
            foreach (var shop in ShopInfos)
            {
                if (shop_id == shop.ShopId)
                {
                    return shop.ShopName;
                }
            }
            return null;
        }
    }

    public class OrderSummaryRequest
    {
        public List<string> shops;
        public int pay_platform { get; set; }
        public int trade_type { get; set; }
        public UInt64 start_time { get; set; }
        public UInt64 end_time { get; set; }
        public UInt32 page_num { get; set; }
        public UInt32 page_size { get; set; }
        public int stat_type { get; set; }
        public int stat_role { get; set; }

        /// <summary>
        /// MemberwiseClone would share the shops list, so it is copied into a new list for the
        /// clone. shops must not be null, or AddRange throws ArgumentNullException.
        /// </summary>
        public OrderSummaryRequest DeepCopy()
        {
            OrderSummaryRequest summaryReq = this.MemberwiseClone() as OrderSummaryRequest;
            List<string> tmp = new List<string>();
            tmp.AddRange(shops);
            summaryReq.shops = tmp;

            return summaryReq;
        }
    }

    public class OrderSummaryItem
    {
        int _payPlatform;
        int _tradeType;

        public string StartTime { get; set; }

        public string EndTime { get; set; }


        public UInt64 date { get; set; }

        public string out_mch_id { get; set; }
        public string out_merchant_name { get; set; }
        public string out_sub_mch_id { get; set; }
        public string out_sub_merchant_name { get; set; }
        public string out_shop_id { get; set; }

        /// <summary>
        /// The display text is looked up before the field is stored. A code outside the PayPlatform
        /// keys 0 to 2 therefore throws KeyNotFoundException and leaves the old value unchanged,
        /// including during JSON deserialization.
        /// </summary>
        public int pay_platform { get
            {
                return _payPlatform;
            }
            set
            {
                PayPlatformDisPlay = LocalConfigureFileMeta.GetObject().PayPlatform[value];
                _payPlatform = value;
            }
        }

        public string PayPlatformDisPlay { get; set; }

        public string shop_name { get; set; }
        /// <summary>
        /// Same lookup scheme as pay_platform, using TradeType keys 0 to 8.
        /// </summary>
        public int trade_type { get {
                return _tradeType;
            }
            set {
                TradeTypeDisplay = LocalConfigureFileMeta.GetObject().TradeType[value];
                _tradeType = value;
            }
        }

        public string TradeTypeDisplay { get; set; }

        /// <summary>
        /// Only the double is stored. 12345 becomes 123.45, and reading it back gives 12344.999…,
        /// which Math.Round restores to 12345. Setting TotalAmount changes this value as well.
        /// </summary>
        public Int64 total_amount
        {
            get
            {
                return (Int64)Math.Round(TotalAmount * 100);
            }
            set
            {
                TotalAmount = value / 100.0;
            }
        }

        public double TotalAmount
        {
            get;set;
        }

        public Int64 total_count { get; set; }
        public Int64 revoke_amount
        {
            get
            {
                return (Int64)Math.Round(RevokeAmount * 100);
            }
            set
            {
                RevokeAmount = value / 100.0;
            }
        }

        public double RevokeAmount { get; set; }

        public Int64 revoke_count { get; set; }

        public double OrderFeeDisplay { get; set; }

        /// <summary>
        /// Keeps the exact integer, and OrderFeeDisplay is derived from it in one direction only.
        /// Changing OrderFeeDisplay afterwards does not alter success_amount.
        /// </summary>
        public Int64 success_amount
        {
            get
            {
                return _orderFee;
            }
            set
            {
                OrderFeeDisplay = value / 100.0;
                _orderFee = value;
                
            }
        }

        long _orderFee;

        public Int64 success_count { get; set; }
        public Int64 settle_amount
        {
            get
            {
                return (Int64)Math.Round(SettleAmount * 100);
            }
            set
            {
                SettleAmount = value / 100.0;
            }
        }

        public double SettleAmount { get; set; }
        public Int64 pay_settle_amount
        {
            get
            {
                return (Int64)Math.Round(PaySettleAmount * 100);
            }
            set
            {
                PaySettleAmount = value / 100.0;
            }
        }

        public double PaySettleAmount { get; set; }
        public double RefundSettleAmount { get; set; }
        

        public Int64 refund_settle_amount
        {
            get
            {
                return (long)Math.Round(RefundSettleAmount * 100);
            }
            set
            {
                RefundSettleAmount = value / 100.0;
            }
        }

        public Int64 revoke_settle_amount
        {
            get
            {
                return (long)Math.Round(RevokeSettleAmount * 100);
            }
            set
            {
                RevokeSettleAmount = value / 100.0;
            }
        }

        public double RevokeSettleAmount { get; set; }

        /// <summary>
        /// Stored only in RefundFeeDisplay, using the same divide and round round-trip as
        /// total_amount.
        /// </summary>
        public Int64 refund_amount
        {
            get
            {
                return (long)Math.Round(RefundFeeDisplay * 100);
            }
            set
            {
                RefundFeeDisplay = value / 100.0;
            }
        }

        public double RefundFeeDisplay { get; set; }

        public Int64 refund_count { get; set; }

        /// <summary>
        /// Works like success_amount: the integer is kept exactly and feeds TotalFeeDisplay, not
        /// TotalAmount.
        /// </summary>
        public Int64 net_amount
        {
            get
            {
                return _totalFee;
            }
            set
            {
                TotalFeeDisplay = value / 100.0;
                _totalFee = value;
            }
        }
        long _totalFee;

        public double TotalFeeDisplay { get; set; }

        public Int64 net_count { get; set; }
        public Int64 distinct_payer_count { get; set; }

    }

    public class OrderSummaryResponse
    {
        public int total_count { get; set; }
        public OrderSummaryItem overview { get; set; }
        public List<OrderSummaryItem> details { get; set; }
    }
}
