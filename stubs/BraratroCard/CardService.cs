// Stand-in loyalty card service: a small HTTP server on
// 127.0.0.1 answering the three calls that the plug-in makes, from a data file of guests' wallets
// and orders' applicable campaigns. Tokens are made at each sign-in and checked on every call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraratroCard
{
    public sealed class CardData
    {
        /// <summary>Card number → the guest's wallets.</summary>
        public Dictionary<string, List<Wallet>> Guests { get; set; } = new Dictionary<string, List<Wallet>>();

        /// <summary>Order id → the campaigns that apply to it.</summary>
        public Dictionary<string, List<Campaign>> Orders { get; set; } = new Dictionary<string, List<Campaign>>(StringComparer.OrdinalIgnoreCase);

        public sealed class Wallet
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public decimal Balance { get; set; }
        }

        public sealed class Campaign
        {
            public string Id { get; set; }
            public string ProgramName { get; set; }
            public string WalletId { get; set; }
            public List<Wallet> WalletInfos { get; set; }
            public decimal? Refill { get; set; }
        }
    }

    public sealed class CardService : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly CardData data;
        private readonly string user;
        private readonly string password;
        private readonly HashSet<string> tokens = new HashSet<string>();

        public CardService(CardData data, string user, string password, int port)
        {
            this.data = data;
            this.user = user;
            this.password = password;
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get; }
        public string Url => "http://127.0.0.1:" + Port;
        public List<string> Calls { get; } = new List<string>();

        public void Dispose() => listener.Close();

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try
                {
                    var path = context.Request.Url.AbsolutePath.TrimEnd('/');
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    lock (Calls) Calls.Add(path + " " + body);
                    int status;
                    var answer = Answer(path, context.Request, body, out status);
                    var bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private static JObject Error(int status, string message) => new JObject(
            new JProperty("code", status.ToString()), new JProperty("httpStatusCode", status),
            new JProperty("isIntegrationError", false), new JProperty("message", message), new JProperty("uiMessage", message));

        private JToken Answer(string path, HttpListenerRequest request, string body, out int status)
        {
            status = 200;
            if (path == "/api/v2/getAccessToken")
            {
                if (request.QueryString["userName"] != user || request.QueryString["password"] != password)
                {
                    status = 401;
                    return Error(status, "Неверное имя пользователя или пароль");
                }
                var token = Guid.NewGuid().ToString("N");
                tokens.Add(token);
                return new JValue(token);
            }
            if (!tokens.Contains(request.Headers["AccessToken"] ?? string.Empty))
            {
                status = 401;
                return Error(status, "Недействительный токен доступа");
            }
            var call = JObject.Parse(body)["request"] as JObject ?? new JObject();
            switch (path)
            {
                case "/api/v2/guests/userWallets":
                    if (!data.Guests.TryGetValue((string)call["credential"] ?? string.Empty, out var wallets))
                    {
                        status = 404;
                        return Error(status, "Гость с картой " + call["credential"] + " не найден");
                    }
                    return new JObject(new JProperty("userData", new JObject()),
                        new JProperty("userWallets", new JArray(wallets.Select(w => new JObject(
                            new JProperty("id", w.Id), new JProperty("name", w.Name), new JProperty("balance", w.Balance))))));
                case "/api/v2/getPayments":
                    return new JObject(new JProperty("applicableMarketingCampaignInfos", new JArray(Campaigns((string)call["orderid"]).Select(c =>
                        new JObject(new JProperty("id", c.Id), new JProperty("programName", c.ProgramName), new JProperty("walletId", c.WalletId),
                            new JProperty("walletInfos", c.WalletInfos == null ? null : new JArray(c.WalletInfos.Select(w =>
                                new JObject(new JProperty("id", w.Id), new JProperty("name", w.Name))))),
                            new JProperty("refill", c.Refill == null ? null : new JObject(new JProperty("sum", c.Refill))))))));
                default:
                    status = 404;
                    return Error(status, "Неизвестный метод " + path);
            }
        }

        private IEnumerable<CardData.Campaign> Campaigns(string orderId) =>
            orderId != null && data.Orders.TryGetValue(orderId, out var campaigns) ? campaigns : Enumerable.Empty<CardData.Campaign>();
    }
}
