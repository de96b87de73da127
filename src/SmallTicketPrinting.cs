/*
 * Runs two background threads that turn newly paid orders from the SDK into printed receipts. The
 * query thread aligns the local clock to the Date header of a web response. It then repeatedly
 * asks the SDK for orders in a sliding time window, widened by a minute on each side, and queues
 * payment orders not already pending into a shared list under a mutex. The print thread drains
 * that list, prints each order whose transaction id is not yet in the record file, and rewrites
 * the file with the batch. Both loops run until printer_stop sets the shared stop flag.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.Drawing.Printing;
using System.Drawing;
namespace LoginQueryTicketPrinting
{
    class SmallTicketPrinting
    {

        /// <summary>
        /// Record file in which each line holds time_end, transaction_id, start_time and end_time
        /// separated by commas; the third and fourth fields of its first line seed the query window
        /// at startup.
        /// </summary>
        static string file_name = "order_info.txt";
        /// <summary>
        /// Seconds between polls, and also the minimum window length before a query is sent.
        /// </summary>
        static int time_stamp = 1;//1s
        static int time_range = 60;//60s
        /// <summary>
        /// If the stored window ended less than this many seconds before now, querying resumes from
        /// it; otherwise it starts this far back.
        /// </summary>
        static int time_restart = 60 * 5;//60s*5
        /// <summary>
        /// Orders waiting to be printed; both threads share it and touch it only while holding
        /// mutex.
        /// </summary>
        static List<my_PayOrder> orderDetail = new List<my_PayOrder>();
        public static string printer_name;//终端打印机名
        public static string shop_name;
        public static string time_url = "https://www.baidu.com";//取网络时间的网址
        static Mutex mutex = new Mutex();
        /// <summary>
        /// 0 keeps both loops running; 1 ends them at the top of their next pass.
        /// </summary>
        static int stop_flag = 0;

        static long time_converse(DateTime time)
        {
            // Seconds since the Unix epoch: UTC ticks minus the tick count of 1970-01-01, divided
            // by 10,000,000 ticks per second.
            return (time.ToUniversalTime().Ticks - 621355968000000000) / 10000000;
        }
        /// <summary>
        /// Returns the Date response header of a request to time_url, using a 3000 ms timeout, or
        /// an empty string if the request fails or the header is absent.
        /// </summary>
        public static string GetNetDateTime()
        {
            WebRequest wrt = null;
            WebResponse wrp = null;
            WebHeaderCollection whc = null;
            string datetime = string.Empty;
            try
            {
                wrt = WebRequest.Create(time_url);
                wrt.Timeout = 3000;
                wrt.Credentials = CredentialCache.DefaultCredentials;
                wrp = wrt.GetResponse();
                whc = wrp.Headers;
                foreach (string k in whc.AllKeys)
                {
                    if (k == "Date")
                    {
                        datetime = whc[k];
                    }
                }
                return datetime;

            }
            catch (Exception)
            {
                return datetime;
            }
            finally
            {
                if (wrt != null)
                    wrt.Abort();

                if (wrp != null)
                    wrp.Close();

                if (whc != null)
                    whc.Clear();
            }
        }

        //*启动线程负责定时查询。
        //返回0 表示成功
        public static int printer_start(string out_shop_id)
        {
            stop_flag = 0;
            Thread cloudPayTask = new Thread(CloudPayQuery);
            Thread printTask = new Thread(PosPrinter);
            cloudPayTask.IsBackground = true;
            printTask.IsBackground = true;

            cloudPayTask.Start(out_shop_id);
            printTask.Start();

            return 0;
        }
        //停止线程
        public static void printer_stop()
        {
            stop_flag = 1;
        }

        private static void CloudPayQuery(Object out_shop_id)
        {
            // Number of polls between clock resyncs: 7200 with a 1 s step, so roughly every two
            // hours plus request time.
            int time_cnt_max = 7200 / time_stamp;
            int time_cnt = 0;
            long time_benchmark;
            OrderDetailRequest order_detail_request = new OrderDetailRequest()
            {
                pay_platform = 1,
                out_shop_id = out_shop_id as string,
                query_order_type = 1,
                page_num = 1,
                page_size = 20,
            };

            UInt64 custom_start_time;//精确到s
            UInt64 custom_curr_time;//精确到s
            // 20 × 2 × 1024 = 40960 bytes for the SDK's reply, which is read back up to its first
            // zero byte.
            Byte[] result_buf = new byte[order_detail_request.page_size * 2 * 1024];
            string date_time = GetNetDateTime();
            // Retries without pause until a Date header arrives, so the thread stays here while
            // the network is unreachable.
            while (date_time == string.Empty)
            { date_time = GetNetDateTime(); }

            // Offset in seconds from the local clock to network time; adding it to local epoch
            // seconds gives the server-aligned time used throughout this loop.
            time_benchmark = time_converse(Convert.ToDateTime(date_time)) - time_converse(DateTime.Now);
            //从文件中获取时间戳，如果没有将时间DateTime.Now
            if (File.Exists(file_name))
            {
                StreamReader sr = new StreamReader(file_name, Encoding.Default);
                String line = sr.ReadLine();
                if (line == null)
                {
                    custom_start_time = (UInt64)(time_converse(DateTime.Now) + time_benchmark);
                }
                else
                {
                    string[] split_group = line.Split(',');
                    // Example: a stored start of 1000 and end of 1100 give a begin_time of 1040.
                    // If now is 1200, the 160 s gap is under 300, so the window resumes at 1060;
                    // otherwise it starts 300 s before now.
                    UInt64 begin_time = (UInt64)Int64.Parse(split_group[3]) - (UInt64)time_range;
                    custom_start_time = (UInt64)(time_converse(DateTime.Now) + time_benchmark);
                    if (custom_start_time - begin_time < (UInt64)time_restart)
                    {
                        custom_start_time = (UInt64)Int64.Parse(split_group[2]) + (UInt64)time_range;
                    }
                    else
                    {
                        custom_start_time -= (UInt64)time_restart;
                    }

                }
                sr.Close();
            }
            else
            {
                custom_start_time = (UInt64)(time_converse(DateTime.Now) + time_benchmark);
            }
            while (stop_flag == 0)
            {
                custom_curr_time = (UInt64)(time_converse(DateTime.Now) + time_benchmark);
                // Waits until at least time_stamp seconds have passed since the window start.
                if (custom_curr_time - custom_start_time < (UInt64)time_stamp)//确保时间戳大于一定值
                {
                    Thread.Sleep(time_stamp * 1000);
                    continue;
                }
                // Example: a start of 1000 and a now of 1005 query 940 to 1065. Overlapping
                // windows can return the same order twice, which the pending-list check and the
                // file check absorb.
                order_detail_request.start_time = custom_start_time - (UInt64)time_range;
                order_detail_request.end_time = custom_curr_time + (UInt64)time_range;//时延多加查一分钟

                int res = SDKwrapper.cloud_pay_order_detail(Utility.String2Utf8(Utility.GetJson<OrderDetailRequest>(order_detail_request)), result_buf, 20480);
                if (res == 0)
                {
                    JObject jo = JObject.Parse(Utility.GetString(result_buf));
                    if ((int)(jo["total_count"]) != 0)
                    {
                        //查询成功，将订单推送入打印机
                        foreach (JToken jtoken in (JArray)jo["order_detail"])
                        {
                            // Only order_type 1 is queued; the query window is copied onto the
                            // order so it can be written to the record file.
                            if ((int)jtoken["order_type"] == 1)
                            {
                                my_PayOrder payOrder = jtoken.ToObject<my_PayOrder>();
                                payOrder.start_time = order_detail_request.start_time;
                                payOrder.end_time = order_detail_request.end_time;
                                mutex.WaitOne();
                                // Skips an order whose transaction_id is already pending; orders
                                // already taken by the print thread are caught later against the
                                // record file.
                                if (orderDetail.Count != 0)
                                {
                                    int flag = 0;
                                    foreach (my_PayOrder od in orderDetail)
                                    {
                                        if (od.transaction_id == payOrder.transaction_id)
                                        {
                                            flag = 1;
                                        }
                                    }
                                    if (flag == 0)
                                    {
                                        orderDetail.Add(payOrder);
                                    }
                                }
                                else
                                {
                                    orderDetail.Add(payOrder);
                                }
                                mutex.ReleaseMutex();

                            }

                        }
                    }

                }
                else
                {
                    Console.WriteLine("cloud_pay_order_detail:" + res);
                }

                custom_start_time = custom_curr_time;
                time_cnt++;
                // After time_cnt_max polls, fetches network time again and recomputes the offset.
                if (time_cnt > time_cnt_max)
                {
                    date_time = GetNetDateTime();
                    while (date_time == string.Empty)
                    { date_time = GetNetDateTime(); }

                    time_benchmark = time_converse(Convert.ToDateTime(date_time)) - time_converse(DateTime.Now);
                    time_cnt = 0;
                }
            }
        }
        private static void PosPrinter()
        {
            // Batch buffer owned by this thread; it is filled from orderDetail under the mutex and
            // emptied after each pass.
            List<my_PayOrder> order = new List<my_PayOrder>();

            while (stop_flag == 0)
            {
                mutex.WaitOne();
                if (orderDetail.Count == 0)
                {
                    mutex.ReleaseMutex();
                    Thread.Sleep(time_stamp * 1000);
                    continue;
                }
                // Copying and clearing under the lock lets the printing and file work run without
                // blocking the query thread.
                orderDetail.ForEach(i => { order.Add(i); });
                orderDetail.Clear();
                mutex.ReleaseMutex();

                //if file doesn't exist , create it
                if (!File.Exists(file_name))
                {
                    File.Create(file_name).Close();
                }

                //input:order.   output:打印一组 同时更新文件
                //read all data and calculate col from file

                String[] line_arry = File.ReadAllLines(file_name);
                // col joins every recorded transaction_id with commas; the check below is a
                // substring test on this text.
                string col = string.Empty;
                if (line_arry != null)
                {
                    foreach (var line in line_arry)
                    {
                        string[] split_group = line.Split(',');
                        col += split_group[1] + ",";
                    }
                }

                //reverse search order, print those not yet recorded in file
                for (int i = order.Count - 1; i >= 0; i--)
                {
                    // Walks backwards so that RemoveAt does not shift entries not yet visited. An
                    // order is dropped only when it is new and printReceipt returns nonzero;
                    // orders that printed or were already recorded stay and are written back.
                    if (col.Contains(order[i].transaction_id) == false && printReceipt(order[i]) != 0)
                    {
                        order.RemoveAt(i);
                    }
                }

                // Truncates the record file, so afterwards it lists only this batch; its first
                // line seeds the window on the next start.
                File.Create(file_name).Close();
                //Update file
                foreach (var item in order)
                {
                    File.AppendAllText(file_name, item.time_end + "," + item.transaction_id + "," + item.start_time + "," + item.end_time + "\n");
                }
                order.Clear();

            }
        }

        // 小票打印机输出
        public static int printReceipt(my_PayOrder item)
        {
            // Prints the text from input_process on printer_name and returns 0, or -1 if printing
            // throws. The text passes through the static my_sr that pd_print reads, so calls must
            // not overlap.
            int ret = 0;
            string input = input_process(item);

            try
            {
                my_sr = new StringReader(input);
                PrintDocument pd = new PrintDocument();
                pd.PrintController = new StandardPrintController();
                // initial margins :top=0, left=0
                pd.DefaultPageSettings.Margins.Top = 0;
                pd.DefaultPageSettings.Margins.Left = 0;
                // paper size settings
                pd.DefaultPageSettings.PaperSize = new PaperSize("SpecimenLabel", 320, 500);
                pd.PrinterSettings.PrinterName = printer_name;
                pd.PrintPage += new PrintPageEventHandler(pd_print);
                pd.Print();

            }
            catch (Exception ex)
            {
                // return negative value to signal print failures
                ret = -1;
                Console.WriteLine(ex);

            }
            finally
            {
                if (my_sr != null)
                    my_sr.Close();
            }
            return ret;
        }
        static StringReader my_sr = null;
        /// <summary>
        /// Draws lines from my_sr at the margin origin, up to as many as fit in the margin height
        /// at the font's line height. If the page fills before ReadLine returns null, HasMorePages
        /// requests another page that continues from the same reader.
        /// </summary>
        private static void pd_print(Object sender, PrintPageEventArgs ev)
        {
            Font BodyFont = new Font("新宋体", 10);//内容字体

            float LinesPerPage = 0;
            float YPos = 0;
            int Count = 0;
            float leftMargin = ev.MarginBounds.Left;
            float topMargin = ev.MarginBounds.Top;
            string Line = "";

            //计算一页打印纸可打印多少行字符，以决定返回分页标识给调用者
            LinesPerPage = ev.MarginBounds.Height / BodyFont.GetHeight(ev.Graphics);

            while (Count < LinesPerPage && ((Line = my_sr.ReadLine()) != null))
            {
                YPos = topMargin + (Count * BodyFont.GetHeight(ev.Graphics));
                ev.Graphics.DrawString(Line, BodyFont, Brushes.Black, leftMargin, YPos, new StringFormat());
                Count++;
            }

            if (Line != null)
                ev.HasMorePages = true;
            else
                ev.HasMorePages = false;
            BodyFont.Dispose();
        }
        static string input_process(my_PayOrder item)
        {
            // Line width counted in bytes of the system default encoding, which line_process uses
            // to centre and wrap.
            int linelength = 26;
            StringBuilder ss = new StringBuilder();
            line_process(shop_name, linelength,'m',ref ss);
            line_process("", linelength,'l',ref ss);
            // total_fee is in cents, so 1234 prints as 12.34.
            line_process("付款金额:   " + (double)(item.total_fee) / 100, linelength, 'l', ref ss);
            line_process("", linelength,'l',ref ss);
            line_process("商户单号:" + item.out_trade_no, linelength,'l',ref ss);
            return ss.ToString();
        }
        /// <summary>
        /// Appends s plus a newline, centred with leading spaces when align is m or M. For example,
        /// a 10-byte shop name gets (26 - 10) / 2 = 8 spaces. Text longer than linelength is
        /// wrapped by width units instead.
        /// </summary>
        static void line_process(string s, int linelength,char align, ref StringBuilder sb)
        {
            int length = (s == null) ? 0 : Encoding.Default.GetBytes(s).Length;
            if (length <= linelength)
            {
                if (align == 'm' || align == 'M')
                {
                    int num = (linelength- length) / 2;
                    sb.Append(s.PadLeft(s.Length + num, ' ') + "\n");
                }
                else
                {
                    sb.Append(s + "\n");
                }
                return;
            }
            else
            {
                // unicode:utf-16
                Byte[] byts = Encoding.Unicode.GetBytes(s);
                // Wraps over the UTF-16 bytes: each character's low byte counts 1 and a nonzero
                // high byte counts 1 more, so ASCII counts 1 and CJK characters count 2. A row
                // closes at 26 units, for example 26 ASCII letters or 13 CJK characters.
                int tmp = 0;
                while (tmp < byts.GetLength(0))
                {
                    int len = 0;
                    int po = tmp;
                    while (tmp < byts.GetLength(0) && (len < linelength))
                    {
                        if ((tmp % 2 == 0) || (byts[tmp] > 0))
                        {
                            len += 1;
                        }
                        tmp += 1;
                    }
                    // A row that ends between a character's two bytes is moved to a character
                    // boundary: back one byte before a nonzero high byte, or forward past a zero
                    // one.
                    if (tmp % 2 == 1)
                    {
                        // skip one
                        if (byts[tmp] > 0)
                        {
                            tmp -= 1;
                        }
                        else
                        {
                            tmp += 1;
                        }
                    }
                    sb.Append(Encoding.Unicode.GetString(byts, po, tmp - po) + "\n");
                }
                return;
            }
        }
    }
}
