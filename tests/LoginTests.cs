/*
 * Tests the QR login flow against the stub. Login returns an activator that appears in the code
 * URL, and a check fails with -2 until the code counts as scanned. The first successful check asks
 * for initialisation, and after the terminal is initialised the next login receives its
 * configuration. A foreign sub-merchant, an unknown activator or empty init data are refused.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LoginQueryTicketPrinting.Tests
{
    public class LoginTests
    {
        /// <summary>
        /// Expects exactly unscannedChecks failures, each with code -2, before the check that
        /// succeeds.
        /// </summary>
        private static LoginCheckResponse CheckUntilScanned(LoginMsgStored stored, int unscannedChecks)
        {
            for (int i = 0; i < unscannedChecks; i++)
            {
                var notScanned = Assert.Throws<SDKException>(() => SDKwrapper.CloudPaySecurityLoginCheck(stored.CheckReqInfo));
                Assert.Equal(-2, notScanned.ErrCode);
            }
            return SDKwrapper.CloudPaySecurityLoginCheck(stored.CheckReqInfo);
        }

        [Fact]
        public void QrLoginInitialisesTheTerminalAndTheNextLoginGetsItsConf()
        {
            // The shared configuration's proxy feeds a new LoginRequest, as the next assertions
            // show. The finally block clears it so that other tests start without a proxy.
            var storedMsg = LocalConfigureFileMeta.GetObject().StoredMsg;
            storedMsg.proxy_url = "http://127.0.0.1:3128";
            storedMsg.proxy_userpwd = "user:secret";
            try
            {
                using (var stub = new CloudPayStub(new JArray(), unscannedChecks: 2))
                {
                    var stored = new LoginMsgStored { RequestInfo = new LoginRequest() };
                    Assert.Equal("http://127.0.0.1:3128", stored.RequestInfo.proxy_url);
                    stored.ResponseInfo = SDKwrapper.CloudPaySecurityLogin(stored.RequestInfo);
                    Assert.False(string.IsNullOrEmpty(stored.ResponseInfo.Activator));
                    Assert.Contains(stored.ResponseInfo.Activator, stored.ResponseInfo.QrCodeUrl);

                    stored.CheckRespInfo = CheckUntilScanned(stored, 2);
                    // The first login of a terminal asks for initialisation.
                    Assert.True(stored.CheckRespInfo.Init);
                    stored.InitQueryInfo();
                    var info = stored.OrderQueryInfo;
                    // Note that the sub-merchant name comes from the sub_mch_info block of the
                    // stub data.
                    Assert.Equal(new[] { 2, 3 }, info.ManagerType);
                    Assert.Equal("示例商户", info.SubMchName);
                    Assert.Equal(new[] { "S001", "S002" }, info.ShopInfos.ConvertAll(s => s.ShopId));
                    Assert.Equal("张三", info.StaffInfos["S001"][0].staff_name);
                    // S002 has no staff in the stub data, so it gets no key at all rather than an
                    // empty list.
                    Assert.False(info.StaffInfos.ContainsKey("S002"));
                    Assert.Equal("南山店", info.GetShopName("S001"));

                    // After init the stub answers later logins with a configuration, so the next
                    // check reports Init false.
                    SDKwrapper.CloudPaySecurityInit(stored.InitInfo);

                    var next = new LoginMsgStored { RequestInfo = new LoginRequest() };
                    next.ResponseInfo = SDKwrapper.CloudPaySecurityLogin(next.RequestInfo);
                    next.CheckRespInfo = CheckUntilScanned(next, 2);
                    Assert.False(next.CheckRespInfo.Init);
                    // GetValue takes a path starting with "$." while GetToken takes one without
                    // it. Both reach the same common_conf block.
                    Assert.Equal("http://127.0.0.1:3128", next.CheckRespInfo.GetValue("$.conf.common_conf.https_proxy_url"));
                    Assert.Equal("user:secret", next.CheckRespInfo.GetValue("$.conf.common_conf.https_proxy_userpwd"));
                    Assert.Equal(300, (int)next.CheckRespInfo.GetToken("conf.common_conf.channel"));

                    var meta = new LocalConfigureFileMeta("configuefile.conf");
                    // Stores from a check response, so the ids and names come from the stub's
                    // merchant, sub-merchant and first shop.
                    meta.Store(next.CheckRespInfo);
                    var read = new LocalConfigureFileMeta("configuefile.conf");
                    Assert.True(read);
                    read.Load();
                    Assert.Equal("2000001", read.StoredMsg.out_sub_mch_id);
                    Assert.Equal("1000001", read.StoredMsg.out_mch_id);
                    Assert.Equal("示例服务商", read.StoredMsg.out_merchant_name);
                    Assert.Equal("示例商户", read.StoredMsg.out_sub_merchant_name);
                    Assert.Equal("南山店", read.StoredMsg.out_shop_name);
                }
            }
            finally
            {
                storedMsg.proxy_url = storedMsg.proxy_userpwd = null;
            }
        }

        [Fact]
        public void AnotherSubMerchantOrAnUnknownActivatorIsRefused()
        {
            using (new CloudPayStub(new JArray()))
            {
                var wrongMerchant = Assert.Throws<SDKException>(() =>
                    SDKwrapper.CloudPaySecurityLogin(new LoginRequest { out_sub_mch_id = "2999999" }));
                // The stub accepts only its own sub-merchant 2000001.
                Assert.Contains("sub_mch_id", wrongMerchant.Message);

                var unknown = Assert.Throws<SDKException>(() => SDKwrapper.CloudPaySecurityLoginCheck("no-such-activator"));
                // An unknown activator is refused with some error other than the "not scanned yet"
                // code.
                Assert.NotEqual(-2, unknown.ErrCode);
                Assert.Contains("activator", unknown.Message);

                Assert.Throws<SDKException>(() => SDKwrapper.CloudPaySecurityInit("[]"));
            }
        }
    }
}
