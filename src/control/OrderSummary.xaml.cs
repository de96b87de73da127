/*
 * A WPF user control that turns date pickers, a dimension choice, a time-granularity choice and a
 * shop checklist into an order-summary request, runs it off the UI thread through a nested
 * background task, and shows the result as a per-shop or per-period table with paging. Query and
 * paging handlers keep the current request in _request, and each run gives a deep copy to a new
 * SummaryQueryTask, which replaces the query task queued before it. Export builds its own request
 * and runs the task in export mode. In that mode the task walks through every page, collects the
 * rows and writes them to an xlsx worksheet. The task changes controls only through the owner
 * window's Dispatcher, and key handlers print the selected row on a ticket printer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Reflection;
using System.IO;

namespace LoginQueryTicketPrinting.control
{
    /// <summary>
    /// Interaction logic for OrderSummary.xaml
    /// </summary>
    public partial class OrderSummary : UserControl
    {
        /// <summary>
        /// Static logger, also used by the nested task class, which can reach this private static
        /// field.
        /// </summary>
        static log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// True while a preset button or the NearTime combo sets the pickers, so the picker change
        /// events they raise do not clear the NearTime selection through ClearRadioButtonSelected.
        /// </summary>
        private bool _changedFromButton;
        /// <summary>
        /// The request from the last successful GetRequest; paging and page-size handlers change
        /// its page_num and page_size and run it again. It stays null until the first query, and
        /// those handlers return early while it is null.
        /// </summary>
        private OrderSummaryRequest _request;
        /// <summary>
        /// The last queued display task; do_task removes it from the background worker before
        /// adding a new one, so queries do not pile up as the user pages quickly.
        /// </summary>
        private SummaryQueryTask _query_task;
        private SummaryQueryTask _export_task;
        /// <summary>
        /// True while AllShopSelect or ClearShopSelect loops over the shop checkboxes, so
        /// ShopUncheckedOrChecked ignores the Checked/Unchecked events those loops raise.
        /// </summary>
        private bool _clear_and_all_flag = false;

        public OrderSummary()
        {
            InitializeComponent();
        }
        public SessionLogin SummarySessionLogin { get; set; }

        /// <summary>
        /// Background task that calls the summary SDK. DoWorkArgv false shows one page in the
        /// tables, and true exports all pages. To retry or fetch the next page it puts the same
        /// instance back on PluginBackGroundWork, so Request, Items and count carry over between
        /// runs.
        /// </summary>
        private class SummaryQueryTask : BackgroundTask<int>
        {
            public OrderSummaryRequest Request { get; set; }
            public OrderSummary SummaryControl;
            public string FilePath { get; set; }
            /// <summary>
            /// Export-mode buffer: details from every fetched page are appended here, and
            /// ExportToFile writes them once the last page arrives.
            /// </summary>
            private List<OrderSummaryItem> Items = new List<OrderSummaryItem>();
            // 记录同一个单号查询次数，防止查询过多次
            private int count = 0;
            public override object DoWork(object argv)
            {
                // The bool chooses the mode: ExportSummary_Click creates the task with true, and
                // do_task creates it with false.
                bool is_export = (bool)argv;
                // After 60 retries the task stops quietly: it only posts a message box and does
                // not queue itself again.
                if (count >= 60)
                {
                    DispatcherOwner.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show("重复请求超过限制，取消了本次请求");
                    }));
                    return null;
                }
                try
                {
                    // Blocking SDK call on the worker thread. An SDKException with ErrCode -2 is
                    // retried below, and any other error ends this request.
                    var resp = SDKwrapper.OrderSummaryAllSDK(Request);
                    if (is_export)
                    {
                        Items.AddRange(resp.details);
                        // Last-page test for export. For example, with page_size 50 and
                        // total_count 120, page 1 gives 50 < 120 and page 2 gives 100 < 120, so
                        // both go to the next page; page 3 gives 150 >= 120, so all 120 rows (or
                        // fewer if a page came back short) are written.
                        if (Request.page_num * Request.page_size >= resp.total_count)
                        {
                            ExportToFile();
                        }else
                        {
                            Request.page_num++;
                            count = 0;
                            // Re-queues this same instance with the next page number, keeping the
                            // rows already collected in Items.
                            PluginBackGroundWork.GetInstance().AddTask(this);
                        }
                    }else
                    {
                        // DoWork runs off the UI thread, so all control updates are posted to the
                        // owner window's dispatcher. They run later, outside the try/catch below.
                        DispatcherOwner.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            SummaryControl.SummaryOrderLabelTotalCount.Content = "共 " + resp.total_count + " 条";
                            // Multiplying by 1.0 forces floating-point division before Ceiling.
                            // For example, 120 rows at 50 per page gives 2.4, which becomes 3
                            // pages, where integer division would give 2. This value feeds
                            // PNJEnabled and the paging limits.
                            SummaryControl.DisplayTotalPage = (int)Math.Ceiling(resp.total_count / (Request.page_size * 1.0));
                            SummaryControl.SummaryOrderLabelTotalPage.Content = "共 " + SummaryControl.DisplayTotalPage + " 页";
                            SummaryControl.CurrentPage_Text.Text = Request.page_num.ToString();
                            if (resp.total_count == 0)
                            {
                                MessageBox.Show("查询内容为空");
                            }
                            else
                            {
                                // Appends the totals row to details before the table binds to
                                // them, so it shows as the last row.
                                SummaryControl.InsertOverview(resp);
                            }
                            // The role set by GetRequest picks the table: shop role (shop
                            // dimension) uses QuerySummaryTable, and sub-merchant role (time
                            // dimension) uses QueryHistoryTable. The other table is collapsed.
                            if(Request.stat_role == (int)StateRole.kRoleShop)
                            {
                                SummaryControl.QuerySummaryTable.ItemsSource = resp.details;
                                SummaryControl.QueryHistoryTable.Visibility = Visibility.Collapsed;
                                SummaryControl.QuerySummaryTable.Visibility = Visibility.Visible;
                            }else if(Request.stat_role == (int)StateRole.kRoleSubMch)
                            {
                                SummaryControl.QueryHistoryTable.ItemsSource = resp.details;
                                SummaryControl.QuerySummaryTable.Visibility = Visibility.Collapsed;
                                SummaryControl.QueryHistoryTable.Visibility = Visibility.Visible;
                            }
                            // Called after DisplayTotalPage is updated above, so the button checks
                            // use the new page count.
                            SummaryControl.PNJEnabled((int)Request.page_num);
                        }));
                    }
                }
                catch(SDKException e)
                {
                    // ErrCode -2 means the result is unknown. The same request is logged and
                    // queued again, and count moves it toward the limit of 60. Any other SDK error
                    // is shown once and the request is dropped.
                    if (e.ErrCode == -2)
                    {
                        log.Error("汇总请求结果未知，继续查询" + e.ToString());
                        count++;
                        PluginBackGroundWork.GetInstance().AddTask(this);
                    }
                    else
                    {
                        log.Error("汇总请求发生错误，取消本次请求" + e.ToString());
                        DispatcherOwner.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            MessageBox.Show("汇总请求发生错误，取消本次请求" + e.ToString());
                        }));
                    }
                }catch(Exception e)
                {
                    // Any other exception on the worker thread is logged with its stack trace and
                    // reported; the task is not queued again.
                    log.Error("未知异常，查看并定位异常:"+e.Message);
                    DispatcherOwner.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show("未知异常，查看并定位异常:" + e.Message);
                    }));
                    log.Error(e.StackTrace);
                }
                return null;
            }

            /// <summary>
            /// Writes Items into one worksheet. Row 1 holds a header for each OrderSummaryItem
            /// property not in skip, using the mapDict caption or else the raw property name. Each
            /// item then fills one row in the same column order. The package is saved to FilePath.
            /// </summary>
            private void ExportToFile()
            {
                try
                {
                    using (var p = new OfficeOpenXml.ExcelPackage())
                    {
                        // Properties listed here get no column. Many of them have a display-form
                        // counterpart, such as OrderFeeDisplay or TotalAmount, that is captioned
                        // in mapDict instead.
                        HashSet<string> skip = new HashSet<string>()
                        {
                            "_payPlatform","pay_platform","_tradeType","trade_type","_orderFee","total_amount","settle_amount",
                            "refund_amount","_totalFee","net_amount","success_amount","revoke_amount",
                            "pay_settle_amount","revoke_settle_amount","refund_settle_amount","date"
                        };
                        // Time-dimension (sub-merchant role) exports also leave out the two shop
                        // columns.
                        if(Request.stat_role == (int)StateRole.kRoleSubMch)
                        {
                            skip.Add("shop_name");
                            skip.Add("out_shop_id");
                        }
                        // Maps property names to the Chinese column captions written in the header
                        // row.
                        var mapDict = new Dictionary<string, string>()
                        {
                            {"StartTime","统计开始时间"},{"EndTime","统计结束时间"},{"out_mch_id","服务商号"},{"out_merchant_name","服务商名"},
                            {"out_sub_mch_id","子服务商号"},{"out_sub_merchant_name","子服务商名"},{"shop_name","门店名"},
                            {"out_shop_id","门店ID"},{"TradeTypeDisplay","交易类型"},{"PayPlatformDisPlay","支付平台"},
                            {"total_count","扣款成功总交易笔数"},{"TotalAmount","扣款成功总交易金额"},{"OrderFeeDisplay","总交易额金额"},
                            {"success_count","总交易笔数"},{"RefundFeeDisplay","退款总额"},{"refund_count","退款交易笔数"},
                            {"TotalFeeDisplay","净金额"},{"net_count","净交易笔数"},{"SettleAmount","结算金额"},
                            {"RevokeSettleAmount","撤单成功结算金额"},{"PaySettleAmount","扣款成功结算金额"},{"RefundSettleAmount","退款结算金额"},
                            {"revoke_count","撤单笔数"},{"RevokeAmount","撤单金额"},{"distinct_payer_count","不同顾客数"}
                        };
                        if (Request.stat_role == (int)StateRole.kRoleSubMch)
                        {
                            mapDict.Remove("shop_name");
                            mapDict.Remove("out_shop_id");
                        }
                        var sheet = p.Workbook.Worksheets.Add("sheet1");
                        // The header and data loops both walk this same array with the same skip
                        // test, so every value lands under its own header. Column order is the
                        // order reflection returns the properties.
                        var infos = typeof(OrderSummaryItem).GetProperties();
                        int col = 1;
                        int row = 1;
                        // EPPlus cells are 1-based, so the header starts at row 1, column 1.
                        foreach(PropertyInfo property in infos)
                        {
                            if (!skip.Contains(property.Name))
                            {
                                if (mapDict.ContainsKey(property.Name))
                                {
                                    sheet.Cells[row, col].Value = mapDict[property.Name];
                                }
                                else
                                {
                                    sheet.Cells[row, col].Value = property.Name;
                                }
                                col++;
                            }
                        }
                        // Each item takes the next row, starting at row 2, and col restarts at 1
                        // for every row.
                        foreach(var item in Items)
                        {
                            row++;
                            col = 1;
                            foreach (PropertyInfo property in infos)
                            {
                                if (!skip.Contains(property.Name))
                                {
                                    // Writes the raw property value, then moves col one column to
                                    // the right.
                                    sheet.Cells[row, col++].Value = property.GetValue(item, null);
                                }
                            }

                        }
                        // FileMode.Create replaces any existing file at the chosen path.
                        using (Stream file = new FileStream(FilePath, FileMode.Create))
                        {
                            p.SaveAs(file);
                        }
                    }
                }
                catch (Exception exp) {
                    // Export runs on the worker thread, so the error box is posted to the
                    // dispatcher.
                    DispatcherOwner.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show("导出文件错误:" + exp.Message);
                    }));
                }
            }
        }

        /// <summary>
        /// Preset for today: if today is day D, the range is D 00:00 to D+1 00:00. The end is the
        /// start of the next day, so the whole of today is covered.
        /// </summary>
        private void SummaryDay_OnClick(object sender, RoutedEventArgs e)
        {
            _changedFromButton = true;
            StartTime_Picker.SelectedDate = DateTime.Now.Date;
            EndTime_Picker.SelectedDate = DateTime.Now.Date.AddDays(1);
            _changedFromButton = false;
        }

        private void SummaryWeek_OnClick(object sender, RoutedEventArgs e)
        {
            _changedFromButton = true;
            EndTime_Picker.SelectedDate = DateTime.Now.Date.AddDays(1);
            // D+1 minus 7 days gives D-6, so the range covers seven days including today.
            StartTime_Picker.SelectedDate = DateTime.Now.Date.AddDays(1).AddDays(-7);
            _changedFromButton = false;
        }

        private void SummaryMonth_OnClick(object sender, RoutedEventArgs e)
        {
            _changedFromButton = true;
            EndTime_Picker.SelectedDate = DateTime.Now.Date.AddDays(1);
            // One month back from D+1 00:00 up to D+1 00:00.
            StartTime_Picker.SelectedDate = DateTime.Now.Date.AddDays(1).AddMonths(-1);
            _changedFromButton = false;
        }

        /// <summary>
        /// Does the same as the three preset buttons, chosen by index 0, 1 or 2; any other index,
        /// including -1, leaves the pickers unchanged.
        /// </summary>
        private void NearTime_Selected(object sender, RoutedEventArgs e)
        {
            _changedFromButton = true;
            if (NearTime.SelectedIndex == 0)
            {
                StartTime_Picker.SelectedDate = DateTime.Now.Date;
                EndTime_Picker.SelectedDate = DateTime.Now.Date.AddDays(1);
            }
            else if (NearTime.SelectedIndex == 1)
            {
                EndTime_Picker.SelectedDate = DateTime.Now.Date.AddDays(1);
                StartTime_Picker.SelectedDate = DateTime.Now.Date.AddDays(1).AddDays(-7);
            }
            else if (NearTime.SelectedIndex == 2)
            {
                EndTime_Picker.SelectedDate = DateTime.Now.Date.AddDays(1);
                StartTime_Picker.SelectedDate = DateTime.Now.Date.AddDays(1).AddMonths(-1);
            }
            _changedFromButton = false;
        }

        private void ClearRadioButtonSelected()
        {
            // A date the user picks by hand no longer matches a preset, so NearTime is cleared;
            // preset-driven changes are skipped through the flag.
            if (!_changedFromButton)
            {
                NearTime.SelectedIndex = -1;
            }
        }

        private void SummaryTime_Changed(object sender, SelectionChangedEventArgs e)
        {
            ClearRadioButtonSelected();
        }

        /// <summary>
        /// Rebuilds the shop checklist from the session's shop list. It needs SummarySessionLogin
        /// to be set. Index 0 is the "all" checkbox and shop k of ShopInfos sits at index k+1,
        /// which GetRequest relies on. An empty shop list leaves the list with no items at all.
        /// </summary>
        public void ShopBinding()
        {
            List<QueryInfo.ShopInfo> binded_shops = SummarySessionLogin.SLoginMsgStored.OrderQueryInfo.ShopInfos;
            MultiShopSelect.Items.Clear();
            if (binded_shops.Count != 0)
            {
                CheckBox AllShopCheckBox = new CheckBox()
                {
                    Content = "全部"
                };
                // Checking "all" checks every shop, and unchecking it unchecks every shop; each
                // shop box reports its own changes to ShopUncheckedOrChecked.
                AllShopCheckBox.Checked += AllShopSelect;
                AllShopCheckBox.Unchecked += ClearShopSelect;
                MultiShopSelect.Items.Add(AllShopCheckBox);
                foreach (QueryInfo.ShopInfo shop in binded_shops)
                {
                    CheckBox shop_item = new CheckBox()
                    {
                        Content = shop.ShopName,
                    };
                    shop_item.Unchecked += ShopUncheckedOrChecked;
                    shop_item.Checked += ShopUncheckedOrChecked;
                    MultiShopSelect.Items.Add(shop_item);
                }
            }
        }

        /// <summary>
        /// Checks boxes 1 onward; the flag keeps ShopUncheckedOrChecked from unchecking "all" again
        /// during the loop.
        /// </summary>
        private void AllShopSelect(object sender, EventArgs e)
        {
            _clear_and_all_flag = true;
            // 将全部选中，第一个也选中
            ItemCollection checkboxs = MultiShopSelect.Items;
            for (int i = 1; i < checkboxs.Count; i++)
            {
                ((CheckBox)checkboxs[i]).IsChecked = true;
            }
            _clear_and_all_flag = false;
        }

        /// <summary>
        /// Unchecks boxes 1 onward under the same flag; box 0 is already unchecked, since its
        /// Unchecked event called this method.
        /// </summary>
        private void ClearShopSelect(object sender, EventArgs e)
        {
            _clear_and_all_flag = true;
            // 将全部选中取消，其余选项全部取消
            ItemCollection checkboxs = MultiShopSelect.Items;
            for (int i = 1; i < checkboxs.Count; i++)
            {
                ((CheckBox)checkboxs[i]).IsChecked = false;
            }
            _clear_and_all_flag = false;
        }

        // 当将具体门店取消选中时，应该取消全选状态
        private void ShopUncheckedOrChecked(object sender, EventArgs e)
        {
            // 如果是在下拉框点击全部的做法，忽略后面的流程
            if (_clear_and_all_flag)
            {
                return;
            }
            // Any single shop change unchecks "all". ClearShopSelect is detached first, because
            // otherwise unchecking "all" would uncheck every other shop. It is attached again
            // afterwards so a user's own uncheck of "all" still clears the list.
            ItemCollection checkboxs = MultiShopSelect.Items;
            ((CheckBox)checkboxs[0]).Unchecked -= ClearShopSelect;
            ((CheckBox)checkboxs[0]).IsChecked = false;
            ((CheckBox)checkboxs[0]).Unchecked += ClearShopSelect;
        }

        /// <summary>
        /// Validates the pickers and combos and throws ArgumentException with a user-facing message
        /// on bad input. It then builds a page-1 request. The end date is required, the start date
        /// is optional (sent as 0), and the start may not be later than the end.
        /// </summary>
        private OrderSummaryRequest GetRequest()
        {
            var start_time_opt = StartTime_Picker.SelectedDate;
            DateTime? end_time_opt = EndTime_Picker.SelectedDate;
            if(end_time_opt == null)
            {
                throw new ArgumentException("必须选择查询结束日期");
            }
            if(start_time_opt != null && start_time_opt > end_time_opt)
            {
                throw new ArgumentException("开始日期不能大于结束日期");
            }
            // Time dimension (index 1) needs a statistics period chosen in TimeGranularity_Box.
            if(DisplayDimension.SelectedIndex == 1 && TimeGranularity_Box.SelectedIndex == -1)
            {
                throw new ArgumentException("在时间维度，必须选择统计周期(按天，按周，按月");
            }
            List<string> queryShops = new List<string>();
            QueryInfo queryInfo = SummarySessionLogin.SLoginMsgStored.OrderQueryInfo;

            int stat_role = 0;
            int stat_type = 0;
            if(DisplayDimension.SelectedIndex == 1)
            {
                // Granularity index 0 maps to daily, 1 to weekly, and any other index to monthly,
                // each with one row per period.
                stat_type = (int)(TimeGranularity_Box.SelectedIndex == 0 ? StateType.kDailyEach : (TimeGranularity_Box.SelectedIndex == 1 ? StateType.kWeeklyEach : StateType.kMonthlyEach));
                stat_role = (int)StateRole.kRoleSubMch;
                // Time dimension sends only the checked shops, and checkbox i maps to
                // ShopInfos[i-1] because index 0 is the "all" box. If nothing is checked, the shop
                // list is empty.
                for (int i = 1; i < MultiShopSelect.Items.Count; i++)
                {
                    if ((MultiShopSelect.Items[i] as CheckBox).IsChecked == true)
                    {
                        queryShops.Add(queryInfo.ShopInfos[i - 1].ShopId);
                    }
                }
            }
            else
            {
                // Shop dimension always sends every bound shop, whatever is checked, as one
                // daily-sum row per shop.
                stat_type = (int)StateType.kDailySum;
                stat_role = (int)StateRole.kRoleShop;
                foreach (QueryInfo.ShopInfo shopInfo in queryInfo.ShopInfos)
                {
                    queryShops.Add(shopInfo.ShopId);
                }
            }
            int trade_type = TradeType_Box.SelectedIndex;
            // Trade-type combo index 3 is sent as 8; every other index is sent unchanged. The pay
            // platform is sent as its raw combo index.
            if (trade_type == 3)
            {
                trade_type = 8;
            }
            // Both dates pass through Utility.GetTimestamp, and page_size comes from the page-size
            // combo's text.
            OrderSummaryRequest request = new OrderSummaryRequest()
            {
                pay_platform = PayPlatform_Box.SelectedIndex,
                trade_type = trade_type,
                start_time = start_time_opt == null ? 0 : (ulong)Utility.GetTimestamp(start_time_opt.Value),
                end_time = (ulong)Utility.GetTimestamp(EndTime_Picker.SelectedDate.Value),
                page_size = (uint)DisplayPageSize(),
                shops = queryShops,
                page_num = 1,
                stat_role = stat_role,
                stat_type = stat_type
            };
            return request;
        }

        private int DisplayPageSize()
        {
            // Parses the selected page-size item's text content as an int.
            return Convert.ToInt32((CountSelect_Box.SelectedItem as ComboBoxItem).Content as string);
        }

        /// <summary>
        /// Turns resp.overview into a totals row. Its label fields are overwritten with "-" or the
        /// totals caption, and it is appended to details so the table shows it last. Nothing is
        /// added when total_count is 0.
        /// </summary>
        private void InsertOverview(OrderSummaryResponse resp)
        {
            if (resp.total_count != 0)
            {
                OrderSummaryItem overview = resp.overview;
                string unknown = "-";
                overview.shop_name = unknown;
                overview.out_shop_id = "总计";
                overview.StartTime = "总计";
                overview.EndTime = overview.PayPlatformDisPlay = overview.TradeTypeDisplay = unknown;
                resp.details.Add(resp.overview);
            }
        }

        /// <summary>
        /// Queues a display-mode task on a deep copy of _request, so later paging edits to _request
        /// do not change a task that is already queued.
        /// </summary>
        private void do_task()
        {
            SummaryQueryTask task = new SummaryQueryTask()
            {
                Request = _request.DeepCopy(),
                SummaryControl = this,
                DispatcherOwner = SummarySessionLogin.MainWindow,
                DoWorkArgv = false,         // not export
            };
            PluginBackGroundWork pbwg = PluginBackGroundWork.GetInstance();
            // Only the latest display query stays queued; export tasks are never stored here, so a
            // new query does not remove them.
            if (_query_task != null)
            {
                pbwg.RemoveTask(_query_task);
            }
            _query_task = task;
            pbwg.AddTask(_query_task);
        }

        /// <summary>
        /// Validation failures from GetRequest are shown as a message and no task is queued;
        /// _request keeps its previous value in that case.
        /// </summary>
        public void OrderSummary_click(object sender, RoutedEventArgs e)
        {
            try
            {
                _request = GetRequest();
                do_task();
            }
            catch (ArgumentException exp)
            {
                MessageBox.Show("请求参数错误：" + exp.Message);
            }
        }

        /// <summary>
        /// Only enables buttons and never disables them; the click handlers disable a button when
        /// it hits a limit. For example, page 1 of 3 enables Next and Jump and leaves Previous as
        /// it was.
        /// </summary>
        private void PNJEnabled(int display_page)
        {
            if (display_page < DisplayTotalPage)
            {
                NextPageSummary_Button.IsEnabled = true;
            }
            if (display_page > 1)
            {
                PreviousPageSummary_Button.IsEnabled = true;
            }
            if (display_page <= DisplayTotalPage && display_page >= 1)
            {
                JumpPageSummary_Button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Page count of the last displayed result, set on the UI thread by the task; it stays 0
        /// before any result arrives.
        /// </summary>
        private int DisplayTotalPage { get; set; }

        private void PreviousPageSummary_Click(object sender, RoutedEventArgs e)
        {
            if(_request == null)
            {
                return;
            }
            // At page 1 the button is disabled and no query is sent.
            if (_request.page_num == 1)
            {
                PreviousPageSummary_Button.IsEnabled = false;
                return;
            }
            // Changes the stored request; do_task then queues a copy of it.
            --_request.page_num;
            do_task();
        }

        private void NextPageSummary_Click(object sender, RoutedEventArgs e)
        {
            if(_request == null)
            {
                return;
            }
            // For example, with 3 pages, clicking Next on page 3 tests 4 > 3, so the button is
            // disabled and nothing is queued.
            if (_request.page_num + 1 > DisplayTotalPage)
            {
                NextPageSummary_Button.IsEnabled = false;
                return;
            }
            ++_request.page_num;
            do_task();
        }

        private void JumpPageSummary_Click(object sender, RoutedEventArgs e)
        {
            if(_request == null)
            {
                return;
            }
            try
            {
                // Non-numeric text throws here and is reported by the catch below. An out-of-range
                // page only disables the button.
                int desPage = Convert.ToInt32(CurrentPage_Text.Text);
                if(desPage < 1 || desPage > DisplayTotalPage)
                {
                    JumpPageSummary_Button.IsEnabled = false;
                    return;
                }
                _request.page_num = (uint)desPage;
                do_task();
            } catch(Exception)
            {
                MessageBox.Show("输入格式错误","", MessageBoxButton.OK);
            }
        }
        /// <summary>
        /// Changing the page size restarts at page 1 and queries again, but only once a first query
        /// has set _request.
        /// </summary>
        private void CountSelect_Changed(object sender, SelectionChangedEventArgs e)
        {
            if(_request == null)
            {
                return;
            }
            _request.page_num = 1;
            _request.page_size = (uint)DisplayPageSize();
            do_task();
        }

        /// <summary>
        /// Checks the page box as the user types and only enables or disables Jump; no query is
        /// sent. It does nothing when the box is empty or before the first query.
        /// </summary>
        private void Page_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (CurrentPage_Text.Text == null || CurrentPage_Text.Text == "" || _request == null)
            {
                return;
            }
            try
            {
                int desPage = Convert.ToInt32(CurrentPage_Text.Text);
                if (desPage < 1 || desPage > DisplayTotalPage)
                {
                    JumpPageSummary_Button.IsEnabled = false;
                }
                else
                {
                    JumpPageSummary_Button.IsEnabled = true;
                }
            }
            catch (Exception exp)
            {
                MessageBox.Show("输入格式错误:"+exp.Message);
            }
        }

        /// <summary>
        /// Export asks for the target file first and does nothing if the dialog is cancelled. It
        /// then builds a new request from the current controls rather than _request, starting at
        /// page 1. Its task is queued without being stored, so later queries do not remove it.
        /// </summary>
        private void ExportSummary_Click(object sender, RoutedEventArgs e)
        {
            string filePath = FilePath();
            if (filePath == null)
            {
                return;
            }
            var request = GetRequest();
            
            SummaryQueryTask task = new SummaryQueryTask()
            {
                Request = request.DeepCopy(),
                SummaryControl = this,
                DispatcherOwner = SummarySessionLogin.MainWindow,
                DoWorkArgv = true,  // is export
                FilePath = filePath
            };
            PluginBackGroundWork pbwg = PluginBackGroundWork.GetInstance();
            pbwg.AddTask(task);
        }

        /// <summary>
        /// Suggests a name from platform, trade type and dates, leaving out any combo set to "全部",
        /// the same text the "all" shop checkbox shows. For example, platform P, trade type at that
        /// option and dates S and E give P_S_E.xlsx, with dates as yyyyMMdd; with no start date the
        /// name begins with "_E".
        /// </summary>
        private string FilePath()
        {
            var pay_plat = (PayPlatform_Box.SelectedItem as ComboBoxItem).Content as string;
            var trade_type = (TradeType_Box.SelectedItem as ComboBoxItem).Content as string;
            var file_name = ((pay_plat == "全部" ? "" : pay_plat + "_") + (trade_type == "全部" ? "" : trade_type + "_"))
                + StartTime_Picker.SelectedDate?.ToString("yyyyMMdd", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "_"
                + EndTime_Picker.SelectedDate?.ToString("yyyyMMdd", System.Globalization.DateTimeFormatInfo.InvariantInfo);
            var sfd = new Microsoft.Win32.SaveFileDialog()
            {
                FileName = file_name + ".xlsx",
                DefaultExt = ".csv",
                Filter = "Text documents (.xlsx)|*.xlsx"
            };

            // Returns the chosen path only when the user confirms, and null otherwise.
            Nullable<bool> result = sfd.ShowDialog();
            if (result == true)
            {
                return sfd.FileName;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Shows the time-granularity panel only for the time dimension, and does nothing while
        /// MultiShopSelect is still null.
        /// </summary>
        private void DisplayDimension_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (DisplayDimension.SelectedIndex == 0 && MultiShopSelect != null)
            {
                TimeDimension.Visibility = Visibility.Hidden;
            }
            else if (DisplayDimension.SelectedIndex == 1 && MultiShopSelect != null)
            {
                TimeDimension.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// P prints the selected row of the per-shop table. It needs printing turned on in the
        /// local configuration and a selected row. Handled stops the key from going to other
        /// handlers.
        /// </summary>
        private void SummaryKeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.P)
            {
                e.Handled = true;
                if (LocalConfigureFileMeta.GetObject().StoredMsg.use_printer)
                {
                    if (QuerySummaryTable.SelectedIndex == -1)
                    {
                        MessageBox.Show("只有选中打印条目才能打印");
                        return;
                    }
                    QuerySummaryPrint(false);
                }
                else
                {
                    MessageBox.Show("请在软件配置中先配置打印机");
                }
            }
        }
        /// <summary>
        /// Same as SummaryKeyDown, but prints from the per-period table in history layout.
        /// </summary>
        private void SummaryHistoryKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.P)
            {
                e.Handled = true;
                if (LocalConfigureFileMeta.GetObject().StoredMsg.use_printer)
                {
                    if (QueryHistoryTable.SelectedIndex == -1)
                    {
                        MessageBox.Show("只有选中打印条目才能打印");
                        return;
                    }
                    QuerySummaryPrint(true);
                }
                else
                {
                    MessageBox.Show("请在软件配置中先配置打印机");
                }
            }
        }
        /// <summary>
        /// Builds and prints a ticket for the selected row. History layout leaves out the merchant
        /// and shop lines. If the selected row is the totals row from InsertOverview, its
        /// placeholder labels are printed. Any exception, including a null selection, only shows a
        /// print-failure message.
        /// </summary>
        private void QuerySummaryPrint(bool history)
        {
            try
            {
                OrderSummaryItem item = history ? QueryHistoryTable.SelectedItem as OrderSummaryItem : QuerySummaryTable.SelectedItem as OrderSummaryItem;
                TicketPrinter printer = new TicketPrinter();
                printer.AddItem(new StringPrinterItem
                {
                    PrintWords = "腾讯云支付",
                    WordFont = new System.Drawing.Font("新宋体", 10),
                    Alignment = System.Drawing.StringAlignment
                    .Center
                });
                printer.AddItem(new StringPrinterItem
                {
                    PrintWords = "\n"
                });
                printer.AddItem(new StringPrinterItem
                {
                    PrintWords = "统计类型：" + (history ? "按时间统计" : "按门店统计")
                });
                printer.AddItem(new StringPrinterItem
                {
                    PrintWords = "支付平台：" + item.PayPlatformDisPlay
                });
                printer.AddItem(new StringPrinterItem
                {
                    PrintWords = "支付类型：" + item.TradeTypeDisplay
                });
                if (!history)
                {
                    printer.AddItem(new StringPrinterItem
                    {
                        PrintWords = "商    户：" + item.out_sub_merchant_name
                    });
                    printer.AddItem(new StringPrinterItem
                    {
                        PrintWords = "门    店：" + item.shop_name
                    });
                }
                printer.AddItem(new StringPrinterItem
                {
                    PrintWords = "开始时间：" + item.StartTime
                });
                printer.AddItem(new StringPrinterItem
                {
                    PrintWords = "结束时间：" + item.EndTime
                });
                printer.AddItem(new StringPrinterItem
                {
                    PrintWords = "支付金额：" + item.OrderFeeDisplay
                });
                printer.AddItem(new StringPrinterItem
                {
                    PrintWords = "退款金额：" + item.RefundFeeDisplay
                });
                printer.AddItem(new StringPrinterItem
                {
                    PrintWords = "支付结算：" + item.PaySettleAmount
                });
                printer.AddItem(new StringPrinterItem
                {
                    PrintWords = "退款结算：" + item.RefundSettleAmount
                });
                printer.AddItem(new StringPrinterItem
                {
                    PrintWords = "支付笔数：" + item.success_count
                });
                printer.AddItem(new StringPrinterItem
                {
                    PrintWords = "退款笔数：" + item.refund_count
                });
                printer.AddItem(new StringPrinterItem
                {
                    PrintWords = "-------------------------------------------",
                    LineFeed = false
                });
                // Footer line naming the row's out_merchant_name.
                printer.AddItem(new StringPrinterItem
                {
                    PrintWords = $"由{item.out_merchant_name}提供收银服务"
                });
                // Sends all the lines added above to the printer in the order they were added.
                printer.Print();
            }
            catch (Exception)
            {
                MessageBox.Show("打印失败");
            }
        }
    }
}
