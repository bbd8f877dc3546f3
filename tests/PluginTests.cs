/*
 * Tests the plug-in's device operations through PluginRun and the register it starts: start-up
 * login and logout, the device life cycle, sales and receipts, cash in and out, session reports
 * with Z-report cleanup, direct I/O commands and error reporting. Most tests read the register's
 * per-operation requests to see what was sent. Work that happens in the background is awaited with
 * WaitFor before the asserts.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.TorvoNia.Tests
{
    /// <summary>The plug-in's operations, through the plug-in as the host joins it, against the register stand-in.</summary>
    public class PluginTests
    {
        private static readonly User Cashier = new User { Name = "Кассир" };

        /// <summary>
        /// Polls up to 100 times at 50 ms, about 5 seconds in all, and returns silently on timeout;
        /// the asserts that follow report the failure.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
        }

        [Fact]
        public void StartOpensTheStoreAndLogsInBehindTheRefusedLicence()
        {
            using (var run = new PluginRun())
            {
                // The operation 1 request comes from background work after Start, so the test
                // waits for it before asserting.
                WaitFor(() => run.Requests(1).Count > 0);

                Assert.NotNull(PluginHelpers.TorvoNiaContext);
                Assert.True(TestHost.Log.Has("WARN Нет лицензии на модуль плагина: регистрация обработчика чековых задач запрещена."));
                // The operation 2 request carries cashier 3, taken from the CashierId setting.
                Assert.Equal(3, (int)run.Requests(2).Single()["cashier"]);
                Assert.Single(run.Requests(1));
            }
        }

        [Fact]
        public void DeviceLifeCycleThroughTheFactory()
        {
            using (var run = new PluginRun())
            {
                Assert.Equal(State.Running, run.Processor.GetDeviceInfo().State);
                run.Processor.Stop();
                Assert.Equal(State.Stopped, run.Processor.GetDeviceInfo().State);
                run.Processor.Start();
                Assert.Equal(State.Running, run.Processor.GetDeviceInfo().State);
                // RemoveDevice leaves the device in the Stopped state as well.
                run.Processor.RemoveDevice();
                Assert.Equal(State.Stopped, run.Processor.GetDeviceInfo().State);

                Assert.True(run.Processor.GetCashRegisterDriverParameters().IsCustomDuplicateCheckSupported);
                Assert.Equal(new[] { "DataSync", "CloseTcp", "braratroCardAuth" },
                    run.Processor.GetQueryInfo().SupportedCommands.Select(c => c.Name));
            }
        }

        [Fact]
        public void SaleIsPrintedStoredAndItsReceiptPrinted()
        {
            // Hand-written "&" in the taxpayer name checks that it reaches the receipt markup and
            // comes back as the same text through Markup.Value.
            using (var run = new PluginRun(register => register.Taxpayer = "Хлеб & Соль"))
            {
                var order = PluginRun.Order(6000m);
                var register = new StringWriter();
                run.Server.Output = register;

                var number = run.Cheque(order);

                // The register's output lines "-> 200 {json}" are parsed after their 7-character
                // prefix, and the one reply carrying a fiscal value is kept.
                var fiscal = register.ToString().Split('\n').Where(line => line.StartsWith("-> 200 {"))
                    .Select(line => (string)JObject.Parse(line.Substring(7))["fiscal"]).Single(value => value != null);
                var sale = run.Requests(4).Single();
                Assert.Equal(2500m, (decimal)sale["items"][0]["price"]);
                Assert.Equal(6000m, (decimal)sale["paidAmount"]);
                Assert.Equal(1, number);
                Assert.Null(PluginHelpers.TorvoNiaContext.FindDuplicateSaleOrder(order.Id, 5000m, false));
                var receipt = TestHost.Host.PrintedReceipts.Single().Markup.ToString();
                // The stored sale keeps the same fiscal number the register returned, and the
                // receipt prints it after "ФН ".
                Assert.Equal(fiscal, PluginHelpers.TorvoNiaContext.FindRefundOrder(5000m, order.Id, null, 0m, 0m, null, false).SaleFiscalNumber);
                Assert.Contains("ФН " + fiscal, receipt);
                Assert.DoesNotContain("ИНН", receipt);
                Assert.Contains("Хлеб & Соль", TestHost.Host.PrintedReceipts.Single().Markup.Value);
            }
        }

        [Fact]
        public void RepeatedChequeReusesTheStoredReceipt()
        {
            using (var run = new PluginRun())
            {
                var order = PluginRun.Order(5000m);

                // The first cheque's after-action reports failure. The second cheque of the same
                // order sends no new sale, still gets document number 1, and no second receipt is
                // printed.
                run.Cheque(order, success: false);
                var number = run.Cheque(order);

                Assert.Single(run.Requests(4));
                Assert.Equal(1, number);
                Assert.Single(TestHost.Host.PrintedReceipts);
            }
        }

        [Fact]
        public void CashInAndOutWithConfirmation()
        {
            using (var run = new PluginRun())
            {
                var payOut = 200m;
                run.Processor.BeforePayIn(run.Device, 1000m, false, Cashier, run.View);
                // The "no" answer cancels the first pay-out without a register request. The "yes"
                // answer sends 200. The zero pay-out with "yes" reaches the register and fails
                // with error 191. After DisableCashInOut no request is sent, so only amounts 1000,
                // 200 and 0 are recorded.
                run.View.Answers.Enqueue("no");
                run.Processor.BeforePayOut(run.Device, 5000m, ref payOut, false, Cashier, run.View);
                run.View.Answers.Enqueue("yes");
                run.Processor.BeforePayOut(run.Device, 5000m, ref payOut, false, Cashier, run.View);
                var none = 0m;
                run.View.Answers.Enqueue("yes");
                var error = Assert.Throws<DeviceException>(() => run.Processor.BeforePayOut(run.Device, 5000m, ref none, false, Cashier, run.View));
                TestHost.Set("DisableCashInOut", "True");
                run.Processor.BeforePayIn(run.Device, 1m, false, Cashier, run.View);

                var requests = run.Requests(11);
                Assert.Equal(new[] { 1000m, 200m, 0m }, requests.Select(r => (decimal)r["amount"]));
                Assert.Equal(new[] { 1, 0, 0 }, requests.Select(r => (int)r["isCashIn"]));
                Assert.Contains("191", error.Message);
            }
        }

        [Fact]
        public void SessionOpenReportsAndZReportCleanup()
        {
            using (var run = new PluginRun())
            {
                var start = DateTime.Now.AddHours(-3);
                run.Processor.DoOpenSession(new OpenSessionTask(), Cashier, run.View);
                // The session start is set back 3 hours after opening; the X report's startDate
                // must be that time in UTC Unix milliseconds.
                CommonStorage.Instance.SessionStartDateTime = start;
                run.Processor.DoXReport(new XReportTask(), Cashier, run.View);
                run.Processor.DoZReport(null, new ZReportTask(), Cashier, run.View);
                var old = Guid.NewGuid();
                PluginHelpers.TorvoNiaContext.InsertOrder(old, 1m, null, 1, "C", "S", 1, "", "", "", 0, "", "", "", "", "", "", false, 1m, 0m, 0m, 1m, 0m, null, false, 1);
                // EditTimeStamp 0 makes this order old enough for AfterZReport to remove it, after
                // which GetFiscalNumber returns 0.
                PluginHelpers.TorvoNiaContext.ExecuteCommand("UPDATE Orders SET EditTimeStamp = 0 WHERE OrderId = {0}", old);
                run.Processor.AfterZReport(run.Device, new PostResult(true), Cashier, run.View);

                var reports = run.Requests(9);
                Assert.Equal(new[] { 1, 2 }, reports.Select(r => (int)r["reportType"]));
                Assert.Equal(start.ToUniversalTime().ToUnixTime() * 1000, (long)reports[0]["startDate"]);
                Assert.Equal(0, PluginHelpers.TorvoNiaContext.GetFiscalNumber(old));
                // After the Z report the data directory also holds a *.backup file and
                // TorvoNiaCommonStorage.txt.
                Assert.NotEmpty(Directory.GetFiles(TestHost.Host.DataDirectory, "*.backup"));
                Assert.True(File.Exists(Path.Combine(TestHost.Host.DataDirectory, "TorvoNiaCommonStorage.txt")));
            }
        }

        [Fact]
        public void DirectIoCommandsReportTheirOutcome()
        {
            // SyncRequired on the register makes DataSync send a single operation 14 request.
            // braratroCardAuth reports that it is not configured, since this run sets no card
            // settings.
            using (var run = new PluginRun(register => register.SyncRequired = true))
            {
                DirectIoResult Io(string name) => run.Processor.DirectIo(new DirectIoTask(new SupportedCommand(name, name)), Cashier);

                Assert.Equal("Синхронизация данных выполнена", Io("DataSync").Message);
                Assert.Single(run.Requests(14));
                Assert.Equal("Close TCP Finished", Io("CloseTcp").Message);
                Assert.Contains("не настроен", Io("braratroCardAuth").Message);
            }
        }

        [Fact]
        public void DeviceErrorBecomesDeviceExceptionAndNoConnectionIsReported()
        {
            using (var run = new PluginRun())
            {
                var underpaid = PluginRun.Order(100m);
                // Paying 100 on a 5000 order makes the register answer error 152, which surfaces
                // as a DeviceException in the form "Ошибка ККМ (code): text".
                var error = Assert.Throws<DeviceException>(() => run.Cheque(underpaid));
                Assert.Equal("Ошибка ККМ (152): Оплачено меньше суммы чека", error.Message);

                // With the register server gone, the same path reports the no-connection message
                // instead of the register's error.
                run.Server.Dispose();
                error = Assert.Throws<DeviceException>(() => run.Cheque(PluginRun.Order(5000m)));
                Assert.Equal("Нет связи с ККМ", error.Message);
            }
        }

        [Fact]
        public void DisposeLogsOutAndClosesTheStore()
        {
            // Not in a using block, since the test is about Dispose itself; it waits for the login
            // first so that the logout is the next thing sent.
            var run = new PluginRun();
            WaitFor(() => run.Requests(1).Count > 0);
            // The store reference is kept before Dispose so the test can check that it is closed
            // afterwards.
            var store = PluginHelpers.TorvoNiaContext;

            run.Dispose();

            // The logout request is awaited, then exactly one is expected, and any store call
            // after Dispose must throw.
            WaitFor(() => run.Requests(3).Count > 0);
            Assert.Single(run.Requests(3));
            Assert.ThrowsAny<Exception>(() => store.GetFiscalNumber(Guid.NewGuid()));
        }
    }
}
