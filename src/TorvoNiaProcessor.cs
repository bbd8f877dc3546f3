/*
 * Connects the point-of-sale cheque, cash and Z-report callbacks to the TorvoNia cash register.
 * The constructor checks the configuration, hashes the register password and resolves extra
 * database columns. It then starts a background login and status check. BeforeDoCheckAction
 * processes the order once and caches the outcome in currentOrderInfo, which AfterDoCheckAction
 * consumes and clears after the receipt is printed. The conversion helpers turn order products,
 * compound halves, modifiers and services into ChequeSaleEx lines. Every mutable session and order
 * field is read or written under the gate lock.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.DataTransfer;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.TorvoNia.Common;
using Brarovo.Front.Api.TorvoNia.OrdersStorage;
using Brarovo.Front.Api.TorvoNia.Resources;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.V8;
using Tasklist = System.Collections.Generic.List<System.Threading.Tasks.Task>;

namespace Brarovo.Front.Api.TorvoNia
{
    /// <summary>
    /// API процессор ККМ TorvoNia
    /// </summary>
    public sealed partial class TorvoNiaProcessor : IChequeTaskProcessor, ICashRegister, IDevice, IDisposable
    {
        /// <summary>
        /// Read in AfterDoCheckAction and passed to UpdateBraratroOperation together with the order
        /// id and the cheque's refund flag.
        /// </summary>
        public string refundDocumentNumberForRefund;
        /// <summary>
        /// Output length requested from ComputeSha256 when the configured KKM password is turned
        /// into kkmPasswordHash.
        /// </summary>
        private const int PasswordKeyLength = 24;
        private const int MaxPacketSize = 10240;
        private const int DefaultDepartment = 1;
        private const string ExternalDataKey = "Brarovo.Front.TorvoNia";
        /// <summary>
        /// Set only in the constructor, and only when the plugin is configured; after the early
        /// Stopped return it stays null.
        /// </summary>
        private readonly byte[] kkmPasswordHash;
        /// <summary>
        /// A null value means there is no open session. The startup task asks for status only when
        /// this is non-null, and TryProcessOrder sets it back to null after error 105 to force a
        /// fresh login.
        /// </summary>
        private byte[] sessionKey;
        private int requestNumber;
        /// <summary>
        /// Set once, under gate, by Dispose. The startup task checks it and returns, and
        /// AfterZReport checks it and throws ObjectDisposedException.
        /// </summary>
        private bool disposed;
        // ReSharper disable once NotAccessedField.Local
        private Dictionary<int, int> departments;
        /// <summary>
        /// Assigned only on the configured path, so it stays null when the constructor returns
        /// early.
        /// </summary>
        private readonly IOperationService operationService;
        /// <summary>
        /// Holds the result of processing the current cheque's order: Item1 is the order on success
        /// and Item2 is the DeviceException on failure. BeforeDoCheckAction fills it only when it
        /// is null, so repeated calls reuse one result. AfterDoCheckAction always clears it, and
        /// BeforeDoCheckAction clears it before rethrowing a stored error.
        /// </summary>
        private Tuple<Orders, DeviceException> currentOrderInfo;
        private static bool isRefundCheque;
        /// <summary>
        /// Saved by BeforeDoCheckAction so that AfterDoCheckAction can build the receipt markup
        /// with the same before and after documents.
        /// </summary>
        private CashRegisterChequeExtensions localChequeExtensions;
        /// <summary>
        /// Moves Stopped to Inited to Started in the constructor, or remains Stopped when the
        /// configuration is incomplete.
        /// </summary>
        private State state;
        private const string CashRegisterName = "TorvoNia";
        private const string CashRegisterDescription = "TorvoNia";
        private DeviceSettings deviceSettings;

        /// <summary>
        /// Copies the four amounts onto the given order and returns that same instance; a null
        /// order gives null and nothing is written.
        /// </summary>
        private static Orders FillChequeAmounts(
            Orders orderEntityItem,
            decimal paidAmount,
            decimal paidAmountCard,
            decimal partialAmount,
            decimal prePaymentAmount)
        {
            if (orderEntityItem == null)
            {
                return null;
            }
            orderEntityItem.PaidAmount = paidAmount;
            orderEntityItem.PaidAmountCard = paidAmountCard;
            orderEntityItem.PartialAmount = partialAmount;
            orderEntityItem.PrePaymentAmount = prePaymentAmount;
            return orderEntityItem;
        }

        /// <summary>
        /// Moves refSum out of the payment amounts into the prepayment amount before filling the
        /// order. Example: refSum 300 with cash 200, card 150, partial 0 and prepayment 0 gives
        /// cash 0, card 50, partial 0 and prepayment 300. When refSum is zero or negative, the
        /// amounts pass through unchanged.
        /// </summary>
        private static Orders FillChequeAmountsForPrint(
            Orders orderEntityItem,
            decimal paidAmount,
            decimal paidAmountCard,
            decimal partialAmount,
            decimal prePaymentAmount,
            decimal refSum)
        {
            if (orderEntityItem == null)
            {
                return null;
            }

            // If RefSum > 0, it means that the order was completed with a refund.
            // Therefore, we should distribute RefSum among the written-off prepayments.
            if (refSum > 0.0m)
            {
                var remainingRefSum = refSum;

                // Distribute RefSum between payment types in priority order: Cash -> Card -> Partial.
                var reduceCash = Math.Min(paidAmount, remainingRefSum);
                paidAmount -= reduceCash;
                remainingRefSum -= reduceCash;

                // Card is reduced only by the part of refSum that cash could not absorb. In the
                // example, 100 is left after cash, so card goes from 150 to 50.
                var reduceCard = Math.Min(paidAmountCard, remainingRefSum);
                paidAmountCard -= reduceCard;
                remainingRefSum -= reduceCard;

                var reducePartial = Math.Min(partialAmount, remainingRefSum);
                partialAmount -= reducePartial;
                remainingRefSum -= reducePartial;

                // The reduced amount no longer participates in payments,
                // so we account for it in PrePaymentAmount.
                var writtenOffRefSum = refSum - remainingRefSum;
                prePaymentAmount += writtenOffRefSum;

                // The undistributed rest, which is 150 in the example above, is only logged; it is
                // not added to any amount passed on.
                if (remainingRefSum > 0.0m)
                {
                    Log.WarnFormat(
                        "FillChequeAmountsForPrint: refSum was not fully distributed. " +
                        "refSum={0}, remainingRefSum={1}, paidAmount={2}, paidAmountCard={3}, " +
                        "partialAmount={4}, prePaymentAmount={5}",
                        refSum,
                        remainingRefSum,
                        paidAmount,
                        paidAmountCard,
                        partialAmount,
                        prePaymentAmount);
                }
            }

            return FillChequeAmounts(
                orderEntityItem,
                paidAmount,
                paidAmountCard,
                partialAmount,
                prePaymentAmount);
        }

        /// <summary>
        /// Lock object shared by the constructor, the startup task, the cheque and Z-report
        /// callbacks and Dispose.
        /// </summary>
        private readonly object gate = new object();

        private int dataSyncAttempts;
        private const int MaxDataSyncAttempts = 5;
        private bool needFiscalCheque = true;

        /// <summary>
        /// The constructor logs in without blocking: the caller gets a Started processor before any
        /// session exists.
        /// </summary>
        public TorvoNiaProcessor(DeviceSettings settings)
        {
            // Stopped is set first, so the early return below leaves the processor in that state.
            state = State.Stopped;
            // Validate that critical configuration is present. If not - register a start error and a UI
            // notification so the user can see why the plugin is not operational, and keep the processor in
            // a safe Stopped state without attempting to talk to the cash register.
            if (!TorvoNiaConfig.Instance.IsConfigured())
            {
                try
                {
                    // Each step on this path has its own try/catch, so a failing notification, log
                    // or settings write cannot stop the others or escape the constructor.
                    PluginContext.Operations?.AddErrorMessage(TorvoNiaLocalResources.PluginNotConfigured,
                        CashRegisterName, TimeSpan.FromSeconds(30));
                }
                catch
                {
                    // ignored
                }
                try
                {
                    Log.Warn("TorvoNia plugin is not configured (missing Host/Port/CashierPin/KkmPassword). Processor created in Stopped state.");
                }
                catch
                {
                    // ignored
                }
                try
                {
                    settings.FriendlyName = CashRegisterName;
                }
                catch
                {
                    // ignored
                }
                // Returning here skips the password hash, the column resolution and the startup
                // login. As a result, operationService and kkmPasswordHash stay null.
                return;
            }

            state = State.Inited;
            Log.InfoFormat("TorvoNia plugin started");
            settings.FriendlyName = CashRegisterName;
            // The PIN and both passwords are written as asterisks; only hosts, ids, login and
            // levels are logged in clear.
            Log.InfoFormat("Device Settings:: " +
                "Host:" + TorvoNiaConfig.Instance.Host + ", " +
                $"Port:{TorvoNiaConfig.Instance.Port}, " +
                $"CashierId:{TorvoNiaConfig.Instance.CashierId}, " +
                "CashierPIN:" + "***" +
                ",KkmPassword:" + "***" +
                ", BraratroCardHost:" + TorvoNiaConfig.Instance.BraratroCardHost +
                ", BraratroCardLogin:" + TorvoNiaConfig.Instance.BraratroCardLogin +
                " BraratroCardPassword:" + "***" + ", " +
                $"LogLevel:{TorvoNiaConfig.Instance.LogLevel}, " +
                $"DebugMode:{PluginHelpers.DebugMode}");
            operationService = PluginContext.Operations;
            // The serializer version is changed only when the major or minor version is non-zero;
            // 0.0 keeps the serializer's own setting.
            if (TorvoNiaConfig.Instance.VersionMajor != 0 || TorvoNiaConfig.Instance.VersionMinor != 0)
            {
                TorvoNiaSerializer.SetVersion(TorvoNiaConfig.Instance.VersionMajor, TorvoNiaConfig.Instance.VersionMinor);
            }

            // The background task below also locks gate, so it cannot begin logging in until the
            // hash and columns are ready and this block has exited.
            lock (gate)
            {
                var data = TorvoNiaConfig.Instance.KkmPassword;
                kkmPasswordHash = ComputeSha256(data, PasswordKeyLength);
                // Each ExtendedFields entry is resolved in the local context using its key, the
                // database type mapped from Item1, and Item2.
                foreach (var pair in ExtendedFields)
                {
                    ResolveColumn(PluginHelpers.TorvoNiaContext, pair.Key, TorvoNiaExtensions.SqlHelper.GetDbType(pair.Value.Item1).ToString(), pair.Value.Item2);
                }
                // Offload session establishment and health check to a background task
                Task.Run(() =>
                {
                    lock (gate)
                    {
                        try
                        {
                            // Dispose may run before this task gets the lock; in that case no
                            // login is attempted.
                            if (disposed)
                            {
                                return;
                            }

                            TryLoginIfNeeded(TorvoNiaConfig.Instance.CashierId, TorvoNiaConfig.Instance.CashierPin);
                            // Status is queried only when the login produced a session key.
                            if (sessionKey != null)
                            {
                                TryGetStatus();
                            }
                        }
                        catch (DeviceException e)
                        {
                            Log.Error("Failed to run device on start: " + e.Message);
                        }
                    }
                });
            }
            // Started is set without waiting for the background login, so this state does not
            // guarantee an open session.
            state = State.Started;
        }


        public bool IsPrimary => false;

        /// <summary>
        /// Processes the order for this cheque once and adds the configured before-cheque and
        /// after-cheque receipts to the extensions. It returns null without touching the extensions
        /// when the mode is Disabled.
        /// </summary>
        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device,
            CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            if (TorvoNiaConfig.Instance.Mode == TorvoNiaConfig.TorvoNiaMode.Disabled)
            {
                return null;
            }

            XElement beforeCheque = null;
            XElement afterCheque = null;

            lock (gate)
            {
                // Processing happens only if no result is cached yet; a second call for the same
                // cheque reuses the stored order or error.
                if (currentOrderInfo == null)
                {

                    var orderId = chequeTask.OrderId;
                    var order = operationService.TryGetOrderById(orderId);
                    // The card sum is the total of the task's card payments and the partial amount
                    // is always 0. The cash sum is the task's CashPayment, and the order counts as
                    // prepaid when PrepaymentIds is not empty.
                    var prepayCardSum = chequeTask.CardPayments.Sum(payment => payment.Sum);
                    var prepayPartialAmountSum = 0m;
                    currentOrderInfo = TryProcessOrder(chequeTask.OrderId,
                        chequeTask,
                        viewManager,
                        chequeTask.IsRefund,
                        chequeTask.PrepaymentIds.Count != 0,
                        chequeTask.CashPayment,
                        prepayCardSum,
                        prepayPartialAmountSum);
                }

                // When ProcessOrder returned null without an error, neither branch runs and both
                // markups stay null.
                if (currentOrderInfo.Item1 != null)
                {
                    // XECR и фискальный документ успешно сформированы, печатаем дополнительные квитанции
                    // до и после чека
                    if (TorvoNiaConfig.Instance.BeforeCheque != null &&
                        TorvoNiaConfig.Instance.BeforeCheque.HasChildNodes)
                    {
                        // A template is converted only when it exists and has child nodes;
                        // otherwise that markup stays null.
                        beforeCheque = XmlNodeToCheque(TorvoNiaConfig.Instance.BeforeCheque, currentOrderInfo.Item1);
                    }
                    else
                    {
                        beforeCheque = null;
                    }

                    if (TorvoNiaConfig.Instance.AfterCheque != null &&
                        TorvoNiaConfig.Instance.AfterCheque.HasChildNodes)
                    {
                        afterCheque = XmlNodeToCheque(TorvoNiaConfig.Instance.AfterCheque, currentOrderInfo.Item1);
                    }
                    else
                    {
                        afterCheque = null;
                    }
                }
                else if (currentOrderInfo.Item2 != null)
                {
                    // XECR не сформировался, выбрасываем исключение
                    var ex = currentOrderInfo.Item2;
                    // The cache is cleared before rethrowing, so the next call processes the order
                    // again instead of repeating the same error.
                    currentOrderInfo = null;
                    throw ex;
                }
            }

            // One document is appended to each list on every call that reaches here, with null
            // Markup when no template was applied.
            chequeExtensions.BeforeCheque.Add(new Data.Print.Document { Markup = beforeCheque });
            chequeExtensions.AfterCheque.Add(new Data.Print.Document { Markup = afterCheque });
            localChequeExtensions = chequeExtensions;

            return new BeforeDoCheckActionResult
            {
                BeforeCheque = localChequeExtensions.BeforeCheque,
                AfterCheque = localChequeExtensions.AfterCheque
            };
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
            // reserved for future use, currently logic is done in AfterZReport
        }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
            // reserved for future use
        }

        /// <summary>
        /// Sends a cash-in request to the register unless DisableCashInOut is set. In Manual mode
        /// the user must confirm first; in every other mode the request is sent without asking.
        /// </summary>
        public void BeforePayIn(ICashRegisterInfo device, decimal sum, bool isCloseSession, IUser authUser,
            IViewManager viewManager)
        {
            if (TorvoNiaConfig.Instance.DisableCashInOut)
            {
                Log.InfoFormat("CashIn operation disabled via DisableCashInOut setting, skipping");
                return;
            }
            if (TorvoNiaConfig.Instance.Mode == TorvoNiaConfig.TorvoNiaMode.Manual
                && !viewManager.ShowYesNoPopup(
                    TorvoNiaLocalResources.Confirm,
                    string.Format(TorvoNiaLocalResources.ConfirmCashInOperation, sum.MoneyToStringWithCulture()),
                    null,
                    null))
            {
                Log.InfoFormat("Skipped cash in");
                return;
            }
            // IsCashIn 1 marks a deposit; BeforePayOut sends the same request type with 0.
            var request = new CashInOutRequest()
            {
                RequestNumber = GenerateRequestNumber(),
                Amount = sum,
                IsCashIn = 1
            };
            CashInOut(request);
        }

        /// <summary>
        /// Sends a cash-out request unless DisableCashInOut is set. Unlike pay-in, the confirmation
        /// popup is shown in every mode. sumToPayOut is read but never changed.
        /// </summary>
        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut,
            bool isCloseSession, IUser authUser, IViewManager viewManager)
        {
            if (TorvoNiaConfig.Instance.DisableCashInOut)
            {
                Log.InfoFormat("CashOut operation disabled via DisableCashInOut setting, skipping");
                return;
            }
            if (!viewManager.ShowYesNoPopup(
                    TorvoNiaLocalResources.Confirm,
                    string.Format(TorvoNiaLocalResources.ConfirmCashOutOperation,
                        sumToPayOut.MoneyToStringWithCulture()),
                    null,
                    null))
            {
                Log.InfoFormat("Skipped cash out");
                return;
            }
            var request = new CashInOutRequest()
            {
                RequestNumber = GenerateRequestNumber(),
                Amount = sumToPayOut,
                IsCashIn = 0
            };
            CashInOut(request);
        }

        /// <summary>
        /// Finishes the cheque started by BeforeDoCheckAction. It throws InvalidOperationException
        /// if no processing result is cached, does nothing more when the result failed, and
        /// otherwise prints the receipt. The cache is cleared on every path that enters the try
        /// block.
        /// </summary>
        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device,
            IViewManager viewManager)
        {
            if (TorvoNiaConfig.Instance.Mode == TorvoNiaConfig.TorvoNiaMode.Disabled)
            {
                return;
            }

            Log.InfoFormat(
                $"AfterDoCheckAction chequeTask.Id={chequeTask.Id.GetValueOrDefault()}, orderId={chequeTask.OrderId}, IsRefund={chequeTask.IsRefund}, success={result.Success}");
            lock (gate)
            {
                if (currentOrderInfo == null)
                {
                    throw new InvalidOperationException("Unexpected value: currentOrderInfo=null");
                }

                try
                {
                    // An unsuccessful result returns early, and the outer finally still clears the
                    // cache.
                    if (!result.Success)
                    {
                        Log.Info("Operation not successfull");
                        return;
                    }

                    if (currentOrderInfo.Item1 != null)
                    {
                        // The local operation record is updated before printing. Exceptions from
                        // this call or from printing in this branch propagate to the caller.
                        PluginHelpers.TorvoNiaContext.UpdateBraratroOperation(currentOrderInfo.Item1.Id,
                            refundDocumentNumberForRefund,
                            chequeTask.IsRefund);

                        if (CashRegisterInited)
                        {
                            var checkDoc = operationService.GetReceiptMarkup(chequeTask,
                                localChequeExtensions, device);
                            operationService.PrintReceiptCheque(((IEntity)device).Id, checkDoc);
                        }
                        else
                        {
                            var checkDoc = operationService.GetReceiptMarkup(chequeTask,
                                localChequeExtensions,
                                device);
                            operationService.PrintReceiptCheque(((IEntity)device).Id, checkDoc);
                        }
                    }
                    else
                    {
                        // Without a processed order, a printing failure is only logged and does
                        // not reach the caller.
                        try
                        {
                            if (CashRegisterInited)
                            {
                                var checkDoc = operationService.GetReceiptMarkup(chequeTask,
                                    localChequeExtensions, device);
                                operationService.PrintReceiptCheque(((IEntity)device).Id, checkDoc);
                            }
                            else
                            {
                                var checkDoc = operationService.GetReceiptMarkup(chequeTask,
                                    localChequeExtensions,
                                    device);
                                operationService.PrintReceiptCheque(((IEntity)device).Id, checkDoc);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogException(ex);
                        }
                        finally
                        {
                            currentOrderInfo = null;
                        }
                    }
                }
                finally
                {
                    // Runs on every exit from the try block, including the early return and
                    // propagated exceptions, so the next cheque always starts processing from
                    // scratch.
                    currentOrderInfo = null;
                }
            }
        }

        /// <summary>
        /// After a Z report, backs up and trims the local order storage when CleanupRequired
        /// reports true for BackupDaysLimit. It throws ObjectDisposedException after Dispose.
        /// </summary>
        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser,
            IViewManager viewManager)
        {
            Log.InfoFormat($"AfterZReport");

            lock (gate)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(nameof(TorvoNiaProcessor));
                }

                var cleanupRequired = PluginHelpers.TorvoNiaContext.CleanupRequired(TorvoNiaConfig.Instance.BackupDaysLimit);
                Log.InfoFormat($"AfterZReport cleanupRequired: {cleanupRequired}");
                if (cleanupRequired)
                {
                    // The backup is taken before CleanupOldData, while the old rows are still
                    // present.
                    PluginHelpers.TorvoNiaContext.BackupExistingDatabase();
                    PluginHelpers.TorvoNiaContext.CleanupOldData(TorvoNiaConfig.Instance.BackupDaysLimit);
                    Log.InfoFormat("AfterZReport cleanup completed");
                }
            }
        }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
            // reserved for future use
        }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result,
            IViewManager viewManager)
        {
            // reserved for future use
        }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result,
            IViewManager viewManager)
        {
            // reserved for future use
        }


        /// <summary>
        /// Can be called more than once; only the first call logs out and disposes the shared
        /// context. Holding gate means this cannot interleave with the startup login task.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                TryLogoutIfNeeded();
                PluginHelpers.TorvoNiaContext.Dispose();
            }
        }

        #region Cheque conversion to ChequeSale

        /// <summary>
        /// Lazily yields the product line first, then one line for each modifier that is not
        /// deleted, in their stored order.
        /// </summary>
        private IEnumerable<ChequeSaleEx> GetChequeSaleWithModifiers(IOrderProductItem product)
        {
            yield return OrderItemProductToChequeSale(product);
            var modifiers = product.AssignedModifiers
                .Where(modifier => !modifier.Deleted);
            foreach (var modifier in modifiers)
            {
                yield return OrderItemModifierToChequeSale(modifier);
            }
        }

        /// <summary>
        /// Yields the primary component, the common and primary modifiers, then the secondary
        /// component and its modifiers when it exists. With a secondary half, each component gets
        /// half the amount: amount 1 gives 0.5 per half.
        /// </summary>
        private IEnumerable<ChequeSaleEx> GetChequeSaleWithModifiers(IOrderCompoundItem compoundItem)
        {
            var primaryComponent = compoundItem.PrimaryComponent;
            var secondaryComponent = compoundItem.SecondaryComponent;
            var componentsAmount =
                secondaryComponent != null ? compoundItem.Amount / 2 : compoundItem.Amount;

            yield return OrderCompoundItemComponentToChequeSale(primaryComponent, componentsAmount,
                compoundItem.Kitchen);
            var primaryModifiers = CompoundItemPrimaryModifierToChequeSale(compoundItem);
            foreach (var primaryModifier in primaryModifiers)
            {
                yield return primaryModifier;
            }

            if (secondaryComponent != null)
            {
                yield return OrderCompoundItemComponentToChequeSale(secondaryComponent, componentsAmount,
                    compoundItem.Kitchen);
                var secondaryModifiers = CompoundItemSecondaryModifierToChequeSale(compoundItem);
                foreach (var secondaryModifier in secondaryModifiers)
                {
                    yield return secondaryModifier;
                }
            }
        }

        /// <summary>
        /// Builds a sale line from the item's id, printable name, number, price, amount, result sum
        /// and kitchen name. The other constructor arguments are fixed empty strings, zero or null.
        /// A null item throws ArgumentNullException.
        /// </summary>
        private static ChequeSaleEx OrderItemProductToChequeSale(IOrderProductItem orderEntry)
        {
            if (orderEntry == null)
            {
                throw new ArgumentNullException(nameof(orderEntry));
            }
            var cheque = new ChequeSaleEx(
                orderEntry.Id,
                GetPrintableProductName(orderEntry.Product, orderEntry.Size),
                orderEntry.Product.Number,
                orderEntry.Price,
                orderEntry.Amount,
                "",
                0,
                null,
                null,
                null,
                orderEntry.ResultSum,
                "",
                orderEntry.Kitchen.Name)
            {
                UnitName = orderEntry.Product.MeasuringUnitName,
                FastCode = orderEntry.Product.FastCode
            };
            return cheque;
        }

        /// <summary>
        /// Same mapping for one compound half, except that the amount comes from the caller, the
        /// sum is the component's Cost, and the kitchen is the compound item's kitchen.
        /// </summary>
        private static ChequeSaleEx OrderCompoundItemComponentToChequeSale(
            IOrderCompoundItemComponent compoundItemComponent, decimal? amount,
            IRestaurantSection kitchen)
        {
            if (compoundItemComponent == null)
            {
                throw new ArgumentNullException(nameof(compoundItemComponent));
            }
            var cheque = new ChequeSaleEx(
                 compoundItemComponent.Id,
                 GetPrintableProductName(compoundItemComponent.Product, null),
                 compoundItemComponent.Product.Number,
                 compoundItemComponent.Price,
                 amount,
                 "",
                 0,
                 null,
                 null,
                 null,
                 compoundItemComponent.Cost,
                 "",
                 kitchen.Name)
            {
                UnitName = compoundItemComponent.Product.MeasuringUnitName,
                FastCode = compoundItemComponent.Product.FastCode
            };
            return cheque;
        }

        /// <summary>
        /// Same mapping as for products, applied to a modifier item, with its own amount and result
        /// sum.
        /// </summary>
        private static ChequeSaleEx OrderItemModifierToChequeSale(IOrderModifierItem orderEntry)
        {
            if (orderEntry == null)
            {
                throw new ArgumentNullException(nameof(orderEntry));
            }
            var cheque = new ChequeSaleEx(
                 orderEntry.Id,
                 GetPrintableProductName(orderEntry.Product, null),
                 orderEntry.Product.Number,
                 orderEntry.Price,
                 orderEntry.Amount,
                 "",
                 0,
                 null,
                 null,
                 null,
                 orderEntry.ResultSum,
                 "",
                 orderEntry.Kitchen.Name)
            {
                UnitName = orderEntry.Product.MeasuringUnitName,
                FastCode = orderEntry.Product.FastCode
            };
            return cheque;
        }

        /// <summary>
        /// Common modifiers are attached only to the primary half, followed by the primary
        /// component's own modifiers. The parent amount is halved when a secondary half exists.
        /// </summary>
        private static IEnumerable<ChequeSaleEx> CompoundItemPrimaryModifierToChequeSale(
            IOrderCompoundItem orderCompound)
        {
            if (orderCompound == null)
            {
                throw new ArgumentNullException(nameof(orderCompound));
            }

            var modifierParentAmount = orderCompound.SecondaryComponent != null
                ? orderCompound.Amount / 2
                : orderCompound.Amount;

            return orderCompound.CommonModifiers
                .Select(m => ConvertOrderItemModifier(m, modifierParentAmount))
                .Concat(
                    orderCompound.PrimaryComponent.Modifiers
                        .Select(m => ConvertOrderItemModifier(m, modifierParentAmount)))
                .ToList();
        }

        /// <summary>
        /// Always uses half the compound amount and returns an empty list when there is no
        /// secondary component.
        /// </summary>
        private static IEnumerable<ChequeSaleEx> CompoundItemSecondaryModifierToChequeSale(
            IOrderCompoundItem orderCompound)
        {
            if (orderCompound == null)
            {
                throw new ArgumentNullException(nameof(orderCompound));
            }
            var modifierParentAmount = orderCompound.Amount / 2;
            return orderCompound.SecondaryComponent != null
                ? orderCompound.SecondaryComponent.Modifiers.Select(modifierItem =>
                    ConvertOrderItemModifier(modifierItem, modifierParentAmount)).ToList()
                : new List<ChequeSaleEx>();
        }

        /// <summary>
        /// For a modifier whose amount is independent of its parent, the amount is divided by
        /// parentAmount and rounded with Math.Round's default to-even rule: 5 / 2 = 2.5 rounds to
        /// 2. A parentAmount of 0 in that case throws DivideByZeroException.
        /// </summary>
        private static ChequeSaleEx ConvertOrderItemModifier(IOrderModifierItem item, decimal parentAmount = 1.0m)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            // Otherwise the modifier's own amount is used unchanged.
            var amount = item.AmountIndependentOfParentAmount ? Math.Round(item.Amount / parentAmount) : item.Amount;

            return new ChequeSaleEx(
                item.Id,
                GetPrintableProductName(item.Product, null),
                item.Product.Number,
                item.Price,
                amount,
                "",
                0,
                null,
                null,
                null,
                item.ResultSum,
                "",
                item.Kitchen.Name)
            {
                UnitName = item.Product.MeasuringUnitName,
                FastCode = item.Product.FastCode
            };
        }

        /// <summary>
        /// Builds a service line with quantity 1 and an empty kitchen name. The price defaults to
        /// the service Cost and the sum defaults to ResultSum.
        /// </summary>
        private static ChequeSaleEx OrderItemServiceToChequeSale(IOrderServiceItem orderEntry, decimal? price = null, decimal? discountSum = null,
            decimal? increaseSum = null, decimal? sum = null)
        {
            if (orderEntry == null)
            {
                throw new ArgumentNullException(nameof(orderEntry));
            }

            var resolvedPrice = (price != null ? price.GetValueOrDefault() : orderEntry.Cost);
            var resolvedSum = (sum != null ? sum.GetValueOrDefault() : orderEntry.ResultSum);
            var resolvedDiscountSum = discountSum;
            var resolvedIncreaseSum = increaseSum;
            // When neither discount nor increase is given, they are derived from price minus sum.
            // Price 100 and sum 90 give discount 10, sum 110 gives increase 10, and equal values
            // leave both null.
            if (discountSum == null && increaseSum == null)
            {
                var discountAmount = resolvedPrice - resolvedSum;
                if (discountAmount > decimal.Zero)
                {
                    resolvedDiscountSum = discountAmount;
                }
                else if (discountAmount < decimal.Zero)
                {
                    resolvedIncreaseSum = Math.Abs(discountAmount);
                }
            }

            var cheque = new ChequeSaleEx(
                orderEntry.Id,
                GetPrintableProductName(orderEntry.Service, null),
                orderEntry.Service.Number,
                resolvedPrice,
                1,
                "",
                0,
                null,
                resolvedDiscountSum,
                resolvedIncreaseSum,
                resolvedSum,
                "",
                "")
            {
                UnitName = orderEntry.Service.MeasuringUnitName,
                FastCode = orderEntry.Service.FastCode,
                IsServiceItem = true
            };
            return cheque;
        }

        /// <summary>
        /// Uses the kitchen name when it is set and UseKitchenName is enabled, otherwise the
        /// product name. A non-null size name is appended after a space, and the result is cut to
        /// 50 characters.
        /// </summary>
        private static string GetPrintableProductName(IProduct product, IProductSize size)
        {
            var sizeName = "";
            if (size != null && size.Name != null)
            {
                sizeName = " " + size.Name;
            }
            var chequeTitle = !string.IsNullOrEmpty(product.KitchenName) && TorvoNiaConfig.Instance.UseKitchenName
                ? product.KitchenName + sizeName
                : product.Name + sizeName;
            if (chequeTitle.Length > 50)
            {
                chequeTitle = chequeTitle.Substring(0, 50);
            }
            return chequeTitle;
        }

        #endregion        

        /// <summary>
        /// Runs ProcessOrder and returns the order, or null together with the DeviceException. On a
        /// message containing 105 it drops the session, logs in again and retries once.
        /// </summary>
        private Tuple<Orders, DeviceException> TryProcessOrder(Guid orderId, ChequeTask chequeTask,
            IViewManager viewManager, bool isRefund, bool isPrepay, decimal prepayCashSum = 0,
            decimal prepayCardSum = 0, decimal prepayPartialAmountSum = 0)
        {
            try
            {
                return new Tuple<Orders, DeviceException>(
                    ProcessOrder(orderId, isRefund, isPrepay, prepayCashSum,
                        prepayCardSum, prepayPartialAmountSum, chequeTask, viewManager), null);
            }
            catch (DeviceException e)
            {
                // The check only looks for the text 105 anywhere in the exception message.
                if (e.Message.Contains("105"))
                {
                    Log.Warn("Error Code (105) JSON Format Error");
                    // Clearing the key first means the login call opens a new session instead of
                    // keeping the old one.
                    sessionKey = null;
                    TryLoginIfNeeded(TorvoNiaConfig.Instance.CashierId, TorvoNiaConfig.Instance.CashierPin);
                    // The retry is not inside the try block, so a second failure propagates to the
                    // caller instead of being returned in the tuple.
                    return new Tuple<Orders, DeviceException>(
                        ProcessOrder(orderId, isRefund, isPrepay, prepayCashSum,
                            prepayCardSum, prepayPartialAmountSum, chequeTask, viewManager), null);
                }
                return new Tuple<Orders, DeviceException>(null, e);
            }
        }

        /// <summary>
        /// Compares the payment type name with the configured BonusPaymentName, case-sensitively
        /// and independent of culture. An empty or whitespace-only setting means no payment counts
        /// as a bonus.
        /// </summary>
        private static bool IsBonus(IPaymentItem item)
        {
            var bonusPaymentName = TorvoNiaConfig.Instance.BonusPaymentName;
            if (string.IsNullOrWhiteSpace(bonusPaymentName))
            {
                return false;
            }
            return item.Type.Name.Equals(bonusPaymentName, StringComparison.InvariantCulture);
        }
    }
}
