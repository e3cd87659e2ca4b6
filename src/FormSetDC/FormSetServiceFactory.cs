/*
 * Creates a FormsetService for one patient event inside its own async DI scope and hands ownership
 * of that scope to the service. All dependencies except the context factory are resolved from the
 * new scope. The optional metrics callback is attached and InitializeAsync is awaited before the
 * service is returned. If any step fails, the scope is disposed and the exception rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Bio.Core.Services;
using Bio.Services;
using Bio.Models;
using System.Collections.Concurrent;
using Npgsql;

namespace Bio.Core.FormSetDC;
/// <summary>
/// FormSetService工厂
/// </summary>
public class FormSetServiceFactory
{
    /// <summary>
    /// Each CreateAsync call opens one fresh scope with this, so every created service owns a
    /// separate scope.
    /// </summary>
    private readonly IServiceScopeFactory _serviceScopeFactory;
    /// <summary>
    /// Passed straight to the service instead of being resolved from the new scope.
    /// </summary>
    private readonly IDbContextFactory<CubeDbContext> _contextFactory;

    public FormSetServiceFactory(
        IServiceScopeFactory serviceScopeFactory,
        IDbContextFactory<CubeDbContext> contextFactory)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// 创建并初始化FormSetService
    /// </summary>
    /// <param name="patientEventID">病人事件ID</param>
    /// <param name="performanceCallback">性能指标回调</param>
    /// <returns>初始化完成的FormSetService实例</returns>
    public async Task<IFormsetService> CreateAsync(
        Guid patientEventID,
        Action<FormsetPerformanceMetrics>? performanceCallback = null)
    {
        // 关键点：创建作用域并将其传递给Service实例
        // 服务实例负责管理作用域的生命周期
        var serviceScope = _serviceScopeFactory.CreateAsyncScope();
        // Scoped registrations resolved below are distinct for each created service instance.
        var serviceProvider = serviceScope.ServiceProvider;

        try
        {
            var staticDataService = serviceProvider.GetRequiredService<IStaticDataService>();
            var databoxService = serviceProvider.GetRequiredService<IFormsetDataboxService>();
            var logger = serviceProvider.GetRequiredService<ILogger<FormsetService>>();
            // 从新建作用域的 IServiceProvider 解析 LinkerRuleExecutor
            var linkerRuleExecutor = serviceProvider.GetRequiredService<IFormsetLinkerRuleExecutor>();

            // 将作用域传递给服务实例，服务实例将负责这个作用域的生命周期
            var serviceInstance = new FormsetService(
                serviceScope,
                _contextFactory,
                patientEventID,
                staticDataService,
                databoxService,
                logger,
                linkerRuleExecutor);

            // 如果提供了性能指标回调，则注册事件
            if (performanceCallback != null)
            {
                // Attached before InitializeAsync is awaited, so any metrics event raised during
                // initialization already reaches the callback.
                serviceInstance.OnPerformanceMetrics += performanceCallback;
            }

            // 初始化服务
            await serviceInstance.InitializeAsync();

            return serviceInstance;
        }
        catch
        {
            // 如果在初始化过程中发生异常，确保释放作用域
            await serviceScope.DisposeAsync();
            // No caller will own the scope after a failure, so it is disposed here; the bare throw
            // keeps the original stack trace.
            throw;
        }
    }
}
