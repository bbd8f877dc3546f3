/*
 * Drives whole cheque runs through PluginRun against the register double and checks the JSON
 * requests the register received, grouped by request code: 4 for sales, 6 for refunds and 10 for
 * reading a sale back. Each refund test prints a sale first, because a refund looks up the sale
 * number stored for the order. The prepayment test passes one prepayment id to the prepayment
 * cheque and to both of its refunds. The mode tests change the Mode setting and queue the answers
 * to the plug-in's questions ahead of time, in the order the questions are asked.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Host;
using Xunit;

namespace Brarovo.Front.Api.TorvoNia.Tests
{
    /// <summary>Refund and prepayment cheques, and the confirmation modes.</summary>
    public class RefundPrepaymentModeTests
    {
        /// <summary>
        /// A refund task with no sales or payments of its own; the first test shows the refund
        /// taking its amounts and marks from the register's copy of the sale.
        /// </summary>
        private static ChequeTask Refund() => new ChequeTask { IsRefund = true };

        [Fact]
        public void RefundReadsTheSaleFromTheRegisterAndStoresItsNumber()
        {
            using (var run = new PluginRun())
            {
                // Cash 3000 and card 2000, as the refund amounts asserted below show.
                var order = PluginRun.Order(3000m, 2000m);
                run.Cheque(order, new ChequeTask { Sales = { new ChequeSale { Name = "Хоровац", CommodityMark = "0104600000000000\u001d21ABC" } } });

                var number = run.Cheque(order, Refund());

                // The sale was stored as receipt 1, so the refund reads receipt "1" back and
                // returns ticket 1; the refund itself becomes receipt 2.
                var lookup = run.Requests(10).Single();
                var refund = run.Requests(6).Single();
                Assert.Equal("1", (string)lookup["receiptID"]);
                Assert.Equal(1, (int)refund["returnTicketId"]);
                Assert.Equal("3000", (string)refund["cashAmountForReturn"]);
                Assert.Equal("2000", (string)refund["cardAmountForReturn"]);
                // The commodity mark, group separator included, reaches the refund even though the
                // refund task lists no sales.
                Assert.Equal("0104600000000000\u001d21ABC", (string)refund["eMarks"][0]);
                Assert.Equal(2, number);
                // One printed receipt for the sale and one for the refund.
                Assert.Equal(2, TestHost.Host.PrintedReceipts.Count);
            }
        }

        [Fact]
        public void RefundWithoutStoredSaleFailsAndARepeatedRefundIsReused()
        {
            using (var run = new PluginRun())
            {
                // No sale was printed for this order, so there is no stored receipt number to
                // refund.
                var error = Assert.Throws<DeviceException>(() => run.Cheque(PluginRun.Order(5000m), Refund()));
                Assert.Equal("Фискальный чек продажи заказа не найден", error.Message);

                var order = PluginRun.Order(5000m);
                run.Cheque(order);
                // The refund is reported as failed and then repeated, yet only one refund request
                // reaches the register, so the repeat reuses the first refund.
                run.Cheque(order, Refund(), success: false);
                run.Cheque(order, Refund());

                Assert.Single(run.Requests(6));
            }
        }

        [Fact]
        public void PrepaymentIsPrintedCountedInTheSaleAndReturnedOnce()
        {
            using (var run = new PluginRun())
            {
                var prepaymentId = Guid.NewGuid();
                var order = PluginRun.Order(0m);
                // Builds the same prepayment of 1000 cash and 500 card, either as a sale or as a
                // refund; the shared id ties both refunds to the first cheque.
                ChequeTask Prepayment(bool isRefund) => new ChequeTask
                {
                    IsRefund = isRefund, CashPayment = 1000m, PrepaymentIds = { prepaymentId },
                    CardPayments = { new ChequePayment { Name = TestHost.Card.Name, Sum = 500m } }
                };

                run.Cheque(order, Prepayment(false));
                // The prepayment comes back into the order as a 1500 prepaid payment, and the sale
                // sends it as prePaymentAmount next to 3500 in cash.
                order.Payments.Add(new PaymentItem { Type = TestHost.Cash, Sum = 1500m, IsPrepay = true });
                order.Payments.Add(new PaymentItem { Type = TestHost.Cash, Sum = 3500m });
                run.Cheque(order);
                run.Cheque(order, Prepayment(true));
                // The second refund of the same prepayment sends nothing new: there is a single
                // code 6 request, and it points at ticket 1, the prepayment's receipt.
                run.Cheque(order, Prepayment(true));

                var sales = run.Requests(4);
                // The prepayment cheque is the first sale request and carries mode 3.
                Assert.Equal(3, (int)sales[0]["mode"]);
                Assert.Equal(new[] { 1000m, 500m }, new[] { (decimal)sales[0]["paidAmount"], (decimal)sales[0]["paidAmountCard"] });
                Assert.Equal(1500m, (decimal)sales[1]["prePaymentAmount"]);
                Assert.Equal(1, (int)run.Requests(6).Single()["returnTicketId"]);
            }
        }

        [Fact]
        public void ManualModeAsksBeforeEachReceiptAndCashIn()
        {
            using (var run = new PluginRun())
            {
                // In Manual mode each cheque asks first; answering "Нет" keeps that cheque away
                // from the register, so only the second cheque makes a sale request.
                TestHost.Set("Mode", "Manual");
                var order = PluginRun.Order(5000m);
                run.View.Answers.Enqueue("Нет");
                run.Cheque(order);
                run.View.Answers.Enqueue("Да, с ИНН");
                run.View.Answers.Enqueue("12345678");
                run.Cheque(order);
                // No answer is queued for this cheque, and it fails.
                Assert.Throws<DeviceException>(() => run.Cheque(PluginRun.Order(5000m)));
                run.View.Answers.Enqueue("no");
                // The cash-in question is shown, and declining it leaves no code 11 request.
                run.Processor.BeforePayIn(run.Device, 100m, false, new User(), run.View);

                Assert.Equal("12345678", (string)run.Requests(4).Single()["partnerTin"]);
                Assert.Empty(run.Requests(11));
                Assert.Contains(run.View.Shown, text => text.Contains("внесение"));
            }
        }

        [Fact]
        public void EnabledWithInnAsksAgainForAWrongLengthAndCancelCancels()
        {
            using (var run = new PluginRun())
            {
                // EnabledWithINN asks about a TIN on each cheque; "1234" is refused for its length
                // and the question is asked again before "87654321" is accepted.
                TestHost.Set("Mode", "EnabledWithINN");
                foreach (var answer in new[] { "Да, с ИНН", "1234", "87654321" }) run.View.Answers.Enqueue(answer);
                run.Cheque(PluginRun.Order(5000m));
                // Only the first answer is queued, so the TIN prompt gets no answer and the cheque
                // is cancelled.
                run.View.Answers.Enqueue("Да, с ИНН");
                var error = Assert.Throws<DeviceException>(() => run.Cheque(PluginRun.Order(5000m)));

                Assert.Equal("Заказ отменён", error.Message);
                Assert.Contains("ИНН должен содержать 8 символов", run.View.Shown);
                Assert.Equal("87654321", (string)run.Requests(4).Single()["partnerTin"]);
                // There is a single printed receipt because the cancelled cheque printed nothing,
                // and that receipt shows the TIN.
                Assert.Contains("ИНН 87654321", TestHost.Host.PrintedReceipts.Single().Markup.ToString());
            }
        }
    }
}
