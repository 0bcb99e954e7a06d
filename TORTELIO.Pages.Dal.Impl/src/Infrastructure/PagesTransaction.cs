/*
 * Nested transaction scopes over one database transaction per async flow. The outermost BeginAsync
 * opens a connection and transaction and owns them, and later calls join the live session as
 * non-owners. Only the owner commits or closes the connection. A non-owner disposed without
 * committing rolls the shared transaction back and marks it RolledBack, after which the owner's
 * commit throws.
 */
using System.Data;

namespace TORTELIO.Pages.Dal.Impl.Infrastructure;

internal sealed class PagesSessionHolder
{
	public PagesDbSession? Session { get; set; }
}

internal sealed class PagesTransaction : IPagesTransaction, IAsyncDisposable
{
	readonly PagesSessionHolder _holder;
	readonly PagesDbSession _session;
	readonly bool _isOwner;
	bool _committed;

	public PagesTransaction (PagesSessionHolder holder, PagesDbSession session, bool isOwner)
	{
		_holder = holder;
		_session = session;
		_isOwner = isOwner;
	}

	public async Task CommitAsync (CancellationToken cancellationToken = default)
	{
		_committed = true;
		if (_session.RolledBack) {
			throw new InvalidOperationException ("Транзакция уже откачена вложенной операцией");
		}

		// A non-owner's commit only records consent, and the owner's commit does the real work.
		if (!_isOwner || _session.Completed) {
			return;
		}

		await _session.Transaction.CommitAsync (cancellationToken).ConfigureAwait (false);
		_session.Completed = true;
	}

	public async ValueTask DisposeAsync ()
	{
		_session.Depth--;
		if (!_isOwner) {
			// An inner scope that ends uncommitted rolls back the shared transaction for every
			// scope that joined it.
			if (!_committed && !_session.Completed) {
				await _session.Transaction.RollbackAsync ().ConfigureAwait (false);
				_session.Completed = true;
				_session.RolledBack = true;
			}
			return;
		}

		if (!_session.Completed) {
			await _session.Transaction.RollbackAsync ().ConfigureAwait (false);
			_session.Completed = true;
		}

		await _session.Transaction.DisposeAsync ().ConfigureAwait (false);
		await _session.Connection.DisposeAsync ().ConfigureAwait (false);
		// The holder is cleared only if it still points at this session, so a newer session that
		// replaced a committed one is kept.
		if (ReferenceEquals (_holder.Session, _session)) {
			_holder.Session = null;
		}
	}
}

/// <summary>Transaction boundary used by services that need atomic multi-aggregate changes.</summary>
public sealed class PagesUnitOfWork : IPagesUnitOfWork
{
	readonly PagesConnectionFactory _connectionFactory;

	public PagesUnitOfWork (PagesConnectionFactory connectionFactory) => _connectionFactory = connectionFactory;

	public Task<IPagesTransaction> BeginAsync (CancellationToken cancellationToken = default)
	{
		// EnsureHolder runs in this non-async method so a holder it creates is set in the caller's
		// execution context. Set inside the async BeginCoreAsync, it would not flow back to the
		// caller.
		var holder = PagesConnectionFactory.EnsureHolder ();
		return BeginCoreAsync (holder, cancellationToken);
	}

	async Task<IPagesTransaction> BeginCoreAsync (PagesSessionHolder holder, CancellationToken cancellationToken)
	{
		var existing = holder.Session;
		// A live session, or one rolled back by an inner scope, is joined instead of starting a new
		// one; a committed session is replaced.
		if (existing is not null && (!existing.Completed || existing.RolledBack)) {
			existing.Depth++;
			return new PagesTransaction (holder, existing, false);
		}

		var connection = await _connectionFactory.OpenAsync (cancellationToken).ConfigureAwait (false);
		var transaction = await connection.BeginTransactionAsync (IsolationLevel.ReadCommitted, cancellationToken).ConfigureAwait (false);
		var session = new PagesDbSession { Connection = connection, Transaction = transaction, Depth = 1 };
		holder.Session = session;
		return new PagesTransaction (holder, session, true);
	}
}
