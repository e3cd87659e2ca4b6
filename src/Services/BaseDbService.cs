/*
 * Runs caller-supplied delegates against a fresh database context created from the factory for
 * each call, logs success or failure under the caller's operation name, and turns any exception
 * into a return value instead of letting it escape. The plain variants return a bool or the
 * delegate's result. The transaction variants open a transaction on the same context, commit after
 * the delegate finishes, and on failure roll back and rethrow into an outer catch that produces
 * the failure value. The safe variant wraps the result or the exception message in an
 * OperationResult. Calls share only the factory and logger, never a context.
 */
using Microsoft.EntityFrameworkCore;
using Bio.Models;
using Microsoft.Extensions.Logging;

namespace Bio.Core.Services;

/// <summary>
/// 数据库服务基类，提供统一的数据库操作方法
/// </summary>
/// <typeparam name="TService">具体服务类型</typeparam>
public abstract class BaseDbService<TService> where TService : class
{
    /// <summary>
    /// Every operation creates and disposes its own context from this factory, so tracked entities
    /// do not carry over between calls.
    /// </summary>
    protected readonly IDbContextFactory<CubeDbContext> ContextFactory;
    protected readonly ILogger<TService> Logger;

    /// <summary>
    /// Null dependencies fail here at construction rather than later inside an operation's catch
    /// block.
    /// </summary>
    protected BaseDbService(IDbContextFactory<CubeDbContext> contextFactory, ILogger<TService> logger)
    {
        ContextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// 执行数据库操作，返回操作结果
    /// </summary>
    /// <param name="operation">数据库操作</param>
    /// <param name="operationName">操作名称（用于日志）</param>
    /// <returns>操作是否成功</returns>
    protected async Task<bool> ExecuteDbOperationAsync(Func<CubeDbContext, Task> operation, string operationName = "数据库操作")
    {
        // This check sits outside the try, so a null delegate throws to the caller instead of
        // being logged and reported as false.
        ArgumentNullException.ThrowIfNull(operation);

        try
        {
            using var context = await ContextFactory.CreateDbContextAsync();
            await operation(context);
            Logger.LogInformation("{OperationName} 执行成功", operationName);
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "{OperationName} 执行失败", operationName);
            // Any failure collapses to false; the exception detail exists only in the log entry.
            return false;
        }
    }

    /// <summary>
    /// 执行数据库操作，返回指定类型的结果
    /// </summary>
    /// <typeparam name="TResult">返回结果类型</typeparam>
    /// <param name="operation">数据库操作</param>
    /// <param name="operationName">操作名称（用于日志）</param>
    /// <returns>操作结果，失败时返回默认值</returns>
    protected async Task<TResult?> ExecuteDbOperationAsync<TResult>(Func<CubeDbContext, Task<TResult>> operation, string operationName = "数据库查询")
    {
        ArgumentNullException.ThrowIfNull(operation);

        try
        {
            using var context = await ContextFactory.CreateDbContextAsync();
            // The context is disposed when this method returns, so the delegate must materialise
            // its result, for example with ToListAsync. A deferred query returned here would run
            // against a disposed context.
            var result = await operation(context);
            Logger.LogInformation("{OperationName} 执行成功", operationName);
            return result;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "{OperationName} 执行失败", operationName);
            // On failure this is null for reference types and zero for numbers, so a failed count
            // cannot be told apart from a real count of 0.
            return default;
        }
    }

    /// <summary>
    /// 执行数据库事务操作
    /// </summary>
    /// <param name="operation">事务操作</param>
    /// <param name="operationName">操作名称（用于日志）</param>
    /// <returns>操作是否成功</returns>
    protected async Task<bool> ExecuteDbTransactionAsync(Func<CubeDbContext, Task> operation, string operationName = "数据库事务操作")
    {
        ArgumentNullException.ThrowIfNull(operation);

        try
        {
            using var context = await ContextFactory.CreateDbContextAsync();
            // The transaction belongs to this same context, so SaveChanges calls made by the
            // delegate run inside it.
            using var transaction = await context.Database.BeginTransactionAsync();

            try
            {
                await operation(context);
                await transaction.CommitAsync();
                Logger.LogInformation("{OperationName} 事务提交成功", operationName);
                return true;
            }
            catch (Exception ex)
            {
                // The rollback runs before the rethrow, and the outer catch then logs the same
                // exception again and returns false. A failure therefore writes two error entries.
                // If the rollback itself throws, that exception reaches the outer catch instead.
                await transaction.RollbackAsync();
                Logger.LogError(ex, "{OperationName} 事务回滚", operationName);
                throw;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "{OperationName} 执行失败", operationName);
            return false;
        }
    }

    /// <summary>
    /// 执行数据库事务操作，返回指定类型的结果
    /// </summary>
    /// <typeparam name="TResult">返回结果类型</typeparam>
    /// <param name="operation">事务操作</param>
    /// <param name="operationName">操作名称（用于日志）</param>
    /// <returns>操作结果</returns>
    protected async Task<TResult?> ExecuteDbTransactionAsync<TResult>(Func<CubeDbContext, Task<TResult>> operation, string operationName = "数据库事务操作")
    {
        ArgumentNullException.ThrowIfNull(operation);

        try
        {
            using var context = await ContextFactory.CreateDbContextAsync();
            using var transaction = await context.Database.BeginTransactionAsync();

            try
            {
                var result = await operation(context);
                await transaction.CommitAsync();
                Logger.LogInformation("{OperationName} 事务提交成功", operationName);
                return result;
            }
            catch (Exception ex)
            {
                // Same rollback-and-rethrow path as the non-generic version; the outer catch
                // returns default for TResult.
                await transaction.RollbackAsync();
                Logger.LogError(ex, "{OperationName} 事务回滚", operationName);
                throw;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "{OperationName} 执行失败", operationName);
            return default;
        }
    }

    /// <summary>
    /// 安全执行数据库操作，返回包含结果和错误信息的对象
    /// </summary>
    /// <typeparam name="TResult">返回结果类型</typeparam>
    /// <param name="operation">数据库操作</param>
    /// <param name="operationName">操作名称（用于日志）</param>
    /// <returns>操作结果对象</returns>
    protected async Task<OperationResult<TResult>> SafeExecuteDbOperationAsync<TResult>(Func<CubeDbContext, Task<TResult>> operation, string operationName = "数据库操作")
    {
        ArgumentNullException.ThrowIfNull(operation);

        try
        {
            using var context = await ContextFactory.CreateDbContextAsync();
            var result = await operation(context);
            Logger.LogInformation("{OperationName} 执行成功", operationName);
            return OperationResult<TResult>.Success(result);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "{OperationName} 执行失败", operationName);
            // Only the message is kept in the result; the stack trace is available solely through
            // the logged exception.
            return OperationResult<TResult>.Failure(ex.Message);
        }
    }
}
