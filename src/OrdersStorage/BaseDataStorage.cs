/*
 * Manages one SQL Server Compact database file for a derived storage. It builds the file path and
 * connection string, creates the file when it is absent, and keeps a read handle open on it from
 * setup until disposal. Derived classes supply the name, folder and data context, and must call
 * PrepareEnvironment before using the storage. Backups zip the file with a timestamp in the zip
 * name and prune zips older than two weeks, and folder checks and backups run under one write
 * lock. Connections come from a pool whose factory upgrades databases in an outdated format.
 */
using System;
using System.Data.SqlServerCe;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Brarovo.Front.Api.TorvoNia.Common;
using System.Data.Linq;

namespace Brarovo.Front.Api.TorvoNia.OrdersStorage
{
    public abstract class BaseDataStorage<TDataContext> : IDisposable where TDataContext : DataContext
    {
        /// <summary>
        /// Max Database Size is in megabytes and the lock timeout in milliseconds, so a blocked
        /// engine lock waits up to five minutes before failing.
        /// </summary>
        private const string ConnectionStringFormat =
            @"Persist Security Info = False; Data Source = {0}; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1";

        private const string DbExtension = @".sdf";
        private const string ZipFileExtension = @".zip";
        /// <summary>
        /// Backup names embed this pattern, e.g. "TorvoNiaOrders.sdf.05.03.2024.14.30.00.1.zip";
        /// pruning parses the same format, so both must change together.
        /// </summary>
        private const string OldFilesDateFormat = @"dd.MM.yyyy.HH.mm.ss.f";
        /// <summary>
        /// A backup is deleted once its embedded timestamp is more than this many days before the
        /// current local time.
        /// </summary>
        private const int DaysToSaveBackups = 14;
        private const uint FileFlagOverlapped = 0x40000000u;

        /// <summary>
        /// DbName plus .sdf, combined with RootFolderName, gives the database path; both are read
        /// during PrepareEnvironment.
        /// </summary>
        protected abstract string DbName { get; }
        protected abstract string RootFolderName { get; }

        /// <summary>
        /// Null until PrepareEnvironment fills it in.
        /// </summary>
        protected string ConnectionString;

        /// <summary>
        /// Recursion is allowed, so a method holding the write lock can call another method that
        /// takes it again.
        /// </summary>
        private readonly ReaderWriterLockSlim sync = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Non-null while this instance holds the database file open; LockDbFile and UnlockDbFile
        /// treat it as the locked flag.
        /// </summary>
        private Microsoft.Win32.SafeHandles.SafeFileHandle fileHandle;
        private bool disposed;

        protected BaseDataStorage() {}

        protected abstract TDataContext GetDataContext(SqlCeConnection connection);

        private string DbFileName => DbName + DbExtension;
        private string DatabaseFileFullPath { get; set; }

        private DbConnectionPool<SqlCeConnection> connectionPool;

        private static readonly ILog Log = PluginContext.Log;

        /// <summary>
        /// Must run once, from the derived constructor, before any data access. The pool is built
        /// before CheckStorageFolder because recreating the database closes pooled connections. The
        /// file is locked only afterwards, since the lock opens it with FileMode.Open and would
        /// fail on a missing file.
        /// </summary>
        protected void PrepareEnvironment()
        {
            DatabaseFileFullPath = Path.Combine(RootFolderName, DbFileName);

            Log.InfoFormat(@"Path to db: {0}", DatabaseFileFullPath);
            ConnectionString = string.Format(ConnectionStringFormat, DatabaseFileFullPath);
            // The pool is named after the concrete storage type and creates connections through
            // CreateConnection(), which may upgrade the file on first open.
            connectionPool = new DbConnectionPool<SqlCeConnection>(GetType().Name, CreateConnection);

            Log.InfoFormat(@"Connection string: {0}", ConnectionString);
            Log.Info($@"Check and open db..");

            CheckStorageFolder();
            LockDbFile();

            Log.Info($@"Db opened");
        }

        private void ClosePooledConnections()
        {
            connectionPool.CloseConnections();
        }

        private SqlCeConnection CreateConnection()
        {
            return CreateConnection(ConnectionString);
        }

        /// <summary>
        /// If the file is in an older engine format, upgrades it in place once and reopens; a
        /// failed upgrade is logged and rethrown. On any failure the connection is disposed.
        /// </summary>
        private static SqlCeConnection CreateConnection(string connectionString)
        {
            var connection = new SqlCeConnection(connectionString);

            try
            {
                try
                {
                    connection.Open();
                }
                catch (SqlCeInvalidDatabaseFormatException)
                {
                    Log.Info("Database format is outdated, upgrading to new format...");

                    try
                    {
                        using (var engine = new SqlCeEngine(connectionString))
                        {
                            engine.Upgrade();
                            Log.Info("Database was successfully upgraded.");
                        }
                    }
                    catch (SqlCeException ex)
                    {
                        Log.Error("Database upgrade failed: “" + connectionString + "”", ex);
                        throw;
                    }

                    // Reopens the same connection object after the upgrade; if this second open
                    // also fails, the outer catch disposes it.
                    connection.Open();
                }
            }
            catch
            {
                connection.Dispose();
                throw;
            }

            return connection;
        }


