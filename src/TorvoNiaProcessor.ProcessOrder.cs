/*
 * Turns a point-of-sale order into a fiscal sale or refund request for the cash register. It
 * returns the stored fiscal record filled with printable amounts, or null when no fiscal cheque is
 * issued. ProcessOrder first gathers the order's non-deleted product, compound and service lines
 * as cheque sales, then sorts the order's payments by configured payment type into cash, card,
 * partial, prepayment, bonus and non-fiscal sums and derives the change. A refill amount from the
 * card service may move money from the fiscal share to the non-fiscal share, which is then spread
 * over the lines. After optional operator confirmation and TIN entry, it resolves the department
 * and tax type. Under the gate lock it either refunds a stored sale or builds a sale request whose
 * lines are adjusted in phases for discounts, subcharges and rounding, reading and writing the
 * shared departments, sessionKey, needFiscalCheque, isRefundCheque and requestNumber fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.TorvoNia.Common;
using Brarovo.Front.Api.TorvoNia.braratroCard;
using Brarovo.Front.Api.TorvoNia.OrdersStorage;
using Brarovo.Front.Api.TorvoNia.Resources;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.TorvoNia
{
    public sealed partial class TorvoNiaProcessor: IChequeTaskProcessor, ICashRegister
    {
        /// <summary>
        /// Returns null when there is nothing to register: no fiscal amount and no prepayment, a
        /// prepay refund already done, a confirmation mode with no viewManager, the operator
        /// choosing No, or a non-fiscal run. With isPrepay the cash, card and partial sums come
        /// from the prepay* arguments and the order's own payments are ignored. It throws when the
        /// order is missing, a dialog is cancelled, the department is unknown or the processor is
        /// disposed.
        /// </summary>
        private Orders ProcessOrder(Guid orderId, bool isRefund, bool isPrepay, decimal prepayCashSum, decimal prepayCardSum, decimal prepayPartialAmountSum, ChequeTask chequeTask, IViewManager viewManager)
        {
            // Sent as DiscountType on every sale item that carries a Discount amount, in the
            // aggregated path, the per-line path and the Phase 4 reconcile; items without a
            // discount send null instead.
            const int AmountDiscountType = 4;

            Log.InfoFormat("ProcessOrder orderId={0}, isRefund={1}", orderId, isRefund);

            // Every sum below is read from the order: line totals, payments, customers and the
            // order type. A missing order stops processing with InvalidOperationException before
            // any dialog or device work.
            IOrder order = operationService.TryGetOrderById(orderId);

            if (order == null)
            {
                throw new InvalidOperationException(string.Format("Order '{0}' not found/", orderId));
            }

            // The raw order lines and the task's sales are dumped only when the configured log
            // level includes Debug, so ordinary runs skip serializing them.
            if (TorvoNiaConfig.Instance.IsLogEnabled(TorvoNiaConfig.TorvoNiaLogLevel.Debug))
            {
                PluginHelpers.Debug(Log, "order.Items::");
                PluginHelpers.Debug(PluginContext.Log, order.Items);
            }

            if (TorvoNiaConfig.Instance.IsLogEnabled(TorvoNiaConfig.TorvoNiaLogLevel.Debug))
            {
                PluginHelpers.Debug(Log, "chequeTask.Sales::");
                PluginHelpers.Debug(PluginContext.Log, chequeTask.Sales);
            }

            // Authentication through PluginContext.Operations happens before the credential,
            // client and restaurant lookups that follow.
            PluginContext.Operations.AuthenticateByPin("<PIN>");

            string externalDataValue = null;
            // The order's external data entry is read only when C16CardIdTransfer is on. The value
            // later becomes GuestID of a SaleRequestWithCardTransfer, and it stays null otherwise.
            if (TorvoNiaConfig.Instance.C16CardIdTransfer)
            {
                externalDataValue = order.TryGetOrderExternalDataByKey(ExternalDataKey);
            }
            Log.InfoFormat("Read external data result = " + externalDataValue);

            // ResultSum is the order total. It feeds the change calculation and serves as a key
            // when looking up duplicate and refund records in the stored-order context.
            var orderTotalSum = order.ResultSum;

            // GetChequeSaleWithModifiers expands each product line into one entry for the line
            // plus one per modifier. Deleted lines are skipped first. Entries whose Sum or Amount
            // is zero, negative or null are dropped, so a free modifier never reaches the cheque.
            // Because Amount is positive on every kept entry, the later per-unit divisions by
            // Amount are defined.
            var chequeSales = order.Items
                .Where(product => !product.Deleted)
                .OfType<IOrderProductItem>()
                .SelectMany(GetChequeSaleWithModifiers)
                .Where(saleItem => saleItem.Sum > 0.0m && saleItem.Amount > 0.0m)
                .ToArray();

            if (TorvoNiaConfig.Instance.IsLogEnabled(TorvoNiaConfig.TorvoNiaLogLevel.Debug))
            {
                PluginHelpers.Debug(Log, "chequeSales::");
                PluginHelpers.Debug(PluginContext.Log, chequeSales);
            }

            // Compound lines go through the same expansion and the same positive Sum and Amount
            // filter as plain products, and they are appended after them.
            var chequeCompoundItems = order.Items
                .Where(product => !product.Deleted)
                .OfType<IOrderCompoundItem>()
                .SelectMany(GetChequeSaleWithModifiers)
                .Where(compoundItem => compoundItem.Sum > 0.0m && compoundItem.Amount > 0)
                .ToArray();

            // Task sales are used only to regroup service charges below. Entries without a name
            // are dropped. A Section that Convert.ToInt32 cannot read becomes 0, and null
            // GuestName and TaxId become empty strings. Zero-sum or zero-amount entries are
            // removed just as with the order lines.
            var taskSales = chequeTask.Sales
                .Where(s => !String.IsNullOrWhiteSpace(s.Name))
                .Select(s => { int v; try { v = Convert.ToInt32(s.Section); } catch { v = 0; } return new ChequeSaleEx(s.ProductId, s.Name, s.Code, s.Price, s.Amount, s.GuestName??string.Empty, v, s.Vat, s.DiscountSum, s.IncreaseSum, s.Sum, s.TaxId??string.Empty, string.Empty){ UnitName = null, FastCode = null }; })
                .Where(saleItem => saleItem.Sum > 0.0m && saleItem.Amount > 0.0m)
                .ToArray();

            if (TorvoNiaConfig.Instance.IsLogEnabled(TorvoNiaConfig.TorvoNiaLogLevel.Debug))
            {
                PluginHelpers.Debug(Log, "taskSales::");
                PluginHelpers.Debug(PluginContext.Log, taskSales);
            }

            // Holds the ids of the services on non-deleted service lines. A task sale counts as a
            // service when it is flagged as one or when its OrderItemId is in this set.
            var serviceProductIds = new HashSet<Guid>(order.Items
                .Where(product => !product.Deleted)
                .OfType<IOrderServiceItem>()
                .Select(serviceItem => serviceItem.Service.Id));

            // Service task sales are grouped by ProductId, and their Sum, DiscountSum and
            // IncreaseSum are totalled, with null parts counting as zero. The dictionary is later
            // probed with each service line's Service.Id, so a service takes the grouped path only
            // when the task's ProductId equals that id. Two task entries of one service with sums
            // 40 and 50 and discounts 5 and 0 give TotalSum 90 and TotalDiscountSum 5.
            var groupedServiceSales = taskSales
                .Where(s => s.IsServiceItem || serviceProductIds.Contains(s.OrderItemId))
                .GroupBy(s => s.ProductId)
                .ToDictionary(g => g.Key, g => new
                {
                    First = g.First(),
                    TotalSum = g.Sum(x => x.Sum ?? 0m),
                    TotalDiscountSum = g.Sum(x => x.DiscountSum ?? 0m),
                    TotalIncreaseSum = g.Sum(x => x.IncreaseSum ?? 0m)
                });

            var chequeSaleServices = order.Items
                .Where(product => !product.Deleted)
                .OfType<IOrderServiceItem>()
                .Select(serviceItem =>
                {
                    // A grouped service becomes one line of amount 1, priced at the order line's
                    // Cost and charged at the grouped total. Any part of the cost not explained by
                    // sum plus discount is added to the increase. With Cost 100, TotalSum 90 and
                    // TotalDiscountSum 5, the remainder is max(0, 100 - 90 - 5) = 5 and
                    // IncreaseSum becomes 5. A zero discount or zero increase is passed as null
                    // rather than 0.
                    if (groupedServiceSales.TryGetValue(serviceItem.Service.Id, out var groupData))
                    {
                        var serviceGross = serviceItem.Cost;
                        var positiveRemainder = Math.Max(0m, serviceGross - groupData.TotalSum - groupData.TotalDiscountSum);
                        return new ChequeSaleEx(
                            serviceItem.Id,
                            GetPrintableProductName(serviceItem.Service, null),
                            serviceItem.Service.Number,
                            serviceGross,
                            1,
                            "",
                            0,
                            null,
                            groupData.TotalDiscountSum > 0m ? groupData.TotalDiscountSum : (decimal?)null,
                            groupData.TotalIncreaseSum + positiveRemainder > 0m ? groupData.TotalIncreaseSum + positiveRemainder : (decimal?)null,
                            groupData.TotalSum,
                            "",
                            "")
                        {
                            UnitName = serviceItem.Service.MeasuringUnitName,
                            FastCode = serviceItem.Service.FastCode,
                            IsServiceItem = true
                        };
                    }

                    // Services with no matching task group fall back to the plain conversion. The
                    // filter after this still drops any result with no positive Sum or Amount.
                    return OrderItemServiceToChequeSale(serviceItem);
                })
                .Where(serviceItem => serviceItem.Sum > 0.0m && serviceItem.Amount > 0.0m)
                .ToArray();

            // The order of the combined array matters: products first, then compound lines, then
            // services. The non-fiscal distribution below is read by index against this array, and
            // any rounding remainder lands on its last entry.
            chequeSales = chequeSales.Concat(chequeCompoundItems).Concat(chequeSaleServices).ToArray();

            // Deleted payments are removed here. Every payment bucket below starts from this
            // filtered list, except fiscalPaymentsSumNew and nonFiscalPaymentsSum, which read
            // order.Payments.
            var chequePayments = order.Payments.Where(payment => payment.Status != PaymentStatus.Deleted).ToArray();
            // A payment counts as cash when its type matches a configured entry marked paidAmount,
            // it is not a prepayment, it is not a bonus and it prints a cheque. In prepay mode the
            // list is empty and cashPaymentsSum comes from prepayCashSum instead.
            var cashPayments = isPrepay ? new IPaymentItem[]{} :
                chequePayments
                    .Where(
                        payment =>
                        TorvoNiaConfig.Instance.PaymentTypes.Any(
                            pti => pti.Id == payment.Type.Id && pti.PaymentType == "paidAmount") && !payment.IsPrepay && !IsBonus(payment) && payment.Type.PrintCheque)
                    .ToArray();
            if (!isPrepay)
                foreach (var paymentItem in cashPayments)
                    Log.InfoFormat($"cashPaymentsSum included: name='{paymentItem.Type.Name}', kind={paymentItem.Type.Kind}, sum={paymentItem.Sum}, IsPrepay={paymentItem.IsPrepay}, PrintCheque={paymentItem.Type.PrintCheque}");
            var cashPaymentsSum = !isPrepay
                ? cashPayments
                    .Sum(payment => payment.Sum)
                : prepayCashSum;

            // The credit and external sums are computed only for the summary log further down. No
            // request field or stored value is taken from them.
            var creditPaymentsSum = isPrepay ? 0 :
                chequePayments
                    .Where(
                        payment =>
                        payment.Type.Kind == PaymentTypeKind.Credit &&
                        TorvoNiaConfig.Instance.PaymentTypes.Any(
                            pti => pti.Id == payment.Type.Id && pti.PaymentType != "paidAmountCard"))
                    .Sum(payment => payment.Sum);

            var externalPaymentsSum = isPrepay ? 0 :
                chequePayments
                    .Where(
                        payment =>
                        payment.Type.Kind == PaymentTypeKind.External && !payment.IsPrepay && TorvoNiaConfig.Instance.PaymentTypes.Any(pti => pti.Id == payment.Type.Id && pti.PaymentType != "prePaymentAmount") && !IsBonus(payment))
                    .Sum(payment => payment.Sum);

            // Card payments follow the cash rule with the paidAmountCard entry type. In prepay
            // mode prepayCardSum replaces them.
            var bankCardPayments = isPrepay ? new IPaymentItem[]{} :
                chequePayments
                    .Where(
                        payment =>
                        TorvoNiaConfig.Instance.PaymentTypes.Any(
                            pti => pti.Id == payment.Type.Id && pti.PaymentType == "paidAmountCard") && !payment.IsPrepay && !IsBonus(payment) && payment.Type.PrintCheque)
                .ToArray();
            if (!isPrepay)
                foreach (var paymentItem in bankCardPayments)
                    Log.InfoFormat($"bankCardPaymentsSum included: name='{paymentItem.Type.Name}', kind={paymentItem.Type.Kind}, sum={paymentItem.Sum}, IsPrepay={paymentItem.IsPrepay}, PrintCheque={paymentItem.Type.PrintCheque}");
            var bankCardPaymentsSum = !isPrepay
                ? bankCardPayments
                    .Sum(payment => payment.Sum)
                : prepayCardSum;

            // useExtPos starts true and turns false as soon as any order payment's type matches a
            // configured entry whose UseExtPos is off. Payment types absent from the configuration
            // have no effect, so an order paid only with unconfigured types keeps true.
            var useExtPos = !order.Payments.Any(
                payment =>
                    TorvoNiaConfig.Instance.PaymentTypes.Any(
                        pti => pti.Id == payment.Type.Id && !pti.UseExtPos));
            Log.InfoFormat($"UseExtPos before Count = {useExtPos}");
            // Дополнительная проверка для предоплат: недостаточно только проверять Order.Payments
            if (isPrepay)
            {
                if (chequeTask.CashPayment != 0)
                {
                    useExtPos = !chequeTask.CashPayments.Any(
                    payment =>
                        TorvoNiaConfig.Instance.PaymentTypes.Any(
                        pti => pti.Name == payment.Name && !pti.UseExtPos));
                }
                if (chequeTask.CardPayments.Count > 0)
                {
                    useExtPos = !chequeTask.CardPayments.Any(
                        payment =>
                            TorvoNiaConfig.Instance.PaymentTypes.Any(
                                pti => pti.Name == payment.Name && !pti.UseExtPos));
                }
                Log.InfoFormat($"UseExtPos From config = {useExtPos}");
            }
            Log.InfoFormat($"UseExtPos Current = {useExtPos}");
            // Partial-amount payments use the same filter with the partialAmount entry type. Their
            // total becomes the request's PartialAmount and is passed on to the printed amounts.
            var partialAmountPayments = isPrepay ? new IPaymentItem[]{} :
                chequePayments
                    .Where(
                        payment =>
                        TorvoNiaConfig.Instance.PaymentTypes.Any(
                            pti => pti.Id == payment.Type.Id && pti.PaymentType == "partialAmount") && !payment.IsPrepay && !IsBonus(payment) && payment.Type.PrintCheque)
                .ToArray();
            if (!isPrepay)
                foreach (var paymentItem in partialAmountPayments)
                    Log.InfoFormat($"partialAmountsSums included: name='{paymentItem.Type.Name}', kind={paymentItem.Type.Kind}, sum={paymentItem.Sum}, IsPrepay={paymentItem.IsPrepay}, PrintCheque={paymentItem.Type.PrintCheque}");
            var partialAmountsSum = !isPrepay
                ? partialAmountPayments
                    .Sum(payment => payment.Sum)
                : prepayPartialAmountSum;

            // Totals everything tendered outside prepayments and bonuses, before change is given
            // back. Only payments with a configured type other than prePaymentAmount count, and
            // PrintCheque is not checked here. In prepay mode it is simply the cash argument sum
            // plus the card argument sum.
            var totalPaymentsWithChange = isPrepay ? (cashPaymentsSum + bankCardPaymentsSum) :
                 chequePayments
                     .Where(payment => !payment.IsPrepay && !IsBonus(payment) && TorvoNiaConfig.Instance.PaymentTypes.Any(pti => pti.Id == payment.Type.Id && pti.PaymentType != "prePaymentAmount"))
                     .Sum(payment => payment.Sum);

            // The prepayment buckets mirror the cash and card rules but keep only payments flagged
            // IsPrepay. Both are zero in prepay mode.
            var prePaymentCashPayments = isPrepay ? new IPaymentItem[]{} :
                chequePayments
                    .Where(
                        payment =>
                        TorvoNiaConfig.Instance.PaymentTypes.Any(
                            pti => pti.Id == payment.Type.Id && pti.PaymentType == "paidAmount") && payment.IsPrepay && !IsBonus(payment) && payment.Type.PrintCheque)
                .ToArray();
            if (!isPrepay)
                foreach (var paymentItem in prePaymentCashPayments)
                    Log.InfoFormat($"prePaymentCashSum included: name='{paymentItem.Type.Name}', kind={paymentItem.Type.Kind}, sum={paymentItem.Sum}, IsPrepay={paymentItem.IsPrepay}, PrintCheque={paymentItem.Type.PrintCheque}");
            var prePaymentCashSum = !isPrepay
                ? prePaymentCashPayments
                    .Sum(payment => payment.Sum)
                : 0;

            var prePaymentBankPayments = isPrepay ? new IPaymentItem[]{} :
                chequePayments
                    .Where(
                        payment =>
                        TorvoNiaConfig.Instance.PaymentTypes.Any(
                            pti => pti.Id == payment.Type.Id && pti.PaymentType == "paidAmountCard") && payment.IsPrepay && !IsBonus(payment) && payment.Type.PrintCheque)
                .ToArray();
            if (!isPrepay)
                foreach (var paymentItem in prePaymentBankPayments)
                    Log.InfoFormat($"prePaymentBankSum included: name='{paymentItem.Type.Name}', kind={paymentItem.Type.Kind}, sum={paymentItem.Sum}, IsPrepay={paymentItem.IsPrepay}, PrintCheque={paymentItem.Type.PrintCheque}");
            var prePaymentBankSum = !isPrepay
                ? prePaymentBankPayments.Sum(payment => payment.Sum)
                : 0;

            // allPrePaymentsSum is the reference total: every printing payment that is flagged
            // IsPrepay or configured as prePaymentAmount. It is compared below with the sum of the
            // separately classified prepayment buckets.
            var allPrePaymentsSum = isPrepay ? 0 :
                chequePayments
                    .Where(
                        payment =>
                        (payment.IsPrepay || TorvoNiaConfig.Instance.PaymentTypes.Any(
                            pti => pti.Id == payment.Type.Id && pti.PaymentType == "prePaymentAmount")) && payment.Type.PrintCheque)
                    .Sum(payment => payment.Sum);

            // Bonus-like prepayments are non-prepay payments that print a cheque and are either
            // bonuses or configured as prePaymentAmount.
            var prePaymentBonusSum = isPrepay ? 0 :
                chequePayments
                    .Where(
                        payment =>
                        (!payment.IsPrepay && (IsBonus(payment) || TorvoNiaConfig.Instance.PaymentTypes.Any(
                                                pti => pti.Id == payment.Type.Id && pti.PaymentType == "prePaymentAmount"))) && payment.Type.PrintCheque
                ).Sum(payment => payment.Sum);

            // Because && binds tighter than ||, a payment counts here in two cases. Either it does
            // not print a cheque at all, or it is an IsPrepay payment with
            // CreditPaymentItemAdditionalData that is not a configured paidAmount cash payment.
            var prePaymentNonFiscalSum = isPrepay ? 0 :
                chequePayments
                    .Where(
                        payment =>
                        (payment.Type.Kind != PaymentTypeKind.Cash || !TorvoNiaConfig.Instance.PaymentTypes.Any(pti => pti.Id == payment.Type.Id && pti.PaymentType == "paidAmount")) &&
                        (payment.IsPrepay && payment.AdditionalData is CreditPaymentItemAdditionalData) || !payment.Type.PrintCheque)
                .Sum(payment => payment.Sum);

            // The three classified buckets form the prepayment total. The non-fiscal amount is
            // added only when those buckets fall short of allPrePaymentsSum and a non-fiscal
            // prepayment exists. With allPrePaymentsSum 50, cash prepayment 30, no card or bonus
            // part and a non-fiscal 20, the total becomes 30 + 20 = 50.
            var prePaymentSums = prePaymentCashSum + prePaymentBankSum + prePaymentBonusSum;

            if (prePaymentSums != allPrePaymentsSum && prePaymentNonFiscalSum != 0)
            {
                prePaymentSums += prePaymentNonFiscalSum;
            }

            // Change is whatever was tendered beyond the amount still due after prepayments, and
            // it is never negative. For an order of 1000 with no prepayment and 1200 tendered,
            // changeSum = max(0, 1200 - (1000 - 0)) = 200. Prepay runs never give change.
            var changeSum = !isPrepay
                ? Math.Max(.0m, totalPaymentsWithChange - (orderTotalSum - prePaymentSums))
                : 0;

            // fiscalPaymentsSum is shown in the confirmation dialog and stored with the order. The
            // request itself uses fiscalPaymentsSumNew.
            var fiscalPaymentsSum = totalPaymentsWithChange - changeSum;

            // fiscalPaymentsSumNew reads the whole order.Payments list and keeps printing,
            // non-prepay, non-bonus payments whose type is not configured as prePaymentAmount.
            // Unlike totalPaymentsWithChange, it also counts types with no configured entry.
            // Change is then taken off, so 1200 tendered with 200 change gives 1000. In prepay
            // mode it is the cash plus card arguments minus a zero change.
            var fiscalPaymentsSumNew = isPrepay
                ? cashPaymentsSum + bankCardPaymentsSum - changeSum
                : order.Payments.Where(item =>
                        !item.IsPrepay && item.Type.PrintCheque && !IsBonus(item) &&
                        !TorvoNiaConfig.Instance.PaymentTypes.Any(pti => pti.Id == item.Type.Id && pti.PaymentType == "prePaymentAmount"))
                    .Sum(paymentItem => paymentItem.Sum) - changeSum;

            // A normal sale with no fiscal amount left and no prepayment has nothing to register.
            // The method returns null here, before any customer lookup, dialog or device call.
            if (fiscalPaymentsSumNew <= 0.0m && !isPrepay && prePaymentSums <= 0.0m)
                return null;

            // Like the credit and external sums, nonCashPaymentsSum appears only in the summary
            // log.
            var nonCashPaymentsSum = fiscalPaymentsSumNew - (cashPaymentsSum - changeSum);
            // Payments whose type does not print a cheque are paid outside the fiscal receipt.
            // Their total is spread over the lines below and lowers what the device must register.
            // Prepay runs use zero.
            var nonFiscalPaymentsSum = isPrepay ? 0 :
                order.Payments.Where(item => !item.Type.PrintCheque).Sum(payment => payment.Sum);

            PluginContext.Operations.GetDefaultCredentials();

            var customers = order.CustomerIds;
            IClient customer = null;
            // Only the first customer attached to the order is looked up. refSum stays 0 when
            // there is no customer or the lookup returns null.
            if (customers.Count > 0)
            {
                customer = PluginContext.Operations.TryGetClientById(customers[0]);
            }

            decimal refSum = 0.00m;

            var restaurant = PluginContext.Operations.GetHostRestaurant();
            var currencySettings = restaurant.Currency;

            if (customers != null && customer != null)
            {
                // When the card service is configured, an access token is fetched and unwrapped
                // from its JSON string form. The refill amount for the customer's card and this
                // order id is then requested. Any failure leaves refSum at 0 and logs a warning. A
                // token failure also shows a popup when a viewManager is present, but processing
                // continues.
                if (TorvoNiaConfig.Instance.IsBraratroCardConfigured())
                {
                    var cardPackets = new braratroCardPackets();
                    string accessToken;
                    string error;

                    if (cardPackets.getAccessToken(out accessToken, out error))
                    {
                        accessToken = JsonConvert.DeserializeObject<string>(accessToken);

                        decimal resultSum;
                        braratroCardPackets.ApiErrorResponse errorResponse;

                        if (cardPackets.CalculateRefillSumForNonServiceWallets(accessToken, 2, customer.CardNumber, order.Id.ToString(), out resultSum, out errorResponse))
                        {
                            refSum = resultSum;
                            Log.InfoFormat($"braratroCard refSum (non-service wallets) = {refSum}");
                        }
                        else
                        {
                            Log.WarnFormat("braratroCard CalculateRefillSumForNonServiceWallets failed: " + errorResponse?.message);
                        }
                    }
                    else
                    {
                        Log.WarnFormat("Wrong braratroCard auth. Please check your configuration. Error: " + error);
                        viewManager?.ShowClosePopup("Ошибка braratroCard", "Пожалуйста, проверьте настройки braratroCard. Ошибка: " + error);
                    }
                }
                else
                {
                    Log.InfoFormat("braratroCard not configured");
                }

            }

            // A refill is dropped when there is a non-fiscal payment and the refill reaches either
            // the card sum or the cash sum. For refSum 300, non-fiscal 100, cash 500 and card 200,
            // the card test holds and refSum becomes 0. With card 400, neither test holds and 300
            // is kept. A refSum of 0 with a non-fiscal payment also enters this branch, which
            // leaves it at 0.
            if (refSum >= 0 && nonFiscalPaymentsSum > 0 && (refSum >= bankCardPaymentsSum || refSum >= cashPaymentsSum))
            {
                Log.InfoFormat($"Skip Using braratroCard refSum {refSum}, nonFiscalPaymentsSumNew = {nonFiscalPaymentsSum}, bankCardPaymentsSum {bankCardPaymentsSum} or cashPaymentsSum {cashPaymentsSum}, setting refSum to 0");
                refSum = 0;
            }
            else
            {
                Log.InfoFormat($"Using braratroCard refSum = {refSum}, nonFiscalPaymentsSumNew = {nonFiscalPaymentsSum}, bankCardPaymentsSum {bankCardPaymentsSum}, cashPaymentsSum {cashPaymentsSum}");
            }

            // A kept refill is treated as non-fiscal money. For fiscal 1000, non-fiscal 0 and
            // refSum 300, the values become 700 and 300. The same refSum is later taken out of the
            // request's paid amounts.
            if (refSum != 0)
            {
                nonFiscalPaymentsSum = nonFiscalPaymentsSum + refSum;
                fiscalPaymentsSumNew = fiscalPaymentsSumNew - refSum;
            }

            // The non-fiscal total is split across the cheque lines using the currency's decimal
            // digits and minimum denomination. The loop below reads the result by position, so
            // entry i belongs to chequeSales[i].
            var distributedSums = MoneyUtils.DistributeUniformly(chequeSales.Select(item => item.Sum?? 0m).ToList(), nonFiscalPaymentsSum, currencySettings.FormatInfo.CurrencyDecimalDigits, currencySettings.MinimumDenomination);

            // Build dictionary from OrderItemId to distributed sum
            var distributedSumsByOrderItemId = new Dictionary<Guid, decimal>(chequeSales.Length);
            // Each line records its share, which later comes off its fiscal sum. The dictionary is
            // keyed by OrderItemId: when lines share an id, the later line's value stays, and the
            // check below sums the dictionary values.
            for (int i = 0; i < chequeSales.Length; i++)
            {
                var currentSum = distributedSums[i];
                chequeSales[i].DistributedNonFiscalPaymentSum = currentSum;
                distributedSumsByOrderItemId[chequeSales[i].OrderItemId] = currentSum;
            }

            // Проверка на расхождение (сумма dic[*] должно быть равно nonFiscalPaymentsSum)
            var distributedTotal = distributedSumsByOrderItemId.Values.Sum();
            // Any gap between the requested non-fiscal total and the dictionary total is pushed
            // onto the last cheque line. This happens only when the gap is at least half a minimum
            // denomination. With no denomination, a tiny threshold catches any real gap.
            var remainder = nonFiscalPaymentsSum - distributedTotal;

            // Корректировка остатка - добавляем к последней позиции, но только если остаток значимый
            var denomination = currencySettings.MinimumDenomination;
            var threshold = denomination > 0m
                ? denomination / 2
                : 0.00001m;

            // The gap is rounded to whole denominations. With denomination 10 and a remainder of
            // 7, 7 reaches the threshold of 5, 7 / 10 rounds away from zero to 1, and the last
            // line gains 10. A negative adjustment that would push the last line below zero is
            // reduced so the line ends at exactly 0.
            if (Math.Abs(remainder) >= threshold && chequeSales.Length > 0)
            {
                var lastIndex = chequeSales.Length - 1;
                var lastOrderItemId = chequeSales[lastIndex].OrderItemId;

                // Корректировка для деноминации
                decimal adjustment = denomination > 0m
                    ? Math.Round(remainder / denomination, 0, MidpointRounding.AwayFromZero) * denomination
                    : remainder;

                var proposedTotal = distributedSumsByOrderItemId[lastOrderItemId] + adjustment;
                if (proposedTotal < 0m)
                {
                    Log.Info($"Non-fiscal distribution adjustment would make item negative; clamping to 0. Adjustment requested={adjustment}, current={distributedSumsByOrderItemId[lastOrderItemId]}");
                    adjustment = -distributedSumsByOrderItemId[lastOrderItemId];
                    proposedTotal = 0m;
                }

                distributedSumsByOrderItemId[lastOrderItemId] = proposedTotal;
                chequeSales[lastIndex].DistributedNonFiscalPaymentSum = proposedTotal;

                Log.Info($"Distributed non-fiscal rounding adjustment applied: adjustment={adjustment}, new last item allocation={proposedTotal}");
            }

            // Both are declared outside the sale block because the aggregated path, the per-line
            // path and the subcharge-as-dish step all fill them.
            var saleItemsTotal = 0.0m;
            var subchargeSum = 0.0m;

            // A prepay refund first checks the stored-order context for the matching prepayment
            // record. The lookup is keyed on the total, the order id, the cash and card sums and
            // the task's first prepayment id. If there is no record, or the record is already
            // marked BraratroRefundCompleted, the method logs an error and returns null instead of
            // refunding a second time.
            if (isRefund && isPrepay)
            {
                Guid? prepaymentId = null;
                if (chequeTask.PrepaymentIds.Count > 0)
                {
                    prepaymentId = chequeTask.PrepaymentIds[0];
                }
                var prepayRefundOrder = PluginHelpers.TorvoNiaContext.FindRefundOrder(orderTotalSum, orderId, cashPaymentsSum, bankCardPaymentsSum, prepaymentId, true);
                if (prepayRefundOrder == null)
                {
                    Log.ErrorFormat("Failed to process refund operation, because order with id={0} is prepay and already returned", orderId);
                    return null;
                }
                else
                {
                    if (prepayRefundOrder.BraratroRefundCompleted)
                    {
                        Log.ErrorFormat("Failed to process refund operation, because order with id={0} is prepay and already returned", orderId);
                        return null;
                    }

                }
            }

            Log.InfoFormat(
                $"cashPaymentsSum={cashPaymentsSum}, bankCardPaymentsSum={bankCardPaymentsSum}, totalPaymentsWithChange={totalPaymentsWithChange}, changeSum={changeSum}, " +
                $"totalPaymentsSum={fiscalPaymentsSum}, fiscalPaymentsSumNew={fiscalPaymentsSumNew}, nonCashPaymentsSum={nonCashPaymentsSum}, " +
                $"nonFiscalPaymentsSumNew={nonFiscalPaymentsSum}, " +
                $"prePaymentCashSum={prePaymentCashSum}, prePaymentBankSum={prePaymentBankSum}, prePaymentBonusSum={prePaymentBonusSum}, prePaymentNonFiscalSum={prePaymentNonFiscalSum} " +
                $"creditPaymentsSum={creditPaymentsSum}, externalPaymentsSum={externalPaymentsSum}");

            var manualMode = false;

            // Manual mode always wants a fiscal cheque and asks the operator to confirm. The
            // dialog shows the fiscal sum, or the full sum with its prepaid part when a normal
            // sale has a prepayment. No sets needFiscalCheque to false and returns null.
            // YesWithTin turns on TIN entry. A dismissed dialog raises DeviceException -1000.
            // Without a viewManager the order is skipped with null.
            if (TorvoNiaConfig.Instance.Mode == TorvoNiaConfig.TorvoNiaMode.Manual)
            {
                Log.InfoFormat("Mode={0}", TorvoNiaConfig.Instance.Mode);
                needFiscalCheque = true;
                if (viewManager == null)
                {
                    Log.InfoFormat("Skipped order with id={0}", orderId);
                    return null;
                }
                var result = viewManager.ShowChooserPopup(string.Format(isRefund
                        ? TorvoNiaLocalResources.ConfirmRefundOperation
                        : TorvoNiaLocalResources.ConfirmSaleOperation,
                            (isPrepay || prePaymentSums == 0)
                                ? MoneyUtils.MoneyToStringWithCulture(fiscalPaymentsSum)
                                : string.Format(TorvoNiaLocalResources.ConfirmOperationWithPrepay, MoneyUtils.MoneyToStringWithCulture(fiscalPaymentsSum + prePaymentSums), MoneyUtils.MoneyToStringWithCulture(prePaymentSums))),
                    new[] { TorvoNiaLocalResources.Yes, TorvoNiaLocalResources.YesWithTin, TorvoNiaLocalResources.No },
                    name => name,
                    TorvoNiaLocalResources.Yes, ButtonWidth.Medium);

                if (result == TorvoNiaLocalResources.No)
                {
                    Log.InfoFormat("Skipped order with id={0}", orderId);
                    needFiscalCheque = false;
                    Log.InfoFormat("Try to porocess unfiscal Cheque for id={0}", orderId);
                    return null;
                }

                if (result == TorvoNiaLocalResources.YesWithTin)
                {
                    Log.InfoFormat("Tin requested for order with id={0}", orderId);
                    manualMode = true;
                }

                if (result == null)
                {
                    Log.InfoFormat("Canceled order with id={0}", orderId);
                    throw new DeviceException(-1000, TorvoNiaLocalResources.OrderCanceled);
                }
            }
            else if (TorvoNiaConfig.Instance.Mode == TorvoNiaConfig.TorvoNiaMode.EnabledWithINN)
            {
                Log.InfoFormat("Mode={0}", TorvoNiaConfig.Instance.Mode);
                needFiscalCheque = true;
                if (viewManager == null)
                {
                    Log.InfoFormat("Skipped order with id={0}", orderId);
                    return null;
                }
                var result = viewManager.ShowChooserPopup(string.Format(isRefund
                    ? TorvoNiaLocalResources.ConfirmRefundOperation
                    : TorvoNiaLocalResources.ConfirmSaleOperation,
                    (isPrepay || prePaymentSums == 0)
                        ? MoneyUtils.MoneyToStringWithCulture(fiscalPaymentsSum)
                        : string.Format(TorvoNiaLocalResources.ConfirmOperationWithPrepay, MoneyUtils.MoneyToStringWithCulture(fiscalPaymentsSum + prePaymentSums), MoneyUtils.MoneyToStringWithCulture(prePaymentSums))),
                    new[] { TorvoNiaLocalResources.Yes, TorvoNiaLocalResources.YesWithTin },
                    name => name,
                    TorvoNiaLocalResources.Yes, ButtonWidth.Medium);

                if (result == TorvoNiaLocalResources.YesWithTin)
                {
                    Log.InfoFormat("Tin requested for order with id={0}", orderId);
                    manualMode = true;
                }

                if (result == null)
                {
                    Log.InfoFormat("Canceled order with id={0}", orderId);
                    throw new DeviceException(-1000, TorvoNiaLocalResources.OrderCanceled);
                }
            }
            //EnabledWithInN. Запускать окошко запроса даже если режим НЕ manual
            var tinInput = false;
            string tinStr = null;
            // The TIN dialog repeats until the operator cancels or enters exactly 8 characters.
            // Any other length shows an error and asks again. Only the length is checked here.
            if (manualMode)
            {
                do
                {
                    var inputDialogSettings = new ExtendedInputDialogSettings()
                    {
                        EnableBarcode = false,
                        EnableCardSlider = false,
                        NumericInputMode = NumericInputMode.Normal,
                        TabTitleNumericString = TorvoNiaLocalResources.TinEnterName,
                        EnablePhone = false
                    };
                    var result = viewManager.ShowExtendedInputDialog(TorvoNiaLocalResources.TinEnterTitle, TorvoNiaLocalResources.TinHint, inputDialogSettings) as StringInputDialogResult;
                    if (result == null)
                    {
                        tinInput = true;
                    }
                    else
                    {
                        if (result.Result.Length == 8)
                        {
                            tinInput = true;
                            tinStr = result.Result;
                        }
                        else
                        {
                            viewManager.ShowErrorPopup(TorvoNiaLocalResources.TinLengthError);
                        }
                    }
                } while (!tinInput);
            }
            // tinInput set with no tinStr can only come from a cancelled dialog. That aborts the
            // order with the same cancel exception as the confirmation dialog.
            if (tinInput && string.IsNullOrEmpty(tinStr))
            {
                Log.InfoFormat("Tin request ends with Cancel. Canceled order with id={0}", orderId);
                throw new DeviceException(-1000, TorvoNiaLocalResources.OrderCanceled);
            }
            // Department tax types come from the device via GetStatus the first time they are
            // needed and are then kept in the shared departments field. With UseDummy, departments
            // and sessionKey are instead filled locally from a fixed status text, with a
            // single-department fallback if parsing fails, so the device is not asked.
            if (!TorvoNiaConfig.Instance.UseDummy)
            {
                if (departments == null)
                    GetStatus();
            }
            else
            {
                var r = "{\"c\":[{\"id\":3,\"name\":\"3\",\"deps\":[1]}],\"d\":[{\"id\":1,\"name\":\"1\",\"type\":1}]}";
                try
                {
                    var statusResponse = JsonConvert.DeserializeObject<DummyStatusResponse>(r);
                    departments = new Dictionary<int, int>();
                    if (statusResponse?.Departments != null)
                    {
                        foreach (var dep in statusResponse.Departments)
                        {
                            departments[dep.Id] = dep.Type;
                            Log.InfoFormat("Dummy Department id={0}, taxType={1}", dep.Id, dep.Type);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Failed to parse dummy status response: {0}", ex.Message);
                    departments = new Dictionary<int, int> { { 1, 0 } };
                }

                sessionKey = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA");
                Log.InfoFormat("Dummy session key initialized");
            }
            // The order type name may start with a department number, an optional single letter
            // and whitespace. "12A Hall" gives department 12 and extraInfo "A". "5 Hall" gives 5
            // and an empty extraInfo. A name that does not match keeps DefaultDepartment. A number
            // too large for int makes TryParse write 0 into department.
            var department = DefaultDepartment;
            var extraInfo = string.Empty;
            Guid? orderTypeId = null;
            var orderType = order.OrderType;
            if (!string.IsNullOrEmpty(orderType?.Name))
            {
                Log.InfoFormat("OrderType id={0}, name={1}", orderType.Id, orderType.Name);

                orderTypeId = orderType.Id;

                var m = Regex.Match(
                    orderType.Name,
                    @"^(?<department>\d+)(?<extraInfo>\p{L}{0,1})\s");
                var g = m.Groups["department"];
                var e = m.Groups["extraInfo"];
                if (g.Success)
                {
                    int.TryParse(g.Value, out department);
                }
                if (e.Success)
                {
                    extraInfo = e.Value;
                }
            }
            Log.InfoFormat($"UseDepartmentFromKitchenName = {TorvoNiaConfig.Instance.UseDepartmentFromKitchenName}");
            Log.InfoFormat("department={0}, extraInfo={1}", department, extraInfo);
            // The department must be known to the device. Its value becomes taxType, where 1 turns
            // on VAT calculation for stored and refunded orders. An unknown department throws
            // DeviceException.
            Trace.Assert(departments != null);
            int taxType;
            if (!departments.TryGetValue(department, out taxType))
                throw new DeviceException(TorvoNiaLocalResources.DepartmentNotFoundError, department);

            // Everything that talks to the device or the stored-order context runs under gate. A
            // disposed processor is refused before any login.
            lock (gate)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(nameof(TorvoNiaProcessor));
                }

                // Login is skipped when UseDummy is set and when no fiscal cheque is needed.
                if (needFiscalCheque && !TorvoNiaConfig.Instance.UseDummy)
                {
                    LoginIfNeeded();
                }

                Orders storedOrder;
                // Refund path. A refund that has already been registered is detected first and
                // reprinted from the stored record instead of being repeated. Otherwise the
                // original sale is found by total, order id, order type, cash and card sums and
                // prepayment id. For a normal order that sale must exist.
                if (isRefund && needFiscalCheque)
                {
                    isRefundCheque = true;
                    storedOrder = PluginHelpers.TorvoNiaContext.FindDuplicateRefundOrder(orderTotalSum, orderId, orderTypeId, isPrepay);
                    if (storedOrder != null)
                    {
                        Log.WarnFormat("Skipped duplicate sale operation for id={0}", storedOrder.Id);
                        return FillChequeAmountsForPrint(storedOrder, cashPaymentsSum, bankCardPaymentsSum, partialAmountsSum, prePaymentSums, refSum);
                    }

                    Guid? refundPrepaymentId = null;
                    if (chequeTask.PrepaymentIds.Count > 0)
                    {
                        refundPrepaymentId = chequeTask.PrepaymentIds[0];
                    }
                    storedOrder = PluginHelpers.TorvoNiaContext.FindRefundOrder(orderTotalSum, orderId, orderTypeId, cashPaymentsSum, bankCardPaymentsSum, refundPrepaymentId, isPrepay);
                    if (storedOrder == null && !isPrepay)
                    {
                        Log.ErrorFormat("Failed to process refund operation, because order with id={0} not found", orderId);
                        throw new DeviceException(TorvoNiaLocalResources.OrderNotFoundError);
                    }

                    Log.InfoFormat($"Processing refund for id={storedOrder.Id}, Fiscal Cheque Number={storedOrder.SaleFiscalNumber}, Fiscal Cheque Number={order.FiscalChequeNumbers}");
                    Trace.Assert(storedOrder.SaleDocumentNumber.HasValue);
                    // The original sale's document number is needed to ask the device for the
                    // receipt details that the refund request must echo back.
                    var receiptInfoRequest = new ReceiptInfoRequest
                    {
                        RequestNumber = GenerateRequestNumber(),
                        SaleDocumentNumber = storedOrder.SaleDocumentNumber.Value.ToString(CultureInfo.InvariantCulture),
                        RegistrationNumber = storedOrder.RegistrationNumber
                    };
                    refundDocumentNumberForRefund = storedOrder.SaleFiscalNumber;
                    var receiptInfo = GetReceiptInfo(receiptInfoRequest);
                    Trace.Assert(receiptInfo != null);

                    var refundRequest = new RefundRequest
                    {
                        RequestNumber = GenerateRequestNumber(),
                        RegistrationNumber = storedOrder.RegistrationNumber,
                        SaleDocumentNumber = storedOrder.SaleDocumentNumber.Value
                    };
                    // Marks, RRN and terminal id from the original receipt are copied only when
                    // the device reported them.
                    if (receiptInfo.EMarks != null)
                    {
                        refundRequest.EMarks = receiptInfo.EMarks;
                    }
                    if (receiptInfo.InfoRRN != null)
                    {
                        refundRequest.RefundRRN = receiptInfo.InfoRRN;
                    }
                    if (receiptInfo.TerminalId != null)
                    {
                        refundRequest.TerminalId = receiptInfo.TerminalId;
                    }

                    // Return amounts are split only for a receipt paid by both cash and card; a
                    // receipt paid by one method sends neither. Unreadable amounts parse as 0 and
                    // so count as absent. A prepayment amount of "0" is sent as null.
                    decimal refundCashSum;
                    decimal refundCardSum;
                    decimal.TryParse(receiptInfo.CashSum, NumberStyles.Any, CultureInfo.InvariantCulture, out refundCashSum);
                    decimal.TryParse(receiptInfo.CardSum, NumberStyles.Any, CultureInfo.InvariantCulture, out refundCardSum);
                    if (refundCashSum > 0 && refundCardSum > 0)
                    {
                        refundRequest.CashAmountForReturn = refundCashSum > 0 ? receiptInfo.CashSum : null;
                        refundRequest.CardAmountForReturn = refundCardSum > 0 ? receiptInfo.CardSum : null;
                    }
                    else
                    {
                        refundRequest.CashAmountForReturn = null;
                        refundRequest.CardAmountForReturn = null;
                    }
                    if (receiptInfo.Ppu != null)
                    {
                        refundRequest.PrePaymentAmountForReturn = receiptInfo.Ppu != "0" ? receiptInfo.Ppu : null;
                    }

                    // The refund response overwrites the stored record's organisation,
                    // registration, document, time and total fields. When taxType is 1, VAT is
                    // recalculated from the cheque lines: lines totalling 1200 at a VatRate of 20
                    // give 240. The refund returns without reaching the sale code.
                    var refundResponse = Refund(refundRequest);
                    PluginHelpers.TorvoNiaContext.UpdateRefundDocumentNumber(storedOrder, refundResponse.DocumentNumber);
                    storedOrder.OrgName = refundResponse.OrgName;
                    storedOrder.Address = refundResponse.Address;
                    storedOrder.Inn = refundResponse.Inn;
                    storedOrder.RegistrationNumber = refundResponse.RegistrationNumber;
                    storedOrder.RefundDocumentNumber = refundResponse.DocumentNumber;
                    storedOrder.DateTime = refundResponse.DateTime;
                    storedOrder.TotalSum = refundResponse.TotalSum;
                    storedOrder.VatSum = taxType == 1
                        ? MoneyUtils.MoneyRound(chequeSales.Sum(item => item.Sum ?? 0m) * TorvoNiaConfig.Instance.VatRate / 100, 2)
                        : 0;
                    storedOrder.PartnerTinRequested = tinInput;
                    storedOrder.PartnerTin = tinStr;
                    return FillChequeAmounts(storedOrder, cashPaymentsSum, bankCardPaymentsSum, partialAmountsSum, prePaymentSums);
                }

                // Sale path. A sale already stored for this order id, total and prepay flag is
                // reprinted rather than sent again.
                isRefundCheque = false;
                storedOrder = PluginHelpers.TorvoNiaContext.FindDuplicateSaleOrder(orderId, orderTotalSum, isPrepay);
                if (storedOrder != null)
                {
                    Log.WarnFormat("Skipped duplicate sale operation for id={0}", storedOrder.Id);
                    return FillChequeAmountsForPrint(storedOrder, cashPaymentsSum, bankCardPaymentsSum, partialAmountsSum, prePaymentSums, refSum);
                }

                // With C16CardIdTransfer, the request carries the order's external data as
                // GuestID. Mode 3 marks a prepayment request and mode 2 a normal sale. Later steps
                // test the same values, for example when choosing a separate prepayment request
                // for a refill.
                var saleRequest = !TorvoNiaConfig.Instance.C16CardIdTransfer ? new TorvoNiaSaleRequest() : new SaleRequestWithCardTransfer() {GuestID = externalDataValue};
                saleRequest.UseExtPos = useExtPos;
                saleRequest.PartialAmount = partialAmountsSum;
                saleRequest.PrePaymentAmount = prePaymentSums;
                saleRequest.Mode = isPrepay ? 3 : 2;
                saleRequest.PartnerTin = tinStr;

                var salesItemsList = new List<string>();

                foreach (var pos in chequeTask.Sales)
                {
                    if (pos.CommodityMark != null)
                    {
                        salesItemsList.Add(pos.CommodityMark.ToString().Replace(((Char)0x1D).ToString(), "\u001D"));
                        Log.InfoFormat("eMark added [CommodityMark SRC]:: " + (pos.CommodityMark) + ", [eMark]:: " + (pos.CommodityMark.ToString().Replace(((Char)0x1D).ToString(), "\\u001d")));
                    }
                }

                saleRequest.SaleMarks = salesItemsList;

                // A subcharge can be sent as a separate dish only without aggregation, and
                // aggregation is never used for prepayments.
                var useSubchargeAsDish = TorvoNiaConfig.Instance.UseSubchargeAsDish && !TorvoNiaConfig.Instance.AggregateSales;
                var aggregateSales = TorvoNiaConfig.Instance.AggregateSales && !isPrepay;

                decimal commonDiscount = 0.0m;
                var saleItemList = new List<TorvoNiaSaleItem>();

                // Phase 1: Distribute order-level discounts/subcharges to individual items
                var distributedDiscountsByPhase = new Dictionary<Guid, decimal>();
                var distributedSubchargeByPhase = new Dictionary<Guid, decimal>();

                // Builds one SaleItemData per cheque line; prepay runs send no lines. fiscalSum is
                // the line sum minus its non-fiscal share, while FullItemSum keeps the whole sum.
                // Quantities are rounded to 3 decimals. With aggregation on, lines left with no
                // positive fiscal sum are dropped after this step.
                var saleItemsData = isPrepay ? new List<SaleItemData>() : chequeSales
                        .Select(saleItem =>
                        {
                            var fiscalSum = saleItem.Sum.GetValueOrDefault() - saleItem.DistributedNonFiscalPaymentSum;
                            var fullItemSum = saleItem.Sum.GetValueOrDefault();
                            var saleDepartment = department;
                            var saleExtraInfo = extraInfo;
                            var itemAmount = MoneyUtils.MoneyRound(saleItem.Amount.GetValueOrDefault(), 3);
                            var saleAdgCode = GetAdgCode(saleItem, saleExtraInfo);
                            // With UseDepartmentFromKitchenName, the cooking place name is parsed
                            // with the same pattern as the order type and overrides the department
                            // and letter for this line only. When the name matches without a
                            // letter, the optional group still succeeds with an empty value. The
                            // line's ADG and product codes are then taken with an empty letter.
                            if (TorvoNiaConfig.Instance.UseDepartmentFromKitchenName)
                            {
                                Log.InfoFormat($"UseDepartmentFromKitchenName = {TorvoNiaConfig.Instance.UseDepartmentFromKitchenName}, Kitchen Name = {saleItem.CookingPlaceName}");
                                var m = Regex.Match(
                                    saleItem.CookingPlaceName,
                                    @"^(?<department>\d+)(?<extraInfo>\p{L}{0,1})\s");
                                var g = m.Groups["department"];
                                if (g.Success)
                                {
                                    int.TryParse(g.Value, out saleDepartment);
                                }

                                var e = m.Groups["extraInfo"];
                                if (e.Success)
                                {
                                    saleAdgCode = GetAdgCode(saleItem, e.Value);
                                    saleExtraInfo = e.Value;
                                }
                                Log.InfoFormat($"department = {saleDepartment}, extraInfo = {saleExtraInfo}, saleAdgCode = {saleAdgCode}");
                            }
                            var fullName = saleItem.Name.ToString();
                            Log.InfoFormat($"Processing sale item: name={saleItem.Name}, fullName={fullName}, code={saleItem.Code}, " +
                                $"department={saleDepartment}, price={saleItem.Price.GetValueOrDefault()}, " +
                                $"amount={itemAmount}, sum={saleItem.Sum.GetValueOrDefault()}, " +
                                $"isServiceItem={saleItem.IsServiceItem}");
                            var productCode = GetProdCode(saleItem, saleExtraInfo);
                            var basePrice = saleItem.Price.GetValueOrDefault();
                            var kkmItemPrice = basePrice;
                            var distributedDiscount = 0m;
                            var distributedSubcharge = 0m;
                            var discount = 0m;
                            var subcharge = 0m;

                            // Discounts come from the order's applied discounts keyed by this
                            // line's OrderItemId. Positive values are discounts, negative ones are
                            // subcharges by their absolute value, and zero is ignored. Service and
                            // product lines follow the same rule, and both record what they placed
                            // for Phase 2.
                            if (saleItem.IsServiceItem)
                            {
                                foreach (var appliedDiscountItem in order.AppliedDiscounts)
                                {
                                    if (appliedDiscountItem.DiscountSumByOrderItemId.TryGetValue(saleItem.OrderItemId, out var distributedToService))
                                    {
                                        var discountName = appliedDiscountItem.Discount.DiscountType != null ? appliedDiscountItem.Discount.DiscountType.Name : "(null)";
                                        Log.Info($"[Phase 1-Service] Applied discount (service) discountName={discountName}, sum={distributedToService}, itemId={saleItem.OrderItemId}");

                                        if (distributedToService > 0)
                                        {
                                            distributedDiscount += distributedToService;
                                            discount += distributedToService;
                                            if (!distributedDiscountsByPhase.ContainsKey(saleItem.OrderItemId))
                                                distributedDiscountsByPhase[saleItem.OrderItemId] = 0m;
                                            distributedDiscountsByPhase[saleItem.OrderItemId] += distributedToService;
                                        }
                                        else if (distributedToService < 0)
                                        {
                                            var absValue = Math.Abs(distributedToService);
                                            distributedSubcharge += absValue;
                                            subcharge += absValue;
                                            if (!distributedSubchargeByPhase.ContainsKey(saleItem.OrderItemId))
                                                distributedSubchargeByPhase[saleItem.OrderItemId] = 0m;
                                            distributedSubchargeByPhase[saleItem.OrderItemId] += absValue;
                                        }
                                    }
                                }
                                Log.InfoFormat($"Service adjustments: orderItemId={saleItem.OrderItemId}, " +
                                    $"name={saleItem.Name}, discount={discount}, subcharge={subcharge}, " +
                                    $"sum={saleItem.Sum.GetValueOrDefault()}, fiscal sum after non-fiscal dist.={fiscalSum}");
                                kkmItemPrice = basePrice;
                            }
                            else
                            {
                                foreach (var appliedDiscountItem in order.AppliedDiscounts)
                                {
                                    if (appliedDiscountItem.DiscountSumByOrderItemId.TryGetValue(saleItem.OrderItemId, out var distributedToItem))
                                    {
                                        var discountName = appliedDiscountItem.Discount.DiscountType != null ? appliedDiscountItem.Discount.DiscountType.Name : "(null)";
                                        Log.Info($"[Phase 1-Product] Applied discount discountName={discountName}, sum={distributedToItem}, itemId={saleItem.OrderItemId}");

                                        if (distributedToItem > 0)
                                        {
                                            // DiscountSum (скидка) — положительное число
                                            distributedDiscount += distributedToItem;
                                            discount += distributedToItem;
                                            // Track discount by OrderItemId for Phase 2 checking
                                            if (!distributedDiscountsByPhase.ContainsKey(saleItem.OrderItemId))
                                                distributedDiscountsByPhase[saleItem.OrderItemId] = 0m;
                                            distributedDiscountsByPhase[saleItem.OrderItemId] += distributedToItem;
                                        }
                                        else if (distributedToItem < 0)
                                        {
                                            // DiscountSum (наценка) - отрицательное число, берём модуль
                                            var absValue = Math.Abs(distributedToItem);
                                            distributedSubcharge += absValue;
                                            subcharge += absValue;
                                            // Track subcharge by OrderItemId for Phase 2 checking
                                            if (!distributedSubchargeByPhase.ContainsKey(saleItem.OrderItemId))
                                                distributedSubchargeByPhase[saleItem.OrderItemId] = 0m;
                                            distributedSubchargeByPhase[saleItem.OrderItemId] += absValue;
                                        }
                                    }
                                }
                            }

                            // Net out discount and subcharge when both are present (unless using subcharge as dish)
                            if (discount > 0 && subcharge > 0)
                            {
                                if (!useSubchargeAsDish)
                                {
                                    var lineDiscount = discount;
                                    var lineSubcharge = subcharge;
                                    if (lineSubcharge > lineDiscount)
                                    {
                                        // Оставляем только чарж
                                        subcharge = MoneyUtils.MoneyRound(lineSubcharge - lineDiscount, 2);
                                        discount = 0;
                                        Log.Info($"Net adjustment for item {saleItem.OrderItemId}: subcharge {lineSubcharge} - discount {lineDiscount} => subcharge {subcharge}");
                                    }
                                    else
                                    {
                                        // Оставляем только дискаунт
                                        discount = MoneyUtils.MoneyRound(lineDiscount - lineSubcharge, 2);
                                        subcharge = 0;
                                        Log.Info($"Net adjustment for item {saleItem.OrderItemId}: discount {lineDiscount} - subcharge {lineSubcharge} => discount {discount}");
                                    }
                                }
                                else
                                {
                                    // With SubchargeAsDish mode, keep them separate (they will be sent as a separate dish)
                                    Log.Info($"SubchargeAsDish mode: keeping discount={discount} and subcharge={subcharge} separate for item {saleItem.OrderItemId}");
                                }
                            }

                            // Ensure no negative values after netting
                            if (discount < 0)
                            {
                                discount = 0;
                            }
                            if (subcharge < 0)
                            {
                                subcharge = 0;
                            }

                            // Without a subcharge dish, the subcharge is folded into the unit
                            // price: 10 spread over 4 units adds 2.50. Amount is positive on every
                            // cheque line, so the division is defined.
                            if (!useSubchargeAsDish)
                            {
                                var kkmItemSubcharge = MoneyUtils.MoneyRound(subcharge / saleItem.Amount.GetValueOrDefault(), 2);
                                kkmItemPrice = kkmItemPrice + kkmItemSubcharge;
                            }
                            // When discounts are not to be sent to the device, the per-unit
                            // discount is taken off the price and the discount is cleared.
                            // Rounding per unit can shift the line total: a discount of 7 over 3
                            // units lowers the price by 2.33, which is 6.99 in all.
                            if (!TorvoNiaConfig.Instance.UseDiscountInKkm)
                            {
                                var kkmItemDiscount = MoneyUtils.MoneyRound(discount / saleItem.Amount.GetValueOrDefault(), 2);
                                kkmItemPrice = kkmItemPrice - kkmItemDiscount;
                                discount = 0;
                            }

                            return new SaleItemData
                            {
                                Source = saleItem,
                                FiscalSum = fiscalSum,
                                FullItemSum = fullItemSum,
                                SaleDepartment = saleDepartment,
                                ItemAmount = itemAmount,
                                SaleAdgCode = saleAdgCode,
                                ProductCode = productCode,
                                BasePrice = basePrice,
                                KkmItemPrice = kkmItemPrice,
                                OrderItemDiscountSum = discount,
                                OrderItemSubchargeSum = subcharge,
                                IsSubchargeDish = false
                            };
                        })
                        .Where(x => !aggregateSales || x.FiscalSum > 0.0m)
                        .ToList();

                // Phase 2: Check for undistributed discounts/subcharges (applicable to ALL items including services)
                Log.Info($"[Phase 2] Checking undistributed discounts/subcharges");
                // Phase 2 totals every applied discount and subcharge per OrderItemId and compares
                // each total with what Phase 1 placed. Differences above 0.01 are collected as
                // amounts only, without their item ids. An OrderItemId with no cheque line, such
                // as one whose line was filtered out, is counted in full.
                var undistributedDiscountsByOrderItemId = new List<decimal>();
                var undistributedSubchargeByOrderItemId = new List<decimal>();

                // Track per OrderItemId which discounts/subcharges were applied in full aggregation
                var fullyAppliedDiscountByOrderItemId = new Dictionary<Guid, decimal>();
                var fullyAppliedSubchargeByOrderItemId = new Dictionary<Guid, decimal>();

                // Parse applied discounts manually: положительные → DiscountSum, отрицательные → SurchargeSum
                foreach (var appliedDiscountItem in order.AppliedDiscounts)
                {
                    foreach (var kvp in appliedDiscountItem.DiscountSumByOrderItemId)
                    {
                        var itemId = kvp.Key;
                        var amount = kvp.Value;

                        if (amount > 0)
                        {
                            // Положительное значение = скидка
                            if (!fullyAppliedDiscountByOrderItemId.ContainsKey(itemId))
                                fullyAppliedDiscountByOrderItemId[itemId] = 0m;
                            fullyAppliedDiscountByOrderItemId[itemId] += amount;
                        }
                        else if (amount < 0)
                        {
                            // Отрицательное значение = чарж (берём модуль)
                            if (!fullyAppliedSubchargeByOrderItemId.ContainsKey(itemId))
                                fullyAppliedSubchargeByOrderItemId[itemId] = 0m;
                            fullyAppliedSubchargeByOrderItemId[itemId] += Math.Abs(amount);
                        }
                    }
                }

                // Check if total applied matches total distributed for any OrderItemId
                // Discounts
                foreach (var kvp in fullyAppliedDiscountByOrderItemId)
                {
                    var itemId = kvp.Key;
                    var totalAppliedForItem = kvp.Value;

                    // An item is examined when Phase 1 placed nothing for it or missed by 0.01 or
                    // more. Only a gap above 0.01 is collected, so a gap of exactly 0.01 is
                    // ignored. Subcharges below follow the same rule.
                    if (!distributedDiscountsByPhase.ContainsKey(itemId) ||
                        Math.Abs(distributedDiscountsByPhase[itemId] - totalAppliedForItem) >= 0.01m)
                    {
                        var distributedForItem = distributedDiscountsByPhase.TryGetValue(itemId, out var tmp) ? tmp : 0m;
                        var undistributedForItem = totalAppliedForItem - distributedForItem;
                        if (Math.Abs(undistributedForItem) > 0.01m)
                        {
                            Log.WarnFormat($"[Phase 2] Undistributed discount found: itemId={itemId}, expectedTotal={totalAppliedForItem}, distributed={distributedForItem}, undistributed={undistributedForItem}. Will assign to service items.");
                            undistributedDiscountsByOrderItemId.Add(undistributedForItem);
                        }
                    }
                }
                // Subcharges
                foreach (var kvp in fullyAppliedSubchargeByOrderItemId)
                {
                    var itemId = kvp.Key;
                    var totalAppliedForItem = kvp.Value;
                    if (!distributedSubchargeByPhase.ContainsKey(itemId) ||
                        Math.Abs(distributedSubchargeByPhase[itemId] - totalAppliedForItem) >= 0.01m)
                    {
                        var distributedForItem = distributedSubchargeByPhase.TryGetValue(itemId, out var tmp) ? tmp : 0m;
                        var undistributedForItem = totalAppliedForItem - distributedForItem;
                        if (Math.Abs(undistributedForItem) > 0.01m)
                        {
                            Log.WarnFormat($"[Phase 2] Undistributed subcharge found: itemId={itemId}, expectedTotal={totalAppliedForItem}, distributed={distributedForItem}, undistributed={undistributedForItem}. Will assign to service items.");
                            undistributedSubchargeByOrderItemId.Add(undistributedForItem);
                        }
                    }
                }

                // Phase 3: Assign undistributed amounts to service items (applicable to ALL scenarios)
                if ((undistributedDiscountsByOrderItemId.Count > 0 || undistributedSubchargeByOrderItemId.Count > 0) &&
                    saleItemsData.Any(x => x.Source?.IsServiceItem == true))
                {
                    // Phase 3 puts every collected discount and subcharge onto the first service
                    // line, if the cheque has one; without a service line the amounts are not
                    // placed. For collected discounts of 10 and 5 and service lines A and B, A's
                    // discount grows by 15. This runs after the per-line folding, so an added
                    // discount stays a separate discount even when UseDiscountInKkm is off.
                    var serviceItemsWithUndistribution = saleItemsData.Where(x => x.Source?.IsServiceItem == true).ToList();
                    if (serviceItemsWithUndistribution.Count > 0)
                    {
                        var totalUndistributedDiscounts = undistributedDiscountsByOrderItemId.Sum();
                        var totalUndistributedSubcharges = undistributedSubchargeByOrderItemId.Sum();

                        Log.InfoFormat($"[Phase 3] Distributing undistributed amounts to {serviceItemsWithUndistribution.Count} service items. " +
                                      $"Total discount to distribute: {totalUndistributedDiscounts}, Total subcharge to distribute: {totalUndistributedSubcharges}");

                        // Assign total undistributed to first service item
                        var firstServiceData = serviceItemsWithUndistribution.First();

                        firstServiceData.OrderItemDiscountSum += totalUndistributedDiscounts;
                        firstServiceData.OrderItemSubchargeSum += totalUndistributedSubcharges;

                        Log.InfoFormat($"[Phase 3] Assigned {totalUndistributedDiscounts} discount and {totalUndistributedSubcharges} subcharge to " +
                                      $"service '{firstServiceData.Source?.Name}'");
                    }
                }


                // Recompute subchargeAsDish with full data
                if (useSubchargeAsDish)
                {
                    // The subcharge total is rebuilt from the lines so that Phase 3 additions are
                    // included.
                    subchargeSum = 0m;
                    foreach (var itemData in saleItemsData)
                    {
                        Log.InfoFormat("Item {0}: OrderItemSubchargeSum={1}",
                            itemData.Source?.Name ?? "Unknown",
                            itemData.OrderItemSubchargeSum);
                        subchargeSum += itemData.OrderItemSubchargeSum;
                    }
                    Log.InfoFormat("Total subcharge calculated: {0}", subchargeSum);
                }

                if (useSubchargeAsDish && subchargeSum > 0 && !isPrepay)
                {
                    // The total subcharge is sent as one extra line of quantity 1, priced at that
                    // total, with the configured code, ADG code, name and unit. IsSubchargeDish
                    // marks the line so later steps do not read its null Source.
                    var subchargeItemData = new SaleItemData
                    {
                        Source = null,
                        FiscalSum = subchargeSum,
                        FullItemSum = subchargeSum,
                        SaleDepartment = department,
                        ItemAmount = 1m,
                        SaleAdgCode = TorvoNiaConfig.Instance.SubchargeAsDishAdgCode,
                        ProductCode = TorvoNiaConfig.Instance.SubchargeAsDishCode,
                        BasePrice = subchargeSum,
                        KkmItemPrice = subchargeSum,
                        OrderItemDiscountSum = 0,
                        OrderItemSubchargeSum = 0,
                        IsSubchargeDish = true
                    };
                    saleItemsData.Add(subchargeItemData);
                    Log.InfoFormat("Added subchargeAsDish to saleItemsData: price={0}", subchargeSum);
                }

                // Aggregation sends a single configured line that carries the whole fiscal sum,
                // with the discount added back into its price. Fiscal sums of 800 and 200 with
                // discounts totalling 50 give a price of 1050 and a discount of 50, net 1000.
                if (aggregateSales && saleItemsData.Count > 0)
                {
                    var aggregateSum = saleItemsData.Sum(x => x.FiscalSum);
                    var aggregateDiscount = saleItemsData.Sum(x => x.OrderItemDiscountSum);

                    saleItemsTotal = aggregateSum;
                    commonDiscount = aggregateDiscount;
                    saleRequest.SaleItems = new[]
                    {
                        new TorvoNiaSaleItem
                        {
                            Price = saleItemsTotal + commonDiscount,
                            Quantity = 1,
                            Department = department,
                            Name = TorvoNiaConfig.Instance.AggregateSaleName,
                            AdgCode = TorvoNiaConfig.Instance.AggregateSaleAdg.TrimEnd(),
                            Code = TorvoNiaConfig.Instance.AggregateSaleCode,
                            Unit = TorvoNiaConfig.Instance.AggregateSaleUnit,
                            Discount = commonDiscount,
                            DiscountType = commonDiscount != 0 ? AmountDiscountType : (decimal?)null
                        }
                    };
                }
                else
                {
                    // Per-line path: each line's gross, discount and final total are worked out,
                    // then summed into saleItemsTotal and commonDiscount.
                    saleItemsTotal = 0m;
                    var torvoNiaSaleItems = new List<TorvoNiaSaleItem>();

                    // Calculate sum for each item
                    foreach (var itemData in saleItemsData)
                    {
                        var discountForItem = itemData.OrderItemDiscountSum;
                        var amount = itemData.ItemAmount;
                        var price = itemData.KkmItemPrice;
                        var itemGrossSum = MoneyUtils.MoneyRound(price * amount, 2);
                        // A quantity such as 0.7 counts as fractional; only such lines get the
                        // price reconciliation below.
                        var isFractionalAmount = amount != Math.Truncate(amount);

                        // The expected line total starts from the full line sum, before the
                        // non-fiscal share is taken off. In subcharge-dish mode the line's
                        // subcharge is removed, because the dish line carries it.
                        var itemSum = itemData.FullItemSum;

                        // Subcharge is sent as a separate dish
                        if (useSubchargeAsDish)
                        {
                            itemSum -= itemData.OrderItemSubchargeSum;
                        }

                        var itemSumForTotal = itemSum + discountForItem;

                        // Rounding reconciliation for fractional quantity items
                        if (isFractionalAmount && !itemData.IsSubchargeDish && amount != 0 && itemSumForTotal > 0 &&
                            Math.Abs(itemGrossSum - discountForItem - itemSum) > 0.01m)
                        {
                            // A fractional line whose rounded gross minus discount misses the
                            // expected total by more than 0.01 gets its price recomputed from the
                            // expected total. With quantity 0.7, price 14.29 and an expected
                            // 10.50, the gross is 10.00 and the corrected price is 10.50 / 0.7 =
                            // 15.00. The correction is used only if it stays within
                            // MaxReasonablePriceAdjustmentRatio of the base price; otherwise a
                            // warning is logged and the price is kept.
                            var correctedPrice = MoneyUtils.MoneyRound(itemSumForTotal / amount, 2);
                            var maxPrice = itemData.BasePrice * (1 + MaxReasonablePriceAdjustmentRatio);
                            var minPrice = itemData.BasePrice * (1 - MaxReasonablePriceAdjustmentRatio);
                            if (correctedPrice >= minPrice && correctedPrice <= maxPrice)
                            {
                                Log.InfoFormat("Phase 3a - Rounding reconciliation for '{0}': basePrice={1}, correctedPrice={2}, qty={3}, expectedItemTotal={4}, subcharge={5}, discount={6}",
                                    itemData.Source?.Name ?? "SubchargeDish", price, correctedPrice, amount, itemSum, (useSubchargeAsDish ? itemData.OrderItemSubchargeSum : 0), discountForItem);
                                price = correctedPrice;
                                itemGrossSum = MoneyUtils.MoneyRound(price * amount, 2);
                            }
                            else
                            {
                                Log.WarnFormat("Phase 3a - Required price {0} for item '{1}' is outside reasonable range [{2}, {3}] of base price {4}. Skipping automatic correction (expectedItemTotal={5}, currentGross={6}, discount={7}).",
                                    correctedPrice, itemData.Source?.Name ?? "SubchargeDish", minPrice, maxPrice, itemData.BasePrice, itemSum, itemGrossSum, discountForItem);
                            }
                        }

                        // Корректируем дисконт таким образом, чтобы сумма позиции была не меньше 0.01
                        var maxApplicableDiscount = Math.Max(0m, itemGrossSum - 0.01m);

                        // Если дисконт превышает доступное, ограничиваем его
                        if (discountForItem > maxApplicableDiscount)
                        {
                            Log.WarnFormat($"Item '{itemData.Source?.Name ?? "SubchargeDish"}': discount {discountForItem} would make final sum <= 0. Max allowed discount is {maxApplicableDiscount}. Clamping.");
                            discountForItem = maxApplicableDiscount;
                        }

                        var finalTotal = itemGrossSum - discountForItem;
                        if (finalTotal < 0.01m)
                        {
                            Log.ErrorFormat($"Item '{itemData.Source?.Name ?? "SubchargeDish"}': total sum is {finalTotal}. Adjusting to 0.01.");
                            finalTotal = 0.01m;
                            discountForItem = itemGrossSum - 0.01m;
                        }

                        saleItemsTotal += finalTotal;
                        commonDiscount += discountForItem;

                        // Names are stripped of every character that is not whitespace, a word
                        // character, punctuation, basic Latin, Armenian or Cyrillic, with a 1.5
                        // second regex timeout. The subcharge dish takes its name and unit from
                        // configuration because it has no Source.
                        var torvoNiaSaleItem = new TorvoNiaSaleItem
                        {
                            Department = itemData.SaleDepartment,
                            Quantity = itemData.ItemAmount,
                            Price = price,
                            Discount = discountForItem > 0 ? discountForItem : (decimal?)null,
                            DiscountType = discountForItem > 0 ? AmountDiscountType : (int?)null,
                            Code = itemData.ProductCode,
                            Name = itemData.IsSubchargeDish
                                ? TorvoNiaConfig.Instance.SubchargeAsDishName
                                : Regex.Replace(itemData.Source.Name, @"[^\s\w\p{P}\p{IsBasicLatin}\p{IsArmenian}\p{IsCyrillic}]", "", RegexOptions.None, TimeSpan.FromSeconds(1.5)),
                            Unit = itemData.IsSubchargeDish
                                ? TorvoNiaConfig.Instance.SubchargeAsDishUnit
                                : itemData.Source.UnitName,
                            AdgCode = itemData.SaleAdgCode.TrimEnd()
                        };
                        torvoNiaSaleItems.Add(torvoNiaSaleItem);
                        Log.InfoFormat($"Phase 3 - Item: name={torvoNiaSaleItem.Name}, price={torvoNiaSaleItem.Price}, qty={torvoNiaSaleItem.Quantity}, itemGrossSum={itemGrossSum}, orderDiscount={discountForItem}, itemTotalSum={finalTotal}");
                    }

                    // The receipt should total what is paid fiscally plus any prepayments.
                    var targetTotal = fiscalPaymentsSumNew + (prePaymentSums != 0 ? prePaymentSums : 0);

                    var kkmTotalItemsSum = saleItemsTotal;

                    // Phase 4: Normalize for nonFiscalPaymentsSumNew
                    var maxApplicableAmount = Math.Max(0m, saleItemsTotal - torvoNiaSaleItems.Count * 0.01m);
                    if (nonFiscalPaymentsSum > maxApplicableAmount)
                    {
                        targetTotal = Math.Max(targetTotal, torvoNiaSaleItems.Count * 0.01m);
                        Log.WarnFormat("Phase 4: NonFiscal amount ({0}) exceeds max applicable ({1}). Capping targetTotal to {2}",
                            nonFiscalPaymentsSum, maxApplicableAmount, targetTotal);
                    }

                    // Reconcile: если kkmTotalItemsSum отличается от targetTotal больше чем на 0.01, добавляем дискаунт к позициям
                    if (Math.Abs(kkmTotalItemsSum - targetTotal) > 0.01m && torvoNiaSaleItems.Count > 0 && nonFiscalPaymentsSum > 0)
                    {
                        var diff = kkmTotalItemsSum - targetTotal;
                        Log.InfoFormat("Phase 4 Reconcile: currentTotal={0}, targetTotal={1}, diff={2}, nonFiscalPaymentsSumNew={3}", kkmTotalItemsSum, targetTotal, diff, nonFiscalPaymentsSum);

                        // Each line's gross is recomputed from its final price and quantity, so
                        // any Phase 3a price correction is reflected in the ratio.
                        var currentGrossSum = torvoNiaSaleItems.Sum(item => MoneyUtils.MoneyRound(item.Price * item.Quantity, 2));
                        var safeDiff = Math.Min(diff, nonFiscalPaymentsSum);

                        if (currentGrossSum > 0 && safeDiff > 0)
                        {
                            var ratio = safeDiff / currentGrossSum;
                            var remainingAdjustment = safeDiff;

                            for (int i = 0; i < torvoNiaSaleItems.Count; i++)
                            {
                                var item = torvoNiaSaleItems[i];
                                var itemGrossSum = MoneyUtils.MoneyRound(item.Price * item.Quantity, 2);
                                var currentDiscount = item.Discount ?? 0m;
                                decimal itemAdjustment = (i == torvoNiaSaleItems.Count - 1)
                                    ? remainingAdjustment
                                    : MoneyUtils.MoneyRound(itemGrossSum * ratio, 2);

                                var requestedDiscount = currentDiscount + itemAdjustment;
                                var maxAllowedDiscount = Math.Max(0m, itemGrossSum - 0.01m);

                                if (requestedDiscount > maxAllowedDiscount)
                                {
                                    Log.WarnFormat($"Item '{item.Name}': adjusted discount {requestedDiscount} exceeds max {maxAllowedDiscount}. Clamping.");
                                    requestedDiscount = maxAllowedDiscount;
                                    itemAdjustment = requestedDiscount - currentDiscount;
                                }

                                remainingAdjustment -= itemAdjustment;
                                item.Discount = requestedDiscount > 0 ? requestedDiscount : (decimal?)null;
                                if (requestedDiscount > 0)
                                    item.DiscountType = AmountDiscountType;
                            }

                            // Recalculate saleItemsTotal after reconcile
                            saleItemsTotal = torvoNiaSaleItems.Sum(item =>
                                MoneyUtils.MoneyRound(item.Price * item.Quantity, 2) - (item.Discount ?? 0m));

                            Log.InfoFormat("Phase 4 - Reconciled: kkmTotalItemsSum={0}, targetTotal={1}", saleItemsTotal, targetTotal);
                        }
                    }
                    else
                    {
                        Log.InfoFormat("Phase 4 - No reconciliation needed: currentTotal={0}, targetTotal={1}", kkmTotalItemsSum, targetTotal);
                    }

                    saleRequest.SaleItems = torvoNiaSaleItems.ToArray();
                    Log.InfoFormat("Phase 3 Summary AFTER reconcile: kkmTotalItemsSum={0}, kkmTotalDiscountSum={1}", saleItemsTotal, commonDiscount);
                }

                // A negative prepayment is sent as 0.
                if (saleRequest.PrePaymentAmount < 0)
                {
                    Log.WarnFormat("PrePaymentAmount is negative ({0}). Resetting to 0.", saleRequest.PrePaymentAmount);
                    saleRequest.PrePaymentAmount = 0m;
                }

                // VAT on a sale is computed from the fiscal payment total rather than from the
                // lines, and only when taxType is 1.
                var vatSum = taxType == 1
                    ? MoneyUtils.MoneyRound(fiscalPaymentsSumNew * TorvoNiaConfig.Instance.VatRate / 100, 2)
                    : 0;

                // PaidAmount is the cash as tendered, change included. 1200 tendered with 200
                // change gives paidAmountAfterChange 1000 and PaidAmount 1200. Card is sent as
                // paid.
                var paidAmountAfterChange = cashPaymentsSum - changeSum;
                var paidAmountCard = bankCardPaymentsSum;
                Log.Info($"kkmTotalItemsSum={saleItemsTotal}, " +
                    $"fiscalPaymentsSumNew={fiscalPaymentsSumNew}, prePaymentSums={prePaymentSums}, " +
                    $"nonFiscalPaymentsSumNew = {nonFiscalPaymentsSum}, " +
                    $"paidAmountAfterChange={paidAmountAfterChange}, changeSum={changeSum}, paidAmountCard={paidAmountCard}");

                saleRequest.PaidAmount = paidAmountAfterChange + changeSum;
                saleRequest.PaidAmountCard = paidAmountCard;

                // Финальная проверка: сумма позиций чека и сумма оплат должны совпадать
                var itemsToSum = saleRequest.SaleItems ?? saleItemList.ToArray();
                var itemsTotal = itemsToSum.Sum(positionSum => MoneyUtils.MoneyRound(positionSum.Price * positionSum.Quantity, 2) - (positionSum.Discount ?? 0));
                var partial = saleRequest.PartialAmount;
                var paid = saleRequest.PaidAmount + saleRequest.PaidAmountCard;
                var prepayment = saleRequest.PrePaymentAmount;
                var paymentsTotal = partial + paid + prepayment;

                var sumInDenominationMoneyMultiplier = currencySettings.MinimumDenomination;

                // Prepayment requests only check that the payments are positive, because a
                // prepayment carries no sale lines.
                bool isPrepaymentSaleOrRefund = saleRequest.Mode == 3 || isPrepay;

                if (isPrepaymentSaleOrRefund)
                {
                    if (paymentsTotal <= 0m)
                    {
                        Log.Error($"Pre-flight validation failed for prepayment: paymentsTotal={paymentsTotal}. Aborting send.");
                    }

                    Log.Info($"Pre-flight prepayment validation passed: itemsTotal={itemsTotal}, paymentsTotal={paymentsTotal} (mode={saleRequest.Mode}).");
                }
                else if (Math.Abs(itemsTotal - paymentsTotal) > sumInDenominationMoneyMultiplier)
                {
                    Log.Error($"Pre-flight validation failed: itemsTotal={itemsTotal}, paymentsTotal={paymentsTotal}, tolerance={sumInDenominationMoneyMultiplier}. Aborting send.");
                }

                if (needFiscalCheque)
                {
                    // The relogin decision uses the current request counter. After a relogin the
                    // counter restarts at 0, also when UseDummy is set and the login itself is
                    // skipped.
                    var lastResetId = requestNumber;
                    if (NeedRelogin(lastResetId))
                    {
                        Log.InfoFormat("Need to Relogin");

                        if (!TorvoNiaConfig.Instance.UseDummy)
                        {
                            ForceLogout();
                            sessionKey = null;
                            LoginIfNeeded();
                        }
                        requestNumber = 0;
                    }

                    TorvoNiaSaleResponse response;

                    // A kept refill is registered apart from the plain sale amounts only on normal
                    // sales. A mode 3 request is sent as it stands.
                    if (refSum != 0 && saleRequest.Mode != 3)
                    {
                        // With ExtraPrepayment the refill stays in the same request and is taken
                        // from cash first, then from card. Cash 200, card 500 and refSum 300 leave
                        // cash 0 and card 400, with an extra prepayment of 200 cash and 100 card.
                        // A refill larger than both is logged as uncovered. The extra part uses
                        // the first line's department.
                        if (TorvoNiaConfig.Instance.ExtraPrepayment)
                        {
                            decimal extraPrepaymentCash = 0;
                            decimal extraPrepaymentCard = 0;
                            if (saleRequest.PaidAmount >= refSum)
                            {
                                saleRequest.PaidAmount = saleRequest.PaidAmount - refSum;
                                extraPrepaymentCash = refSum;
                            }
                            else
                            {
                                extraPrepaymentCash = saleRequest.PaidAmount;
                                saleRequest.PaidAmount = 0.00m;
                                var remainingExtraPrepayment = refSum - extraPrepaymentCash;

                                if (remainingExtraPrepayment > 0.00m)
                                {
                                    // Remaining prepayment from PaidAmountCard
                                    extraPrepaymentCard = Math.Min(saleRequest.PaidAmountCard, remainingExtraPrepayment);
                                    saleRequest.PaidAmountCard -= extraPrepaymentCard;

                                    var uncoveredPrepayment = remainingExtraPrepayment - extraPrepaymentCard;
                                    if (uncoveredPrepayment > 0.00m)
                                    {
                                        Log.WarnFormat("ExtraPrepayment amount is not fully covered by fiscal payments. refSum={0}, uncovered={1}", refSum, uncoveredPrepayment);
                                    }
                                }
                            }

                            var extraPrepaymentHelperDep = (saleRequest.SaleItems != null && saleRequest.SaleItems.Length > 0)
                                ? saleRequest.SaleItems[0].Department
                                : department;
                            saleRequest.ExtraPrepayment = new TorvoNiaExtraPrepayment() {Card = extraPrepaymentCard, Department = extraPrepaymentHelperDep, Cash = extraPrepaymentCash};
                            saleRequest.RequestNumber = GenerateRequestNumber();
                            Log.InfoFormat($"saleRequest::ExtraPrepayment cash={extraPrepaymentCash}, card={extraPrepaymentCard}, dep={extraPrepaymentHelperDep}");
                            Log.InfoFormat($"seq(saleRequest)={saleRequest.RequestNumber}");
                            response = Sale(saleRequest);
                        }
                        else
                        {
                            // Otherwise the refill is sent first as a separate mode 3 request with
                            // its own request number, and the main sale follows. With cash 100,
                            // card 500 and refSum 300, cash is short, so card drops to 200 and the
                            // prepayment is 300 by card. With card 200 instead, the prepayment
                            // takes cash 100 and card 200, leaving the sale with 0 in both.
                            var preSaleRequest = !TorvoNiaConfig.Instance.C16CardIdTransfer ? new TorvoNiaSaleRequest() : new SaleRequestWithCardTransfer() {GuestID = externalDataValue};
                            preSaleRequest.RequestNumber = GenerateRequestNumber();
                            preSaleRequest.UseExtPos = useExtPos;
                            preSaleRequest.PartialAmount = 0m;
                            preSaleRequest.PrePaymentAmount = 0m;
                            preSaleRequest.Mode = 3;
                            preSaleRequest.PartnerTin = tinStr;
                            if (saleRequest.PaidAmount >= refSum)
                            {
                                saleRequest.PaidAmount = saleRequest.PaidAmount - refSum;
                                preSaleRequest.PaidAmount = refSum;
                                preSaleRequest.PaidAmountCard = 0.00m;
                            }
                            else
                            {
                                if (saleRequest.PaidAmountCard >= refSum)
                                {
                                    saleRequest.PaidAmountCard = saleRequest.PaidAmountCard - refSum;
                                    preSaleRequest.PaidAmount = 0.00m;
                                }
                                else
                                {
                                    // the refill takes all the cash and the rest from the card
                                    preSaleRequest.PaidAmount = saleRequest.PaidAmount;
                                    saleRequest.PaidAmountCard = saleRequest.PaidAmountCard - (refSum - saleRequest.PaidAmount);
                                    saleRequest.PaidAmount = 0.00m;
                                }
                                preSaleRequest.PaidAmountCard = refSum - preSaleRequest.PaidAmount;
                            }
                            Log.InfoFormat($"saleRequest::Prepaid = {refSum}");
                            Log.InfoFormat($"seq(saleRequestPrepaid)={preSaleRequest.RequestNumber}");
                            Sale(preSaleRequest);

                            saleRequest.RequestNumber = GenerateRequestNumber();
                            Log.InfoFormat($"seq(saleRequest)={saleRequest.RequestNumber}");
                            response = Sale(saleRequest);
                        }
                    }
                    else
                    {
                        // Without a refill, the sale request gets a fresh request number and is
                        // sent once.
                        saleRequest.RequestNumber = GenerateRequestNumber();
                        Log.InfoFormat($"seq(saleRequest)={saleRequest.RequestNumber}");
                        response = Sale(saleRequest);
                    }

                    // The fiscal response is stored with the order, its sums, change and VAT, and
                    // the task's first prepayment id. Later duplicate and refund lookups find the
                    // sale through this record.
                    Guid? prepaymentId = null;
                    if (chequeTask.PrepaymentIds.Count > 0)
                    {
                        prepaymentId = chequeTask.PrepaymentIds[0];
                    }
                    storedOrder = PluginHelpers.TorvoNiaContext.InsertOrder(orderId, orderTotalSum, orderTypeId, taxType, response.RegistrationNumber, response.SerialNumber,
                        response.DocumentNumber, response.Inn, response.OrgName, response.Address, response.DateTime, response.FiscalNumber,
                        response.FiscalQrCode, response.EmarksCount, response.VerificationNumber,
                        response.ResponseRRN, response.LotteryNumber, response.Prize == 1, fiscalPaymentsSum, changeSum, vatSum, cashPaymentsSum, bankCardPaymentsSum,
                        prepaymentId, isPrepay, order.Number);
                    Log.InfoFormat($"Order added: id={storedOrder.Id}, sum={storedOrder.Sum}, saleDocumentNumber={storedOrder.SaleDocumentNumber}");
                }
                else
                {
                    Log.InfoFormat("NON Fiscal! Order Process!");
                }

                // Fiscal runs return the stored record with its TIN details and printable amounts,
                // including refSum. Non-fiscal runs return null.
                if (needFiscalCheque)
                {
                    storedOrder.PartnerTinRequested = tinInput;
                    storedOrder.PartnerTin = tinStr;
                    storedOrder.NonFiscalDiscountSum = 0m;
                    return FillChequeAmountsForPrint(storedOrder, cashPaymentsSum, bankCardPaymentsSum, partialAmountsSum, prePaymentSums, refSum);
                }
                else
                {
                    Log.InfoFormat("NON Fiscal!");
                    return null;
                }
            }
        }

    }
}
