// Stand-in of the POS program's plug-in API: devices, cash register tasks, results and settings,
// the cheque task processor and the view manager, as the plug-in calls them.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Document = Brarovo.Front.Api.Data.Print.Document;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;

namespace Brarovo.Front.Api.Data.Device
{
    public enum State
    {
        Stopped,
        Inited,
        Started,
        Running
    }
}

namespace Brarovo.Front.Api.Data.Device.Settings
{
    public class DeviceSetting
    {
        public string Name { get; set; }
        public string Label { get; set; }
    }

    public sealed class DeviceCustomEnumSettingValue
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public bool IsDefault { get; set; }
    }

    public sealed class DeviceCustomEnumSetting : DeviceSetting
    {
        public List<DeviceCustomEnumSettingValue> Values { get; set; }
    }

    public sealed class FiscalRegisterPaymentType
    {
    }

    public class DeviceSettings
    {
        public string FactoryCode { get; set; }
        public string Description { get; set; }
        public string FriendlyName { get; set; }
        public bool Autorun { get; set; }
        public List<DeviceSetting> Settings { get; set; }
    }

    public class CashRegisterSettings : DeviceSettings
    {
        public List<Results.FiscalRegisterTaxItem> FiscalRegisterTaxItems { get; set; }
        public List<FiscalRegisterPaymentType> FiscalRegisterPaymentTypes { get; set; }
        public DeviceCustomEnumSetting OfdProtocolVersion { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Results
{
    public sealed class FiscalRegisterTaxItem
    {
    }

    /// <summary>A document that a device returns; it holds nothing that the plug-in reads.</summary>
    public sealed class Document
    {
    }

    public sealed class DeviceInfo
    {
        public DeviceInfo(State state, string comment, DeviceSettings settings)
        {
            State = state;
            Comment = comment;
            Settings = settings;
        }

        public State State { get; }
        public string Comment { get; }
        public DeviceSettings Settings { get; }
    }

    public sealed class CashRegisterResult
    {
        public CashRegisterResult(decimal? cashSum, decimal? totalIncomeSum, int? sessionNumber, string serialNumber,
            int? documentNumber, int? billNumber, string fiscalSign, DateTime? dateTime, string rawData, string message,
            Document document)
        {
            DocumentNumber = documentNumber;
        }

        public int? DocumentNumber { get; }
    }

    public sealed class CashRegisterStatus
    {
    }

    public sealed class SupportedCommand
    {
        public SupportedCommand(string name, string label)
        {
            Name = name;
            Label = label;
        }

        public string Name { get; }
        public string Label { get; }
    }

    public sealed class QueryInfoResult
    {
        public QueryInfoResult(List<SupportedCommand> supportedCommands, bool isOfflineModeSupported)
        {
            SupportedCommands = supportedCommands;
        }

        public List<SupportedCommand> SupportedCommands { get; }
    }

    public sealed class DirectIoResult
    {
        public DirectIoResult()
        {
        }

        public DirectIoResult(Document document, string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public sealed class CashRegisterDriverParameters
    {
        public bool CanPrintText { get; set; }
        public bool CanPrintBarcode { get; set; }
        public bool CanPrintLogo { get; set; }
        public bool CanPrintQRCode { get; set; }
        public bool CanUseFontSizes { get; set; }
        public int Font0Width { get; set; }
        public int Font1Width { get; set; }
        public int Font2Width { get; set; }
        public bool IsCancellationSupported { get; set; }
        public bool ZeroCashOnClose { get; set; }
        public bool IsBillTaskSupported { get; set; }
        public bool IsRegisterStatusSupported { get; set; }
        public bool SupportsPayInAfterSessionClose { get; set; }
        public bool PrintNonFiscalPrepayCheque { get; set; }
        public bool IsCustomDuplicateCheckSupported { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Tasks
{
    public enum ChequeTransferType
    {
        None
    }

    /// <summary>One sale line of a cheque task.</summary>
    public class ChequeSale
    {
        public ChequeSale()
        {
        }

        public ChequeSale(string name, string code, decimal? price, decimal? amount, string guestName, int section,
            decimal? vat, decimal? discountSum, decimal? increaseSum, decimal? sum, string taxId,
            ChequeTransferType transferType)
        {
            Name = name;
            Code = code;
            Price = price;
            Amount = amount;
            GuestName = guestName;
            Section = section;
            Vat = vat;
            DiscountSum = discountSum;
            IncreaseSum = increaseSum;
            Sum = sum;
            TaxId = taxId;
        }

        public Guid ProductId { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public decimal? Price { get; set; }
        public decimal? Amount { get; set; }
        public string GuestName { get; set; }
        public int Section { get; set; }
        public decimal? Vat { get; set; }
        public decimal? DiscountSum { get; set; }
        public decimal? IncreaseSum { get; set; }
        public decimal? Sum { get; set; }
        public string TaxId { get; set; }
        public string CommodityMark { get; set; }
    }

    public sealed class ChequePayment
    {
        public string Name { get; set; }
        public decimal Sum { get; set; }
    }

    public sealed class ChequeTask
    {
        public int? Id { get; set; }
        public Guid OrderId { get; set; }
        public bool IsRefund { get; set; }
        public decimal CashPayment { get; set; }
        public List<ChequePayment> CashPayments { get; set; } = new List<ChequePayment>();
        public List<ChequePayment> CardPayments { get; set; } = new List<ChequePayment>();
        public List<Guid> PrepaymentIds { get; set; } = new List<Guid>();
        public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();
    }

    public sealed class ZReportTask
    {
    }

    public sealed class XReportTask
    {
    }

    public sealed class OpenSessionTask
    {
    }

    public sealed class PayInTask
    {
    }

    public sealed class PayOutTask
    {
    }

    public sealed class BillTask
    {
    }

    public sealed class CustomerDisplayTextTask
    {
    }

    public sealed class GetCashRegisterStatusTask
    {
    }

    public sealed class Ffd11CorrectionTask
    {
    }

    public sealed class DirectIoTask
    {
        public DirectIoTask(SupportedCommand command)
        {
            Command = command;
        }

        public SupportedCommand Command { get; }
    }
}

namespace Brarovo.Front.Api.Devices
{
    public sealed class PostResult
    {
        public PostResult(bool success)
        {
            Success = success;
        }

        public bool Success { get; }
    }

    public sealed class CashRegisterChequeExtensions
    {
        public List<Document> BeforeCheque { get; } = new List<Document>();
        public List<Document> AfterCheque { get; } = new List<Document>();
    }

    public sealed class BeforeDoCheckActionResult
    {
        public List<Document> BeforeCheque { get; set; }
        public List<Document> AfterCheque { get; set; }
    }

    /// <summary>What the POS knows of a cash register when it calls a cheque task processor.</summary>
    public interface ICashRegisterInfo : Data.Common.IEntity
    {
    }

    public interface IDevice : IDisposable
    {
        string DeviceName { get; }
        DeviceInfo GetDeviceInfo();
        void Setup(DeviceSettings newSettings);
        void Start();
        void Stop();
        void RemoveDevice();
    }

    public interface ICashRegister : IDevice
    {
        CashRegisterResult DoCheque(ChequeTask chequeTask, UI.IViewManager viewManager, IOperationDataContext context);
        CashRegisterResult GetCashRegisterData();
        CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, UI.IViewManager viewManager);
        CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task);
        CashRegisterResult DoXReport(XReportTask task, IUser cashier, UI.IViewManager viewManager);
        CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, UI.IViewManager viewManager);
        CashRegisterResult DoPayIn(PayInTask task, IUser cashier, UI.IViewManager viewManager);
        CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, UI.IViewManager viewManager);
        void OpenDrawer(IUser cashier, UI.IViewManager viewManager);
        bool IsDrawerOpened();
        QueryInfoResult GetQueryInfo();
        DirectIoResult DirectIo(DirectIoTask task, IUser cashier);
        CashRegisterResult DoBillCheque(BillTask billTask, UI.IViewManager viewManager);
        void CustomerDisplayIdle(TimeSpan timeToIdle);
        void CustomerDisplayText(CustomerDisplayTextTask task);
        CashRegisterDriverParameters GetCashRegisterDriverParameters();
    }

    public interface ICashRegisterFactory
    {
        string CodeName { get; }
        string FactoryCode { get; }
        string Description { get; }
        DeviceSettings DefaultDeviceSettings { get; }
        ICashRegister Create(Guid deviceId, CashRegisterSettings settings);
    }

    public interface IChequeTaskProcessor
    {
        string CodeName { get; }
        bool IsPrimary { get; }
        BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device,
            CashRegisterChequeExtensions chequeExtensions, UI.IViewManager viewManager);
        void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, UI.IViewManager viewManager);
        void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, UI.IViewManager viewManager);
        void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, UI.IViewManager viewManager);
        void BeforeXReport(ICashRegisterInfo device, IUser authUser, UI.IViewManager viewManager);
        void AfterXReport(ICashRegisterInfo device, PostResult result, UI.IViewManager viewManager);
        void BeforePayIn(ICashRegisterInfo device, decimal sum, bool isCloseSession, IUser authUser, UI.IViewManager viewManager);
        void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, UI.IViewManager viewManager);
        void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession,
            IUser authUser, UI.IViewManager viewManager);
        void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, UI.IViewManager viewManager);
        void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, UI.IViewManager viewManager);
        void AfterOpenSession(ICashRegisterInfo device, PostResult result, UI.IViewManager viewManager);
        void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result,
            ICashRegisterInfo device, UI.IViewManager viewManager);
    }
}

namespace Brarovo.Front.Api.UI
{
    public interface IReceiptPrinter
    {
    }

    public interface IViewManager
    {
        bool ShowYesNoPopup(string title, string message, string yesText, string noText);
        T ShowChooserPopup<T>(string title, IEnumerable<T> items, Func<T, string> getName, T selected, ButtonWidth buttonWidth);
        void ShowClosePopup(string title, string message);
        void ShowErrorPopup(string message);
        IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings);
    }
}
