/*
 * Tests TorvoNiaOrders and DbConnectionPool against SQLite files in a new folder per test. The
 * constructor opens the store and Dispose closes it. One test checks the store's
 * INFORMATION_SCHEMA column query; the other checks the pool's hand-out, return and close cycle.
 */
using System;
using System.Data;
using System.Data.SQLite;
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

        [Fact]
        public void SchemaQueryMatchesColumnsWithoutRegardToCase()
        {
            // {0} is filled by ExecuteQuery from its second argument. The column name is matched
            // without regard to case, so "braratroOrderNumber" finds BraratroOrderNumber, and
            // "newcolumn" finds NewColumn once ALTER TABLE has added it.
            const string sql = "SELECT COUNT(COLUMN_NAME) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Orders' AND COLUMN_NAME = {0}";

            Assert.Equal(1, store.ExecuteQuery<int>(sql, "braratroOrderNumber").First());
            Assert.Equal(0, store.ExecuteQuery<int>(sql, "NewColumn").First());

            store.ExecuteCommand("ALTER TABLE Orders ADD COLUMN NewColumn Money NOT NULL DEFAULT 0");
            Assert.Equal(1, store.ExecuteQuery<int>(sql, "newcolumn").First());
        }

        [Fact]
        public void PoolCreatesKeepsAndClosesConnections()
        {
            var file = Path.Combine(folder, "pool.sqlite");
            // The factory opens a connection to pool.sqlite only when the pool has none left to
            // hand out.
            using (var pool = new DbConnectionPool<SQLiteConnection>("pool", () => SQLiteOrdersDatabase.Open(file)))
            {
                var connection = pool.GetConnection();
                pool.ReturnConnection(connection);

                // A returned connection is handed out again as the same instance rather than a new
                // one.
                Assert.Same(connection, pool.GetConnection());
                pool.ReturnConnection(connection);
                // CloseConnections closes the connections the pool holds, which includes the one
                // returned just before.
                pool.CloseConnections();
                Assert.Equal(ConnectionState.Closed, connection.State);
            }
        }
    }
}
