using Microsoft.EntityFrameworkCore.Storage;

namespace Bio.Core.Services;
using Bio.Models;

/// <summary>
/// 事务管理器类
/// </summary>
internal class TransactionManager : IAsyncDisposable
{
    private readonly CubeDbContext _context;
    private IDbContextTransaction _transaction;
    private readonly bool _isExternalTransaction;

    /// <summary>
    /// A non-null externalTransaction is used as is and is never committed, rolled back or disposed
    /// by this class.
    /// </summary>
    public TransactionManager(CubeDbContext context, IDbContextTransaction externalTransaction = null)
    {
        _context = context;
        if (externalTransaction != null)
        {
            _transaction = externalTransaction;
            _isExternalTransaction = true;
        }
        else
        {
            // Its own transaction begins here, so all the work done before CommitAsync is inside it.
            _transaction = context.Database.BeginTransaction();
            _isExternalTransaction = false;
        }
    }

    public IDbContextTransaction GetTransaction()
    {
        return _transaction;
    }

    private async Task EnsureTransactionStartedAsync()
    {
        if (_transaction == null && !_isExternalTransaction)
        {
            _transaction = await _context.Database.BeginTransactionAsync();
        }
    }

    /// <summary>
    /// Commits the transaction begun at construction; when the caller supplied the transaction,
    /// nothing is committed here and the caller owns it.
    /// </summary>
    public async Task CommitAsync()
    {
        await EnsureTransactionStartedAsync();
        if (!_isExternalTransaction && _transaction != null)
        {
            await _transaction.CommitAsync();
        }
    }

    /// <summary>
    /// Does nothing before a transaction has been started.
    /// </summary>
    public async Task RollbackAsync()
    {
        if (!_isExternalTransaction && _transaction != null)
        {
            await _transaction.RollbackAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (!_isExternalTransaction && _transaction != null)
        {
            await _transaction.DisposeAsync();
        }
    }
}
