/*
 * Holds one lazily opened SqlConnection and at most one database transaction, with a status
 * object; Current reads it from the ambient Context. GetConnection opens the connection on first
 * use, and GetTransaction begins a transaction on it unless Suppressed. Commit and Rollback record
 * the new status, act on any begun transaction, then raise TransactionCompleted. Dispose releases
 * the transaction before the connection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.StructureMap;

namespace QuasaRo.Core.Transactions
{
	public class CoreTransaction : IDisposable
	{
		private bool _disposedValue;
		private SqlConnection _conn;
		private DbTransaction _transaction;

		public bool Suppressed { get; set; }

		public IsolationLevel IsolationLevel { get; }

		public CoreTransactionInformation TransactionInformation { get; set; }

		public static CoreTransaction Current
		{
			get
			{
				return Lib.Context<CoreTransaction>.CurrentInstanceOrDefault();
			}
		}

		public event EventHandler<EventArgs> TransactionCompleted;

		protected virtual void OnTransactionCompleted()
		{
			TransactionCompleted?.Invoke(this, EventArgs.Empty);
		}

		public CoreTransaction(IsolationLevel isolationLevel = IsolationLevel.Unspecified)
		{
			IsolationLevel = isolationLevel;

			// Dummy transaction
			TransactionInformation = new CoreTransactionInformation(System.Transactions.TransactionStatus.Active);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!_disposedValue)
			{
				if (disposing)
				{
					// The transaction is released before the connection it runs on.
					_transaction?.Dispose();
					_transaction = null;

					if (_conn != null)
					{
						_conn?.Close();
						_conn?.Dispose();
						_conn = null;
					}
				}

				// The flag is set even when disposing is false, so any later call does nothing.
				_disposedValue = true;
			}
		}

		public void Commit()
		{
			// Prevent two phase commits when allready commited or rolled back

			if (TransactionInformation.Status != System.Transactions.TransactionStatus.Active)
			{
				// Any status other than Active throws, so committing twice or committing after
				// Rollback throws.
				throw new QuasaRoCoreException("Cannot commit a transaction that is not active");
			}

			// The status changes before the database commit. If that commit throws, the object
			// already reports Committed, so a later Commit throws, but Rollback still runs.
			TransactionInformation = new CoreTransactionInformation(System.Transactions.TransactionStatus.Committed);

			// If no transaction was begun, Commit only changes the status and raises the event.
			_transaction?.Commit();

			OnTransactionCompleted();
		}
		public void Rollback()
		{
			// Rollback is skipped only when the status is already Aborted, so a repeated call does
			// nothing.
			if (TransactionInformation.Status != System.Transactions.TransactionStatus.Aborted)
			{
				TransactionInformation = new CoreTransactionInformation(System.Transactions.TransactionStatus.Aborted);
				_transaction?.Rollback();
				OnTransactionCompleted();
			}
		}

		void IDisposable.Dispose()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
			Dispose(true);
		}

		public DbConnection GetConnection()
		{
			if (_conn != null)
			{
				return _conn;
			}
			// The connection string is resolved from the container only on the first call; later
			// calls return the open connection.
			var configuration = IVObjectFactory.GetInstance<IConfiguration>();
			
			var connectionString = configuration.ConnectionString;
			_conn = new SqlConnection(connectionString);
			_conn.Open();

			return _conn;
		}

		public DbTransaction GetTransaction()
		{
			var conn = GetConnection();
			if (conn == null)
			{
				return null;
			}

			// The connection is opened before this check, so a suppressed instance still opens a
			// connection but never begins a transaction.
			if (Suppressed)
			{
				// We might or might not have a connection
				return null;
			}

			if (_transaction != null)
			{
				return _transaction;
			}

			// The transaction uses the constructor's isolation level; it is begun once, and later
			// calls reuse it.
			_transaction = conn.BeginTransaction(IsolationLevel);
			return _transaction;
		}
	}

	public class CoreTransactionInformation
	{
		public System.Transactions.TransactionStatus Status { get; }

		public CoreTransactionInformation(System.Transactions.TransactionStatus status)
		{
			this.Status = status;
		}
	}
}
