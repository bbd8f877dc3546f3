// Stand-in of the POS program: a plain in-memory host behind PluginContext. It writes the log and
// the printed receipts to the console, holds the orders, clients and payment types that the host
// part gives it, and refuses every plug-in registration, since it holds no licence for any module.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Host
{
    public sealed class ConsoleLog : ILog
    {
        private static void Write(string level, string message, Exception exception = null)
        {
            Console.WriteLine("{0:HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, message,
                exception == null ? string.Empty : " " + exception);
        }

        private static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
        }

        public void Info(string message) => Write("INFO", message);
        public void InfoFormat(string format, params object[] args) => Write("INFO", Format(format, args));
        public void Warn(string message) => Write("WARN", message);
        public void WarnFormat(string format, params object[] args) => Write("WARN", Format(format, args));
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message, exception);
        public void ErrorFormat(string format, params object[] args) => Write("ERROR", Format(format, args));
    }

    /// <summary>An observable of host events that this host never raises: a subscription receives nothing.</summary>
    public sealed class SilentObservable<T> : IObservable<T>, IDisposable
    {
        public IDisposable Subscribe(IObserver<T> observer) => this;

        public void Dispose()
        {
        }
    }

    public sealed class Credentials : ICredentials
    {
    }

    public sealed class Restaurant : IRestaurant
    {
        public CurrencySettings Currency { get; set; }
    }

    public sealed class InMemoryHost : IOperationService, INotificationService, IIntegrationService
    {
        public InMemoryHost(string configsDirectory, string dataDirectory)
        {
            ConfigsDirectory = configsDirectory;
            DataDirectory = dataDirectory;
        }

        public string ConfigsDirectory { get; set; }
        public string DataDirectory { get; set; }
        public Dictionary<Guid, IOrder> Orders { get; } = new Dictionary<Guid, IOrder>();
        public Dictionary<Guid, IClient> Clients { get; } = new Dictionary<Guid, IClient>();
        public List<IPaymentType> PaymentTypes { get; } = new List<IPaymentType>();
        public List<Document> PrintedReceipts { get; } = new List<Document>();
        private readonly Restaurant restaurant = new Restaurant
        {
            Currency = new CurrencySettings { FormatInfo = CultureInfo.InvariantCulture.NumberFormat, MinimumDenomination = 0.01m }
        };

        /// <summary>Points PluginContext at this host, with a console log.</summary>
        public void Install()
        {
            PluginContext.Log = new ConsoleLog();
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
        }

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor)
        {
            throw new LicenseRestrictionException("Нет лицензии на модуль плагина: регистрация обработчика чековых задач запрещена.");
        }

        public IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory)
        {
            throw new LicenseRestrictionException("Нет лицензии на модуль плагина: регистрация фабрики кассовых регистраторов запрещена.");
        }

        public void AddErrorMessage(string message, string source, TimeSpan? duration)
        {
            Console.WriteLine("[СООБЩЕНИЕ {0}] {1}", source, message);
        }

        public IOrder TryGetOrderById(Guid orderId) => Orders.TryGetValue(orderId, out var order) ? order : null;

        public IClient TryGetClientById(Guid clientId) => Clients.TryGetValue(clientId, out var client) ? client : null;

        public ICredentials AuthenticateByPin(string pin) => new Credentials();

        public ICredentials GetDefaultCredentials() => new Credentials();

        public IRestaurant GetHostRestaurant() => restaurant;

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes;

        /// <summary>The receipt: the before documents, the cheque's lines and payments, the after documents.</summary>
        public Document GetReceiptMarkup(ChequeTask chequeTask, CashRegisterChequeExtensions chequeExtensions, ICashRegisterInfo device)
        {
            var doc = new XElement("doc");
            foreach (var before in chequeExtensions?.BeforeCheque ?? new List<Document>())
                if (before?.Markup != null) doc.Add(new XElement(before.Markup));
            doc.Add(new XElement("f1", chequeTask.IsRefund ? "ВОЗВРАТ" : "ЧЕК"));
            foreach (var sale in chequeTask.Sales)
                doc.Add(new XElement("f0", string.Format(CultureInfo.InvariantCulture, "{0} {1} x {2} = {3}",
                    sale.Name, sale.Amount, sale.Price, sale.Sum)));
            if (chequeTask.CashPayment != 0)
                doc.Add(new XElement("f0", "Наличные: " + chequeTask.CashPayment.ToString(CultureInfo.InvariantCulture)));
            foreach (var card in chequeTask.CardPayments)
                doc.Add(new XElement("f0", card.Name + ": " + card.Sum.ToString(CultureInfo.InvariantCulture)));
            foreach (var after in chequeExtensions?.AfterCheque ?? new List<Document>())
                if (after?.Markup != null) doc.Add(new XElement(after.Markup));
            return new Document { Markup = doc };
        }

        public void PrintReceiptCheque(Guid printerId, Document document)
        {
            PrintedReceipts.Add(document);
            Console.WriteLine("=== Печать на принтере {0} ===", printerId);
            Console.WriteLine(document?.Markup);
            Console.WriteLine("=== Конец печати ===");
        }

        public IObservable<(CultureInfo currentCulture, CultureInfo currentUiCulture)> CurrentCultureChanged { get; } =
            new SilentObservable<(CultureInfo currentCulture, CultureInfo currentUiCulture)>();
        public IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionOpening { get; } =
            new SilentObservable<(IReceiptPrinter printer, IViewManager viewManager)>();
        public IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing { get; } =
            new SilentObservable<(IReceiptPrinter printer, IViewManager viewManager)>();

        public string GetConfigsDirectoryPath() => ConfigsDirectory;
        public string GetDataStorageDirectoryPath() => DataDirectory;
    }
}
