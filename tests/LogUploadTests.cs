/*
 * Configures log4net from the application's own config file beside the program assembly and logs
 * one error. It then checks that the stub recorded that error in its upload log with level 3.
 */
using System.IO;
using System.Linq;
using log4net;
using log4net.Config;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LoginQueryTicketPrinting.Tests
{
    public class LogUploadTests
    {
        [Fact]
        public void AnErrorLoggedThroughTheAppConfigIsUploadedWithLevel3()
        {
            using (var stub = new CloudPayStub(new JArray()))
            {
                string config = Path.Combine(Path.GetDirectoryName(typeof(SDKwrapper).Assembly.Location), "LoginQueryTicketPrinting.exe.config");
                XmlConfigurator.Configure(new FileInfo(config));
                try
                {
                    LogManager.GetLogger(typeof(LogUploadTests)).Error("打印失败 upload-check");
                }
                finally
                {
                    // Done in finally so the appenders from the application config do not stay
                    // active for the other tests.
                    LogManager.GetRepository().ResetConfiguration();
                }
                // The upload log sits beside the data file and holds one JSON object per line.
                // Single requires exactly one line with this message.
                var uploaded = File.ReadAllLines(stub.DataPath + ".upload.log").Select(JObject.Parse)
                    .Single(line => ((string)line["log"]).Contains("打印失败 upload-check"));
                Assert.Equal(3, (int)uploaded["level"]);
                Assert.Contains("ERROR", (string)uploaded["log"]);
            }
        }
    }
}
