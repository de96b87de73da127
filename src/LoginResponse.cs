/*
 * Carries the login activator and QR code address, and wraps the login check JSON for JSONPath
 * lookups. JObject.Parse throws unless the text is a JSON object. GetValue returns null for a path
 * that does not match, and its string cast throws when the path selects an object or array.
 */
namespace LoginQueryTicketPrinting
{
    public class LoginResponse
    {
        public string Activator { get; set; }

        public string QrCodeUrl { get; set; }
    }

    public class LoginCheckRequest
    {
        public string activator { get; set; }
    }

    public class LoginCheckResponse
    {
        Newtonsoft.Json.Linq.JToken _checkResponse;
        public LoginCheckResponse(string res)
        {
            _checkResponse = Newtonsoft.Json.Linq.JObject.Parse(res);
        }

        public string GetValue(string jPath)
        {
            return (string)_checkResponse.SelectToken(jPath);
        }

        public Newtonsoft.Json.Linq.JToken GetToken(string key)
        {
            return _checkResponse.SelectToken(key);
        }


        public override string ToString()
        {
            return _checkResponse.ToString();
        }

        public bool Init
        {
            get;set;
        }
    }
}
