/*
 * Plugin entry point that sets up local storage, builds default cash register settings and one
 * TorvoNiaProcessor, then registers that processor as the cheque task handler and itself as the
 * cash register factory. Each registration and notification subscription it makes is pushed onto a
 * stack, and Dispose unwinds that stack. Create hands the same processor back to the host for
 * every device, so all devices share one processor and the last device id given wins.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.TorvoNia.OrdersStorage;
using Brarovo.Front.Api.UI;
using SQLCompact;

namespace Brarovo.Front.Api.TorvoNia
{
    [PluginLicenseModuleId(21026501)]
    public sealed class TorvoNiaPlugin : IFrontPlugin, ICashRegisterFactory
    {
        /// <summary>
        /// Built in the constructor from the default settings and returned by every Create call;
        /// Create builds it from its own settings only if the field is null.
        /// </summary>
        private TorvoNiaProcessor torvoNiaProcessor;
        private const string CashRegisterName = "TorvoNia";
        private const string CashRegisterDescription = "TorvoNia fiscal plugin";

        public void Dispose()
        {
            // Pops until the stack is empty, so subscriptions are released in the reverse order of
            // their registration.
            while (this.subscriptions.Any())
            {
                var subscription = this.subscriptions.Pop();

                // A RemotingException from one subscription is ignored so the remaining ones are
                // still disposed; any other exception leaves the loop.
                try
                {
                    subscription.Dispose();
                }
                catch (System.Runtime.Remoting.RemotingException)
                {
                }
            }
        }

        /// <inheritdoc />
        public string CodeName => CashRegisterName;

        /// <summary>
        /// Gets the unique identifier of a factory to create a new device
        /// "TorvoNia"
        /// </summary>
        public string FactoryCode => CashRegisterName;

        /// <summary>
        /// Gets a factory description
        /// "TorvoNia fiscal plugin"
        /// </summary>
        public string Description => CashRegisterDescription;

        /// <summary>
        /// Gets a sample of settings for creating a device
        /// </summary>
        public DeviceSettings DefaultDeviceSettings { get; }

        /// <summary>
        /// For dispose pattern
        /// </summary>
        private readonly System.Collections.Generic.Stack<IDisposable> subscriptions
            = new System.Collections.Generic.Stack<IDisposable>();

        /// <summary>
        /// Default constructor of <see cref="TorvoNiaPlugin"/>.
        /// </summary>
        public TorvoNiaPlugin()
        {
            PluginHelpers.DebugMode = false;

            SQL40.Initialize();

            TorvoNiaOrders.CreateDB();

            // Must run before the processor is built, because the processor receives these
            // settings.
            DefaultDeviceSettings = InitDefaultDeviceSettings();

            torvoNiaProcessor = new TorvoNiaProcessor(DefaultDeviceSettings);

            // If either catch below fires, registrations made before the failing call stay on the
            // stack for Dispose, the later ones are skipped, and the success message is not
            // logged.
            try
            {
                ///<summary>
                ///Регистрация обработчика чековых задач.
                ///</summary>
                subscriptions.Push(PluginContext.Operations.RegisterChequeTaskProcessor(torvoNiaProcessor));

                ///<summary>
                ///Регистрация фабрики
                ///</summary>
                subscriptions.Push(PluginContext.Operations.RegisterCashRegisterFactory(this));

                ///<summary>
                ///Подписка на уведомления о изменении текущей культуры
                ///</summary>
                subscriptions.Push(PluginContext.Notifications.CurrentCultureChanged.Subscribe(cultures =>
                {
                    // Both the current thread's cultures and the defaults for threads started
                    // later are switched, so formatting follows the host's culture on either.
                    CultureInfo.CurrentCulture = cultures.currentCulture;
                    CultureInfo.CurrentUICulture = cultures.currentUiCulture;

                    CultureInfo.DefaultThreadCurrentCulture = cultures.currentCulture;
                    CultureInfo.DefaultThreadCurrentUICulture = cultures.currentUiCulture;
                }));

                ///<summary>
                ///Подписка на уведомления об открытии смены
                ///</summary>
                subscriptions.Push(PluginContext.Notifications.CafeSessionOpening.Subscribe(x =>
                {
                    // The session opening and closing handlers only write a log line.
                    CafeSessionOpening(x);
                }));

                ///<summary>
                ///Подписка на уведомления об закрытии смены
                ///</summary>
                subscriptions.Push(PluginContext.Notifications.CafeSessionClosing.Subscribe(x =>
                {
                    CafeSessionClosing(x);
                }));
            }
            catch (LicenseRestrictionException ex)
            {
                PluginContext.Log.Warn(ex.Message);
                return;
            }
            catch (PaymentSystemRegistrationException ex)
            {
                // Logged as a warning with the processor's code name; the plugin object is still
                // constructed but only partly registered.
                PluginContext.Log.WarnFormat("TorvoNiaPlugin : '{0}' wasn't registered. Reason: {1}", torvoNiaProcessor.CodeName, ex.Message);
                return;
            }

            PluginContext.Log.InfoFormat("TorvoNiaPlugin : '{0}' was successfully registered on server.", torvoNiaProcessor.CodeName);
        }

        private void CafeSessionClosing((IReceiptPrinter, IViewManager) x)
        {
            PluginContext.Log.Info("CafeSessionClosing");
        }

        private void CafeSessionOpening((IReceiptPrinter, IViewManager) x)
        {
            PluginContext.Log.Info("CafeSessionOpening");
        }

        /// <summary>
        /// Creation of a device of cash register"TorvoNia"
        /// </summary>
        /// <param name="deviceId">device id</param>
        /// <param name="settings">device settings</param>
        public ICashRegister Create(Guid deviceId, CashRegisterSettings settings)
        {
            // settings is checked even though it is used only when no processor exists yet.
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            if (torvoNiaProcessor == null)
            {
                torvoNiaProcessor = new TorvoNiaProcessor(settings);
            }

            // Set on the TorvoNiaProcessor type rather than on this instance, so the flag is
            // shared.
            TorvoNiaProcessor.CashRegisterInited = true;
            // Overwritten on every call, so with several devices the processor keeps the id of the
            // last one created.
            torvoNiaProcessor.DeviceId = deviceId;

            return torvoNiaProcessor;
        }

        private DeviceSettings InitDefaultDeviceSettings()
        {
            // Starts with empty lists for settings, tax items and payment types, and an FFD
            // version choice holding one default entry labelled NoFfd.
            var defaultSettings = new CashRegisterSettings
            {
                FactoryCode = this.FactoryCode,
                Description = this.Description,
                Settings = new System.Collections.Generic.List<DeviceSetting>(),
                FiscalRegisterTaxItems = new System.Collections.Generic.List<Data.Device.Results.FiscalRegisterTaxItem>(),
                FiscalRegisterPaymentTypes = 
                    new System.Collections.Generic.List<FiscalRegisterPaymentType>(),
                OfdProtocolVersion = new DeviceCustomEnumSetting
                {
                    Name = "OfdProtocolVersion",
                    Label = "FFD Version",
                    Values = new System.Collections.Generic.List<DeviceCustomEnumSettingValue>
                    {
                        new DeviceCustomEnumSettingValue
                        {
                            Name = string.Empty,
                            IsDefault = true,
                            Label = "NoFfd"
                        }
                    }
                }
            };

            return defaultSettings;
        }
    }
}
