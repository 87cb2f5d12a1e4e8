using System;
using System.Transactions;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.Core.Transactions
{
	/// <summary>
	/// Joins, creates or suppresses the ambient CoreTransaction. Only a scope that created its own
	/// context commits and disposes that transaction.
	/// </summary>
	public class CoreTransactionScope : IDisposable
	{
		private static readonly ILog Log = LogManager.GetLogger( typeof(CoreTransactionScope) );
		private Lib.Context<CoreTransaction> _ownContext;
		private bool _disposed;
		private bool _completed;
		public TransactionScopeOption Option { get; }
		
		public CoreTransactionScope( TransactionScopeOption option = TransactionScopeOption.Required, System.Data.IsolationLevel isolationLevel = System.Data.IsolationLevel.Unspecified )
		{
			var current = Lib.Context<CoreTransaction>.CurrentInstanceOrDefault();
			Option      = option;

			if ( option == TransactionScopeOption.Suppress )
			{
				// We can't specify isolation level for a suppressed transaction
				if ( isolationLevel != System.Data.IsolationLevel.Unspecified )
				{
					throw new ArgumentException( "Cannot specify isolation level where transaction is suppressed", nameof( isolationLevel ) );
				}

				// Suppress means no transaction for us
				{
					// The suppressed instance becomes the ambient one, so inner Required scopes
					// open a new transaction instead of joining an outer one.
					_ownContext = new Lib.Context<CoreTransaction>(new CoreTransaction(System.Data.IsolationLevel.Unspecified)
					{
						Suppressed = true
					});
				}
				return;
			}
			
			// Always open a new transaction if:
			// * No transaction exists
			// * Current is suppressed
			// * RequireNew is specified
			// * A specific isolation level has been specified that differs from current
			if ( current == null || current.Suppressed || option == TransactionScopeOption.RequiresNew || ( isolationLevel != System.Data.IsolationLevel.Unspecified && current.IsolationLevel != isolationLevel ) )
			{
				// Creating the context makes this transaction current for nested scopes until the
				// context is disposed.
				_ownContext = new Lib.Context<CoreTransaction>(new CoreTransaction(isolationLevel));
			}
			// Else, Join current (which may be this in nested scenario), Suppress may return either the current or a suppressed transaction
		}

		public void Complete()
		{
			_completed = true;
			// A joined scope only marks itself complete, and the owner commits.
			_ownContext?.Instance.Commit();
		}
		
		#region IDisposable Support
		protected virtual void Dispose(bool disposing)
		{
			if (_disposed) {
				return;
			}

			if (disposing)
			{
				if ( !_completed )
				{
					try
					{
						// An uncompleted scope, even a joined one, rolls back the current
						// transaction, so the owner's later Complete throws.
						Lib.Context<CoreTransaction>.CurrentInstanceOrDefault()?.Rollback();
					}
					catch ( Exception e )
					{
						Log.Warn("Failed to rollback transaction, perhaps it already has been rolled back", e);
					}
				}

				((IDisposable)_ownContext?.Instance)?.Dispose();
				// Disposing the context restores the previous ambient transaction.
				_ownContext?.Dispose();
				_ownContext = null;
			}

			_disposed = true;
		}

		#endregion

		#region IDisposable Support
		public void Dispose()
		{
			Dispose( true);
		}
		#endregion
	}
}