        private void CheckStorageFolder()
        {
            using (sync.GetWriteLock())
            {
                Directory.CreateDirectory(RootFolderName);
                // Only a missing file triggers creation; an existing file is left for the
                // connection factory to open or upgrade.
                if (!File.Exists(DatabaseFileFullPath))
                {
                    // No backup is requested because there is no file to back up, and fileHandle
                    // is still null here, so no unlock or relock happens.
                    RecreateDatabaseAndTryRestoreDatabaseData(false);
                    return;
                }
            }
        }

        /// <summary>
        /// Replaces the database with an empty schema from the data context, optionally zipping the
        /// current file first. Only idle pooled connections are closed; connections already handed
        /// out are not touched.
        /// </summary>
        private void RecreateDatabaseAndTryRestoreDatabaseData(bool backupOldDb)
        {
            Log.Info("Started restoring DB");

            if (backupOldDb)
            {
                BackupDb();
            }

            ClosePooledConnections();

            var fileWasLocked = (fileHandle != null);
            // The held handle shares read and write access but not delete, so it is released
            // before DeleteDatabase removes the file and taken again afterwards.
            if (fileWasLocked)
            {
                UnlockDbFile();
            }

            using (var db = GetDataContext(new SqlCeConnection(ConnectionString)))
            {
                Log.Info(@"Creating clean DB");

                db.Connection.Close();
                db.DeleteDatabase();
                db.CreateDatabase();
            }

            if (fileWasLocked)
            {
                LockDbFile();
            }
        }

        /// <summary>
        /// Later calls do nothing once the first call has completed.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            DisposeCore();
            disposed = true;
        }

        /// <summary>
        /// Disposes idle pooled connections, then the lock, then releases the file handle.
        /// </summary>
        private void DisposeCore()
        {
            connectionPool?.Dispose();
            sync.Dispose();
            UnlockDbFile();
        }

        protected void BackupDb()
        {
            using (sync.GetWriteLock())
            {
                // With no file there is nothing to back up: no zip is written and old backups are
                // not pruned.
                if (!File.Exists(DatabaseFileFullPath))
                {
                    return;
                }
                Log.Info($@"Backuping DB. Wait for saving finished..");

                ZipDatabase();

                Log.Info($@"Backuping DB finished");
            }
        }

        /// <summary>
        /// A zip failure is logged and swallowed, so BackupDb does not fail on it, and pruning runs
        /// either way.
        /// </summary>
        private void ZipDatabase()
        {
            try
            {
                // The archive sits beside the database and is named with the full database path,
                // then the local time in OldFilesDateFormat, then .zip.
                ZipHelper.ZipFile($"{DatabaseFileFullPath}.{DateTime.Now.ToString(OldFilesDateFormat)}{ZipFileExtension}",
                                  DatabaseFileFullPath, null, false, false);
            }
            catch (Exception ex)
            {
                Log.Error($"Can't copy db, DB zip error", ex);
            }
            DeleteOldBackups();
        }

        private void DeleteOldBackups()
        {
            // Scans every zip in the database folder; a zip is kept if its name does not match the
            // database file name or its timestamp cannot be parsed.
            var dbFilesInDir = Directory.GetFiles(Path.GetDirectoryName(DatabaseFileFullPath), @"*.zip");
            foreach (var fileName in dbFilesInDir)
            {
                var fileNameRegex = Regex.Match(fileName, DbFileName + @"\.(.*?)\.zip");

                DateTime fileCreateDate;
                // A stamp parsed as time T is deleted only once now is strictly later than T plus
                // 14 days, so a backup exactly 14 days old is kept.
                if (fileNameRegex.Success &&
                    DateTime.TryParseExact(fileNameRegex.Groups[1].Value,
                                           OldFilesDateFormat,
                                           CultureInfo.CurrentUICulture,
                                           DateTimeStyles.None,
                                           out fileCreateDate) &&
                    DateTime.Now > fileCreateDate.AddDays(DaysToSaveBackups))
                {
                    File.Delete(fileName);
                }
            }
        }

        /// <summary>
        /// Opens the database file read-only with read and write sharing and holds the handle.
        /// Other processes can still use the file but cannot delete it while the handle is held.
        /// Calling this again without UnlockDbFile throws.
        /// </summary>
        private void LockDbFile()
        {
            if (fileHandle != null)
            {
                throw new InvalidOperationException("Previous lock not removed");
            }

            fileHandle = WinApi.CreateFile(DatabaseFileFullPath, FileAccess.Read, FileShare.ReadWrite,
                                           IntPtr.Zero, FileMode.Open, FileFlagOverlapped, IntPtr.Zero);
            // An invalid handle is logged with the Win32 error text and turned into an exception,
            // which aborts PrepareEnvironment.
            if (fileHandle.IsInvalid)
            {

                Log.ErrorFormat("Failed to open database file {0} with error: {1}", DatabaseFileFullPath, WinApi.GetLastErrorMessage());
                throw new Exception("Can`t open database file");
            }

            Log.InfoFormat("Database file '{0}' succesfully  locked", DatabaseFileFullPath);
        }

        private void UnlockDbFile()
        {
            // Does nothing when no handle is held, so Dispose can call it unconditionally.
            if (fileHandle == null)
            {
                return;
            }

            fileHandle.Dispose();
            fileHandle = null;

            Log.InfoFormat("Database file '{0}' succesfully unlocked", DatabaseFileFullPath);
        }
    }
}
