/*
 * An end-to-end printing test on the stub and the CUPS PDF queue. A local HTTP page supplies the
 * time through its Date header. Printing starts with a missing printer, and the test checks that
 * nothing is recorded, then switches to the PDF queue and expects the two new pay orders of S001
 * to print once each. After printing stops, a new order must not print.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LoginQueryTicketPrinting.Tests
{
    public class SmallTicketPrintingTests
    {
        /// <summary>
        /// Binds port 0 so the system picks a free port, releases it, and serves every request with
        /// only a Date header in RFC 1123 form.
        /// </summary>
        private static HttpListener TimePage()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        context.Response.Headers["Date"] = DateTime.UtcNow.ToString("r");
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        // GetContext throws once the listener is stopped or disposed, which ends
                        // the loop.
                        return;
                    }
                }
            });
            // Points the printing code's time source at this page.
            SmallTicketPrinting.time_url = "http://127.0.0.1:" + port + "/";
            return listener;
        }

        private static void WaitForFile(string path, Func<string, bool> done)
        {
            // Polls 60 times at 500 ms, about 30 seconds, and passes "" while the file is missing.
            for (int i = 0; i < 60; i++)
            {
                if (done(File.Exists(path) ? File.ReadAllText(path) : ""))
                {
                    return;
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException(path);
        }

        [Fact]
        public void NewPayOrdersOfTheShopPrintOnceEachOnceThePrinterWorks()
        {
            DateTime now = DateTime.Now;
            var first = CloudPayStub.Order("S001", 1, 1, 1, 1234, 2, now);
            var second = CloudPayStub.Order("S001", 1, 1, 2, 500, 2, now.AddSeconds(-1));
            // The refund and the other shop's order must not print, and neither appears in the
            // expected list below.
            var refund = CloudPayStub.Order("S001", 1, 2, 1, 700, 2, now);
            var otherShop = CloudPayStub.Order("S002", 1, 1, 1, 900, 2, now);
            using (var stub = new CloudPayStub(new JArray(first, second, refund, otherShop)))
            using (TimePage())
            {
                SmallTicketPrinting.printer_name = "NoSuchPrinter";
                // Tick digits make the shop name unique, so the PDF search matches only this run's
                // tickets.
                SmallTicketPrinting.shop_name = "南山店" + now.Ticks % 100000000;
                int jobsBefore = PdfPrinter.JobCount();
                SmallTicketPrinting.printer_start("S001");
                try
                {
                    string[] printed = { (string)first["transaction_id"], (string)second["transaction_id"] };
                    // The condition ignores the text, so this waits only until the record file
                    // exists.
                    WaitForFile("order_info.txt", text => File.Exists("order_info.txt"));
                    Thread.Sleep(1500);
                    // While the printer name is invalid, nothing may be recorded as printed.
                    Assert.Empty(File.ReadAllText("order_info.txt"));
                    // The name is changed while printing runs, and the next pass picks it up.
                    SmallTicketPrinting.printer_name = PdfPrinter.Name;
                    WaitForFile("order_info.txt", text => printed.All(text.Contains));
                    // A fee of 1234 appears on the ticket as 12.34.
                    PdfPrinter.WaitForText("付款金额", "12.34", SmallTicketPrinting.shop_name, (string)first["out_trade_no"]);
                    Assert.Equal(jobsBefore + 2, PdfPrinter.JobCount());
                    Thread.Sleep(3000);
                    // The job count stays the same after 3 seconds, so orders already printed are
                    // not printed again.
                    Assert.Equal(jobsBefore + 2, PdfPrinter.JobCount());
                    string[] lines = File.ReadAllLines("order_info.txt");
                    // The second comma-separated field of each line is a transaction id. Sorting
                    // both sides makes the check ignore print order.
                    Assert.Equal(printed.OrderBy(id => id), lines.Select(line => line.Split(',')[1]).OrderBy(id => id));
                }
                finally
                {
                    SmallTicketPrinting.printer_stop();
                    // Gives the stopped printing loop time to wind down before the data file
                    // changes.
                    Thread.Sleep(2500);
                }

                var data = JObject.Parse(File.ReadAllText(stub.DataPath));
                ((JArray)data["orders"]).Add(CloudPayStub.Order("S001", 1, 1, 1, 800, 2, DateTime.Now));
                File.WriteAllText(stub.DataPath, data.ToString());
                Thread.Sleep(2000);
                // An order added after printer_stop produces no new job.
                Assert.Equal(jobsBefore + 2, PdfPrinter.JobCount());
            }
        }
    }
}
