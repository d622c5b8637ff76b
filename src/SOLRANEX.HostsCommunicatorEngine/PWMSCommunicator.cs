using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using ResourceManager = Common.Constants.Resources.SOLRANEX_App_GlobalResources;

namespace SOLRANEX.HostsCommunicatorEngine
{
    /// <summary>Talks to the PWMS (Meeza Digital wallet) server at the SOLRANEX_PWMS_URL setting.</summary>
    public class PWMSCommunicator
    {
        public static readonly PWMSCommunicator Instance = new PWMSCommunicator();

        /// <summary>
        /// One client is shared by every call through Instance. Calls time out after 30 seconds.
        /// </summary>
        private readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>Posts the request as JSON to the service named after it (RegisterMerchantReq: /RegisterMerchant) and reads the answer; null when the server answers an error status.</summary>
        public TRes SendRequest<TRes>(object request)
        {
            // "RegisterMerchantReq" becomes "RegisterMerchant". A type name without the suffix is
            // used whole.
            string service = request.GetType().Name;
            if (service.EndsWith("Req"))
            {
                service = service.Substring(0, service.Length - 3);
            }
            // Trailing slashes are trimmed so the URL never gets a double slash.
            string url = ResourceManager.Setting("SOLRANEX_PWMS_URL", "http://localhost:5081").TrimEnd('/') + "/" + service;
            var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            // .Result blocks the caller. Timeouts and network failures throw instead of returning
            // default.
            HttpResponseMessage response = client.PostAsync(url, content).Result;
            if (!response.IsSuccessStatusCode)
            {
                return default(TRes);
            }
            return JsonConvert.DeserializeObject<TRes>(response.Content.ReadAsStringAsync().Result);
        }
    }
}
