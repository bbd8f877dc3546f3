/*
 * Concrete storage for the orders database, kept in the plugin's data storage folder under the
 * name TorvoNiaOrders.
 */
using System;
using System.Data.SqlServerCe;

namespace Brarovo.Front.Api.TorvoNia.OrdersStorage
{
    public sealed class TorvoNiaOrdersStorage : BaseDataStorage<TorvoNiaDataContext>
    {
        private static readonly ILog Log = PluginContext.Log;

        protected override string DbName => "TorvoNiaOrders";
        protected override string RootFolderName => PluginContext.Integration.GetDataStorageDirectoryPath();

        public TorvoNiaOrdersStorage()
        {
            // Construction may create the database file and takes the file lock, so it throws if
            // the file cannot be opened.
            PrepareEnvironment();
        }

        public void BackupExistingDatabase()
        {
            Log.Info($"{nameof(BackupExistingDatabase)}");
            BackupDb();
        }

        /// <summary>
        /// Each call builds a context on a new connection that bypasses the pool; nothing here
        /// disposes it, so that is left to the caller.
        /// </summary>
        public TorvoNiaDataContext GetDataContext()
        {
            return new TorvoNiaDataContext(new SqlCeConnection(ConnectionString));
        }

        protected override TorvoNiaDataContext GetDataContext(SqlCeConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));

            return new TorvoNiaDataContext(connection);
        }
    }
}
