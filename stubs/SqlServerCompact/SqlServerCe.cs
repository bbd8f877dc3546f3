// Stand-in of SQL Server Compact 4.0 (System.Data.SqlServerCe): the members that the plug-in's
// legacy migration reaches by reflection. It hands the work to System.Data.SQLite on the .sdf
// file, honours "File Mode = Read Only" (no statement may write once the connection is open), and answers INFORMATION_SCHEMA.COLUMNS for the Orders
// table through a view in an attached in-memory schema.
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlCeConnectionStringBuilder()
        {
        }

        public SqlCeConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string DataSource => TryGetValue("Data Source", out var value) ? Convert.ToString(value) : null;

        public bool ReadOnly => TryGetValue("File Mode", out var mode) && string.Equals(Convert.ToString(mode), "Read Only", StringComparison.OrdinalIgnoreCase);

        public string TempFilePath
        {
            get => TryGetValue("Temp File Path", out var value) ? Convert.ToString(value) : null;
            set => this["Temp File Path"] = value;
        }
    }

    public sealed class SqlCeEngine : IDisposable
    {
        private readonly SqlCeConnectionStringBuilder builder;

        public SqlCeEngine(string connectionString)
        {
            builder = new SqlCeConnectionStringBuilder(connectionString);
        }

        /// <summary>Creates a new, empty database file; an existing file is an error.</summary>
        public void CreateDatabase()
        {
            // An existing file gives IOException here; the real SqlCeEngine throws SqlCeException.
            if (File.Exists(builder.DataSource))
                throw new IOException("The database file already exists: " + builder.DataSource);
            SQLiteConnection.CreateFile(builder.DataSource);
        }

        public void Dispose()
        {
        }
    }

    public sealed class SqlCeConnection : DbConnection
    {
        private readonly SQLiteConnection inner;
        private readonly bool readOnly;
        private string connectionString;

        public SqlCeConnection(string connectionString)
        {
            this.connectionString = connectionString;
            var builder = new SqlCeConnectionStringBuilder(connectionString);
            readOnly = builder.ReadOnly;
            inner = new SQLiteConnection(new SQLiteConnectionStringBuilder
            {
                DataSource = builder.DataSource, FailIfMissing = true, Pooling = false
            }.ConnectionString);
        }

        /// <summary>
        /// Setting the string only stores it; the inner SQLite connection keeps the file and mode
        /// read in the constructor, unlike the real SqlCeConnection, which opens what was set.
        /// </summary>
        public override string ConnectionString { get => connectionString; set => connectionString = value; }
        public override string Database => inner.Database;
        public override string DataSource => inner.DataSource;
        public override string ServerVersion => "4.0.8876.1";
        public override ConnectionState State => inner.State;

        public override void Open()
        {
            inner.Open();
            using (var command = inner.CreateCommand())
            {
                // This view lists only the Orders table's columns, with just TABLE_NAME and
                // COLUMN_NAME; the real INFORMATION_SCHEMA.COLUMNS covers every table.
                command.CommandText = "ATTACH DATABASE ':memory:' AS INFORMATION_SCHEMA; " +
                    "CREATE VIEW INFORMATION_SCHEMA.COLUMNS AS SELECT 'Orders' AS TABLE_NAME, name AS COLUMN_NAME FROM pragma_table_info('Orders', 'main');" +
                    (readOnly ? " PRAGMA query_only = 1;" : string.Empty);
                command.ExecuteNonQuery();
            }
        }

        public override void Close() => inner.Close();
        public override void ChangeDatabase(string databaseName) => inner.ChangeDatabase(databaseName);
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => inner.BeginTransaction(isolationLevel);
        protected override DbCommand CreateDbCommand() => inner.CreateCommand();

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
