/*
 * Prints cheques under different settings and checks the fields of the sale requests that reached
 * the register, mostly the items array and the payment amounts. Settings change between two
 * cheques in one run, so index 0 of the sale requests belongs to the first setting and index 1 to
 * the second. Total recomputes an item list the way the assertions expect it to add up: price
 * times quantity, less the item's discount.
 */
using System.Linq;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.TorvoNia.Tests
{
    /// <summary>The rules that the sale request rests on.</summary>
    public class SaleRulesTests
    {
        /// <summary>
        /// An item without a discount field counts as zero discount.
        /// </summary>
        private static decimal Total(JObject sale) =>
            sale["items"].Sum(i => (decimal)i["price"] * (decimal)i["qty"] - ((decimal?)i["discount"] ?? 0m));

        [Fact]
        public void PaymentClassesFollowPaymentTypesAndCashGivesChange()
        {
            using (var run = new PluginRun())
            {
                // Default mapping: cash goes into paidAmount and card into paidAmountCard.
                run.Cheque(PluginRun.Order(3000m, 2500m));
                // Cash stays on paidAmount while card moves to partialAmount, as the second sale
                // shows.
                TestHost.Set("PaymentTypes", TestHost.PaymentTypesXml((TestHost.Cash, "paidAmount"), (TestHost.Card, "partialAmount")));
                run.Cheque(PluginRun.Order(1000m, 4000m));

                var sales = run.Requests(4);
                Assert.Equal(new[] { 3000m, 2500m, 0m }, new[] { "paidAmount", "paidAmountCard", "partialAmount" }.Select(n => (decimal)sales[0][n]));
                Assert.Equal(new[] { 1000m, 0m, 4000m }, new[] { "paidAmount", "paidAmountCard", "partialAmount" }.Select(n => (decimal)sales[1][n]));
                // Reads the newest stored row for receipt 1, the first sale; ChangeSum holds the
                // cash change as text.
                var stored = PluginHelpers.TorvoNiaContext.ExecuteQuery<string>("SELECT ChangeSum FROM Orders WHERE SaleDocumentNumber = 1 ORDER BY Id DESC").First();
                Assert.Equal("500", stored);
            }
        }

        [Fact]
        public void DiscountSurchargeAndNonFiscalPaymentAreSpreadOverItems()
        {
            using (var run = new PluginRun())
            {
                // With UseDiscountInKkm on, item prices stay whole and discounts go into each
                // item's discount field.
                TestHost.Set("UseDiscountInKkm", "True");
                // The sum of 4500 is 2500 × 2 less the 500 discount below; the wine's 1200 is 1000
                // plus the 200 surcharge.
                var discounted = PluginRun.Product("Хоровац", 2500m, 2m, 4500m);
                var surcharged = PluginRun.Product("Вино", 1000m, 1m, 1200m, "2001");
                var order = PluginRun.Order(4700m, 0m, "1 Зал", discounted, surcharged);
                order.Discounts.Add(new DiscountItem { Name = "Скидка", DiscountSumByOrderItemId = { [discounted.Id] = 500m } });
                order.Discounts.Add(new DiscountItem { Name = "Наценка", DiscountSumByOrderItemId = { [surcharged.Id] = -200m } });
                // A payment that prints no cheque is not paid to the register; its 1000 is spread
                // over the items as extra discount.
                order.Payments.Add(new PaymentItem { Type = new PaymentType { Name = "Бонусы", Kind = PaymentTypeKind.External, PrintCheque = false }, Sum = 1000m });

                run.Cheque(order);
                TestHost.Set("UseDiscountInKkm", "False");
                var folded = PluginRun.Product("Хоровац", 2500m, 2m, 4500m);
                var second = PluginRun.Order(4500m, 0m, "1 Зал", folded);
                second.Discounts.Add(new DiscountItem { DiscountSumByOrderItemId = { [folded.Id] = 500m } });
                run.Cheque(second);

                var sale = run.Requests(4)[0];
                var foldedItem = run.Requests(4)[1]["items"].Single();
                // With the setting off, the discount is folded into the price: 4500 over 2 gives
                // 2250 and no discount field.
                Assert.Equal(2250m, (decimal)foldedItem["price"]);
                Assert.Null((decimal?)foldedItem["discount"]);
                Assert.Equal(2500m, (decimal)sale["items"][0]["price"]);
                // The first item's discount is above its own 500 because it also takes a share of
                // the 1000 in bonuses.
                Assert.True((decimal)sale["items"][0]["discount"] > 500m);
                // The surcharge is not sent as a negative discount; instead the wine's price is
                // raised to 1200.
                Assert.Equal(1200m, (decimal)sale["items"][1]["price"]);
                Assert.Equal(4, (int)sale["items"][1]["discountType"]);
                // Worked: 5000 + 1200 − 500 = 5700, and less 1000 in bonuses that gives 4700, so
                // the two items' discounts add up to 1500 and the total matches the cash paid.
                Assert.Equal(4700m, Total(sale));
                Assert.Equal(4700m, (decimal)sale["paidAmount"]);
            }
        }

        [Fact]
        public void AggregateSaleAndSurchargeAsDish()
        {
            using (var run = new PluginRun())
            {
                TestHost.Set("AggregateSales", "True");
                TestHost.Set("AggregateSaleName", "Услуги общепита");
                // The trailing space in the code is trimmed in the request.
                TestHost.Set("AggregateSaleAdg", "5610 ");
                // 2500 × 2 + 300 = 5300, sent as one aggregate item.
                run.Cheque(PluginRun.Order(5300m, 0m, "1 Зал", PluginRun.Product("Хоровац", 2500m, 2m), PluginRun.Product("Вино", 300m, 1m)));
                TestHost.Set("AggregateSales", "False");
                TestHost.Set("UseSubchargeAsDish", "True");
                TestHost.Set("SubchargeAsDishName", "Обслуживание");
                TestHost.Set("SubchargeAsDishAdgCode", "5610");
                var wine = PluginRun.Product("Вино", 1000m, 1m, 1100m);
                var order = PluginRun.Order(1100m, 0m, "1 Зал", wine);
                // A negative discount acts as a 100 surcharge on the wine.
                order.Discounts.Add(new DiscountItem { DiscountSumByOrderItemId = { [wine.Id] = -100m } });
                run.Cheque(order);

                var sales = run.Requests(4);
                var aggregate = (JObject)sales[0]["items"].Single();
                Assert.Equal("Услуги общепита", (string)aggregate["productName"]);
                Assert.Equal("5610", (string)aggregate["adgCode"]);
                Assert.Equal(5300m, (decimal)aggregate["price"]);
                Assert.Equal(new[] { "Вино", "Обслуживание" }, sales[1]["items"].Select(i => (string)i["productName"]));
                // The surcharge becomes its own item of 100, next to the wine's unchanged 1000.
                Assert.Equal(new[] { 1000m, 100m }, sales[1]["items"].Select(i => (decimal)i["price"]));
                Assert.Equal(1100m, Total(sales[1]));
            }
        }

        [Fact]
        public void DepartmentAndAdgCodeComeFromOrderTypeOrKitchenName()
        {
            using (var run = new PluginRun())
            {
                // The first four characters of the product code become the ADG code and the rest
                // become the product code, so "56781001" gives "5678" and "1001".
                TestHost.Set("AdgCodeFromProductCodeLength", "4");
                TestHost.Set("AdgCodeFromProductFastCodeLength", "2");
                run.Cheque(PluginRun.Order(500m, 0m, "2c Бар", PluginRun.Product("Кофе", 500m, 1m, code: "56781001")));
                TestHost.Set("UseDepartmentFromKitchenName", "True");
                // Here the department comes from the kitchen name, since the order type is null;
                // both names start with 2 and both items get department 2.
                run.Cheque(PluginRun.Order(500m, 0m, null, PluginRun.Product("Чай", 500m, 1m, code: "1002", kitchen: "2f Бар")));

                var items = run.Requests(4).Select(s => s["items"][0]).ToList();
                Assert.Equal(new[] { 2, 2 }, items.Select(i => (int)i["dep"]));
                // The second item keeps "1002" whole as its product code, and its two-character
                // ADG code is not taken from it.
                Assert.Equal(new[] { "5678", "77" }, items.Select(i => (string)i["adgCode"]));
                Assert.Equal(new[] { "1001", "1002" }, items.Select(i => (string)i["productCode"]));
            }
        }

        [Fact]
        public void CardIdIsTransferredWithTheSale()
        {
            using (var run = new PluginRun())
            {
                TestHost.Set("C16CardIdTransfer", "True");
                var order = PluginRun.Order(5000m);
                // The card id is read from the order's external data under the plug-in's key.
                order.ExternalData["Brarovo.Front.TorvoNia"] = "CARD-16";

                run.Cheque(order);

                var sale = run.Requests(4).Single();
                Assert.Equal("CARD-16", (string)sale["GuestID"]);
                // The request carries no __type property, even with the extra GuestID field.
                Assert.Null(sale["__type"]);
            }
        }
    }
}
