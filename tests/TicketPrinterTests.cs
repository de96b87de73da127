/*
 * Sets the stored printer settings to a PDF printer at width 58, builds a ticket from string
 * items, prints it and reads the printed text back. The text is requested through
 * PdfPrinter.WaitForText with three values the ticket contains, then split into lines for the
 * checks. The order number is drawn from the clock, so each run prints a different value.
 */
using System;
using System.Drawing;
using System.Linq;
using Xunit;

namespace LoginQueryTicketPrinting.Tests
{
    public class TicketPrinterTests
    {
        [Fact]
        public void OrderTicketPrintsItsLinesAndWrapsALineWiderThanThePaper()
        {
            // The settings are changed before the TicketPrinter is created and printed.
            var storedMsg = LocalConfigureFileMeta.GetObject().StoredMsg;
            storedMsg.printer_name = PdfPrinter.Name;
            storedMsg.print_width_type = 58;
            // Ticks modulo 100000000 always fits in 8 digits, and D8 pads it. For example, ticks
            // ending in 12345 give "00012345".
            string orderNo = (DateTime.Now.Ticks % 100000000).ToString("D8");
            // Eight copies of the 8-digit number give 64 digits.
            string longNo = string.Concat(Enumerable.Repeat(orderNo, 8));

            var print = new TicketPrinter();
            print.AddItem(new StringPrinterItem { PrintWords = "示例商户", WordFont = new Font("新宋体", 10), Alignment = StringAlignment.Center });
            print.AddItem(new StringPrinterItem { PrintWords = "\n" });
            print.AddItem(new StringPrinterItem { PrintWords = "支付平台：微信支付" });
            print.AddItem(new StringPrinterItem { PrintWords = "支付类型：刷卡支付" });
            print.AddItem(new StringPrinterItem { PrintWords = "订单类型：退款单" });
            print.AddItem(new StringPrinterItem { PrintWords = "店    名：南山店" });
            print.AddItem(new StringPrinterItem { PrintWords = "收 银 员：张三" });
            print.AddItem(new StringPrinterItem { PrintWords = "订 单 号：" + orderNo });
            print.AddItem(new StringPrinterItem { PrintWords = "退款单号：" + longNo });
            print.AddItem(new StringPrinterItem { PrintWords = "\n" });
            print.AddItem(new StringPrinterItem { PrintWords = "总    计：12.34元" });
            print.AddItem(new StringPrinterItem { PrintWords = "-------------------------------------------", LineFeed = false });
            print.AddItem(new StringPrinterItem { PrintWords = "由示例服务商提供收银服务" });
            print.AddItem(new StringPrinterItem { PrintWords = "备注：\n无" });
            print.Print();

            string text = PdfPrinter.WaitForText(orderNo, "南山店", "12.34");
            string[] lines = text.Split('\n');
            Assert.Contains(lines, line => line.Contains("支付平台") && line.Contains("微信支付"));
            Assert.Contains(lines, line => line.Contains("收 银 员") && line.Contains("张三"));
            // No single line holds the 64 digits, but joining the trimmed lines does, so the
            // number was split across lines.
            Assert.DoesNotContain(lines, line => line.Contains(longNo));
            Assert.Contains(longNo, string.Concat(lines.Select(line => line.Trim())));
            // The newline inside the remark item puts "无" on a line of its own.
            Assert.Contains(lines, line => line.Trim() == "无");
        }
    }
}
