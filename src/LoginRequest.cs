/*
 * Login payload whose constructor copies proxy_url and proxy_userpwd from the shared settings
 * singleton once. Settings changed later do not reach a request that already exists.
 */
namespace LoginQueryTicketPrinting
{
    public  class LoginRequest
    {
        public string out_sub_mch_id { get; set; }

        public string out_shop_id { get; set; }

        public string proxy_url { get; set; }

        public string proxy_userpwd { get; set; }

        public LoginRequest()
        {
            LocalConfigureFileMeta.ConfigureFile conf = LocalConfigureFileMeta.GetObject().StoredMsg;
            proxy_url = conf.proxy_url;
            proxy_userpwd = conf.proxy_userpwd;
        }
    }
}
