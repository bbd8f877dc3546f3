/*
 * Copies the Orders table of a SQL Server Compact database into a new SQLite file and proves the
 * copy before it is published. ConvertDatabase hashes the source and works on a verified snapshot
 * inside a private work directory. It checks the source schema and builds the SQLite schema, then
 * CopyRows inserts every row and VerifyRows rereads both sides and compares every column after the
 * same Normalize step. Only after an integrity check and a second hash of the unchanged source are
 * the report and the finished file moved to their final names. A finally block deletes the work
 * directory whether the run succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Brarovo.Front.Api.TorvoNia.OrdersStorage;

namespace TorvoNia.OrdersStorageMigration
{
    public static class OrdersMigrator
    {
        /// <summary>
        /// These properties of Orders define the copied columns, minus four amount properties that
        /// are never copied. The same array drives the INSERT column list, the parameter order and
        /// the verification loop, so the order GetProperties returns only has to be stable within
        /// one process. A source column named after an excluded property counts as unknown in
        /// ConvertDatabase and stops the migration.
        /// </summary>
        private static readonly PropertyInfo[] Columns = typeof(Orders).GetProperties().Where(p => !new[]
        {
            "PaidAmount", "PaidAmountCard", "PartialAmount", "PrePaymentAmount"
        }.Contains(p.Name)).ToArray();
        /// <summary>
        /// These values fill columns that older source files lack; any other missing column aborts
        /// the migration. The keys match case-insensitively and pass through Normalize like real
        /// data, so PartnerTinRequested false is stored as 0L.
        /// </summary>
        private static readonly Dictionary<string,object> LegacyDefaults = new Dictionary<string,object>(StringComparer.OrdinalIgnoreCase)
        {
            { "NonFiscalDiscountSum", "0" }, { "PrepaymentId", DBNull.Value }, { "Qr", DBNull.Value },
            { "Sn", DBNull.Value }, { "EmarksCount", DBNull.Value }, { "Rrn", DBNull.Value },
            { "VerificationNumber", DBNull.Value }, { "PartnerTin", DBNull.Value },
            { "PartnerTinRequested", false }
        };
        /// <summary>
        /// Returns the report text on success. Any failed check throws, and in those paths the
        /// destination file is not left at its final name.
        /// </summary>
        public static string ConvertDatabase(string sourcePath, string destinationPath)
        {
            string source = Path.GetFullPath(sourcePath);
            string target = Path.GetFullPath(destinationPath);
            // The report sits beside the destination, so orders.sqlite gives
            // orders.sqlite.migration.txt.
            string report = target + ".migration.txt";
            if (!File.Exists(source)) throw new FileNotFoundException("Source SDF not found.", source);
            if (!string.Equals(Path.GetExtension(source), ".sdf", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetExtension(target), ".sqlite", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Expected .sdf input and .sqlite output.");
            // Refusing existing files means a rerun never overwrites an earlier result or its
            // report.
            if (File.Exists(target) || File.Exists(report))
                throw new IOException("Destination or migration report already exists. Overwriting is forbidden.");
            string directory = Path.GetDirectoryName(target);
            Directory.CreateDirectory(directory);
            // The work directory sits next to the target, so the final File.Move calls stay within
            // one directory tree. A fresh GUID keeps concurrent runs apart.
            string work = Path.Combine(directory, ".orders-migration-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                string snapshot = Path.Combine(work, "source.sdf");
                string candidate = Path.Combine(work, "result.sqlite");
                string sourceHash;
                long rows;
                string[] missingColumns;
                // The source stays open with FileShare.Read until the final rehash, so other
                // processes can read it but cannot open it for writing.
                using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    sourceHash = Hash(input);
                    // Hash read the stream to its end, so it is rewound before copying.
                    input.Position = 0;
                    using (FileStream output = new FileStream(snapshot, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        input.CopyTo(output);
                    // The snapshot must match the source byte for byte; the SQL Compact engine
                    // only ever opens this copy.
                    if (sourceHash != HashFile(snapshot)) throw new IOException("Source snapshot hash mismatch.");
                    // The work directory becomes the engine's temp path, so its scratch files are
                    // removed with the rest of the work.
                    using (DbConnection sourceConnection = SqlCompactProvider.CreateConnection(snapshot, work))
                    {
                        sourceConnection.Open();
                        HashSet<string> available = ReadColumns(sourceConnection);
                        HashSet<string> known = new HashSet<string>(Columns.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
                        // A source column with no matching property would be dropped without
                        // notice, so it aborts the run instead.
                        string[] unknown = available.Where(name => !known.Contains(name)).ToArray();
                        if (unknown.Length > 0) throw new InvalidDataException("Unknown source columns would be lost: " + string.Join(", ", unknown));
                        // Columns absent from the source are allowed only when LegacyDefaults has
                        // a value for them.
                        missingColumns = Columns.Where(c => !available.Contains(c.Name)).Select(c => c.Name).ToArray();
                        foreach (string missing in missingColumns)
                        {
                            if (!LegacyDefaults.ContainsKey(missing))
                                throw new InvalidDataException("Required source column is missing: " + missing);
                        }
                        // Initialize creates the schema on the new, empty candidate file before
                        // any row is copied.
                        SQLiteOrdersDatabase.Initialize(candidate);
                        using (SQLiteConnection targetConnection = SQLiteOrdersDatabase.Open(candidate))
                        {
                            rows = CopyRows(sourceConnection, targetConnection, available);
                            // Verification rereads the source instead of trusting what CopyRows
                            // inserted, and it also checks the row count CopyRows returned.
                            VerifyRows(sourceConnection, targetConnection, available, rows);
                            using (SQLiteCommand integrity = targetConnection.CreateCommand())
                            {
                                integrity.CommandText = "PRAGMA integrity_check;";
                                // integrity_check returns the single text ok when it finds no
                                // problem; anything else, such as a list of errors, fails the run.
                                if (!string.Equals(integrity.ExecuteScalar() as string, "ok", StringComparison.Ordinal))
                                    throw new InvalidDataException("SQLite integrity_check failed.");
                            }
                        }
                    }
                    // A second hash after all reads confirms the source did not change while it
                    // was being copied.
                    input.Position = 0;
                    if (sourceHash != Hash(input)) throw new IOException("Source changed during migration.");
                }
                string text = "Migration completed and verified (all columns of every row)." + Environment.NewLine +
                    "UTC: " + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + Environment.NewLine +
                    "Source: " + source + Environment.NewLine + "Source SHA256: " + sourceHash + Environment.NewLine +
                    "Destination: " + target + Environment.NewLine + "SQLite SHA256: " + HashFile(candidate) + Environment.NewLine +
                    "Schema version: " + SQLiteOrdersDatabase.SchemaVersion + Environment.NewLine +
                    "Orders: " + rows.ToString(CultureInfo.InvariantCulture) + Environment.NewLine +
                    "Missing historical columns assigned defaults: " + (missingColumns.Length == 0 ? "none" : string.Join(", ", missingColumns));
                // The report is written inside the work directory and then moved, so a partly
                // written report never appears at its final name.
                string tempReport = Path.Combine(work, "report.txt");
                File.WriteAllText(tempReport, text, System.Text.Encoding.UTF8);
                File.Move(tempReport, report);
                // If the database cannot be moved into place, the report already placed is removed
                // so it never describes a file that does not exist.
                try { File.Move(candidate, target); }
                catch { File.Delete(report); throw; }
                return text;
            }
            finally { Directory.Delete(work, true); }
        }
        /// <summary>
        /// Reads the Orders column names from the SQL Compact information schema into a
        /// case-insensitive set; an empty set means the table does not exist.
        /// </summary>
        private static HashSet<string> ReadColumns(DbConnection source)
        {
            HashSet<string> columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (DbCommand command = source.CreateCommand())
            {
                command.CommandText = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Orders'";
                using (DbDataReader reader = command.ExecuteReader())
                    while (reader.Read()) columns.Add(reader.GetString(0));
            }
            if (columns.Count == 0) throw new InvalidDataException("Source Orders table is missing.");
            return columns;
        }
        /// <summary>
        /// Converts a source value to exactly the type and form the SQLite reader returns, because
        /// VerifyRows compares with object.Equals and a boxed int never equals a boxed long. NULL
        /// is allowed only for reference or Nullable properties.
        /// </summary>
        private static object Normalize(PropertyInfo column, object value)
        {
            if (value == DBNull.Value)
            {
                if (column.PropertyType.IsValueType && Nullable.GetUnderlyingType(column.PropertyType) == null)
                    throw new InvalidDataException("Unexpected NULL in " + column.Name);
                return DBNull.Value;
            }
            Type target = Nullable.GetUnderlyingType(column.PropertyType) ?? column.PropertyType;
            // Money arrives as a number or as legacy text and is stored as canonical text: both
            // "12.50" and 12.50m become "12.5".
            if (target == typeof(decimal))
            {
                string legacyText = value as string;
                return SQLiteOrdersDatabase.EncodeMoney(legacyText != null
                    ? SQLiteOrdersDatabase.DecodeMoney(legacyText) : Convert.ToDecimal(value, CultureInfo.InvariantCulture));
            }
            // Guids are stored in the hyphenated D form, whether the source held a Guid or a
            // string.
            if (target == typeof(Guid)) return value is Guid ? ((Guid)value).ToString("D") : Guid.Parse((string)value).ToString("D");
            if (target == typeof(bool))
            {
                // Booleans are stored as 0L or 1L; a source value of 2 throws instead of being
                // treated as true.
                long flag = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                if (flag != 0 && flag != 1) throw new InvalidDataException("Invalid boolean in " + column.Name);
                return flag;
            }
            // Int32 values are widened to long to match what SQLite returns for INTEGER columns; a
            // source value out of Int32 range throws OverflowException.
            if (target == typeof(int)) return (long)Convert.ToInt32(value, CultureInfo.InvariantCulture);
            if (target == typeof(long)) return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            // Every other property type must already arrive as a string; any other runtime type
            // throws InvalidCastException.
            return (string)value;
        }
        /// <summary>
        /// Builds one row in Columns order. Each value comes from the source record or, for a
        /// column the source lacks, from LegacyDefaults, and is then normalized. CopyRows and
        /// VerifyRows both use it, so they see identical values.
        /// </summary>
        private static object[] ReadValues(IDataRecord reader, HashSet<string> available)
        {
            object[] values = new object[Columns.Length];
            for (int i = 0; i < Columns.Length; i++)
            {
                PropertyInfo column = Columns[i];
                object value = available.Contains(column.Name) ? reader[column.Name] : LegacyDefaults[column.Name];
                values[i] = Normalize(column, value);
            }
            return values;
        }
        /// <summary>
        /// Inserts every source row in Id order through one reused INSERT inside one transaction
        /// and returns the number written. If any row fails, the transaction is disposed without
        /// Commit, so the candidate keeps none of the rows.
        /// </summary>
        private static long CopyRows(DbConnection source, SQLiteConnection target, HashSet<string> available)
        {
            using (DbCommand sourceCommand = source.CreateCommand())
            using (SQLiteTransaction transaction = target.BeginTransaction())
            using (SQLiteCommand targetCommand = target.CreateCommand())
            {
                sourceCommand.CommandText = "SELECT * FROM Orders ORDER BY Id";
                targetCommand.Transaction = transaction;
                // With three columns A, B and C the text is INSERT INTO Orders ([A],[B],[C])
                // VALUES (@p0,@p1,@p2);, so parameter i always carries Columns[i].
                targetCommand.CommandText = "INSERT INTO Orders (" + string.Join(",", Columns.Select(c => "[" + c.Name + "]")) +
                    ") VALUES (" + string.Join(",", Columns.Select((c, i) => "@p" + i)) + ");";
                // Parameters are created once, and only their values change for each row.
                for (int i = 0; i < Columns.Length; i++) targetCommand.Parameters.AddWithValue("@p" + i, DBNull.Value);
                long count = 0;
                using (DbDataReader reader = sourceCommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] values = ReadValues(reader, available);
                        for (int i = 0; i < values.Length; i++) targetCommand.Parameters[i].Value = values[i];
                        targetCommand.ExecuteNonQuery();
                        count++;
                    }
                }
                transaction.Commit();
                return count;
            }
        }
        /// <summary>
        /// Walks source and destination together, both ordered by Id. The pairing holds because
        /// destination rows were inserted in that same source order.
        /// </summary>
        private static void VerifyRows(DbConnection source, SQLiteConnection target, HashSet<string> available, long expectedCount)
        {
            using (DbCommand sourceCommand = source.CreateCommand())
            using (SQLiteCommand targetCommand = target.CreateCommand())
            {
                sourceCommand.CommandText = "SELECT * FROM Orders ORDER BY Id";
                targetCommand.CommandText = "SELECT * FROM Orders ORDER BY Id";
                long verified = 0;
                using (DbDataReader sourceReader = sourceCommand.ExecuteReader())
                using (SQLiteDataReader targetReader = targetCommand.ExecuteReader())
                {
                    while (sourceReader.Read())
                    {
                        if (!targetReader.Read()) throw new InvalidDataException("Destination has fewer rows than source.");
                        object[] expected = ReadValues(sourceReader, available);
                        for (int i = 0; i < Columns.Length; i++)
                        {
                            object actual = targetReader[Columns[i].Name];
                            // verified is the zero-based position of the row in Id order, not its
                            // Id.
                            if (!object.Equals(expected[i], actual)) throw new InvalidDataException("Value mismatch at row " + verified + ", column " + Columns[i].Name);
                        }
                        verified++;
                    }
                    // After the source ends, an extra destination row or a total that differs from
                    // what CopyRows reported fails verification.
                    if (targetReader.Read() || verified != expectedCount) throw new InvalidDataException("Row count mismatch.");
                }
            }
        }
        private static string HashFile(string path) { using (FileStream stream = File.OpenRead(path)) return Hash(stream); }
        /// <summary>
        /// Returns the SHA-256 of the stream from its current position as 64 uppercase hex digits
        /// without separators.
        /// </summary>
        private static string Hash(Stream stream)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
    }
}
