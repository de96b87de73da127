/*
 * Static helpers shared across the application. They cover unit conversion, zero-terminated UTF-8
 * buffers and JSON for exchanges with the native SDK, QR codes as WPF images, and Unix-second
 * timestamps. They also export object lists to CSV or xlsx. The export methods read public
 * properties by reflection and turn known property names into display text, amounts from cents
 * into units, and times from epoch seconds into local dates.
 */
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Interop;
using System.Windows.Media;
using System.Drawing;
using ThoughtWorks.QRCode.Codec;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using OfficeOpenXml;
using System.Windows;

namespace LoginQueryTicketPrinting
{
    class Utility
    {
        public static double MillimeterToInch(double milli)
        {
            return milli / 25.4;
        }

        public static byte[] String2Utf8(String str)
        {
            // Adds a trailing zero byte so the buffer ends like a C string.
            return Encoding.UTF8.GetBytes(str + "\0");
        }

        public static string GetString(byte[] buf)
        {
            // Decodes up to the first zero byte, or the whole buffer when there is none.
            int len = Array.IndexOf(buf, (byte)0); len = (len == -1) ? buf.Length : len;
            return Encoding.UTF8.GetString(buf, 0, len);
        }

        public static string GetJson<T>(T jc)
        {
            // Produces indented output that omits null properties and properties equal to their
            // type's default, so a numeric field set to 0 is not sent at all.
            return JsonConvert.SerializeObject(jc, Newtonsoft.Json.Formatting.Indented,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        DefaultValueHandling = DefaultValueHandling.Ignore,
                    });
        }

        public static T Json2Object<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static T Json2Object<T>(byte[] json)
        {
            return Json2Object<T>(GetString(json));
        }

