/*
 * Keeps idle connections on a stack guarded by a lock on that stack. It hands back the most
 * recently returned connection first and calls the supplied factory when the stack is empty. Only
 * returned connections are tracked: CloseConnections closes and drops them, while Dispose disposes
 * them but leaves them on the stack.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Brarovo.Front.Api.TorvoNia.OrdersStorage
{
    public sealed class DbConnectionPool<TConnection> : IDisposable where TConnection : DbConnection
    {
        private readonly Stack<TConnection> underlyingConnections = new Stack<TConnection>();
        private readonly Func<TConnection> factory;

        public DbConnectionPool(string poolName, Func<TConnection> factory)
        {
            if (poolName == null)
            {
                throw new ArgumentNullException(nameof(poolName));
            }

            if (factory == null)
            {
                throw new ArgumentNullException(nameof(factory));
            }

            PoolName = poolName;
            this.factory = factory;
        }

        public string PoolName { get; }

        /// <summary>
        /// A pooled connection, or a new one from the factory when the pool is empty.
        /// </summary>
        public TConnection GetConnection()
        {
            // The factory runs inside the lock, so concurrent callers wait while a new connection
            // is opened.
            lock (underlyingConnections)
            {
                return underlyingConnections.Count > 0 ? underlyingConnections.Pop() : factory();
            }
        }

        /// <summary>
        /// No check is made, so returning the same connection twice puts it on the stack twice.
        /// </summary>
        public void ReturnConnection(TConnection connection)
        {
            lock (underlyingConnections)
            {
                underlyingConnections.Push(connection);
            }
        }

        public void Dispose()
        {
            lock (underlyingConnections)
            {
                foreach (var connection in underlyingConnections)
                {
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// Emptying the stack means later GetConnection calls go to the factory for fresh
        /// connections.
        /// </summary>
        public void CloseConnections()
        {
            lock (underlyingConnections)
            {
                while (underlyingConnections.Count > 0)
                {
                    underlyingConnections.Pop().Close();
                }
            }
        }
    }
}
