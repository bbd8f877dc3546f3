/*
 * Runs at startup to find SQL Server Compact order databases in a directory and, when possible,
 * convert the current one into the SQLite store, producing messages for staff. Run picks the
 * source file and checks through SqlCompactProvider.Probe that the provider works. It refuses to
 * replace a SQLite file that already holds orders. OrdersMigrator then builds and verifies a
 * candidate, which is swapped in before the source is renamed. SqlCompactProvider reaches the SQL
 * Compact provider only by reflection, and SQLiteOrdersDatabase owns the file name, connection
 * settings, schema and money text format the migration writes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using TorvoNia.OrdersStorageMigration;

namespace Brarovo.Front.Api.TorvoNia.OrdersStorage
{
    /// <summary>
    /// A message shown to staff after startup. IsWarning defaults to true; only the success message
    /// passes false.
    /// </summary>
    internal sealed class StorageStartupMessage
    {
        internal StorageStartupMessage(string text, bool isWarning = true)
        {
            Text = text;
            IsWarning = isWarning;
        }
        internal string Text { get; }
        internal bool IsWarning { get; }
    }

    internal static class LegacyDatabaseMigration
    {
        /// <summary>
        /// Returns an empty array when no .sdf file exists. probe can replace
        /// SqlCompactProvider.Probe; it must return null when the provider works and a reason text
        /// otherwise. Errors inside the conversion step become messages instead of exceptions.
        /// </summary>
        internal static StorageStartupMessage[] Run(string directory, Func<string> probe = null)
        {
            string[] legacy = Directory.GetFiles(directory, "TorvoNiaOrders*.sdf");
            if (legacy.Length == 0) return new StorageStartupMessage[0];
            var messages = new List<StorageStartupMessage>();
            string unavailable = (probe ?? SqlCompactProvider.Probe)();
            if (unavailable != null)
            {
                // Without a working provider nothing is changed; each found file gets its own
                // warning with the probe's reason.
                return legacy.Select(file => new StorageStartupMessage(
                        "Обнаружена база SQL Compact " + file + ". Автоматический перенос невозможен: инструменты MS SQL Compact недоступны. Необходимо выполнить перенос самостоятельно с помощью утилиты миграции на другом компьютере. Причина: " + unavailable))
                    .ToArray();
            }
            // The preferred source carries the current schema version, such as
            // TorvoNiaOrders_009.sdf while SchemaVersion is 9. GetFiles builds its paths from the
            // same directory, so the comparison only has to ignore case.
            string expectedSource = Path.Combine(directory, "TorvoNiaOrders_" + SQLiteOrdersDatabase.DatabaseVersion + ".sdf");
            string source = legacy.FirstOrDefault(f => string.Equals(f, expectedSource, StringComparison.OrdinalIgnoreCase));
            // A single .sdf with another name is still taken. With several files and none matching
            // the version, the choice is left to staff.
            if (source == null && legacy.Length == 1) source = legacy[0];
            if (source == null)
            {
                return new[] { new StorageStartupMessage("Обнаружено несколько баз SQL Compact: " + string.Join(", ", legacy) + ". Не удалось однозначно выбрать действующую базу. Необходимо выполнить перенос самостоятельно.") };
            }
            string sqlite = Path.Combine(directory, SQLiteOrdersDatabase.DatabaseFileName);
            string temporary = Path.Combine(directory, ".auto-migration-" + Guid.NewGuid().ToString("N"));
            // databaseConverted turns true only once the SQLite file is in place. It decides both
            // which failure message is shown and whether the report is kept.
            bool databaseConverted = false;
            string reportFile = null;
            try
            {
                bool hasSqlite = File.Exists(sqlite);
                if (hasSqlite)
                {
                    // An existing SQLite file may be replaced only if its Orders table is empty. A
                    // missing table throws, and that is reported as a failed migration.
                    using (SQLiteConnection existing = SQLiteOrdersDatabase.Open(sqlite))
                    using (SQLiteCommand anyOrder = existing.CreateCommand())
                    {
                        anyOrder.CommandText = "SELECT EXISTS(SELECT 1 FROM Orders LIMIT 1)";
                        if (Convert.ToInt32(anyOrder.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
                            throw new InvalidOperationException("SQLite уже содержит заказы. Автоматическая замена запрещена; требуется ручное объединение данных.");
                    }
                }
                Directory.CreateDirectory(temporary);
                string sqliteCandidate = Path.Combine(temporary, "candidate.sqlite");
                // The migrator writes its candidate and its own report inside the temporary
                // directory, which finally removes; only the returned report text is kept.
                string report = OrdersMigrator.ConvertDatabase(source, sqliteCandidate);
                // Constructing and disposing TorvoNiaOrders over the candidate lets any exception
                // it throws abort the migration before the real file is touched.
                using (var integrity = new TorvoNiaOrders(sqliteCandidate))
                { }
                // A new GUID in the report name prevents collisions with reports from earlier
                // runs.
                reportFile = sqlite + ".migration." + Guid.NewGuid().ToString("N") + ".txt";
                // Paths in the report are rewritten to name the final database instead of the
                // temporary candidate.
                File.WriteAllText(reportFile, report.Replace(sqliteCandidate, sqlite));
                // An existing empty database is replaced with File.Replace, which keeps it as a
                // uniquely named backup; otherwise the candidate is simply moved.
                if (hasSqlite) File.Replace(sqliteCandidate, sqlite, sqlite + ".before-migration." + Guid.NewGuid().ToString("N") + ".backup");
                else File.Move(sqliteCandidate, sqlite);
                databaseConverted = true;
                // The source is renamed, not deleted, for example to
                // TorvoNiaOrders_009.sdf.migrated, with a GUID added when that name is already
                // taken.
                string migrated = source + ".migrated";
                if (File.Exists(migrated)) migrated += "." + Guid.NewGuid().ToString("N");
                File.Move(source, migrated);
                messages.Add(new StorageStartupMessage("База SQL Compact " + source + " успешно перенесена в " + sqlite + ". Данные проверены. Исходная база переименована в " + Path.GetFileName(migrated) + ".", false));
            }
            catch (Exception e)
            {
                // Once the data is converted, only the rename can have failed, so the message
                // tells staff the data was moved and asks them to rename the source by hand.
                messages.Add(new StorageStartupMessage(databaseConverted
                    ? "Данные из " + source + " успешно перенесены в " + sqlite + ", но переименовать исходную базу не удалось: " + e.Message + ". Переименуйте её самостоятельно."
                    : "Не удалось автоматически перенести базу SQL Compact " + source + ": " + e.Message + ". Необходимо выполнить перенос самостоятельно. Исходная база сохранена."));
            }
            finally
            {
                // A report for a database that never reached its place is deleted so it cannot be
                // mistaken for a finished migration.
                if (!databaseConverted && reportFile != null)
                {
                    try { if (File.Exists(reportFile)) File.Delete(reportFile); }
                    catch (Exception e) { messages.Add(new StorageStartupMessage("Не удалось удалить отчёт незавершённого переноса: " + e.Message)); }
                }
                // A failed cleanup is reported as a warning instead of hiding the migration
                // result.
                try { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); }
                catch (Exception e) { messages.Add(new StorageStartupMessage("Не удалось удалить временные файлы миграции: " + e.Message)); }
            }
            // Every other .sdf file gets a manual-migration warning, whether or not the main one
            // succeeded.
            foreach (string extra in legacy.Where(f => !string.Equals(f, source, StringComparison.OrdinalIgnoreCase)))
                messages.Add(new StorageStartupMessage("Обнаружена дополнительная база SQL Compact " + extra + ". Для неё требуется самостоятельный перенос данных."));
            return messages.ToArray();
        }
    }

    /// <summary>
    /// Reaches the SQL Compact 4.0 provider only by reflection on its strong name, so the program
    /// loads even when that assembly is not installed.
    /// </summary>
    internal static class SqlCompactProvider
    {
        private static System.Reflection.Assembly LoadProvider()
        {
            return System.Reflection.Assembly.Load("System.Data.SqlServerCe, Version=4.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91");
        }
        /// <summary>
        /// Returns an unopened read-only connection. Its scratch files go to tempDirectory, and
        /// 4091 is passed as Max Database Size.
        /// </summary>
        internal static DbConnection CreateConnection(string path, string tempDirectory)
        {
            var assembly = LoadProvider();
            var builderType = assembly.GetType("System.Data.SqlServerCe.SqlCeConnectionStringBuilder", true);
            DbConnectionStringBuilder builder = (DbConnectionStringBuilder)Activator.CreateInstance(builderType);
            builder["Data Source"] = path;
            builder["File Mode"] = "Read Only";
            builder["Max Database Size"] = 4091;
            builderType.GetProperty("TempFilePath").SetValue(builder, tempDirectory);
            return (DbConnection)Activator.CreateInstance(assembly.GetType("System.Data.SqlServerCe.SqlCeConnection", true), builder.ConnectionString);
        }
        /// <summary>
        /// Proves the provider works by creating a throwaway database in a fresh temp folder.
        /// Returns null on success, otherwise the innermost exception message, since
        /// GetBaseException unwraps the TargetInvocationException that reflection adds. The folder
        /// is always deleted, and a failed delete is ignored.
        /// </summary>
        internal static string Probe()
        {
            string directory = Path.Combine(Path.GetTempPath(), "TorvoNia-SqlCeProbe-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(directory);
                var assembly = LoadProvider();
                // The generic builder is enough here because only the connection string text
                // reaches the engine.
                var builder = new DbConnectionStringBuilder();
                builder["Data Source"] = Path.Combine(directory, "probe.sdf");
                var engineType = assembly.GetType("System.Data.SqlServerCe.SqlCeEngine", true);
                using (var engine = (IDisposable)Activator.CreateInstance(engineType, builder.ConnectionString))
                    engineType.GetMethod("CreateDatabase", Type.EmptyTypes).Invoke(engine, null);
                return null;
            }
            catch (Exception e) { return e.GetBaseException().Message; }
            finally { try { if (Directory.Exists(directory)) Directory.Delete(directory, true); } catch { } }
        }
    }

    internal static class SQLiteOrdersDatabase
    {
        internal const int SchemaVersion = 9;
        /// <summary>
        /// SchemaVersion 9 gives DatabaseVersion 009 and the file name TorvoNiaOrders_009.sqlite.
        /// </summary>
        internal static string DatabaseVersion => SchemaVersion.ToString("D3", System.Globalization.CultureInfo.InvariantCulture);
        internal static string DatabaseFileName => "TorvoNiaOrders_" + DatabaseVersion + ".sqlite";
        /// <summary>
        /// Creates the directory and returns the versioned path. If only the unversioned
        /// TorvoNiaOrders.sqlite exists, the SQLite backup API copies it from a read-only connection
        /// into a temporary file. That file must pass Initialize before it is moved into place, and
        /// the old file is left unchanged.
        /// </summary>
        internal static string GetStoragePath(string directory)
        {
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, DatabaseFileName);
            string legacy = Path.Combine(directory, "TorvoNiaOrders.sqlite");
            if (!File.Exists(path) && File.Exists(legacy))
            {
                string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    var builder = new System.Data.SQLite.SQLiteConnectionStringBuilder();
                    builder.DataSource = legacy; builder.ReadOnly = true; builder.FailIfMissing = true; builder.Pooling = false;
                    using (var legacyConnection = new System.Data.SQLite.SQLiteConnection(builder.ConnectionString))
                    using (var targetConnection = Open(temporary))
                    {
                        legacyConnection.Open();
                        legacyConnection.BackupDatabase(targetConnection, "main", "main", -1, null, 0);
                    }
                    Initialize(temporary);
                    File.Move(temporary, path);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            return path;
        }
        /// <summary>
        /// Builds one warning per .sdf file, sorted by full path ignoring case so the order is the
        /// same on every run.
        /// </summary>
        internal static string[] GetLegacyDatabaseWarnings(string directory)
        {
            string fullDirectory = Path.GetFullPath(directory);
            string[] files = Directory.GetFiles(fullDirectory, "TorvoNiaOrders*.sdf");
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            return Array.ConvertAll(files, file => "Обнаружена база SQL Compact " + file + ". Для переноса данных требуется запуск утилиты миграции или удаление базы " + Path.GetFileName(file));
        }

        /// <summary>
        /// Opens the file at its full path, creating any missing directories and the file itself if
        /// needed. Pooling is off so disposing the connection releases the file, which later Move,
        /// Replace and Delete calls rely on. If anything fails after construction, the connection
        /// is disposed before the error is rethrown.
        /// </summary>
        internal static System.Data.SQLite.SQLiteConnection Open(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Database path is required.", "path");
            string fullPath = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            var builder = new System.Data.SQLite.SQLiteConnectionStringBuilder { DataSource = fullPath, Version = 3, Pooling = false, DefaultTimeout = 30 };
            var connection = new System.Data.SQLite.SQLiteConnection(builder.ConnectionString);
            try
            {
                connection.Open();
                // Writes are fully synchronous: loss of a power supply after a commit must not revert the DB.
                using (var pragma = connection.CreateCommand()) { pragma.CommandText = "PRAGMA synchronous = FULL;"; pragma.ExecuteNonQuery(); }
                return connection;
            }
            catch { connection.Dispose(); throw; }
        }

        internal static void Initialize(string path)
        {
            using (var connection = Open(path))
            using (var transaction = connection.BeginTransaction())
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "PRAGMA user_version;";
                int version = Convert.ToInt32(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
                // Returning here disposes the transaction without commit, and nothing has been
                // written.
                if (version == SchemaVersion) return;
                if (version == 1)
                {
                    command.CommandText = "PRAGMA user_version = " + SchemaVersion;
                    command.ExecuteNonQuery();
                    transaction.Commit();
                    return;
                }
                if (version != 0) throw new InvalidOperationException("Unsupported SQLite schema version: " + version);
                command.CommandText = @"CREATE TABLE Orders (
                [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
                [OrderId] TEXT NOT NULL,
                [OrderTypeId] TEXT,
                [TaxType] INTEGER NOT NULL,
                [RegistrationNumber] TEXT,
                [SaleDocumentNumber] INTEGER,
                [RefundDocumentNumber] INTEGER,
                [Inn] TEXT NOT NULL,
                [OrgName] TEXT,
                [Address] TEXT,
                [DateTime] INTEGER NOT NULL,
                [SaleFiscalNumber] TEXT,
                [LotteryNumber] TEXT,
                [Prize] INTEGER NOT NULL,
                [TotalSum] TEXT NOT NULL,
                [NonFiscalDiscountSum] TEXT,
                [ChangeSum] TEXT NOT NULL,
                [VatSum] TEXT NOT NULL,
                [Sum] TEXT NOT NULL,
                [BraratroSaleCompleted] INTEGER NOT NULL,
                [BraratroRefundCompleted] INTEGER NOT NULL,
                [CashSum] TEXT NOT NULL,
                [CardSum] TEXT NOT NULL,
                [IsPrepayment] INTEGER NOT NULL,
                [PrepaymentId] TEXT,
                [BraratroOrderNumber] INTEGER NOT NULL,
                [EditTimeStamp] INTEGER NOT NULL,
                [PartnerTin] TEXT,
                [PartnerTinRequested] INTEGER NOT NULL,
                [Qr] TEXT,
                [Sn] TEXT,
                [EmarksCount] TEXT,
                [Rrn] TEXT,
                [VerificationNumber] TEXT
                );
                CREATE INDEX IX_Orders_OrderId ON Orders(OrderId);
                CREATE INDEX IX_Orders_PrepaymentId ON Orders(PrepaymentId);
                CREATE INDEX IX_Orders_EditTimeStamp ON Orders(EditTimeStamp);
                PRAGMA user_version = " + SchemaVersion + ";";
                command.ExecuteNonQuery();
                transaction.Commit();
            }
        }
        /// <summary>
        /// Produces invariant text with up to 28 fraction digits and no trailing zeros or grouping:
        /// 1234.500m gives 1234.5, -0.10m gives -0.1 and 0.00m gives 0.
        /// </summary>
        internal static string EncodeMoney(decimal value)
        {
            return value.ToString("0.############################", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Accepts only digits, an optional leading sign and a point: 1234.5 and -0.1 parse, while
        /// 1,234.5, 1e3 and text with spaces throw FormatException.
        /// </summary>
        internal static decimal DecodeMoney(string value)
        {
            return decimal.Parse(value, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
