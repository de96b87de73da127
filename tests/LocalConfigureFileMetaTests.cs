/*
 * Each test runs in a new temporary working directory, so the relative "settings.conf" never
 * exists beforehand. The tests check that Store and Load round-trip the printer settings and
 * names, and how GetState maps a platform, an order type and a state to a label.
 */
using System;
using System.IO;
using Xunit;

namespace LoginQueryTicketPrinting.Tests
{
    public class LocalConfigureFileMetaTests : IDisposable
    {
        private readonly string _oldDirectory = Environment.CurrentDirectory;
        private readonly string _directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public LocalConfigureFileMetaTests()
        {
            Directory.CreateDirectory(_directory);
            Environment.CurrentDirectory = _directory;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _oldDirectory;
            Directory.Delete(_directory, true);
        }

        [Fact]
        public void StoreThenProbeAndLoadReadTheFileBack()
        {
            var written = new LocalConfigureFileMeta("settings.conf");
            // False because the file has not been written yet.
            Assert.False(written);
            written.StoredMsg.use_printer = true;
            written.StoredMsg.printer_name = "PDF";
            written.StoredMsg.print_width_type = 80;
            // The assertions below show that the second, third and fourth arguments land in
            // out_shop_name, out_merchant_name and out_sub_merchant_name.
            written.Store("2000001", "南山店", "示例服务商", "示例商户");

            var read = new LocalConfigureFileMeta("settings.conf");
            // A second instance of the same name reports true once the file exists.
            Assert.True(read);
            read.Load();
            Assert.True(read.StoredMsg.use_printer);
            Assert.Equal("PDF", read.StoredMsg.printer_name);
            Assert.Equal(80, read.StoredMsg.print_width_type);
            Assert.Equal("南山店", read.StoredMsg.out_shop_name);
            Assert.Equal("示例服务商", read.StoredMsg.out_merchant_name);
            Assert.Equal("示例商户", read.StoredMsg.out_sub_merchant_name);
        }

        [Fact]
        public void GetStateReadsTheTableOfPlatformAndOrderType()
        {
            var meta = new LocalConfigureFileMeta("settings.conf");
            // The arguments are platform, order type and state. Both platforms and both order
            // types give their own labels for state 3.
            Assert.Equal("扫码支付，支付成功", meta.GetState(1, 1, 3));
            Assert.Equal("退款失败", meta.GetState(1, 2, 3));
            Assert.Equal("已转入退款", meta.GetState(2, 1, 3));
            Assert.Equal("申请退款失败", meta.GetState(2, 2, 3));
            // A state outside the table yields the unknown label, while a platform outside the
            // table throws.
            Assert.Equal("未知", meta.GetState(2, 1, 99));
            Assert.Throws<ArgumentOutOfRangeException>(() => meta.GetState(3, 1, 2));
        }
    }
}
