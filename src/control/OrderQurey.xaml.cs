/*
 * Builds order-detail queries from the filter boxes and date pickers, runs them as background
 * tasks, and shows the paged results in a data grid. It can also print a summary ticket or a
 * ticket for one selected order, and export every matching order to an xlsx file.
 * GetOrderQueryRequest turns the UI state into an OrderDetailRequest kept in _request. The paging
 * and page-size handlers change that stored request and call do_task, which queues a QueryTask.
 * QueryTask calls the SDK and posts its results to the main window's dispatcher, setting the
 * response, page count and grid rows that the print handlers later read by selected index.
 * QuerySessionLogin must be set before ShopBinding or any query runs, because nearly every handler
 * reads it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace LoginQueryTicketPrinting.control
{
	/// <summary>
	/// OrderQurey.xaml 的交互逻辑
	/// </summary>
	public partial class OrderQurey : UserControl
	{
	    public class DisplayType
	    {
	        public string OrderType { get; set; }
	        public string OutTradeNum { get; set; }
	        public string StaffId { get; set; }
	        public string ShopName { get; set; }
			public string TradeType { get; set; }
            public string TotalFee { get; set; }
	        public string OutRefundNum { get; set; }
	        public string OutRefundFee { get; set; }
	    }
	    /// <summary>
	    /// Shops offered in ShopName_Box; it is that box's ItemsSource, so its indexes match
	    /// ShopName_Box.SelectedIndex, which TotalMoneyPrint_Click relies on.
	    /// </summary>
	    private readonly ObservableCollection<QueryInfo.ShopInfo> _shopDisplay = new ObservableCollection<QueryInfo.ShopInfo>();
        /// <summary>
        /// Staff entries for the selected shop, bound to StaffNameOrIDisplay in the constructor, so
        /// clearing and refilling this collection updates that combo; TotalMoneyPrint_Click reads
        /// it by the combo's SelectedIndex.
        /// </summary>
        private readonly ObservableCollection<QueryInfo.StaffInfo> staffbinding = new ObservableCollection<QueryInfo.StaffInfo>();
	    /// <summary>
	    /// Last task queued by do_task, kept so the next call can remove it from the manager before
	    /// adding its replacement.
	    /// </summary>
	    private QueryTask _query_task;
	    /// <summary>
	    /// Request of the last successful search; null until the first one, and the paging and
	    /// page-size handlers return early while it is null. Those handlers change page_num and
	    /// page_size on this object in place.
	    /// </summary>
	    private OrderDetailRequest _request;
        /// <summary>
        /// Latest query response, written by QueryTask on the dispatcher and read by both print
        /// paths.
        /// </summary>
        private OrderDetailAllSdk _order_detail_response;
	    private ObservableCollection<QueryInfoDisplay> _queryInfoDisplays;
        /// <summary>
        /// True only while a preset handler writes the date pickers, so ClearRadioButtonSelected
        /// leaves NearTime's selection in place for those writes but clears it after a manual
        /// picker edit.
        /// </summary>
        private bool _changedFromButton;
	    /// <summary>
	    /// Column widths by position for the pay-order layout (10 columns) and the refund layout
	    /// (11 columns, with the refund-number column at index 4); ColumnGenerator indexes these by
	    /// column number, so each list must be at least as long as its layout.
	    /// </summary>
	    private readonly List<double> _orderColumnsWidth = new List<double>{100, 76, 76, 267, 76, 136, 136, 140, 81, 85};
	    private readonly List<double> _refundColumnWidth = new List<double>{ 90, 60, 60, 235, 235, 60, 120, 120, 60, 64, 69 };

	    public OrderQurey()
		{
			this.InitializeComponent();
            // The staff combo's SelectedValue is the staff_id of the bound entry, which
            // GetOrderQueryRequest reads as the cashier filter.
            StaffNameOrIDisplay.SelectedValuePath = "staff_id";
            StaffNameOrIDisplay.ItemsSource = staffbinding;
        }

        /// <summary>
        /// Rebuilds the shop list from the session's OrderQueryInfo. An "all" entry with a null
        /// ShopId is put first only when there is more than one shop and the login is not
        /// staff-only; a null shop id later means no shop filter and disables the staff filter.
        /// Selecting index 0 picks that entry or the single first shop.
        /// </summary>
        public void ShopBinding()
        {
            _shopDisplay.Clear();
            var info = QuerySessionLogin.SLoginMsgStored.OrderQueryInfo;
            var infos = info.ShopInfos;
            if(infos.Count > 1 && !info.IsOnlyStaff())
                _shopDisplay.Add(new QueryInfo.ShopInfo{ShopName = "全部", ShopId = null});
            foreach (var shopInfo in infos)
            {
                _shopDisplay.Add(shopInfo);
            }
            ShopName_Box.DisplayMemberPath = "ShopName";
            ShopName_Box.SelectedValuePath = "ShopId";
            ShopName_Box.ItemsSource = _shopDisplay;
            ShopName_Box.SelectedIndex = 0;
        }

        /// <summary>
        /// Session source for login info, the staff-only check, the main window used as dispatcher
        /// owner and the login time preset.
        /// </summary>
        public SessionLogin QuerySessionLogin { get; set; }

	    /// <summary>
	    /// Validates the UI and throws ArgumentException with a user-facing message, which both
	    /// OrderQuery_Click and Export_Click display. Date range example: start at 10:00 on day 1
	    /// of a month, end at 10:01 on day 1 of the next; AddMonths(1) yields 10:00 on that next
	    /// day, which is before the end, so the range is rejected, while an end of exactly 10:00 is
	    /// accepted.
	    /// </summary>
	    private OrderDetailRequest GetOrderQueryRequest()
	    {
            if (PayPlatform_Box.SelectedIndex < 0)
	            throw new ArgumentException("请选择支付平台");
	        if (OrderType_Box.SelectedIndex < 0)
	            throw new ArgumentException("请选择订单类型");
	        DateTime start_time = StartTimePicker.Value.Value;
	        DateTime end_time = EndTimePicker.Value.Value;
	        if (end_time < start_time)
	            throw new ArgumentException("开始日期不能大于结束日期");
	        if(start_time.AddMonths(1) < end_time)
	            throw new ArgumentException("选择日期区间必须在一个月之内");
	        // pay_platform is the raw combo index, so the combo's order must match the platform
	        // codes; order_type is index + 1, giving 1 for pay orders and 2 for refunds as the
	        // rest of the control expects.
	        int pay_platform = PayPlatform_Box.SelectedIndex;
	        int order_type = OrderType_Box.SelectedIndex + 1;
	        string shop_id = ShopName_Box.SelectedValue as string;
	        string staff_id = null;
	        int query_type = 0;
	        var info = QuerySessionLogin.SLoginMsgStored.OrderQueryInfo;
	        // A staff-only login always queries as its own staff entry, taken from the first entry
	        // of the first staff list, with query_type left at 0.
	        if (info.IsOnlyStaff())
	        {
	            staff_id = info.StaffInfos.First().Value[0].staff_id;
	        }
	        else
	        {
	            // The cashier filter applies only when a specific shop is chosen and the staff
	            // mode is not index 0; query_cashier_type 1 marks that a staff id is sent.
	            if (shop_id != null && StaffNameAndId.SelectedIndex != 0)
	            {
	                staff_id = StaffNameOrIDisplay.SelectedValue as string;
	                query_type = 1;
	            }
	        }

	        // Page size is parsed from the selected item's text, so an item showing 20 gives
	        // page_size 20.
	        uint count = Convert.ToUInt32((CountSelect_Box.SelectedItem as ComboBoxItem).Content as string);
	        int type = PayType_Box.SelectedIndex;
            // Pay-type index 3 is sent as trade_type 8; every other index is sent unchanged, so
            // index 2 stays 2.
            int transactiontype = type == 3? 8:type;
            // A new search always starts at page 1 and asks for the overview, whose totals feed
            // the summary labels, the export file name and the summary ticket.
            return
	        new OrderDetailRequest
	        {
                pay_platform = pay_platform,
	            query_order_type = order_type,
	            start_time = (ulong)Utility.GetTimestamp(start_time),
	            end_time = (ulong)Utility.GetTimestamp(end_time),
				out_shop_id = shop_id,
	            page_num = 1,
				page_size = count,
				staff_id = staff_id,
	            query_cashier_type = query_type,
				trade_type = transactiontype,
                enable_overview = true
	        };
		}

	    /// <summary>
	    /// Queues a QueryTask built from ODClone() of _request, with the main window as dispatcher
	    /// owner and this control as the target for results.
	    /// </summary>
	    private void do_task()
	    {
	        var task = new QueryTask()
	        {
                Request = _request.ODClone(),
	            DispatcherOwner = QuerySessionLogin.MainWindow,
                OrderqueryControl = this
	        };
	        PluginBackGroundWork manager = PluginBackGroundWork.GetInstance();
	        // The previous task is removed from the manager before the new one is added, so
	        // _query_task always refers to the latest queued query.
	        if (_query_task != null)
                manager.RemoveTask(_query_task);
	        _query_task = task;
	        manager.AddTask(_query_task);
	    }

		/// <summary>
		/// Only ArgumentException from validation is caught; if validation fails, _request keeps
		/// its earlier value, so paging continues on the old search.
		/// </summary>
		public void OrderQuery_Click(object sender, RoutedEventArgs e)
		{
            try
            {
                _request = GetOrderQueryRequest();
                do_task();
            }
            catch (ArgumentException ex)
            {
                MessageBox.Show("请求参数错误：" + ex.Message);
            }
        }

        /// <summary>
        /// Only enables buttons and never disables them; the click handlers disable a button when
        /// they hit a boundary. Example: 3 pages on page 3 enables Previous and Jump and leaves
        /// Next as it was.
        /// </summary>
        private void PNJEnabled(int display_page)
        {
            if (display_page < DisplayTotalPage)
                NextPageQuery_Button.IsEnabled = true;
            if(display_page > 1)
                PreviousPageQuery_Button.IsEnabled = true;
            if (display_page <= DisplayTotalPage && display_page >= 1)
                JumpPage_Button.IsEnabled = true;
        } 

	    private void PreviousPageQuery_Click(object sender, RoutedEventArgs e)
	    {
	        if (_request == null) return;
	        // On page 1 the button is disabled instead of sending a request.
	        if (_request.page_num == 1)
	        {
	            PreviousPageQuery_Button.IsEnabled = false;
	            return;
	        }
			_request.page_num--;
	        do_task();
		}

	    private void NextPageQuery_Click(object sender, RoutedEventArgs e)
	    {
	        if (_request == null)
                return;
			// Example: on page 3 of 3, 4 > 3 disables Next and sends nothing.
			if (_request.page_num + 1 > DisplayTotalPage)
			{
			    NextPageQuery_Button.IsEnabled = false;
			    return;
			}
			_request.page_num++;
            do_task();
        }

	    private void JumpPage_Click(object sender, RoutedEventArgs e)
	    {
	        if (_request == null)
	            return;
	        try
	        {
	            // Non-numeric or overflowing text throws from Convert.ToInt32 and lands in the
	            // catch below; a number outside 1..DisplayTotalPage disables the jump button
	            // without a request.
	            int page_num = Convert.ToInt32(CurrentPage_Text.Text);
	            if (page_num < 1 || page_num > DisplayTotalPage)
	            {
	                JumpPage_Button.IsEnabled = false;
	            }
	            else
	            {
	                _request.page_num = (uint) page_num;
	                do_task();
	            }
	        }
	        catch (Exception)
	        {
	            MessageBox.Show("输入格式错误");
	        }
	        
        }

	    /// <summary>
	    /// Page count of the last response, set by QueryTask; it stays 0 before the first result,
	    /// so Next and Jump do nothing until then.
	    /// </summary>
	    private int DisplayTotalPage { get; set; }

	    /// <summary>
	    /// Export builds a fresh request from the current UI rather than reusing _request, and
	    /// ExportTask walks every page itself in pages of 100 starting from page 1.
	    /// </summary>
	    private void Export_Click(object sender, RoutedEventArgs e)
	    {
	        try
	        {
	            OrderDetailRequest request = GetOrderQueryRequest();
                request.page_num = 1;
                request.page_size = 100;
	            var task = new ExportTask()
	            {
	                DispatcherOwner = QuerySessionLogin.MainWindow,
	                Request = request.ODClone(),
	                OrderqueryControl = this
	            };
                PluginBackGroundWork.GetInstance().AddTask(task);
            }
            catch (ArgumentException exception)
            {
				MessageBox.Show(exception.Message, "", MessageBoxButton.OK);
            }
            
        }

	    /// <summary>
	    /// Changing the page size re-runs the last search from page 1 with the new size; before any
	    /// search it does nothing.
	    /// </summary>
	    private void CountSelect_Box_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
	    {
	        if (_request == null)
	            return;
	        uint count = Convert.ToUInt32((CountSelect_Box.SelectedItem as ComboBoxItem).Content as string);
			_request.page_num = 1;
            _request.page_size = count;
	        do_task();
	    }

	    /// <summary>
	    /// Staff mode index 0 means all staff and disables the staff combo; index 1 lists staff by
	    /// name and any other index lists them by id. The list is refilled from the selected shop's
	    /// staff and is left unchanged when no specific shop is selected. The null checks cover the
	    /// handler running before StaffNameOrIDisplay exists.
	    /// </summary>
	    private void StaffNameAndId_Changed(object sender, SelectionChangedEventArgs e)
	    {
	        if (StaffNameAndId.SelectedIndex == 0)
	        {
	            if (StaffNameOrIDisplay != null) StaffNameOrIDisplay.IsEnabled = false;
	        }
	        else
	        {
	            if (StaffNameOrIDisplay != null) StaffNameOrIDisplay.IsEnabled = true;
	            var str = (StaffNameAndId.SelectedItem as ComboBoxItem).Content as string;
	            string shopId = ShopName_Box.SelectedValue as string;
	            if (shopId != null)
	            {
	                var staffInfos = QuerySessionLogin.SLoginMsgStored.OrderQueryInfo.StaffInfos;
	                if (staffInfos.ContainsKey(shopId))
	                {
	                    staffbinding.Clear();
	                    var contents = staffInfos[shopId];
	                    StaffNameOrIDisplay.DisplayMemberPath = StaffNameAndId.SelectedIndex == 1
	                        ? "staff_name"
	                        : "staff_id";
	                    foreach (var content in contents)
	                    {
	                        staffbinding.Add(content);
	                    }
	                }
	                else
	                {
	                    StaffNameOrIDisplay.IsEnabled = false;
	                }
	            }
	        }
	    }

        /// <summary>
        /// Toggles the refund-number column at position 4 by its header text: order type 1 removes
        /// it, any other type inserts it, and widths are then reapplied from the matching list.
        /// When the grid already has the right layout nothing changes, so repeated calls with the
        /// same type leave the columns as they are.
        /// </summary>
        private void ColumnGenerator(int orderType)
	    {
            var columns = QueryOrderTable.Columns;
	        if (orderType == 1)
	        {
	            if (columns[4].Header.ToString() == "退款单号")
	            {
	                columns.RemoveAt(4);
	                for (var index = 0; index < columns.Count; index++)
	                    columns[index].Width = _orderColumnsWidth[index];
	            }           
	        }
	        else
	        {
	            if (columns[4].Header.ToString() != "退款单号")
	            {
                    var data = new DataGridTextColumn();
	                data.Header = "退款单号";
	                // The binding path names the OutRefundNum property of QueryInfoDisplay rows.
	                data.Binding = new System.Windows.Data.Binding("OutRefundNum");
	                columns.Insert(4, data);
                    for (var index = 0; index < columns.Count; index++)
                        columns[index].Width = _refundColumnWidth[index];
                }
            }
	    }

        /// <summary>
        /// With a single shop the combo is disabled and the staff controls are left as they are.
        /// The "all" entry has a null value and is not a string, so it disables both staff
        /// controls. A shop with a staff list enables them and refills the list unless the mode is
        /// "all staff"; a shop without one disables both.
        /// </summary>
        private void Shop_SelectChanged(object sender, SelectionChangedEventArgs e)
	    {
	        if (ShopName_Box.Items.Count == 0)
	            return;
	        if (ShopName_Box.Items.Count == 1)
	        {
	            ShopName_Box.IsEnabled = false;
	            return;
	        }
            if (!(ShopName_Box.SelectedValue is string))
	        {
	            StaffNameAndId.IsEnabled = false;
	            StaffNameOrIDisplay.IsEnabled = false;
	            return;
	        }
	        
	        StaffNameAndId.IsEnabled = true;
	        StaffNameOrIDisplay.IsEnabled = true;
	        string shopId = ShopName_Box.SelectedValue as string;
	        var staffInfos = QuerySessionLogin.SLoginMsgStored.OrderQueryInfo.StaffInfos;
	        if (staffInfos.ContainsKey(shopId))
	        {
                if (StaffNameAndId.SelectedIndex == 0)
	            {
	                StaffNameOrIDisplay.IsEnabled = false;
	                return;
	            }
	            staffbinding.Clear();
	            var contents = staffInfos[shopId];
	            StaffNameOrIDisplay.DisplayMemberPath = StaffNameAndId.SelectedIndex == 1
	                ? "staff_name"
	                : "staff_id";
	            foreach (var content in contents)
	            {
	                staffbinding.Add(content);
	            }
	        }
	        else
	        {
                StaffNameAndId.IsEnabled = false;
	            StaffNameOrIDisplay.IsEnabled = false;
	        }
        }

        private void QueryDay_OnClick(object sender, RoutedEventArgs e)
	    {
            // Each preset raises _changedFromButton around its picker writes so the picker change
            // handlers keep the preset selection.
            _changedFromButton = true;
	        StartTimePicker.Value = DateTime.Now.AddDays(-1);
	        EndTimePicker.Value = DateTime.Now;
	        _changedFromButton = false;
        }

	    private void QueryWeek_OnClick(object sender, RoutedEventArgs e)
	    {
            _changedFromButton = true;
	        EndTimePicker.Value = DateTime.Now;
	        StartTimePicker.Value = DateTime.Now.AddDays(-7);
	        _changedFromButton = false;
        }

	    private void QueryMonth_OnClick(object sender, RoutedEventArgs e)
	    {
            _changedFromButton = true;
	        EndTimePicker.Value = DateTime.Now;
	        StartTimePicker.Value = DateTime.Now.AddMonths(-1);
	        _changedFromButton = false;
        }

	    private void QueryLoginTime_Click(object sender, RoutedEventArgs e)
	    {
            _changedFromButton = true;
	        EndTimePicker.Value = DateTime.Now;
	        StartTimePicker.Value = QuerySessionLogin.LoginTime;
	        _changedFromButton = false;
        }

        /// <summary>
        /// Same presets as the buttons, chosen by NearTime index 0 to 3 (day, week, month, since
        /// login); index -1, as set by ClearRadioButtonSelected, falls through and changes no
        /// dates.
        /// </summary>
        private void NearTime_Selected(object sender, RoutedEventArgs e)
        {
	        _changedFromButton = true;
            if (this.NearTime.SelectedIndex == 0)
            {
                this.StartTimePicker.Value = DateTime.Now.AddDays(-1);
                this.EndTimePicker.Value = DateTime.Now;
            }
            else if (this.NearTime.SelectedIndex == 1)
            {
                this.EndTimePicker.Value = DateTime.Now;
                this.StartTimePicker.Value = DateTime.Now.AddDays(-7);
            }
            else if (this.NearTime.SelectedIndex == 2)
            {
                this.EndTimePicker.Value = DateTime.Now;
                this.StartTimePicker.Value = DateTime.Now.AddMonths(-1);
            }
            else if (this.NearTime.SelectedIndex == 3)
            {
                this.EndTimePicker.Value = DateTime.Now;
                this.StartTimePicker.Value = QuerySessionLogin.LoginTime;
            }
	        _changedFromButton = false;
        }

	    /// <summary>
	    /// Clears the preset selection only for picker changes made outside the preset handlers.
	    /// </summary>
	    private void ClearRadioButtonSelected()
	    {
	        if (!_changedFromButton)
	        {
	            NearTime.SelectedIndex = -1;
	        }
	    }

	    private void QueryStartTimerChanged(object sender, SelectionChangedEventArgs e)
	    {
	        ClearRadioButtonSelected();
	    }

	    private void QueryEndTimerChanged(object sender, SelectionChangedEventArgs e)
	    {
	        ClearRadioButtonSelected();
	    }

        /// <summary>
        /// Prints only when a response with a nonzero TotalCount exists. It prints a header, then
        /// the current filter values taken from the UI, then totals from the response overview:
        /// total_count and TotalAmount for pay orders, refund_count and RefundFeeDisplay for
        /// refunds. Any exception, including a missing overview, ends in the print-failure message.
        /// </summary>
        private void TotalMoneyPrint_Click(object sender, RoutedEventArgs e)
	    {
	        try
	        {
	            if (_order_detail_response != null && _order_detail_response.TotalCount != 0)
	            {
	                var print = new TicketPrinter();
	                LocalConfigureFileMeta config = LocalConfigureFileMeta.GetObject();
	                string mchName = config.StoredMsg.out_sub_merchant_name;
	                print.AddItem(new StringPrinterItem
	                {
	                    PrintWords = mchName,
						WordFont = new Font("新宋体", 10),
						Alignment = StringAlignment.Center
	                });
	                print.AddItem(new StringPrinterItem
	                {
	                    PrintWords = "打印汇总",
                        WordFont = new Font("新宋体", 9),
						Alignment = StringAlignment.Center
                    });
	                // The shop name is read from _shopDisplay by the combo's index, which works
	                // because that collection is the combo's ItemsSource.
	                var shopName = _shopDisplay[ShopName_Box.SelectedIndex].ShopName;
	                print.AddItem(new StringPrinterItem {PrintWords = "门    店：" + shopName});
	                string staffName = null;
	                // "All" is printed when the staff mode is index 0 or the last request carried
	                // no staff id; otherwise the name comes from staffbinding at the staff combo's
	                // index.
	                if (StaffNameAndId.SelectedIndex == 0 || _request.staff_id == null)
	                    staffName = "全部";
	                else
	                {
                        staffName = staffbinding[StaffNameOrIDisplay.SelectedIndex].staff_name;
                    }
	                print.AddItem(new StringPrinterItem {PrintWords = "员工姓名：" + staffName});
	                // The platform label is looked up by the same combo index that
	                // GetOrderQueryRequest sends as pay_platform.
	                print.AddItem(new StringPrinterItem
	                {
		                PrintWords = "支付平台：" + config.PayPlatform[PayPlatform_Box.SelectedIndex]
	                });
	                print.AddItem(new StringPrinterItem
	                {
		                PrintWords = "订单类型：" + (OrderType_Box.SelectedItem as ComboBoxItem).Content
	                });
	                print.AddItem(new StringPrinterItem
	                {
	                    PrintWords = "开始时间：" + StartTimePicker.Value
	                });
	                print.AddItem(new StringPrinterItem
	                {
	                    PrintWords = "结束时间：" + EndTimePicker.Value
	                });
                    long total_count = _request.query_order_type == 1
                        ? _order_detail_response.overview.total_count
                        : _order_detail_response.overview.refund_count;
	                print.AddItem(new StringPrinterItem
	                {
	                    PrintWords = "总 笔 数：" + total_count + "笔"
	                });
                    double total_fee = _request.query_order_type == 1
                        ? _order_detail_response.overview.TotalAmount
						: _order_detail_response.overview.RefundFeeDisplay;
	                print.AddItem(new StringPrinterItem
	                {
	                    PrintWords = "总 金 额：" + total_fee + "元"
	                });
	                print.Print();
	            }
	            else
	                MessageBox.Show("打印内容不能为空");
	        }
	        catch (Exception)
	        {
	            MessageBox.Show("打印失败");
	        }
	    }

	    /// <summary>
	    /// Handles the P key and marks it handled so the grid does not also process it. The final
	    /// else pairs with the use_printer check, so without a configured printer the user is asked
	    /// to configure one; with a printer, a row must be selected before OrderDetailPrint runs.
	    /// </summary>
	    private void QueryOrderTableKeyDown(object sender, KeyEventArgs e)
	    {
	        if (e.Key == Key.P)
	        {
	            e.Handled = true;
	            if(LocalConfigureFileMeta.GetObject().StoredMsg.use_printer) 
	            if (QueryOrderTable.SelectedIndex == -1)
	            {
	                MessageBox.Show("只有选中打印条目才能打印");
	            }
	            else
	            {
	                OrderDetailPrint();
	            }
	            else
	                MessageBox.Show("请在软件配置中先配置打印机");
	        }
        }

        /// <summary>
        /// The selected grid index is used both on the grid's row list and on
        /// _order_detail_response.OrderDetails, which works because QueryTask builds the rows in
        /// the same order as OrderDetails. Any exception, for example no selection or an empty
        /// source, shows the print-failure message.
        /// </summary>
        private void OrderDetailPrint()
	    {
	        try
	        {
                int index = QueryOrderTable.SelectedIndex;
	            int order_type = _request.query_order_type;
	            // QueryTask assigns a List<QueryInfoDisplay> as ItemsSource, so this cast matches
	            // what the grid holds after a non-empty result.
	            var ele = QueryOrderTable.ItemsSource as List<QueryInfoDisplay>;
	            var print = new TicketPrinter();
	            print.AddItem(new StringPrinterItem { PrintWords = "腾讯云支付", WordFont = new Font("新宋体", 10), Alignment = StringAlignment.Center});
	            print.AddItem(new StringPrinterItem { PrintWords = "\n"});
	            print.AddItem(new StringPrinterItem { PrintWords = "支付平台：" + ele[index].PayPlatform });
	            print.AddItem(new StringPrinterItem { PrintWords = "支付类型：" + ele[index].TradeType });
	            print.AddItem(new StringPrinterItem { PrintWords = "订单类型：" + (order_type == 1 ? "支付单" : "退款单") });
	            var config = LocalConfigureFileMeta.GetObject();
	            string subMchName = config.StoredMsg.out_sub_merchant_name;
	            print.AddItem(new StringPrinterItem { PrintWords = "商    户：" + subMchName});
	            print.AddItem(new StringPrinterItem { PrintWords = "店    名：" + _order_detail_response.OrderDetails[index].shop_name });
	            print.AddItem(new StringPrinterItem { PrintWords = "收 银 员：" + ele[index].StaffName});
	            print.AddItem(new StringPrinterItem { PrintWords = "订 单 号：" + ele[index].OutTradeNum });
	            // Refund tickets add the refund number and use last_update_time as their time; pay
	            // tickets use time_end.
	            if (order_type == 2)
	                print.AddItem(new StringPrinterItem { PrintWords = "退款单号：" + ele[index].OutRefundNum });
	            if(order_type == 2)
	                print.AddItem(new StringPrinterItem { PrintWords = "退款时间：" + Utility.NewDate((long)_order_detail_response.OrderDetails[index].last_update_time)});
                else
                    print.AddItem(new StringPrinterItem { PrintWords = "销售时间：" + Utility.NewDate((long)_order_detail_response.OrderDetails[index].time_end) });
                // Fees are in cents: cash_fee 1234 prints as 12.34; refund orders print refund_fee
                // instead.
                double cashfee = ((double)_order_detail_response.OrderDetails[index].cash_fee) / 100;
	            double refundfee = ((double)_order_detail_response.OrderDetails[index].refund_fee) / 100;
                double fee = (order_type == 1) ? cashfee : refundfee;
				print.AddItem(new StringPrinterItem { PrintWords = "\n"});
				print.AddItem(new StringPrinterItem { PrintWords = "总    计：" + fee + "元" });
                // LineFeed is false for the separator line, so no line feed is added after it.
                print.AddItem(new StringPrinterItem { PrintWords = "-------------------------------------------", LineFeed = false});
                string outMchName = config.StoredMsg.out_merchant_name;
                print.AddItem(new StringPrinterItem { PrintWords = string.Format("由{0}提供收银服务",outMchName)});
                print.Print();
	        }
	        catch (Exception)
	        {
	            MessageBox.Show("打印失败");
	        }
	    }

	    /// <summary>
	    /// Shared logger used by the nested task classes for SDK errors and unexpected exceptions.
	    /// </summary>
	    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

	    /// <summary>
	    /// Runs one page request. On SDK error code -2 it requeues itself and counts the retry in
	    /// _count, and it gives up once 60 retries are reached. Every control update is posted
	    /// through BeginInvoke on DispatcherOwner's dispatcher.
	    /// </summary>
	    private class QueryTask : BackgroundTask<int>
	    {
            public OrderDetailRequest Request { get; set; }

            public OrderQurey OrderqueryControl { get; set; }

	        private int _count;


            public override object DoWork(object argv)
	        {
	            // The same instance is requeued on each retry, so _count persists between runs; at
	            // 60 the user is told and nothing is sent.
	            if (_count >= 60)
	            {
	                DispatcherOwner.Dispatcher.BeginInvoke(new Action(() =>
	                {
	                    MessageBox.Show("重复请求超过限制，取消了本次请求");
	                }));
                    return null;
	            }

	            try
	            {
	                // The SDK call happens here, while every control access below is posted
	                // through BeginInvoke to DispatcherOwner's dispatcher.
	                var resp = SDKwrapper.CloudPayOrderDetail(Request);
	                DispatcherOwner.Dispatcher.BeginInvoke(new Action(() =>
				    {
                        OrderqueryControl._order_detail_response = resp;
                        // Page count rounds up: TotalCount 45 with page_size 20 gives 45 / 20.0 =
                        // 2.25, so 3 pages; TotalCount 0 gives 0 pages.
                        int pageCount = (int)Math.Ceiling(resp.TotalCount / (Request.page_size + 0.0));
					    OrderqueryControl.DisplayTotalPage = pageCount;
					    OrderqueryControl.QueryOrderLabelTotalPage.Content = "共 " + pageCount + " 页";
                        OrderqueryControl.QueryOrderLabelTotalCount.Content = "共 " + resp.TotalCount + " 笔";
                        OrderqueryControl.CurrentPage_Text.Text = Request.page_num.ToString();
						// An empty result hides the totals, clears the grid and still sets the
						// column layout for the requested order type.
						if (resp.TotalCount == 0)
						{
						    OrderqueryControl.QueryTotalFee.Visibility = Visibility.Hidden;
                            OrderqueryControl.QueryTotalCount.Visibility = Visibility.Hidden;
							MessageBox.Show("查询内容为空");
						    OrderqueryControl.ColumnGenerator(Request.query_order_type);
                            OrderqueryControl.QueryOrderTable.ItemsSource = null;
						    
						}
						else
						{
						    var display = new List<OrderQurey.QueryInfoDisplay>();
						    // Columns are set before the rows are assigned so the refund-number
						    // column exists when refund rows arrive.
						    OrderqueryControl.ColumnGenerator(Request.query_order_type);
						    foreach (OrderDetailSdk detail in resp.OrderDetails)
						    {
						        var ele = new QueryInfoDisplay();
						        ele.ShopName = detail.shop_name;
						        var config = LocalConfigureFileMeta.GetObject();
						        // PayPlatform and TradeType labels are looked up in the local
						        // configuration by the detail's numeric codes.
						        ele.PayPlatform = config.PayPlatform[detail.pay_platform];
						        ele.TradeType = config.TradeType[detail.trade_type];
						        ele.OutTradeNum = detail.out_trade_no;
						        bool querytype = Request.query_order_type == 1;
                                ele.OutRefundNum = detail.out_refund_no;
						        // Pay searches show completion time in Endtime; refund searches
						        // show the last update time there.
						        ulong endtimeorupdatetime = querytype ? detail.time_end : detail.last_update_time;
						        ele.Endtime = Utility.NewDate((long) endtimeorupdatetime).ToString();
						        ele.Starttime = Utility.NewDate((long) detail.create_time).ToString();
						        ele.State = config.GetState(detail.pay_platform, detail.order_type,
						            querytype ? detail.order_state : detail.refund_order_state);
						        ele.StaffId = detail.staff_id;
						        ele.StaffName = detail.staff_name;
						        // The fee follows the detail's own order_type rather than the
						        // request's: 1 uses cash_fee and any other type uses refund_fee,
						        // in cents, so 250 becomes "2.5".
						        ele.Fee = ((detail.order_type == 1 ? detail.cash_fee : detail.refund_fee) / 100.0)
						            .ToString();
						        display.Add(ele);
						    }

						    OrderqueryControl.QueryOrderTable.ItemsSource = display;
						    if (resp.overview != null)
						    {
						        OrderqueryControl.QueryTotalFee.Visibility = Visibility.Visible;
                                OrderqueryControl.QueryTotalCount.Visibility = Visibility.Visible;
						        int orderType = Request.query_order_type;
						        // For pay orders the shown total is TotalAmount minus
						        // revoke_amount / 100.0, so a revoke_amount of 300 subtracts 3;
						        // refunds use RefundFeeDisplay. The totals are shown only when the
						        // overview is present.
						        OrderqueryControl.QueryTotalFee.Content = "总金额: " + (orderType == 1
						        ? (resp.overview.TotalAmount - resp.overview.revoke_amount / 100.0)
						        : resp.overview.RefundFeeDisplay) + "元";
						        OrderqueryControl.QueryTotalCount.Content = "总笔数: " + (orderType == 1
                                                  ? resp.overview.total_count
                                                  : resp.overview.refund_count) + "笔";
						    }
						}
						// Paging buttons are enabled for the page just shown, after
						// DisplayTotalPage has been updated.
						OrderqueryControl.PNJEnabled((int)Request.page_num);
					}));
				}
	            catch (SDKException e)
	            {
	                // Error code -2 is treated as an unknown outcome and retried by requeuing;
	                // other SDK errors are logged and shown once, with no retry.
	                if (e.ErrCode == -2)
	                {
                        log.Error("订单明细请求结果未知，继续查询" + e);
	                    _count++;
	                    PluginBackGroundWork.GetInstance().AddTask(this);
	                }
	                else
	                {
	                    log.Error("订单明细请求发生错误，取消本次请求" + e);
	                    DispatcherOwner.Dispatcher.BeginInvoke(new Action(() =>
	                    {
	                        MessageBox.Show("订单明细请求发生错误，取消本次请求" + e);
	                    }));
	                }
	            }
	            catch (Exception e)
	            {
	                // Any other exception is logged with its stack trace and reported on the
	                // dispatcher; the task ends without retrying.
	                log.Error("订单明细未知异常，查看并定位异常:" + e.Message);
	                log.Error(e.StackTrace);
	                DispatcherOwner.Dispatcher.BeginInvoke(new Action(() => { MessageBox.Show("订单明细未知异常,请求失败:" + e.Message); }));
	            }
	            return null;
	        }

            public bool QueryFrom { get; set; }
	    }

        /// <summary>
        /// Fetches every page of the search in one DoWork loop and adds each page's OrderDetails to
        /// _items. _count is reset after each successful page, so the 60-retry limit applies per
        /// page. On error -2 it requeues itself and leaves the loop; the next run resumes at the
        /// same page_num with the earlier pages already in _items. Once _count reaches 60, DoWork
        /// returns without any message.
        /// </summary>
        private class ExportTask : BackgroundTask<int>
        {
            public OrderDetailRequest Request { get; set; }
            public OrderQurey OrderqueryControl { get; set; }

            private int _count;

            private readonly List<OrderDetailSdk> _items = new List<OrderDetailSdk>();

            /// <summary>
            /// Maps OrderDetailSdk field names to the column headers written by
            /// SaveListtoXlsxwithFilter.
            /// </summary>
            private readonly Dictionary<string, string> _title_mapping = new Dictionary<string, string>
            {
                {"pay_platform", "支付平台"}, {"out_mch_id", "服务商号"},   {"out_merchant_name", "服务商名"},
                {"out_sub_mch_id", "子服务商号"}, {"out_sub_merchant_name", "子服务商名"}, {"out_shop_id", "门店号"},
                {"device_id", "设备号"}, {"staff_id", "员工号"}, {"order_type", "单据类型"}, {"trade_type", "支付类型"},
                {"out_trade_no", "支付订单号"}, {"total_fee", "订单金额"}, {"fee_type", "币种" }, {"cash_fee", "支付现金金额"},
                {"cash_fee_type", "币种"}, {"settlement_total_fee", "结算金额"}, {"time_end", "支付完成时间"}, {"coupon_fee", "券金额"},
                {"out_refund_no", "退款单号"}, {"refund_id", "第三方支付平台退款单号"},{"refund_fee", "退款金额"}, {"refund_fee_type", "币种"},
                {"cash_refund_fee", "退款现金金额"}, {"settlement_refund_fee", "退款结算金额 "}, {"coupon_refund_fee", "退款券金额"},
                {"transaction_id", "第三方支付平台订单号"}, {"shop_name", "门店名"},{"staff_name", "员工姓名"}, {"create_time", "创建时间"},
                {"last_update_time", "最后一次更新时间"}, {"order_state", "支付单状态"}, {"refund_order_state", "退款单状态"}
            };
            public override object DoWork(object argv)
            {
                while (_count < 60)
                {
                    try
                    {
                        var resp = SDKwrapper.CloudPayOrderDetail(Request);
                        // An empty result shows a message and ends the export.
                        if (resp.TotalCount == 0)
                        {
                            DispatcherOwner.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                MessageBox.Show("导出内容为空");
                            }));
                            break;
                        }
                        _items.AddRange(resp.OrderDetails);
                        // Example: page 2 of size 100 with TotalCount 250 gives 200 < 250, so page
                        // 3 is fetched; on page 3, 300 is not below 250, so the file is written.
                        if (Request.page_num * Request.page_size < resp.TotalCount)
                        {
                            Request.page_num++;
                            _count = 0;
                        }
                        else
                        {
                            DispatcherOwner.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // Totals come from the last page's overview, using the same pay
                                // and refund rules as the on-screen total label.
                                double totalAmount = Request.query_order_type == 1
                                    ? resp.overview.TotalAmount - resp.overview.revoke_amount / 100.0
                                    : resp.overview.RefundFeeDisplay;
                                string fileName = FileNameHalfPart() + "总量" +
                                                  resp.TotalCount + "笔_总额" + totalAmount + "元";
                                HashSet<string> titles;
                                // The filter set holds refund-only fields for pay-order exports
                                // and pay-only fields for refund exports, and is passed with the
                                // header mapping to the xlsx writer.
                                if (Request.query_order_type == 1) 
                                    titles = new HashSet<string>{"refund_id", "out_refund_no", "refund_fee",
                                        "refund_fee_type", "cash_refund_fee", "settlement_refund_fee", "coupon_refund_fee", "refund_order_state"};
                                else
                                    titles = new HashSet<string>{"order_state", "cash_fee", "cash_fee_type", "settlement_total_fee",
                                        "time_end", "coupon_fee", "transaction_id"};
                                var sfd = new SaveFileDialog
                                {
                                    FileName = fileName + ".xlsx",
                                    DefaultExt = ".csv",
                                    Filter = "Text documents (.xlsx)|*.xlsx"
                                };
                                // The file is written only if the user confirms the save dialog;
                                // cancelling discards the collected rows.
                                if (sfd.ShowDialog() == true)
                                {
                                    Utility.SaveListtoXlsxwithFilter<OrderDetailSdk>(_items, sfd.FileName, _title_mapping, titles);
                                }
                            }));
                            break;
                        }
                    }
                    catch (SDKException e)
                    {
                        // The retry breaks out of the while loop because the requeued run
                        // continues the export.
                        if (e.ErrCode == -2)
                        {
                            log.Error("订单明细导出请求结果未知，继续查询" + e);
                            _count++;
                            PluginBackGroundWork.GetInstance().AddTask(this);
                            break;
                        }
                        else
                        {
                            log.Error("订单明细导出请求发生错误，取消本次请求" + e);
                            DispatcherOwner.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                MessageBox.Show("汇总请求发生错误，取消本次请求" + e);
                            }));
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("导出未知异常，查看并定位异常:" + e.Message);
                        log.Error(e.StackTrace);
                        DispatcherOwner.Dispatcher.BeginInvoke(new Action(() => { MessageBox.Show("未知异常,导出失败:" + e.Message); }));
                        break;
                    }
                }
                return null;
            }

            /// <summary>
            /// Builds the file name prefix from underscore-separated parts: sub-merchant name, then
            /// the shop and staff names when the request filters on them and a match is found, then
            /// the trade type and pay platform labels unless their code is 0, then the order-type
            /// label and the start and end dates as yyyyMMdd with the invariant culture.
            /// </summary>
            private string FileNameHalfPart()
            {
                var config = LocalConfigureFileMeta.GetObject().StoredMsg;
                var info = OrderqueryControl.QuerySessionLogin.SLoginMsgStored.OrderQueryInfo;
                string subMchName = config.out_sub_merchant_name;
                string shopName = null;
                string staffName = null;
                if (Request.out_shop_id != null)
                {
                    foreach (var shopInfo in info.ShopInfos)
                    {
                        if (shopInfo.ShopId == Request.out_shop_id)
                        {
                            shopName = shopInfo.ShopName;
                            break;
                        }
                    }
                }
                var meta = LocalConfigureFileMeta.GetObject();
                if (Request.staff_id != null)
                {
                    // Staff names are looked up in the staff list keyed by the request's shop id.
                    var staffInfos = info.StaffInfos[Request.out_shop_id];
                    foreach (var staffInfo in staffInfos)
                    {
                        if (staffInfo.staff_id == Request.staff_id)
                        {
                            staffName = staffInfo.staff_name;
                            break;
                        }
                    }
                }
                return subMchName + "_" + (shopName == null ? "" : shopName + "_") +
                       (staffName == null ? "" : staffName + "_") +
                       (Request.trade_type == 0 ? "" : meta.TradeType[Request.trade_type] + "_") +
                       (Request.pay_platform == 0 ? "" : meta.PayPlatform[Request.pay_platform] + "_") +
                       meta.QueryOrderType[Request.query_order_type] + "_" +
                       Utility.NewDate((long) Request.start_time).ToString("yyyyMMdd",
                           DateTimeFormatInfo.InvariantInfo) + "_" +
                       Utility.NewDate((long) Request.end_time).ToString("yyyyMMdd", DateTimeFormatInfo.InvariantInfo) +
                       "_";
            }
        }

	    /// <summary>
	    /// One grid row of display strings, filled by QueryTask and read back by OrderDetailPrint;
	    /// the property names are the binding paths used by the grid.
	    /// </summary>
	    public class QueryInfoDisplay
	    {
	        public string ShopName { get; set; }
	        public string PayPlatform { get; set; }
	        public string TradeType { get; set; }
	        public string OutTradeNum { get; set; }
	        public string OutRefundNum { get; set; }
	        public string Starttime { get; set; }
	        public string Endtime { get; set; }
	        public string Fee { get; set; }
	        public string State { get; set; }
	        public string StaffId { get; set; }
	        public string StaffName { get; set; }
	    }

	}
}
