// Stand-in for the PWMS (Meeza Digital wallet) server that DeployTerminal registers Tahweel terminals with.
// A small HTTP server on localhost: POST /RegisterMerchant checks the request's secure hash (HMAC-SHA256 with
// the shared secret over ChannelId, IdentificationNumber, MID, Merchant_Name and MobileNumber, as key=value
// pairs joined with '&' in key order), refuses a bad hash or missing fields, and registers the merchant's
// terminal under a new MerchantIdTahweel.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace PwmsStub
{
    public class PwmsStubServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string secret;
        private readonly ConcurrentDictionary<string, string> registered = new ConcurrentDictionary<string, string>();
        private int lastId;

        public PwmsStubServer(int port, string secret)
        {
            this.secret = secret;
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5081;
            string secret = args.Length > 1 ? args[1] : "pwms-secret";
            using (new PwmsStubServer(port, secret))
            {
                Console.WriteLine("PWMS stand-in listening on http://localhost:" + port + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                string answer = context.Request.Url.AbsolutePath.TrimEnd('/') == "/RegisterMerchant"
                    ? RegisterMerchant(new StreamReader(context.Request.InputStream).ReadToEnd())
                    : Answer(false, "Unknown service", null);
                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private string RegisterMerchant(string json)
        {
            JObject request = JObject.Parse(json);
            string Field(string name) => (string)request[name] ?? string.Empty;
            string missing = new[] { "MID", "Name", "MobileNumber", "ChannelId", "SecureHash" }.FirstOrDefault(f => string.IsNullOrWhiteSpace(Field(f)));
            if (missing != null)
            {
                return Answer(false, missing + " is required", null);
            }
            string data = string.Join("&", new[]
            {
                "ChannelId=" + Field("ChannelId"), "IdentificationNumber=" + Field("IdentificationNumber"), "MID=" + Field("MID"),
                "Merchant_Name=" + Field("Name"), "MobileNumber=" + Field("MobileNumber")
            });
            string hash = Convert.ToHexString(new HMACSHA256(Encoding.UTF8.GetBytes(secret)).ComputeHash(Encoding.UTF8.GetBytes(data)));
            if (!string.Equals(hash, Field("SecureHash"), StringComparison.OrdinalIgnoreCase))
            {
                return Answer(false, "Invalid secure hash", null);
            }
            string key = Field("MID") + "/" + Field("TerminalIDForWallet");
            string id = registered.GetOrAdd(key, _ => "MZ" + Interlocked.Increment(ref lastId).ToString("D8"));
            return Answer(true, "Registered", id);
        }

        private static string Answer(bool success, string message, string merchantIdTahweel)
        {
            return new JObject { ["Success"] = success, ["Message"] = message, ["MerchantIdTahweel"] = merchantIdTahweel }.ToString();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
