/*
 * The SQLite order store: one row of Orders for each fiscal receipt that the register printed.
 * The file, its schema and the money text format belong to SQLiteOrdersDatabase; this class reads
 * and writes the rows. Its queries take {0}-style placeholders and pass the values as parameters.
 * SQL Compact answered INFORMATION_SCHEMA.COLUMNS and matched names without regard to case; an
 * attached in-memory INFORMATION_SCHEMA with a COLUMNS view over pragma_table_info does the same here.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Brarovo.Front.Api.TorvoNia.OrdersStorage
{
    /// <summary>
    /// Every read and write goes through ExecuteQuery or ExecuteCommand, which take the lock on
    /// sync, so all threads share the one connection in turn. Methods whose statements must stay
    /// together, such as InsertOrder, take the same lock around them; C# locks are reentrant, so
    /// the inner calls do not block.
    /// </summary>
    public sealed class TorvoNiaOrders : IDisposable
    {
        /// <summary>
        /// The column list every Orders query selects. ReadOrder looks each value up by name, so
        /// the order here does not matter, but every name ReadOrder reads must be in this list or
        /// the reader fails.
        /// </summary>
        private const string Columns = "Id, OrderId, OrderTypeId, TaxType, RegistrationNumber, SaleDocumentNumber, RefundDocumentNumber, " +
            "Inn, OrgName, Address, DateTime, SaleFiscalNumber, LotteryNumber, Prize, TotalSum, NonFiscalDiscountSum, ChangeSum, VatSum, Sum, " +
            "BraratroSaleCompleted, BraratroRefundCompleted, CashSum, CardSum, IsPrepayment, PrepaymentId, BraratroOrderNumber, EditTimeStamp, " +
            "PartnerTin, PartnerTinRequested, Qr, Sn, EmarksCount, Rrn, VerificationNumber";

        /// <summary>
        /// Guards connection: every command, the backup and Dispose run under it.
        /// </summary>
        private readonly object sync = new object();
        private readonly string path;
        /// <summary>
        /// Assigned only by the constructor and by Dispose, which sets it to null.
        /// </summary>
        private SQLiteConnection connection;

        public TorvoNiaOrders(string path)
        {
            // The full path is kept because BackupExistingDatabase names its copy after it.
            this.path = Path.GetFullPath(path);
            // Initialize is given the path before any connection is opened on it.
            SQLiteOrdersDatabase.Initialize(this.path);
            connection = SQLiteOrdersDatabase.Open(this.path);
            // An attached :memory: database exists only for this connection, so the schema and its
            // view are built again each time the store is opened.
            ExecuteCommand("ATTACH DATABASE ':memory:' AS INFORMATION_SCHEMA");
            // The view lists the columns of main.Orders with COLLATE NOCASE on COLUMN_NAME, so
            // COLUMN_NAME = 'cashsum' matches CashSum, as ResolveColumn relies on.
            ExecuteCommand("CREATE VIEW INFORMATION_SCHEMA.COLUMNS AS SELECT 'Orders' AS TABLE_NAME, name COLLATE NOCASE AS COLUMN_NAME FROM pragma_table_info('Orders', 'main')");
        }

        /// <summary>
        /// Converts a legacy SQL Compact database found in the data folder, shows staff what came of it,
        /// and opens the store there as PluginHelpers.TorvoNiaContext.
        /// </summary>
        public static void CreateDB()
        {
            var directory = PluginContext.Integration.GetDataStorageDirectoryPath();
            // The data folder is created if needed before migration looks in it.
            Directory.CreateDirectory(directory);
            // Each message is routed by IsWarning: warnings are shown to staff for 30 seconds, and
            // the rest go only to the log.
            foreach (var message in LegacyDatabaseMigration.Run(directory))
            {
                if (message.IsWarning)
                {
                    PluginContext.Operations.AddErrorMessage(message.Text, "TorvoNia", TimeSpan.FromSeconds(30));
                }
                else
                {
                    PluginContext.Log.Info(message.Text);
                }
            }
            // The store is opened only after migration has run over the folder, on the path
            // GetStoragePath gives for it.
            PluginHelpers.TorvoNiaContext = new TorvoNiaOrders(SQLiteOrdersDatabase.GetStoragePath(directory));
        }

        /// <summary>
        /// Edit stamps and cleanup cutoffs all come from this UTC-based value, so they compare on
        /// one scale.
        /// </summary>
        private static long Now => DateTime.UtcNow.ToUnixTime();

        private SQLiteCommand CreateCommand(string sql, object[] args)
        {
            var command = connection.CreateCommand();
            // "Id = {2}" becomes "Id = @p2".
            command.CommandText = Regex.Replace(sql, @"\{(\d+)\}", match => "@p" + match.Groups[1].Value);
            // A null args array binds nothing.
            for (var i = 0; i < (args?.Length ?? 0); i++)
            {
                var value = args[i];
                // Values are stored in the forms ReadOrder reads back: a Guid as its string, a
                // decimal through EncodeMoney, a bool as 1 or 0. Null becomes DBNull, so SQL sees
                // NULL.
                if (value is Guid guid) value = guid.ToString();
                else if (value is decimal money) value = SQLiteOrdersDatabase.EncodeMoney(money);
                else if (value is bool flag) value = flag ? 1 : 0;
                command.Parameters.AddWithValue("@p" + i, value ?? DBNull.Value);
            }
            return command;
        }

        /// <summary>
        /// All rows are read into a list while the lock is held, and the reader is closed before
        /// returning, so callers get a finished list rather than a live reader.
        /// </summary>
        public IEnumerable<T> ExecuteQuery<T>(string sql, params object[] args)
        {
            lock (sync)
            {
                var rows = new List<T>();
                using (var command = CreateCommand(sql, args))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Orders rows are built by ReadOrder. For any other T the first column is
                        // converted, and for int? or long? it is converted to the underlying type,
                        // so COUNT(*) can be read as int or long.
                        rows.Add(typeof(T) == typeof(Orders)
                            ? (T)(object)ReadOrder(reader)
                            : (T)Convert.ChangeType(reader.GetValue(0), Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture));
                    }
                }
                return rows;
            }
        }

        public int ExecuteCommand(string sql, params object[] args)
        {
            lock (sync)
            {
                using (var command = CreateCommand(sql, args))
                {
                    // Returns the count of changed rows that ExecuteNonQuery reports.
                    return command.ExecuteNonQuery();
                }
            }
        }

        private static Orders ReadOrder(SQLiteDataReader reader)
        {
            // The helpers map NULL to a default: Text to null, Number to 0, NullableInt and
            // NullableGuid to null, Money to 0m; flags are any nonzero integer. OrderId has no
            // default, and Guid.Parse throws when it is NULL or not a Guid.
            string Text(string name) => reader[name] is DBNull ? null : Convert.ToString(reader[name], CultureInfo.InvariantCulture);
            long Number(string name) => reader[name] is DBNull ? 0 : Convert.ToInt64(reader[name], CultureInfo.InvariantCulture);
            int? NullableInt(string name) => reader[name] is DBNull ? (int?)null : (int)Number(name);
            Guid? NullableGuid(string name) => Text(name) == null ? (Guid?)null : Guid.Parse(Text(name));
            decimal Money(string name) => Text(name) == null ? 0m : SQLiteOrdersDatabase.DecodeMoney(Text(name));
            return new Orders
            {
                Id = (int)Number("Id"),
                OrderId = Guid.Parse(Text("OrderId")),
                OrderTypeId = NullableGuid("OrderTypeId"),
                TaxType = (int)Number("TaxType"),
                RegistrationNumber = Text("RegistrationNumber"),
                SaleDocumentNumber = NullableInt("SaleDocumentNumber"),
                RefundDocumentNumber = NullableInt("RefundDocumentNumber"),
                Inn = Text("Inn"),
                OrgName = Text("OrgName"),
                Address = Text("Address"),
                DateTime = Number("DateTime"),
                SaleFiscalNumber = Text("SaleFiscalNumber"),
                LotteryNumber = Text("LotteryNumber"),
                Prize = Number("Prize") != 0,
                TotalSum = Money("TotalSum"),
                NonFiscalDiscountSum = Money("NonFiscalDiscountSum"),
                ChangeSum = Money("ChangeSum"),
                VatSum = Money("VatSum"),
                Sum = Money("Sum"),
                BraratroSaleCompleted = Number("BraratroSaleCompleted") != 0,
                BraratroRefundCompleted = Number("BraratroRefundCompleted") != 0,
                CashSum = Money("CashSum"),
                CardSum = Money("CardSum"),
                IsPrepayment = Number("IsPrepayment") != 0,
                PrepaymentId = NullableGuid("PrepaymentId"),
                BraratroOrderNumber = (int)Number("BraratroOrderNumber"),
                EditTimeStamp = Number("EditTimeStamp"),
                PartnerTin = Text("PartnerTin"),
                PartnerTinRequested = Number("PartnerTinRequested") != 0,
                Qr = Text("Qr"),
                Sn = Text("Sn"),
                EmarksCount = Text("EmarksCount"),
                Rrn = Text("Rrn"),
                VerificationNumber = Text("VerificationNumber")
            };
        }

        /// <summary>
        /// Returns the newest row matching condition by EditTimeStamp, with Id breaking ties, or
        /// null when nothing matches. condition is pasted into the SQL, so its placeholders are
        /// numbered against args.
        /// </summary>
        private Orders FindLatest(string condition, params object[] args)
        {
            return ExecuteQuery<Orders>("SELECT " + Columns + " FROM Orders WHERE " + condition + " ORDER BY EditTimeStamp DESC, Id DESC LIMIT 1", args)
                .FirstOrDefault();
        }

        /// <summary>
        /// Stores a printed receipt, neither its sale nor its refund completed yet, and returns the row with its Id.
        /// </summary>
        public Orders InsertOrder(Guid orderId, decimal sum, Guid? orderTypeId, int taxType, string registrationNumber, string serialNumber,
            int saleDocumentNumber, string inn, string orgName, string address, long dateTime, string saleFiscalNumber, string qr,
            string emarksCount, string verificationNumber, string rrn, string lotteryNumber, bool prize, decimal totalSum,
            decimal changeSum, decimal vatSum, decimal cashSum, decimal cardSum, Guid? prepaymentId, bool isPrepay, int braratroOrderNumber)
        {
            // One lock holds over the insert and the read-back, so no other insert on this
            // connection can move last_insert_rowid in between.
            lock (sync)
            {
                // The literal zeros sit between placeholders, so placeholder numbers drift from
                // column order: {17} fills CashSum, the 20th column. A null inn is stored as an
                // empty string, and NonFiscalDiscountSum is always 0m. RefundDocumentNumber and
                // PartnerTin are not listed and take the table's defaults.
                ExecuteCommand("INSERT INTO Orders (OrderId, OrderTypeId, TaxType, RegistrationNumber, SaleDocumentNumber, Inn, OrgName, Address, " +
                    "DateTime, SaleFiscalNumber, LotteryNumber, Prize, TotalSum, NonFiscalDiscountSum, ChangeSum, VatSum, Sum, BraratroSaleCompleted, " +
                    "BraratroRefundCompleted, CashSum, CardSum, IsPrepayment, PrepaymentId, BraratroOrderNumber, EditTimeStamp, PartnerTinRequested, " +
                    "Qr, Sn, EmarksCount, Rrn, VerificationNumber) VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}, {12}, {13}, " +
                    "{14}, {15}, {16}, 0, 0, {17}, {18}, {19}, {20}, {21}, {22}, 0, {23}, {24}, {25}, {26}, {27})",
                    orderId, orderTypeId, taxType, registrationNumber, saleDocumentNumber, inn ?? string.Empty, orgName, address,
                    dateTime, saleFiscalNumber, lotteryNumber, prize, totalSum, 0m, changeSum, vatSum, sum,
                    cashSum, cardSum, isPrepay, prepaymentId, braratroOrderNumber, Now,
                    qr, serialNumber, emarksCount, rrn, verificationNumber);
                // last_insert_rowid() gives the Id just created, so the returned row carries it.
                return FindLatest("Id = last_insert_rowid()");
            }
        }

        /// <summary>
        /// The sale receipt already printed for this order and amount whose sale the POS did not complete.
        /// </summary>
        public Orders FindDuplicateSaleOrder(Guid orderId, decimal sum, bool isPrepay)
        {
            // The row must also have no refund printed against it.
            return FindLatest("OrderId = {0} AND Sum = {1} AND IsPrepayment = {2} AND BraratroSaleCompleted = 0 AND RefundDocumentNumber IS NULL",
                orderId, sum, isPrepay);
        }

        /// <summary>
        /// The refund receipt already printed for this order and amount whose refund the POS did not complete.
        /// </summary>
        public Orders FindDuplicateRefundOrder(decimal sum, Guid orderId, Guid? orderTypeId, bool isPrepay)
        {
            // IS, not =, so a null orderTypeId finds rows whose OrderTypeId is NULL; = would match
            // none. A refund counts as printed once RefundDocumentNumber is set.
            return FindLatest("OrderId = {0} AND Sum = {1} AND OrderTypeId IS {2} AND IsPrepayment = {3} AND RefundDocumentNumber IS NOT NULL AND BraratroRefundCompleted = 0",
                orderId, sum, orderTypeId, isPrepay);
        }

        /// <summary>
        /// The order's prepayment receipt, returned or not: the caller refuses a refund of one already returned.
        /// </summary>
        public Orders FindRefundOrder(decimal sum, Guid orderId, decimal cashSum, decimal cardSum, Guid? prepaymentId, bool isPrepay)
        {
            // A null prepaymentId turns the PrepaymentId filter off; otherwise it must equal the
            // row's. No condition is put on refund state, so a returned receipt is found too.
            return FindLatest("OrderId = {0} AND IsPrepayment = {1} AND ({2} IS NULL OR PrepaymentId = {2})", orderId, isPrepay, prepaymentId);
        }

        /// <summary>
        /// The order's sale receipt (or, for a prepayment, its prepayment receipt) that has not been refunded yet.
        /// </summary>
        public Orders FindRefundOrder(decimal sum, Guid orderId, Guid? orderTypeId, decimal cashSum, decimal cardSum, Guid? prepaymentId, bool isPrepay)
        {
            // For a non-prepayment null is bound, so the prepayment filter is off. The row must
            // have a sale number and no refund number yet.
            return FindLatest("OrderId = {0} AND IsPrepayment = {1} AND ({2} IS NULL OR PrepaymentId = {2}) AND SaleDocumentNumber IS NOT NULL AND RefundDocumentNumber IS NULL",
                orderId, isPrepay, isPrepay ? prepaymentId : null);
        }

        public void UpdateRefundDocumentNumber(Orders order, int refundDocumentNumber)
        {
            // The new EditTimeStamp also brings the row to the front for FindLatest and delays its
            // cleanup.
            ExecuteCommand("UPDATE Orders SET RefundDocumentNumber = {0}, EditTimeStamp = {1} WHERE Id = {2}", refundDocumentNumber, Now, order.Id);
        }

        /// <summary>
        /// Marks the row's sale, or its refund, completed by the POS.
        /// </summary>
        public void UpdateBraratroOperation(int id, string saleFiscalNumber, bool isRefund)
        {
            // Each branch sets only its own flag, so completing a sale leaves the refund flag
            // alone, and the reverse.
            ExecuteCommand(isRefund
                ? "UPDATE Orders SET BraratroRefundCompleted = 1, EditTimeStamp = {0} WHERE Id = {1}"
                : "UPDATE Orders SET BraratroSaleCompleted = 1, EditTimeStamp = {0} WHERE Id = {1}", Now, id);
        }

        /// <summary>
        /// The number of the document last printed for the order: its refund once refunded, else its sale; 0 when none.
        /// </summary>
        public int GetFiscalNumber(Guid orderId)
        {
            var order = FindLatest("OrderId = {0}", orderId);
            // A latest row with sale 15 and refund 16 gives 16; sale 15 with no refund gives 15;
            // no row gives 0.
            return order?.RefundDocumentNumber ?? order?.SaleDocumentNumber ?? 0;
        }

        public bool CleanupRequired(int days)
        {
            // The cutoff is days × 86400 before Now, so 30 days puts it 2,592,000 earlier. days ≤
            // 0 returns false without a query.
            return days > 0 && ExecuteQuery<long>("SELECT COUNT(*) FROM Orders WHERE EditTimeStamp < {0}", Now - days * 86400L).First() > 0;
        }

        public void CleanupOldData(int days)
        {
            if (days > 0)
            {
                // Same cutoff as CleanupRequired; days ≤ 0 deletes nothing, and rows whose
                // EditTimeStamp was refreshed recently stay.
                ExecuteCommand("DELETE FROM Orders WHERE EditTimeStamp < {0}", Now - days * 86400L);
            }
        }

        /// <summary>
        /// Writes a copy of the store next to its file, named with the date and time of the copy.
        /// </summary>
        public string BackupExistingDatabase()
        {
            lock (sync)
            {
                // The stamp is local time to the second, so two backups within one second get the
                // same name.
                var backup = path + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".backup";
                using (var target = SQLiteOrdersDatabase.Open(backup))
                {
                    // -1 copies all pages in one step while the lock keeps other commands off the
                    // connection; disposing target closes the copy.
                    connection.BackupDatabase(target, "main", "main", -1, null, 0);
                }
                return backup;
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                // After this connection is null, so a later command fails; a second Dispose does
                // nothing.
                connection?.Dispose();
                connection = null;
            }
        }
    }
}
