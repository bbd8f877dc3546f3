// Stand-in of the POS program's plug-in API (the root namespaces): the types and members that the
// plug-in calls, and PluginContext, behind which the in-memory host (Host.cs) answers.
using System;
using System.Collections.Generic;
using System.Globalization;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void WarnFormat(string format, params object[] args);
        void Error(string message);
        void Error(string message, Exception exception);
        void ErrorFormat(string format, params object[] args);
    }

    public interface IOperationService
    {
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
        IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory);
        void AddErrorMessage(string message, string source, TimeSpan? duration);
        IOrder TryGetOrderById(Guid orderId);
        IClient TryGetClientById(Guid clientId);
        ICredentials AuthenticateByPin(string pin);
        ICredentials GetDefaultCredentials();
        IRestaurant GetHostRestaurant();
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        Document GetReceiptMarkup(ChequeTask chequeTask, CashRegisterChequeExtensions chequeExtensions, ICashRegisterInfo device);
        void PrintReceiptCheque(Guid printerId, Document document);
    }

    public interface INotificationService
    {
        IObservable<(CultureInfo currentCulture, CultureInfo currentUiCulture)> CurrentCultureChanged { get; }
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionOpening { get; }
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing { get; }
    }

    public interface IIntegrationService
    {
        string GetConfigsDirectoryPath();
        string GetDataStorageDirectoryPath();
    }

    public interface IOperationDataContext
    {
    }

    public interface ICafeSession
    {
    }

    /// <summary>The services that the POS hands to a plug-in; the host sets them before it loads one.</summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IIntegrationService Integration { get; set; }
    }
}

namespace Brarovo.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Brarovo.Front.Api.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class UsedImplicitlyAttribute : Attribute
    {
    }
}

namespace Brarovo.Front.Api.V8
{
    public interface IV8Marker
    {
    }
}

namespace Brarovo.Front.Api.DataTransfer
{
    public interface IDataTransferMarker
    {
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    [Serializable]
    public class DeviceException : Exception
    {
        public DeviceException(string message, params object[] args)
            : base(args == null || args.Length == 0 ? message : string.Format(message, args))
        {
        }

        public DeviceException(long internalErrorCode, string message)
            : base(message)
        {
            InternalErrorCode = internalErrorCode;
        }

        public long InternalErrorCode { get; }
    }

    [Serializable]
    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message)
        {
        }
    }

    [Serializable]
    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message)
        {
        }
    }

    [Serializable]
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message)
        {
        }
    }
}

namespace Brarovo.Front.Api.Extensions
{
    public static class OrderExtensions
    {
        public static string TryGetOrderExternalDataByKey(this IOrder order, string key)
        {
            return order.ExternalData != null && order.ExternalData.TryGetValue(key, out var value) ? value : null;
        }
    }
}