        public static ImageSource CreateTDCode(string content, int size)
        {
            // Uses byte-mode encoding at error-correction level M; size becomes the encoder's
            // scale.
            var qrCodeEncoder = new QRCodeEncoder
            {
                QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.BYTE,
                QRCodeScale = size,
                QRCodeVersion = 0,
                QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.M,
            };

            using (var image = qrCodeEncoder.Encode(content))
            using (var bitmap = new Bitmap(image))
            {
                // GetHbitmap creates a GDI bitmap that the caller must free; the finally block
                // deletes it after WPF has built its BitmapSource from it.
                IntPtr hbitmap = bitmap.GetHbitmap();
                try
                {
                    return Imaging.CreateBitmapSourceFromHBitmap(hbitmap, IntPtr.Zero, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                }
                finally
                {
                    DeleteObject(hbitmap);
                }
            }
        }

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        public static long GetTimestamp(DateTime dateTime)
        {
            // The epoch 1970-01-01 expressed in local time, so subtracting it from a local
            // DateTime yields Unix seconds; in UTC+8, for example, it is 1970-01-01 08:00.
            DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            return (long)(dateTime - startTime).TotalSeconds;
        }

        public static DateTime NewDate(long timestamp)
        {
            // Inverse of GetTimestamp: converts Unix seconds to local time.
            return TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1)).AddSeconds(timestamp);
        }

        /// <summary>
        /// Writes a header of public property names, then one line per item containing each
        /// property's ToString. Every field, header included, is followed by a comma. Exceptions
        /// from the file or from reading properties reach the caller; otherwise it returns true.
        /// </summary>
        public static bool SaveListtoCsv<T>(List<T> lst, string filePath)
        {
            using (StreamWriter sw = new StreamWriter(filePath))
            {
                PropertyInfo[] properties = typeof(T).GetProperties();
                StringBuilder header = new StringBuilder();
                foreach (PropertyInfo property in properties)
                {
                    header.Append(property.Name);
                    header.Append(",");
                }
                sw.WriteLine(header);
                var sb = new StringBuilder();
                foreach (var obj in lst)
                {
                    sb.Clear();
                    foreach (PropertyInfo property in properties)
                    {
                        sb.Append(property.GetValue(obj, null));
                        sb.Append(",");
                    }
                    sw.WriteLine(sb);
                }
                return true;
            }
        }

        /// <summary>
        /// CSV export in GB2312, with headers taken from mapping, which needs a key for every
        /// public property of T. pay_platform and order_type are compared with 1 and trade_type
        /// with 1 and 2 to pick display text; other trade_type codes are written as numbers. Any
        /// exception shows an error box and returns false.
        /// </summary>
        public static bool SaveListtoCsvWithTotalMapping<T>(List<T> lst, string filePath, Dictionary<string, string> mapping)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(filePath, false, Encoding.GetEncoding("gb2312")))
                {
                    PropertyInfo[] properties = typeof(T).GetProperties();
                    StringBuilder header = new StringBuilder();
                    foreach (PropertyInfo property in properties)
                    {
                        header.Append(mapping[property.Name]);
                        header.Append(",");
                    }
                    sw.WriteLine(header);
                    var sb = new StringBuilder();
                    foreach (var obj in lst)
                    {
                        sb.Clear();
                        foreach (PropertyInfo property in properties)
                        {
                            string value;
                            switch (property.Name)
                            {
                                case "pay_platform":
                                    value = (int)property.GetValue(obj, null) == 1 ? "微信支付" : "支付宝";
                                    break;
                                case "order_type":
                                    value = (int)property.GetValue(obj, null) == 1 ? "支付单" : "退款单";
                                    break;
                                case "trade_type":
                                    int t = (int)property.GetValue(obj, null);
                                    value = t == 2 ? "一码支付" : (t == 1 ? "刷卡支付" : t.ToString());
                                    break;
                                case "create_time":
                                case "last_update_time":
                                case "time_end":
                                    // The property must box a UInt64 of Unix seconds; NewDate
                                    // shows it as local time.
                                    value = NewDate((long)(UInt64)property.GetValue(obj, null)).ToString();
                                    break;
                                case "total_fee":
                                case "cash_fee":
                                case "settlement_total_fee":
                                case "coupon_fee":
                                case "refund_fee":
                                case "cash_refund_fee":
                                case "settlement_refund_fee":
                                case "coupon_refund_fee":
                                    // Amounts are boxed Int64 cents, so 1999 becomes 19.99.
                                    value = ((Int64)property.GetValue(obj, null) / 100.0).ToString();
                                    break;
                                default:
                                    // Null values leave the field empty.
                                    value = property.GetValue(obj, null)?.ToString();
                                    break;
                            }
                            sb.Append(value);
                            sb.Append(",");
                        }
                        sw.WriteLine(sb);
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                MessageBox.Show("导出文件错误");
            }
            return false;
        }

        /// <summary>
        /// xlsx export through EPPlus. Properties named in filter are left out, row 1 holds the
        /// mapped headers, and each item fills the next row starting at column 1. Merchant columns
        /// take their values from the stored configuration rather than the item, and the state
        /// columns require items to be OrderDetailSdk. Errors show the message and return false.
        /// </summary>
        public static bool SaveListtoXlsxwithFilter<T>(List<T> lst, string filePath, Dictionary<string, string> mapping, HashSet<string> filter)
        {
            try
            {
                using (ExcelPackage p = new ExcelPackage())
                {
                    ExcelWorksheet ws = p.Workbook.Worksheets.Add("sheet1");

                    PropertyInfo[] properties = typeof(T).GetProperties();
                    // EPPlus cells are 1-based; i is the row and j the column, which resets for
                    // each item.
                    int j = 1; int i = 1;
                    foreach (PropertyInfo property in properties)
                    {
                        if (!filter.Contains(property.Name))
                        {
                            ws.Cells[i, j].Value = mapping[property.Name];
                            j++;
                        }
                    }
                    foreach (var obj in lst)
                    {
                        i++; j = 1;
                        foreach (PropertyInfo property in properties)
                        {
                            if (!filter.Contains(property.Name))//过滤
                            {
                                object value;
                                var config = LocalConfigureFileMeta.GetObject().StoredMsg;
                                switch (property.Name)
                                {
                                    case "pay_platform":
                                        value = (int)property.GetValue(obj, null) == 1 ? "微信支付" : "支付宝";
                                        break;
                                    case "out_mch_id":
                                        value = config.out_mch_id;
                                        break;
                                    case "out_merchant_name":
                                        value = config.out_merchant_name;
                                        break;
                                    case "out_sub_mch_id":
                                        value = config.out_sub_mch_id;
                                        break;
                                    case "out_sub_merchant_name":
                                        value = config.out_sub_merchant_name;
                                        break;
                                    case "order_type":
                                        value = (int)property.GetValue(obj, null) == 1 ? "支付单" : "退款单";
                                        break;
                                    case "trade_type":
                                        int t = (int)property.GetValue(obj, null);
                                        var support_codes = LocalConfigureFileMeta.GetObject().TradeType;
                                        // Codes missing from the configured TradeType table are
                                        // written as the number.
                                        value = support_codes.ContainsKey(t) ? support_codes[t] : t.ToString();
                                        break;
                                    case "create_time":
                                    case "last_update_time":
                                    case "time_end":
                                        value = NewDate((long)(UInt64)property.GetValue(obj, null)).ToString();
                                        break;
                                    case "order_state":
                                        OrderDetailSdk order = obj as OrderDetailSdk;
                                        // A trade_type of 0 writes a fixed placeholder text;
                                        // otherwise the state text is looked up by platform, order
                                        // type and state code.
                                        value = order.trade_type == 0 ? "未知" : LocalConfigureFileMeta.GetObject().GetState(order.pay_platform, order.order_type, order.order_state);
                                        break;
                                    case "refund_order_state":
                                        OrderDetailSdk refundorder = obj as OrderDetailSdk;
                                        value = refundorder.trade_type == 0 ? "未知" : LocalConfigureFileMeta.GetObject().GetState(refundorder.pay_platform, refundorder.order_type, refundorder.refund_order_state);
                                        break;
                                    case "total_fee":
                                    case "cash_fee":
                                    case "settlement_total_fee":
                                    case "coupon_fee":
                                    case "refund_fee":
                                    case "cash_refund_fee":
                                    case "settlement_refund_fee":
                                    case "coupon_refund_fee":
                                        // Converts cents into units as a double, so the cell holds
                                        // a number rather than text.
                                        value = (Int64)property.GetValue(obj, null) / 100.0;
                                        break;
                                    case "cash_fee_type":
                                    case "fee_type":
                                    case "refund_fee_type":
                                        var feeType = property.GetValue(obj, null) as string;
                                        // Empty or "0" fee types are written as CNY.
                                        value = (String.IsNullOrEmpty(feeType) || feeType == "0") ? "CNY" : property.GetValue(obj, null).ToString();
                                        break;
                                    default:
                                        value = property.GetValue(obj, null);
                                        // Null values become an underscore so the cell is not left
                                        // empty.
                                        value = value == null ? "_" : value;
                                        break;
                                }
                                ws.Cells[i, j].Value = value;
                                j++;
                            }

                        }
                    }
                    // FileMode.Create overwrites any existing file at filePath.
                    using (var fileStream = new FileStream(filePath, FileMode.Create))
                    {
                        p.SaveAs(fileStream);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出文件错误:" + ex.Message);
                return false;
            }
            return true;
        }
    }
}
