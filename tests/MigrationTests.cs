/*
 * Tests conversion of a legacy Orders database in an .sdf file into the plug-in's SQLite store.
 * Sdf writes these files with SQLite, using the legacy column layout and one order row. One test
 * lets PluginRun start the plug-in and migrate a file found in the data directory. The others call
 * LegacyDatabaseMigration.Run or OrdersMigrator.ConvertDatabase directly on a new folder and check
 * the messages, the thrown errors and which files remain.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.TorvoNia.OrdersStorage;
using TorvoNia.OrdersStorageMigration;
using Xunit;

namespace Brarovo.Front.Api.TorvoNia.Tests
{
    /// <summary>A legacy SQL Compact order database found on start, through the SQL Compact stand-in.</summary>
    public class MigrationTests
    {
        /// <summary>
        /// Legacy column list that the tests reuse, editing it with Replace on "Prize bit" or by
        /// appending further columns.
        /// </summary>
        private const string Columns = "Id int PRIMARY KEY, OrderId uniqueidentifier NOT NULL, OrderTypeId uniqueidentifier, TaxType int, " +
            "RegistrationNumber nvarchar(20), SaleDocumentNumber int, RefundDocumentNumber int, Inn nvarchar(20), OrgName nvarchar(200), " +
            "Address nvarchar(200), DateTime bigint, SaleFiscalNumber nvarchar(50), LotteryNumber nvarchar(50), Prize bit, TotalSum money, " +
            "ChangeSum money, VatSum money, Sum money, BraratroSaleCompleted bit, BraratroRefundCompleted bit, CashSum money, CardSum money, " +
            "IsPrepayment bit, BraratroOrderNumber int, EditTimeStamp bigint";

        /// <summary>
        /// One order id shared by all tests; each test writes into its own folder, so the rows
        /// never meet.
        /// </summary>
        private static readonly Guid OrderId = Guid.NewGuid();

        /// <summary>An Orders table of the SQL Compact era, money as decimals and as legacy text, without the newer columns.</summary>
        private static string Sdf(string folder, string name = "TorvoNiaOrders_009.sdf", string extraColumn = "", int prize = 0, string columns = Columns)
        {
            // The default name TorvoNiaOrders_009.sdf is the file that start-up migration picks
            // up, as the tests below rely on.
            var path = Path.Combine(folder, name);
            // Pooling=False means no pooled connection keeps the file open after the using block,
            // so the migration can later rename or read it.
            using (var connection = new SQLiteConnection("Data Source=" + path + ";Pooling=False"))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                // Money columns mix SQLite numbers (TotalSum 5300.00, ChangeSum 700) with quoted
                // text ('0.00', '5300.50', '6000.00'). Conversion must read both, so Sum must come
                // out as 5300.5 and CashSum as 6000.
                command.CommandText = "CREATE TABLE Orders (" + columns + extraColumn + "); " +
                    "INSERT INTO Orders (Id, OrderId, TaxType, RegistrationNumber, SaleDocumentNumber, Inn, DateTime, SaleFiscalNumber, Prize, TotalSum, " +
                    "ChangeSum, VatSum, Sum, BraratroSaleCompleted, BraratroRefundCompleted, CashSum, CardSum, IsPrepayment, BraratroOrderNumber, EditTimeStamp) " +
                    "VALUES (1, @order, 1, '63211234', 5, '02512345', 1700000000000, 'F5', @prize, 5300.00, 700, '0.00', '5300.50', 1, 0, '6000.00', 0, 0, 9, 1700000000)";
                command.Parameters.AddWithValue("@order", OrderId.ToString());
                command.Parameters.AddWithValue("@prize", prize);
                command.ExecuteNonQuery();
            }
            return path;
        }

        [Fact]
        public void LegacyDatabaseIsConvertedOnStartAndReported()
        {
            // DataDirectory is swapped for a new folder so that plug-in start-up finds only this
            // file; finally restores it even when an assert fails.
            var data = TestHost.Host.DataDirectory;
            TestHost.Host.DataDirectory = TestHost.NewFolder();
            try
            {
                var source = Sdf(TestHost.Host.DataDirectory);
                // Starting PluginRun runs the migration; the lookup below reads the converted row
                // through the plug-in's own store.
                using (new PluginRun())
                {
                    var sale = PluginHelpers.TorvoNiaContext.FindRefundOrder(5300m, OrderId, null, 0m, 0m, null, false);

                    Assert.Equal(5, sale.SaleDocumentNumber);
                    Assert.Equal(5300.5m, sale.Sum);
                    Assert.Equal(6000m, sale.CashSum);
                    // PartnerTinRequested has no source column and is expected to come out as
                    // false.
                    Assert.False(sale.PartnerTinRequested);
                    // Migration leaves three traces: the source renamed with a ".migrated" suffix,
                    // one TorvoNiaOrders_009.sqlite.migration.*.txt report, and a log line.
                    Assert.True(File.Exists(source + ".migrated"));
                    Assert.Single(Directory.GetFiles(TestHost.Host.DataDirectory, "TorvoNiaOrders_009.sqlite.migration.*.txt"));
                    Assert.True(TestHost.Log.Has("успешно перенесена"));
                }
            }
            finally
            {
                TestHost.Host.DataDirectory = data;
            }
        }

        [Fact]
        public void StoreThatHoldsOrdersIsNotReplaced()
        {
            var folder = TestHost.NewFolder();
            var source = Sdf(folder);
            // One order is put into the SQLite store at the storage path before migration, so the
            // store is not empty.
            using (var store = new TorvoNiaOrders(SQLiteOrdersDatabase.GetStoragePath(folder)))
                store.InsertOrder(Guid.NewGuid(), 1m, null, 1, "", "", 1, "", "", "", 0, "", "", "", "", "", "", false, 1m, 0m, 0m, 1m, 0m, null, false, 1);

            // A store that already holds orders gives a single warning and leaves the .sdf file
            // where it is.
            var message = LegacyDatabaseMigration.Run(folder).Single();

            Assert.True(message.IsWarning);
            Assert.Contains("SQLite уже содержит заказы", message.Text);
            Assert.True(File.Exists(source));
        }

        [Fact]
        public void SeveralFilesWithoutTheVersionedOneAreLeftToStaff()
        {
            var folder = TestHost.NewFolder();
            // Two legacy files, neither of them the _009 one, yield a single message and no SQLite
            // database file.
            Sdf(folder, "TorvoNiaOrders_007.sdf");
            Sdf(folder, "TorvoNiaOrders.sdf");

            var message = LegacyDatabaseMigration.Run(folder).Single();

            Assert.Contains("несколько баз SQL Compact", message.Text);
            Assert.False(File.Exists(Path.Combine(folder, SQLiteOrdersDatabase.DatabaseFileName)));
        }

        [Fact]
        public void ProbeReasonWarnsForEachFile()
        {
            var folder = TestHost.NewFolder();
            Sdf(folder, "TorvoNiaOrders_007.sdf");
            Sdf(folder);

            // The second argument returns a reason, and both files then get a message containing
            // it. Both .sdf files stay in place.
            var messages = LegacyDatabaseMigration.Run(folder, () => "провайдер не найден");

            Assert.Equal(2, messages.Length);
            Assert.All(messages, m => Assert.Contains("инструменты MS SQL Compact недоступны. Необходимо выполнить перенос самостоятельно с помощью утилиты миграции на другом компьютере. Причина: провайдер не найден", m.Text));
            Assert.Equal(2, Directory.GetFiles(folder, "*.sdf").Length);
        }

        /// <summary>
        /// Case one adds an unknown column Foo; case two stores 2 in a tinyint Prize. Both must
        /// throw before any out.sqlite file is written.
        /// </summary>
        [Theory]
        [InlineData(", Foo int", "bit", 0, "Unknown source columns would be lost: Foo")]
        [InlineData("", "tinyint", 2, "Invalid boolean in Prize")]
        public void ConversionRefusesWhatItWouldLoseOrMisread(string extraColumn, string prizeType, int prize, string error)
        {
            var folder = TestHost.NewFolder();
            var source = Sdf(folder, extraColumn: extraColumn, prize: prize, columns: Columns.Replace("Prize bit", "Prize " + prizeType));

            var thrown = Assert.Throws<InvalidDataException>(() => OrdersMigrator.ConvertDatabase(source, Path.Combine(folder, "out.sqlite")));

            Assert.Equal(error, thrown.Message);
            Assert.False(File.Exists(Path.Combine(folder, "out.sqlite")));
        }

        [Fact]
        public void RequiredColumnMissingStopsTheConversion()
        {
            var folder = TestHost.NewFolder();
            // The extra Address2 column is added here and dropped again below, together with
            // OrgName; only the missing OrgName must be reported.
            var source = Sdf(folder, columns: Columns + ", Address2 nvarchar(10)");
            using (var connection = new SQLiteConnection("Data Source=" + source + ";Pooling=False"))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = "ALTER TABLE Orders DROP COLUMN OrgName; ALTER TABLE Orders DROP COLUMN Address2";
                command.ExecuteNonQuery();
            }

            var thrown = Assert.Throws<InvalidDataException>(() => OrdersMigrator.ConvertDatabase(source, Path.Combine(folder, "out.sqlite")));

            Assert.Equal("Required source column is missing: OrgName", thrown.Message);
        }
    }
}
