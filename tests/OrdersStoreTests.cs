using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.TorvoNia.OrdersStorage;
using Xunit;

namespace Brarovo.Front.Api.TorvoNia.Tests
{
    public class OrdersStoreTests : IDisposable
    {
        private readonly string folder = TestHost.NewFolder();
        private readonly TorvoNiaOrders store;

        public OrdersStoreTests()
        {
            store = new TorvoNiaOrders(Path.Combine(folder, "orders.sqlite"));
        }

        public void Dispose() => store.Dispose();

        private Orders Sale(Guid orderId, decimal sum, int number, bool isPrepay = false, Guid? prepaymentId = null)
        {
            return store.InsertOrder(orderId, sum, null, 1, "CRN1", "SN1", number, "12345678", "ООО", "Адрес", 1700000000000, "F" + number,
                "qr", "0", "", "", "", false, sum, 0m, 0m, sum, 0m, prepaymentId, isPrepay, 5);
        }

        [Fact]
        public void DuplicateSaleIsFoundUntilTheSaleIsCompleted()
        {
            var orderId = Guid.NewGuid();
            var stored = Sale(orderId, 150.5m, 11);

            Assert.True(stored.Id > 0);
            Assert.Equal(stored.Id, store.FindDuplicateSaleOrder(orderId, 150.5m, false).Id);
            Assert.Null(store.FindDuplicateSaleOrder(orderId, 99m, false));
            Assert.Null(store.FindDuplicateSaleOrder(orderId, 150.5m, true));

            store.UpdateBraratroOperation(stored.Id, null, false);
            Assert.Null(store.FindDuplicateSaleOrder(orderId, 150.5m, false));
            Assert.Equal(11, store.GetFiscalNumber(orderId));
        }

        [Fact]
        public void RefundFindsTheSaleThenTheUncompletedRefund()
        {
            var orderId = Guid.NewGuid();
            var sale = Sale(orderId, 40m, 21);
            store.UpdateBraratroOperation(sale.Id, null, false);

            var found = store.FindRefundOrder(40m, orderId, null, 40m, 0m, null, false);
            Assert.Equal(sale.Id, found.Id);
            Assert.Equal(40m, found.CashSum);
            Assert.Null(store.FindDuplicateRefundOrder(40m, orderId, null, false));

            store.UpdateRefundDocumentNumber(found, 22);
            Assert.Null(store.FindRefundOrder(40m, orderId, null, 40m, 0m, null, false));
            Assert.Equal(sale.Id, store.FindDuplicateRefundOrder(40m, orderId, null, false).Id);
            Assert.Equal(22, store.GetFiscalNumber(orderId));

            store.UpdateBraratroOperation(sale.Id, "F21", true);
            Assert.Null(store.FindDuplicateRefundOrder(40m, orderId, null, false));
        }

        [Fact]
        public void PrepaymentIsFoundByItsIdEvenWhenReturned()
        {
            var orderId = Guid.NewGuid();
            var prepaymentId = Guid.NewGuid();
            var prepayment = Sale(orderId, 30m, 31, true, prepaymentId);
            store.UpdateBraratroOperation(prepayment.Id, null, true);

            Assert.True(store.FindRefundOrder(30m, orderId, 30m, 0m, prepaymentId, true).BraratroRefundCompleted);
            Assert.Null(store.FindRefundOrder(30m, orderId, 30m, 0m, Guid.NewGuid(), true));
        }

        [Fact]
        public void CleanupRemovesOnlyRowsOlderThanTheLimit()
        {
            var old = Guid.NewGuid();
            Sale(old, 1m, 1);
            Sale(Guid.NewGuid(), 2m, 2);
            store.ExecuteCommand("UPDATE Orders SET EditTimeStamp = {0} WHERE OrderId = {1}", DateTime.UtcNow.AddDays(-10).ToUnixTime(), old);

            Assert.False(store.CleanupRequired(0));
            Assert.False(store.CleanupRequired(30));
            Assert.True(store.CleanupRequired(5));

            store.CleanupOldData(5);
            Assert.Equal(1L, store.ExecuteQuery<long>("SELECT COUNT(*) FROM Orders").First());
            Assert.Equal(0, store.GetFiscalNumber(old));
        }

        [Fact]
        public void SchemaQueryMatchesColumnsWithoutRegardToCase()
        {
            const string sql = "SELECT COUNT(COLUMN_NAME) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Orders' AND COLUMN_NAME = {0}";

            Assert.Equal(1, store.ExecuteQuery<int>(sql, "braratroOrderNumber").First());
            Assert.Equal(0, store.ExecuteQuery<int>(sql, "NewColumn").First());

            store.ExecuteCommand("ALTER TABLE Orders ADD COLUMN NewColumn Money NOT NULL DEFAULT 0");
            Assert.Equal(1, store.ExecuteQuery<int>(sql, "newcolumn").First());
        }

        [Fact]
        public void BackupIsACopyNextToTheFile()
        {
            Sale(Guid.NewGuid(), 3m, 3);

            var backup = store.BackupExistingDatabase();

            Assert.Equal(folder, Path.GetDirectoryName(backup));
            using (var copy = new TorvoNiaOrders(backup))
            {
                Assert.Equal(1L, copy.ExecuteQuery<long>("SELECT COUNT(*) FROM Orders").First());
            }
        }
    }
}
