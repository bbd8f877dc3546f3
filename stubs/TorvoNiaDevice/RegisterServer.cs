// Stand-in fiscal register: a TCP server on 127.0.0.1 that speaks
// the register's packet protocol and computes its answers from the requests. It keeps its receipts
// in memory; a new session key is made at each login, so a key from before a restart opens nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TorvoNiaDevice
{
    public sealed class RegisterSettings
    {
        public int Port { get; set; }
        public string Password { get; set; }
        public List<Operator> Operators { get; set; } = new List<Operator>();
        public List<Department> Departments { get; set; } = new List<Department>();
        public string Crn { get; set; }
        public string Sn { get; set; }
        public string Tin { get; set; }
        public string Taxpayer { get; set; }
        public string Address { get; set; }
        public bool SyncRequired { get; set; }

        public sealed class Operator
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Pin { get; set; }
        }

        public sealed class Department
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public int Type { get; set; }
        }
    }

    /// <summary>A receipt that the register printed.</summary>
    public sealed class Receipt
    {
        public int Number { get; set; }
        public int SaleType { get; set; }
        public decimal Total { get; set; }
        public decimal Cash { get; set; }
        public decimal Card { get; set; }
        public decimal Partial { get; set; }
        public decimal Prepayment { get; set; }
        public long Time { get; set; }
        public JArray Items { get; set; }
        public List<string> EMarks { get; set; }
        public bool Returned { get; set; }
    }

    public sealed class RegisterServer : IDisposable
    {
        private static readonly byte[] Magic = { 0xD5, 0x80, 0xD4, 0xB4, 0xD5, 0x84 };
        private static readonly int[] SessionOperations = { 3, 4, 6, 10 };
        private static readonly int[] SessionKeyOnly = { 4, 6, 10 };
        private readonly RegisterSettings settings;
        private readonly byte[] passwordKey;
        private readonly TcpListener listener;
        private readonly object gate = new object();
        private byte[] sessionKey;
        private int operatorId;
        private bool syncRequired;

        public RegisterServer(RegisterSettings settings)
        {
            this.settings = settings;
            syncRequired = settings.SyncRequired;
            passwordKey = new SHA256Managed().ComputeHash(Encoding.UTF8.GetBytes(settings.Password)).Take(24).ToArray();
            listener = new TcpListener(IPAddress.Loopback, settings.Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; }
        public List<Receipt> Receipts { get; } = new List<Receipt>();
        public List<string> Journal { get; } = new List<string>();
        public TextWriter Output { get; set; } = TextWriter.Null;

        public void Dispose() => listener.Stop();

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var header = ReadExact(stream, 12);
                    if (header == null) return;
                    var payload = ReadExact(stream, (header[10] << 8) | header[11]) ?? new byte[0];
                    byte[] answer;
                    lock (gate)
                    {
                        answer = Handle(header, payload);
                    }
                    stream.Write(answer, 0, answer.Length);
                }
                catch (IOException)
                {
                    // the plug-in does not wait for the answer to a logout
                }
            }
        }

        private static byte[] ReadExact(Stream stream, int length)
        {
            var buffer = new byte[length];
            for (var read = 0; read < length;)
            {
                var count = stream.Read(buffer, read, length - read);
                if (count <= 0) return null;
                read += count;
            }
            return buffer;
        }

        public static byte[] TripleDes(bool encrypt, byte[] data, byte[] key)
        {
            using (var des = new TripleDESCryptoServiceProvider { Key = key, Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
            {
                return (encrypt ? des.CreateEncryptor() : des.CreateDecryptor()).TransformFinalBlock(data, 0, data.Length);
            }
        }

        private static JObject Open(byte[] payload, byte[] key)
        {
            if (key == null) return null;
            try
            {
                return JObject.Parse(Encoding.UTF8.GetString(TripleDes(false, payload, key)));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static byte[] Answer(int code, JObject body, byte[] key)
        {
            var payload = body == null ? new byte[0] : TripleDes(true, Encoding.UTF8.GetBytes(body.ToString(Formatting.None)), key);
            var header = new byte[] { 0, 6, 1, 0, 0, (byte)(code >> 8), (byte)code, (byte)(payload.Length >> 8), (byte)payload.Length, 0, 0 };
            return header.Concat(payload).ToArray();
        }

        private byte[] Handle(byte[] header, byte[] payload)
        {
            var operation = header[8];
            if (!header.Take(6).SequenceEqual(Magic)) return Answer(103, null, null);
            // sale, refund and receipt lookup open with the session key only, list and login with the
            // password key only, the other operations with either
            var key = SessionKeyOnly.Contains(operation) ? sessionKey : passwordKey;
            var request = Open(payload, key);
            if (request == null && operation != 1 && operation != 2 && !SessionKeyOnly.Contains(operation))
            {
                key = sessionKey;
                request = Open(payload, sessionKey);
            }
            if (request == null)
            {
                return Answer(SessionOperations.Contains(operation) ? 102 : 101, null, null);
            }
            Journal.Add(operation + " " + request.ToString(Formatting.None));
            Output.WriteLine("<- {0} {1}", operation, request.ToString(Formatting.None));
            int code;
            var body = Execute(operation, request, out code);
            Output.WriteLine("-> {0} {1}", code, body?.ToString(Formatting.None));
            return Answer(code, body, key);
        }

        private JObject Execute(byte operation, JObject request, out int code)
        {
            code = 200;
            switch (operation)
            {
                case 1:
                    return new JObject(
                        new JProperty("c", new JArray(settings.Operators.Select(o => new JObject(
                            new JProperty("id", o.Id), new JProperty("name", o.Name),
                            new JProperty("deps", new JArray(settings.Departments.Select(d => d.Id))))))),
                        new JProperty("d", new JArray(settings.Departments.Select(d => new JObject(
                            new JProperty("id", d.Id), new JProperty("name", d.Name), new JProperty("type", d.Type))))));
                case 2:
                    var cashier = settings.Operators.FirstOrDefault(o => o.Id == (int?)request["cashier"]);
                    if (cashier == null) { code = 112; return null; }
                    if (cashier.Pin != (string)request["pin"]) { code = 111; return null; }
                    sessionKey = new byte[24];
                    new RNGCryptoServiceProvider().GetBytes(sessionKey);
                    operatorId = cashier.Id;
                    return new JObject(new JProperty("key", Convert.ToBase64String(sessionKey)));
                case 3:
                    sessionKey = null;
                    return null;
                case 4:
                    return Sale(request, out code);
                case 6:
                    return Refund(request, out code);
                case 9:
                    return new JObject(new JProperty("rseq", Receipts.Count));
                case 10:
                    var receipt = Find((string)request["receiptID"], (string)request["crn"]);
                    if (receipt == null) { code = 174; return null; }
                    return new JObject(
                        new JProperty("rseq", receipt.Number), new JProperty("cid", operatorId.ToString()),
                        new JProperty("time", receipt.Time.ToString()), new JProperty("ta", Text(receipt.Total)),
                        new JProperty("cash", Text(receipt.Cash)), new JProperty("card", Text(receipt.Card)),
                        new JProperty("ppa", Text(receipt.Partial)), new JProperty("ppu", Text(receipt.Prepayment)),
                        new JProperty("saleType", receipt.SaleType.ToString()), new JProperty("eMarks", new JArray(receipt.EMarks)),
                        new JProperty("totals", new JArray(receipt.Items.GroupBy(i => (int)i["dep"]).Select(g => new JObject(
                            new JProperty("did", g.Key.ToString()),
                            new JProperty("t", Text(g.Sum(i => ItemTotal(i)))))))));
                case 11:
                    if ((decimal?)request["amount"] <= 0m) code = 191;
                    return null;
                case 14:
                    syncRequired = false;
                    return null;
                case 16:
                    if (string.IsNullOrEmpty((string)request["eMark"])) code = 195;
                    return null;
                default:
                    code = 404;
                    return null;
            }
        }

        private static string Text(decimal value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        private static decimal ItemTotal(JToken item) =>
            (decimal)item["price"] * (decimal)item["qty"] - ((decimal?)item["discount"] ?? 0m);

        private Receipt Find(string number, string crn)
        {
            return crn == settings.Crn ? Receipts.FirstOrDefault(r => r.Number.ToString() == number && r.SaleType != 2) : null;
        }

        private JObject Cheque(Receipt receipt)
        {
            return new JObject(
                new JProperty("rseq", receipt.Number), new JProperty("crn", settings.Crn), new JProperty("sn", settings.Sn),
                new JProperty("tin", settings.Tin), new JProperty("taxpayer", settings.Taxpayer),
                new JProperty("address", settings.Address), new JProperty("time", receipt.Time),
                new JProperty("total", receipt.Total));
        }

        private Receipt Print(int saleType, decimal total, JObject request)
        {
            var receipt = new Receipt
            {
                Number = Receipts.Count + 1,
                SaleType = saleType,
                Total = total,
                Time = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds,
                Items = request["items"] as JArray ?? new JArray(),
                EMarks = request["eMarks"]?.ToObject<List<string>>() ?? new List<string>()
            };
            Receipts.Add(receipt);
            return receipt;
        }

        private JObject Sale(JObject request, out int code)
        {
            code = 200;
            if (syncRequired) { code = 155; return null; }
            var items = request["items"] as JArray ?? new JArray();
            if (items.Any(i => settings.Departments.All(d => d.Id != (int)i["dep"]))) { code = 151; return null; }
            decimal Amount(string name) => (decimal?)request[name] ?? 0m;
            // an extra prepayment is a further line of the receipt, paid like the items
            var extra = request["extraPrepayment"] as JObject;
            var extraTotal = ((decimal?)extra?["cash"] ?? 0m) + ((decimal?)extra?["card"] ?? 0m);
            var cash = Amount("paidAmount") + ((decimal?)extra?["cash"] ?? 0m);
            var card = Amount("paidAmountCard") + ((decimal?)extra?["card"] ?? 0m);
            var paid = cash + card + Amount("partialAmount") + Amount("prePaymentAmount");
            var mode = (int?)request["mode"] ?? 2;
            var total = mode == 3 ? paid : Math.Round(items.Sum(i => ItemTotal(i)), 2, MidpointRounding.AwayFromZero) + extraTotal;
            if (paid < total) { code = 152; return null; }
            var receipt = Print(mode == 3 ? 3 : 0, total, request);
            receipt.Cash = Math.Max(0m, cash - (paid - total));
            receipt.Card = card;
            receipt.Partial = Amount("partialAmount");
            receipt.Prepayment = Amount("prePaymentAmount");
            var fiscal = BitConverter.ToString(new SHA1Managed().ComputeHash(Encoding.UTF8.GetBytes(settings.Crn + "/" + receipt.Number + "/" + total)))
                .Replace("-", "").Substring(0, 10);
            var answer = Cheque(receipt);
            answer.Add("fiscal", fiscal);
            answer.Add("lottery", "");
            answer.Add("prize", 0);
            answer.Add("change", paid - total);
            answer.Add("qr", $"crn={settings.Crn};rseq={receipt.Number};total={Text(total)};fiscal={fiscal}");
            answer.Add("rrn", "");
            answer.Add("verificationNumber", "");
            answer.Add("emarksCount", receipt.EMarks.Count.ToString());
            return answer;
        }

        private JObject Refund(JObject request, out int code)
        {
            code = 200;
            var sale = Find((string)request["returnTicketId"], (string)request["crn"]);
            if (sale == null) { code = 174; return null; }
            if (sale.Returned) { code = 158; return null; }
            sale.Returned = true;
            return Cheque(Print(2, sale.Total, request));
        }
    }
}
