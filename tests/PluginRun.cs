/*
 * Starts the plug-in for a test the way the host does. RegisterServer answers on a loopback port,
 * the device settings point at it, and the plug-in creates, sets up and starts its processor.
 * Requests reads what the register received, per operation, from the server journal. Cheque runs
 * the before-action, the cheque and the after-action in that order. ScriptedViewManager answers
 * popups from a queue and records each prompt. Dispose stops the processor, plug-in and server,
 * then resets TestHost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Host;
using Brarovo.Front.Api.UI;
using Newtonsoft.Json.Linq;
using TorvoNiaDevice;

namespace Brarovo.Front.Api.TorvoNia.Tests
{
    /// <summary>
    /// The plug-in joined as the host joins it, against a register stand-in on a free loopback port:
    /// settings pointed at the register, the plug-in created, its device made by the factory and started.
    /// </summary>
    internal sealed class PluginRun : IDisposable
    {
        /// <summary>
        /// Operator 3 with PIN 1234 and the password "kkm-password" match the CashierId, CashierPin
        /// and KkmPassword settings written by the constructor.
        /// </summary>
        public static RegisterSettings Register() => new RegisterSettings
        {
            Password = "kkm-password",
            Operators = { new RegisterSettings.Operator { Id = 3, Name = "Кассир", Pin = "1234" } },
            Departments = { new RegisterSettings.Department { Id = 1, Type = 1 }, new RegisterSettings.Department { Id = 2, Type = 3 } },
            Crn = "63211234", Sn = "V001", Tin = "02512345", Taxpayer = "ООО Ресторан", Address = "Ереван"
        };

        /// <summary>
        /// A new device id for each run; Plugin.Create below receives the same id.
        /// </summary>
        public readonly CashRegisterInfo Device = new CashRegisterInfo { Id = Guid.NewGuid() };
        public readonly ScriptedViewManager View = new ScriptedViewManager();
        public RegisterServer Server;
        public TorvoNiaPlugin Plugin;
        public TorvoNiaProcessor Processor;

        public PluginRun(Action<RegisterSettings> register = null, int? port = null)
        {
            // The optional callback edits the settings before RegisterServer is built from them,
            // for example SyncRequired or Taxpayer. A port argument points the plug-in somewhere
            // other than that server.
            var settings = Register();
            register?.Invoke(settings);
            Server = new RegisterServer(settings);
            TestHost.Set("Host", "127.0.0.1");
            TestHost.Set("Port", (port ?? Server.Port).ToString());
            TestHost.Set("CashierId", "3");
            TestHost.Set("CashierPin", "1234");
            TestHost.Set("KkmPassword", "kkm-password");
            TestHost.Set("DefaultOperationTimeout", "3000");
            // Cash goes to the paidAmount field and card to paidAmountCard; the loyalty tests
            // assert on exactly these request fields.
            TestHost.Set("PaymentTypes", TestHost.PaymentTypesXml((TestHost.Cash, "paidAmount"), (TestHost.Card, "paidAmountCard")));
            // The third line is marked partnerTinRequested="1"; PluginTests.SaleIsPrinted...
            // expects no "ИНН" in the printed receipt when no partner TIN was requested.
            TestHost.Set("AfterCheque", "<doc><f0>ФН {$FiscalNumber}</f0><f0>{$Organization}</f0><f0 partnerTinRequested=\"1\">ИНН {$PartnerTin}</f0></doc>");
            // Cleared so that a test can assert a single printed receipt for its own run.
            TestHost.Host.PrintedReceipts.Clear();
            Plugin = new TorvoNiaPlugin();
            // All settings must be in TestHost before this point, because creation, Setup and
            // Start read the plug-in's default device settings.
            Processor = (TorvoNiaProcessor)Plugin.Create(Device.Id, (CashRegisterSettings)Plugin.DefaultDeviceSettings);
            Processor.Setup(Plugin.DefaultDeviceSettings);
            Processor.Start();
        }

        /// <summary>Requests of one operation that the register received, as JSON.</summary>
        public List<JObject> Requests(int operation) => Server.Journal.ToList()
            .Where(line => line.StartsWith(operation + " ")).Select(line => JObject.Parse(line.Substring(line.IndexOf(' ') + 1))).ToList();

        /// <summary>
        /// With no products, the order holds one product of 2500 × 2, so ResultSum is 5000. A zero
        /// cash or card amount adds no payment of that type, so Order(6000m) has a single cash
        /// payment and leaves 1000 over the total.
        /// </summary>
        public static Order Order(decimal cash, decimal card = 0m, string orderType = "1 Зал", params ProductItem[] products)
        {
            // A null orderType leaves OrderType unset instead of creating one with a null name.
            var order = new Order { Number = 7, OrderType = orderType == null ? null : new OrderType { Name = orderType } };
            order.Products.AddRange(products.Length > 0 ? products : new[] { Product("Хоровац", 2500m, 2m) });
            order.ResultSum = order.Products.Sum(p => p.ResultSum);
            if (cash != 0m) order.Payments.Add(new PaymentItem { Type = TestHost.Cash, Sum = cash });
            if (card != 0m) order.Payments.Add(new PaymentItem { Type = TestHost.Card, Sum = card });
            return order;
        }

        /// <summary>
        /// resultSum defaults to price × amount, so Product("Хоровац", 2500m, 2m) gives 5000;
        /// FastCode is "77" followed by the code.
        /// </summary>
        public static ProductItem Product(string name, decimal price, decimal amount, decimal? resultSum = null, string code = "1001", string kitchen = "Кухня")
        {
            return new ProductItem
            {
                Product = new Product { Name = name, Number = code, FastCode = "77" + code, MeasuringUnitName = "шт" },
                Price = price, Amount = amount, ResultSum = resultSum ?? price * amount, Kitchen = new Section { Name = kitchen }
            };
        }

        /// <summary>A cheque as the POS runs it: before action, the cheque, after action.</summary>
        public int? Cheque(Order order, ChequeTask task = null, bool success = true)
        {
            // The order goes into the host before the before-action, which receives only its
            // OrderId through the task.
            TestHost.Host.Orders[order.Id] = order;
            task = task ?? new ChequeTask();
            task.OrderId = order.Id;
            Processor.BeforeDoCheckAction(task, Device, new CashRegisterChequeExtensions(), View);
            var result = Processor.DoCheque(task, View, null);
            // success false makes the after-action see a failed post;
            // RepeatedChequeReusesTheStoredReceipt relies on this.
            Processor.AfterDoCheckAction(task, new PostResult(success), Device, View);
            return result.DocumentNumber;
        }

        public void Dispose()
        {
            // The processor is disposed before the plug-in and the register server, and
            // TestHost.Reset runs last.
            Processor.Dispose();
            Plugin.Dispose();
            Server.Dispose();
            TestHost.Reset();
        }
    }

    /// <summary>A view manager that answers popups from a script and records what it was shown.</summary>
    internal sealed class ScriptedViewManager : IViewManager
    {
        public readonly Queue<string> Answers = new Queue<string>();
        public readonly List<string> Shown = new List<string>();

        /// <summary>
        /// Every prompt is recorded, even when the queue is empty and null comes back.
        /// </summary>
        private string Next(string text)
        {
            Shown.Add(text);
            return Answers.Count > 0 ? Answers.Dequeue() : null;
        }

        /// <summary>
        /// An empty queue gives null, which is not "yes", so the answer is no.
        /// </summary>
        public bool ShowYesNoPopup(string title, string message, string yesText, string noText) => Next(message) == "yes";

        public T ShowChooserPopup<T>(string title, IEnumerable<T> items, Func<T, string> getName, T selected, ButtonWidth buttonWidth)
        {
            var answer = Next(title);
            // The answer is matched against each item's display name; with no answer or no match,
            // FirstOrDefault gives default(T).
            return items.FirstOrDefault(item => getName(item) == answer);
        }

        /// <summary>
        /// Close and error popups are only recorded and take nothing from the answer queue.
        /// </summary>
        public void ShowClosePopup(string title, string message) => Shown.Add(title + ": " + message);

        public void ShowErrorPopup(string message) => Shown.Add(message);

        public IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings)
        {
            var answer = Next(title);
            // With no queued answer the dialog returns null, as if nothing was entered.
            return answer == null ? null : new StringInputDialogResult(answer);
        }
    }
}
