/*
 * Tests the loyalty refill split against a CardService that the constructor starts on a free
 * loopback port, with the plug-in's card settings pointed at it. Each test gets a fresh instance,
 * as xUnit creates one per test, so the data and orderId fields do not carry over between tests.
 * Sale tests go through PluginRun and read the register's operation 4 requests. The remaining
 * tests call braratroCardPackets directly, or send the braratroCardAuth command, and check the
 * sums and error replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BraratroCard;
using Brarovo.Front.Api.Host;
using Brarovo.Front.Api.TorvoNia.braratroCard;
using Xunit;

namespace Brarovo.Front.Api.TorvoNia.Tests
{
    /// <summary>The loyalty refill, against the card service stand-in on a free loopback port.</summary>
    public class LoyaltyTests : IDisposable
    {
        /// <summary>
        /// Key of the only guest in data.Guests; FailedCallIsReported uses "999", which has no
        /// entry, to get a 404.
        /// </summary>
        private const string CardNumber = "100200300";
        /// <summary>
        /// Order key for the tests that call the packets directly; ServiceWalletsAreSkipped...
        /// registers campaigns under it, and FailedCallIsReported leaves it without any.
        /// </summary>
        private readonly Guid orderId = Guid.NewGuid();
        /// <summary>
        /// Guest wallets the card service answers with; "w-staff" is the wallet the service-wallet
        /// test expects to be left out while ServiceBonusProgram is "staff".
        /// </summary>
        private readonly CardData data = new CardData
        {
            Guests =
            {
                [CardNumber] = new List<CardData.Wallet>
                {
                    new CardData.Wallet { Id = "w-main", Name = "Основной" },
                    new CardData.Wallet { Id = "w-staff", Name = "Staff бонус" }
                }
            }
        };
        private readonly CardService service;

        public LoyaltyTests()
        {
            // Binding port 0 lets the OS pick a free port; the listener is stopped right after
            // reading it so CardService can bind the same port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The login and password given here must match BraratroCardLogin and
            // BraratroCardPassword below; the auth test changes the password to "wrong" to get the
            // failure reply.
            service = new CardService(data, "pos", "secret", port);
            TestHost.Set("BraratroCardHost", service.Url);
            TestHost.Set("BraratroCardLogin", "pos");
            TestHost.Set("BraratroCardPassword", "secret");
        }

        public void Dispose()
        {
            // The service is disposed before TestHost.Reset; AuthCommandReportsSuccessAndFailure
            // has already disposed it once by this point.
            service.Dispose();
            TestHost.Reset();
        }

        /// <summary>
        /// A campaign is matched to a wallet either by walletId or by a single WalletInfos entry
        /// carrying only a Name. With no walletInfoName, WalletInfos stays null rather than
        /// becoming an empty list.
        /// </summary>
        private static CardData.Campaign Campaign(decimal refill, string walletId = null, string walletInfoName = null) => new CardData.Campaign
        {
            Refill = refill, WalletId = walletId,
            WalletInfos = walletInfoName == null ? null : new List<CardData.Wallet> { new CardData.Wallet { Name = walletInfoName } }
        };

        /// <summary>
        /// Signs in first and asserts that this worked, so a failing result here comes from the
        /// refill call alone. The token is JSON-deserialized as a string before use, so
        /// getAccessToken hands it back as a JSON string literal.
        /// </summary>
        private bool Calculate(string card, out decimal sum, out braratroCardPackets.ApiErrorResponse error)
        {
            var packets = new braratroCardPackets();
            Assert.True(packets.getAccessToken(out var token, out _));
            return packets.CalculateRefillSumForNonServiceWallets(Newtonsoft.Json.JsonConvert.DeserializeObject<string>(token), 2, card, orderId.ToString(), out sum, out error);
        }

        [Fact]
        public void RefillLeavesTheFiscalPaymentsAsExtraPrepaymentOrAPrepaymentReceipt()
        {
            // For a 6000 cash payment on a 5000 order with a 500 refill campaign, ExtraPrepayment
            // decides the outcome. When on, it gives one sale request with extraPrepayment.cash
            // 500 and paidAmount 5500. When off, it gives a mode 3 request of 500 followed by a
            // mode 2 request of 5500.
            using (var run = new PluginRun())
            {
                var client = new Client { Id = Guid.NewGuid(), CardNumber = CardNumber };
                TestHost.Host.Clients[client.Id] = client;
                // Each call makes a new order, with a new Id, and registers its own 500 campaign
                // on w-main, so the two cheques never share card data.
                Order Sale()
                {
                    var order = PluginRun.Order(6000m);
                    order.CustomerIds.Add(client.Id);
                    data.Orders[order.Id.ToString()] = new List<CardData.Campaign> { Campaign(500m, "w-main") };
                    return order;
                }

                TestHost.Set("ExtraPrepayment", "True");
                run.Cheque(Sale());
                TestHost.Set("ExtraPrepayment", "False");
                run.Cheque(Sale());

                // Three requests so far: index 0 from the first cheque, then the mode 3 and mode 2
                // pair from the second.
                var sales = run.Requests(4);
                Assert.Equal(500m, (decimal)sales[0]["extraPrepayment"]["cash"]);
                Assert.Equal(5500m, (decimal)sales[0]["paidAmount"]);
                Assert.Equal(new[] { 3, 2 }, sales.Skip(1).Select(s => (int)s["mode"]));
                Assert.Equal(new[] { 500m, 5500m }, sales.Skip(1).Select(s => (decimal)s["paidAmount"]));
                // Both mode 2 sales carry items worth 4500: the product's 2500 × 2 = 5000, less
                // 500 of discount, which equals the refill.
                Assert.Equal(new[] { 4500m, 4500m }, sales.Where(s => (int)s["mode"] == 2)
                    .Select(s => s["items"].Sum(i => (decimal)i["price"] * (decimal)i["qty"] - (decimal)i["discount"])));

                // With 3000 cash, 2000 card and a 3500 refill, cash goes to the prepayment first.
                // The mode 3 request takes all 3000 cash plus 500 card. The sale keeps 0 cash and
                // 1500 card, which is 5000 − 3500.
                var mixed = PluginRun.Order(3000m, 2000m);
                mixed.CustomerIds.Add(client.Id);
                data.Orders[mixed.Id.ToString()] = new List<CardData.Campaign> { Campaign(3500m, "w-main") };
                run.Cheque(mixed);
                // Skip(3) drops the requests of the two earlier cheques; ExtraPrepayment is still
                // "False" here.
                var split = run.Requests(4).Skip(3).ToList();
                Assert.Equal(new[] { 3000m, 0m }, split.Select(s => (decimal)s["paidAmount"]));
                Assert.Equal(new[] { 500m, 1500m }, split.Select(s => (decimal)s["paidAmountCard"]));
            }
        }

        [Fact]
        public void FailedSignInWithoutAViewManagerLeavesTheSaleWithoutRefill()
        {
            using (var run = new PluginRun())
            {
                var client = new Client { Id = Guid.NewGuid(), CardNumber = CardNumber };
                TestHost.Host.Clients[client.Id] = client;
                var order = PluginRun.Order(6000m);
                order.CustomerIds.Add(client.Id);
                data.Orders[order.Id.ToString()] = new List<CardData.Campaign> { Campaign(500m, "w-main") };
                // The order is registered in the host by hand because only the before-action runs
                // here, not PluginRun.Cheque.
                TestHost.Host.Orders[order.Id] = order;
                TestHost.Set("BraratroCardPassword", "wrong");

                // The view manager is null and the password was changed to "wrong" above. The
                // single sale request must still carry the full 6000, with no 500 split off.
                run.Processor.BeforeDoCheckAction(new Data.Device.Tasks.ChequeTask { OrderId = order.Id }, run.Device, new Devices.CashRegisterChequeExtensions(), null);

                Assert.Equal(6000m, (decimal)run.Requests(4).Single()["paidAmount"]);
            }
        }

        [Fact]
        public void ServiceWalletsAreSkippedAndCampaignsMatchByWalletIdOrWalletInfoName()
        {
            // Of the five campaigns, only w-main by id (500) and the WalletInfos name of w-main
            // (200) count: 500 + 200 = 700. The w-staff campaigns (100 by id, 50 by name) and the
            // one on "w-unknown" (30) are left out.
            TestHost.Set("ServiceBonusProgram", "staff");
            data.Orders[orderId.ToString()] = new List<CardData.Campaign>
            {
                Campaign(500m, "w-main"), Campaign(200m, walletInfoName: "Основной"),
                Campaign(100m, "w-staff"), Campaign(50m, walletInfoName: "Staff бонус"), Campaign(30m, "w-unknown")
            };

            Assert.True(Calculate(CardNumber, out var sum, out _));
            Assert.Equal(700m, sum);
        }

        [Fact]
        public void AuthCommandReportsSuccessAndFailure()
        {
            using (var run = new PluginRun())
            {
                var command = new Data.Device.Tasks.DirectIoTask(new Data.Device.Results.SupportedCommand("braratroCardAuth", ""));

                var success = run.Processor.DirectIo(command, new User()).Message;
                TestHost.Set("BraratroCardPassword", "wrong");
                var failure = run.Processor.DirectIo(command, new User()).Message;
                TestHost.Set("BraratroCardPassword", "secret");
                TestHost.Set("BraratroCardHost", service.Url.Replace("127.0.0.1", "localhost"));
                var htmlAnswer = run.Processor.DirectIo(command, new User()).Message;
                TestHost.Set("BraratroCardHost", service.Url);
                service.Dispose();
                var noService = run.Processor.DirectIo(command, new User()).Message;

                Assert.Equal("braratroCard: авторизация выполнена", success);
                Assert.Equal("braratroCard: ошибка авторизации: Неверное имя пользователя или пароль", failure);
                // For the "localhost" and no-service cases, only the common error prefix is fixed;
                // the text after it is not asserted.
                Assert.StartsWith("braratroCard: ошибка авторизации: ", htmlAnswer);
                Assert.StartsWith("braratroCard: ошибка авторизации: ", noService);
                // With the service gone, sign-in fails and reports a non-empty network error
                // rather than throwing.
                Assert.False(new braratroCardPackets().getAccessToken(out _, out var networkError));
                Assert.NotEmpty(networkError);
            }
        }

        [Fact]
        public void FailedCallIsReported()
        {
            // An unknown card fails with sum left at 0, and the 404 message quotes the card
            // number.
            Assert.False(Calculate("999", out var sum, out var error));
            Assert.Equal(0m, sum);
            Assert.Equal(404, error.httpStatusCode);
            Assert.Contains("999", error.message);
            var packets = new braratroCardPackets();
            Assert.False(packets.getPayments("wrong", orderId.ToString(), out _, out var paymentsError));
            Assert.Equal("Недействительный токен доступа", paymentsError.message);
            Assert.True(packets.getAccessToken(out var token, out _));
            // A valid token with an empty payment list still fails with 404 here, where
            // data.Orders has no entry for orderId.
            Assert.False(packets.getRefillSum(Newtonsoft.Json.JsonConvert.DeserializeObject<string>(token), orderId.ToString(), new List<braratroCardPackets.RefillPayment>(), out _, out var refillError));
            Assert.Equal(404, refillError.httpStatusCode);
        }
    }
}
