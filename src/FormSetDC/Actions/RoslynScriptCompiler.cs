/*
 * Compiles and runs C# script text with Roslyn scripting, keeping compiled scripts in one
 * in-memory dictionary keyed by the MD5 of the text plus the globals type's full name.
 * ExecuteAsync checks managed-heap size, then reuses a cached script or compiles a new one by
 * continuing an empty base script compiled once per globals type, and runs it against the globals
 * object. The dictionary is held near 100 entries by eviction before inserts, trimming under
 * memory pressure, a 10-minute timer and the public clear methods. _currentCacheCount is a
 * separate counter that only appears in log messages.
 */
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Bio.Core.FormSetDC.Actions;

/// <summary>
/// Roslyn脚本编译器
/// </summary>
public class RoslynScriptCompiler : IScriptCompiler, IDisposable
{
    private readonly ILogger<RoslynScriptCompiler> _logger;
    private readonly IMemoryCache _scriptCache;
    /// <summary>
    /// Maps "&lt;hash&gt;_&lt;globals type full name&gt;" to a compiled script; the same text run
    /// with two globals types occupies two entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, Script<object>> _scriptContentCache = new();
    
    // 程序集预编译相关字段
    private readonly ScriptOptions _scriptOptions;
    /// <summary>
    /// Holds one compiled empty base per globals type, because the globals type is fixed when a
    /// script chain is created and a continuation inherits it; entries are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<Type, Script<object>> _precompiledBaseByGlobalsType = new();
    private readonly System.Threading.Timer _cleanupTimer;
    private readonly string _precompiledAssemblyContextKey;
    /// <summary>
    /// Null when startup compilation failed; the statistics report whether it is set, while scripts
    /// are built from the per-globals-type bases instead.
    /// </summary>
    private readonly Script<object> _precompiledAssemblyContext;
    
    // 缓存配置
    private int _currentCacheCount = 0;
    
    // 缓存配置常量
    private const int SCRIPT_CONTENT_CACHE_MAX_SIZE = 100;
    private const int CLEANUP_INTERVAL_MINUTES = 10;
    /// <summary>
    /// Compared against GC.GetTotalMemory before every execution.
    /// </summary>
    private const long MEMORY_PRESSURE_THRESHOLD_BYTES = 1L * 1024 * 1024 * 1024; // 1GB
    
    /// <summary>
    /// 获取总缓存数量
    /// </summary>
    private int GetTotalCacheCount()
    {
        return _scriptContentCache.Count;
    }
    
    public RoslynScriptCompiler(ILogger<RoslynScriptCompiler> logger, IMemoryCache memoryCache)
    {
        _logger = logger;
        _scriptCache = memoryCache; // 保留接口兼容性
        
        // 构建通用的 ScriptOptions
        var assemblies = new List<Assembly>();
        
        // If gathering throws, the options are built from whatever assemblies were added before
        // the exception.
        try
        {
            // 只加载核心必要的程序集，最小化内存占用
            assemblies.Add(typeof(object).Assembly);                    // mscorlib/System.Private.CoreLib - 核心类型
            assemblies.Add(typeof(Enumerable).Assembly);                // System.Linq - LINQ 扩展（.Count(), .First() 等）
            assemblies.Add(typeof(Math).Assembly);                      // System.Runtime - Math, Convert 等
            
            _logger.LogInformation("已加载 {Count} 个核心程序集，最小化内存占用", assemblies.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "加载程序集时发生错误");
        }
        
        // Scripts get System, System.Linq and System.Collections.Generic without using directives,
        // with their references set to the assemblies gathered above.
        _scriptOptions = ScriptOptions.Default
            .WithImports("System", "System.Linq", "System.Collections.Generic")
            .WithReferences(assemblies);
        
        // 创建程序集上下文标识（用于区分不同的预编译上下文）
        _precompiledAssemblyContextKey = GenerateAssemblyContextKey(assemblies);
        
        // 预编译程序集上下文（空脚本，仅用于程序集预编译）
        _precompiledAssemblyContext = PrecompileAssemblyContext();
        
        // 启动定期清理任务
        _cleanupTimer = new System.Threading.Timer(PerformCleanup, null, 
            TimeSpan.FromMinutes(CLEANUP_INTERVAL_MINUTES), 
            TimeSpan.FromMinutes(CLEANUP_INTERVAL_MINUTES));
            
        _logger.LogInformation("RoslynScriptCompiler 已初始化 - 最大缓存: {MaxCache}, 清理间隔: {CleanupInterval}分钟, 程序集预编译: {PrecompiledKey}（程序集预编译优化版本）", 
            SCRIPT_CONTENT_CACHE_MAX_SIZE, CLEANUP_INTERVAL_MINUTES, _precompiledAssemblyContextKey);
    }
    
    /// <summary>
    /// 生成程序集上下文标识（用于区分不同预编译上下文）
    /// </summary>
    private string GenerateAssemblyContextKey(List<Assembly> assemblies)
    {
        // Names are sorted before joining so the key does not depend on list order; for example,
        // assemblies A, C, B give "A|B|C", whose MD5 becomes "AssemblyContext_" plus 32 hex
        // characters.
        var assemblyNames = assemblies
            .Select(a => a.GetName().Name ?? "Unknown")
            .OrderBy(name => name)
            .ToList();
            
        var combined = string.Join("|", assemblyNames);
        var hash = ComputeHash(combined);
        
        _logger.LogDebug("生成程序集上下文键: {AssemblyNames} -> {Hash}", combined, hash);
        return $"AssemblyContext_{hash}";
    }
    
    /// <summary>
    /// 预编译程序集上下文（程序集预编译的核心）
    /// </summary>
    private Script<object>? PrecompileAssemblyContext()
    {
        // Any failure is logged and becomes a null context instead of stopping construction.
        try
        {
            var startTime = DateTime.UtcNow;
            
            // 创建基础脚本（包含所有必要的程序集引用和导入）
            var baseScript = CSharpScript.Create<object>(string.Empty, _scriptOptions);
            baseScript.Compile(); // 预编译这个程序集上下文
                        
            var compilationTime = (DateTime.UtcNow - startTime).TotalMilliseconds;
            _logger.LogInformation(
                "程序集上下文预编译完成 - 耗时: {CompilationTime}ms, 上下文键: {ContextKey}", 
                compilationTime, _precompiledAssemblyContextKey);
                
            return baseScript;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "程序集上下文预编译失败");
            return null;
        }
    }
        
    /// <summary>
    /// 获取或创建预编译基础脚本（按globals类型）
    /// </summary>
    private Script<object> GetOrCreatePrecompiledBase(Type globalsType)
    {
        // GetOrAdd can run the factory more than once when callers race on a new type, but only
        // one compiled base is stored and handed to all of them.
        return _precompiledBaseByGlobalsType.GetOrAdd(globalsType, gt =>
        {
            var baseContextScript = CSharpScript.Create<object>(string.Empty, _scriptOptions, gt);
            baseContextScript.Compile();
            _logger.LogDebug("预编译基础脚本（按globals类型）完成: {GlobalsType}", gt.FullName);
            return baseContextScript;
        });
    }
    
    /// <summary>
    /// 执行C#脚本
    /// </summary>
    public async Task<object> ExecuteAsync(string scriptCode, object globals)
    {
        try
        {
            // 📦 内存压力检测
            await CheckMemoryPressureAsync();
            
            // A null globals fails on the GetType call just below with NullReferenceException,
            // which the general catch logs and rethrows.
            var scriptHash = ComputeHash(scriptCode);
            
            // 缓存键：只使用脚本哈希和globals类型
            var globalsTypeName = globals.GetType().FullName ?? "Unknown";
            var cacheKey = $"{scriptHash}_{globalsTypeName}";
            
            // 🔍 尝试从脚本内容缓存中获取
            if (_scriptContentCache.TryGetValue(cacheKey, out var cachedScript))
            {
                _logger.LogDebug("脚本内容缓存命中，缓存键: {CacheKey}", cacheKey);
            }
            else
            {
                // Two callers missing the same key at once both compile; the cache keeps the first
                // copy, and each caller runs its own.
                cachedScript = await CompileScriptWithPrecompiledAssembly(scriptCode, globals.GetType(), cacheKey, scriptHash);
            }
            
            // ⚡ 执行脚本
            var result = await cachedScript.RunAsync(globals);
            
            return result.ReturnValue;
        }
        catch (CompilationErrorException ex)
        {
            // Diagnostics are written to the log, and the error is rethrown as a plain Exception
            // that carries the original as InnerException.
            _logger.LogError("脚本编译错误: {Errors}", string.Join(Environment.NewLine, ex.Diagnostics));
            throw new Exception("脚本编译失败，请检查语法", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "脚本执行错误");
            throw;
        }
    }
    
    /// <summary>
    /// 清理脚本缓存
    /// </summary>
    public void ClearCache(string? scriptId = null)
    {
        // scriptId is used directly as a cache key, so it has to be the full "<hash>_<type>"
        // string ExecuteAsync builds; the per-type compiled bases stay in place either way.
        if (string.IsNullOrEmpty(scriptId))
        {
            // 清理所有脚本缓存，保持程序集上下文复用
            _scriptContentCache.Clear();
            
            _currentCacheCount = 0;
            _logger.LogInformation("已清除所有脚本缓存（程序集预编译优化版本，保持程序集上下文复用）");
        }
        else
        {
            // 清理特定脚本缓存（直接使用 scriptId）
            _scriptContentCache.TryRemove(scriptId, out _);
            Interlocked.Decrement(ref _currentCacheCount);
            _logger.LogInformation("已清除脚本缓存: {ScriptId}", scriptId);
        }
    }
    
    /// <summary>
    /// 清理特定脚本的缓存
    /// </summary>
    /// <param name="scriptCode">脚本代码</param>
    /// <param name="globalsType">globals类型</param>
    public void ClearSpecificCache(string scriptCode, Type globalsType)
    {
        if (string.IsNullOrEmpty(scriptCode) || globalsType == null)
        {
            _logger.LogWarning("清除特定缓存需要提供 scriptCode 和 globalsType 参数");
            return;
        }
        
        // Rebuilds the key exactly as ExecuteAsync does, so only the entry for this same text and
        // globals type is removed.
        var scriptHash = ComputeHash(scriptCode);
        var globalsTypeName = globalsType.FullName ?? "Unknown";
        var cacheKey = $"{scriptHash}_{globalsTypeName}";
        
        // 清理脚本内容缓存
        _scriptContentCache.TryRemove(cacheKey, out _); // 保持清理主缓存
        Interlocked.Decrement(ref _currentCacheCount); // 更新主缓存计数
        
        _logger.LogInformation("已清除脚本缓存，缓存键: {CacheKey}", cacheKey);
    }
    
    /// <summary>
    /// 使用预编译程序集编译脚本（程序集预编译核心方法）
    /// </summary>
    private async Task<Script<object>> CompileScriptWithPrecompiledAssembly(string scriptCode, Type globalsType, string cacheKey, string scriptHash)
    {
        // 检查脚本内容缓存大小
        if (_scriptContentCache.Count >= SCRIPT_CONTENT_CACHE_MAX_SIZE)
        {
            // At the 100-entry limit a third is dropped first, taking 100 entries down to 67
            // before this script is added.
            _logger.LogWarning("脚本缓存已满 ({Current}/{Max})，执行清理...", _scriptContentCache.Count, SCRIPT_CONTENT_CACHE_MAX_SIZE);
            await PerformSimpleCleanupAsync();
        }
        
        var startTime = DateTime.UtcNow;
        
        _logger.LogDebug("使用预编译基础脚本继续编译: {CacheKey}, Globals: {GlobalsType}", 
            cacheKey, globalsType.FullName);
            
        // 🎯 程序集预编译的关键：使用预编译的基础脚本继续编译
        // globals类型会影响基础脚本的初始化，因此需要按类型缓存
        var precompiledBase = GetOrCreatePrecompiledBase(globalsType);
        var script = precompiledBase.ContinueWith<object>(scriptCode); // 在空脚本之后接续调用方代码，globals保持一致
        // Compile returns its diagnostics instead of throwing, so syntax errors surface as
        // CompilationErrorException from RunAsync in ExecuteAsync.
        script.Compile(); // 程序集已经预加载，编译时间应该较短
        
        // 添加到脚本内容缓存
        AddToScriptContentCache(cacheKey, script);
        
        // 增加缓存计数
        Interlocked.Increment(ref _currentCacheCount);
        var compilationTime = (DateTime.UtcNow - startTime).TotalMilliseconds;
        var scriptCacheCount = _scriptContentCache.Count;
        
        // 缓存统计输出
        _logger.LogWarning($@"==================== ROSLYN 脚本缓存 +1 (程序集预编译优化 - 无重复存储) ====================
脚本内容缓存: {scriptCacheCount}/{SCRIPT_CONTENT_CACHE_MAX_SIZE}
缓存键: {cacheKey}
程序集上下文: {_precompiledAssemblyContextKey} (预编译复用)
============================================================");
        
        _logger.LogInformation(
            "脚本编译完成 - 缓存键: {CacheKey}, 编译时间: {CompilationTime}ms, 脚本缓存: {Count}/{Max}, 程序集预编译: 已复用", 
            cacheKey, compilationTime, scriptCacheCount, SCRIPT_CONTENT_CACHE_MAX_SIZE);
            
        return script;
    }
    
    
    /// <summary>
    /// 将编译后的脚本添加到脚本内容缓存
    /// </summary>
    private void AddToScriptContentCache(string cacheKey, Script<object> script)
    {
        // 检查脚本内容缓存大小限制
        if (_scriptContentCache.ContainsKey(cacheKey))
        {
            _logger.LogDebug("脚本内容已存在于缓存中，跳过添加: {CacheKey}", cacheKey);
            return;
        }
        
        // When the cache is still full, one entry is evicted to make room: whichever key
        // enumeration yields first, which need not be the earliest added.
        if (_scriptContentCache.Count >= SCRIPT_CONTENT_CACHE_MAX_SIZE)
        {
            // 移除最老的项目
            var oldestKey = _scriptContentCache.Keys.FirstOrDefault();
            if (oldestKey != null)
            {
                _scriptContentCache.TryRemove(oldestKey, out _);
                _logger.LogDebug("脚本内容缓存已满，移除最老项: {OldestKey}", oldestKey);
            }
        }
            
        // 添加到脚本内容缓存
        if (_scriptContentCache.TryAdd(cacheKey, script))
        {
            _logger.LogDebug("脚本内容已添加到缓存: {CacheKey}, 当前缓存大小: {CacheSize}", cacheKey, _scriptContentCache.Count);
        }
    }
    
    /// <summary>
    /// 检查内存压力并执行清理
    /// </summary>
    private async Task CheckMemoryPressureAsync()
    {
        // GetTotalMemory(false) reads the current estimate without forcing a collection, so the
        // check is cheap enough for every call.
        var currentMemory = GC.GetTotalMemory(false);
        
        if (currentMemory > MEMORY_PRESSURE_THRESHOLD_BYTES)
        {
            _logger.LogWarning("检测到内存压力 ({CurrentMemory}MB > {Threshold}MB)，执行清理...", 
                currentMemory / 1024 / 1024, 
                MEMORY_PRESSURE_THRESHOLD_BYTES / 1024 / 1024);
            
            // 清理未使用的程序集和缓冲数据
            GC.Collect();
            // Collecting, waiting for finalizers and collecting again also reclaims objects that
            // became unreachable only once their finalizers had run.
            GC.WaitForPendingFinalizers();
            GC.Collect();
            
            await PerformSimpleCleanupAsync();
        }
    }
    
    /// <summary>
    /// 简化的缓存清理操作（移除无用程序集缓存）
    /// </summary>
    private async Task PerformSimpleCleanupAsync()
    {
        // Runs on the thread pool and removes Math.Min(100, count / 3) keys in enumeration order:
        // 100 entries lose 33, and 2 entries lose none.
        await Task.Run(() =>
        {
            var initialMainCount = _currentCacheCount;
            var initialTotalCount = GetTotalCacheCount();
            
            // 主缓存清理
            var removeMainCount = Math.Min(
                SCRIPT_CONTENT_CACHE_MAX_SIZE, 
                initialTotalCount / 3);
            
            var keysToRemoveMain = _scriptContentCache.Keys
                .Take(removeMainCount)
                .ToList();
                
            foreach (var key in keysToRemoveMain)
            {
                _scriptContentCache.TryRemove(key, out _);
            }
            
            var finalTotalCount = GetTotalCacheCount();
            
            _logger.LogInformation(
                "简化缓存清理完成 - 清理: {RemovedCount}, " +
                "主缓存: {InitialMain} → {FinalMain}, " +
                "总缓存: {InitialTotal} → {FinalTotal}", 
                keysToRemoveMain.Count,
                initialMainCount, _currentCacheCount,
                initialTotalCount, finalTotalCount
            );
        });
    }
    
    /// <summary>
    /// 定期清理方法
    /// </summary>
    private void PerformCleanup(object? state)
    {
        // Timer callback, first run 10 minutes after construction and every 10 minutes after on a
        // thread-pool thread; exceptions are caught because an unhandled one there would end the
        // process.
        try
        {
            _logger.LogDebug("执行定期缓存清理（程序集预编译优化版本）...");
            
            // 清理脚本内容缓存（优先级最低，因为可以重新编译）
            PerformSimpleCleanupAsync().Wait();
            // The pass above has already cut the count by a third, so from at most 100 entries
            // this pass, which needs more than 80, finds at most 67 and removes nothing.
            CleanupScriptContentCache();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "定期清理过程中发生错误");
        }
    }
    
    
    /// <summary>
    /// 清理脚本内容缓存
    /// </summary>
    private void CleanupScriptContentCache()
    {
        // Removes a quarter of the entries once there are more than 80; for example, 90 entries
        // lose 22.
        if (_scriptContentCache.Count > SCRIPT_CONTENT_CACHE_MAX_SIZE * 0.8) // 80%阈值清理
        {
            var keysToRemove = _scriptContentCache.Keys.Take(_scriptContentCache.Count / 4).ToList();
            foreach (var key in keysToRemove)
            {
                _scriptContentCache.TryRemove(key, out _);
            }
            _logger.LogDebug("脚本内容缓存清理完成 - 清理了 {Count} 个脚本，程序集上下文保持复用", keysToRemove.Count);
        }
    }
    
    /// <summary>
    /// 打印缓存统计信息
    /// </summary>
    public void LogCacheStatistics()
    {
        _logger.LogInformation(
            "脚本缓存统计（程序集预编译优化 - 无重复存储） - " +
            "脚本内容缓存: {ScriptContentCacheCount}/{MaxEntries}, " +
            "程序集预编译: {PrecompiledAvailable}",
            _scriptContentCache.Count, SCRIPT_CONTENT_CACHE_MAX_SIZE,
            _precompiledAssemblyContext != null
        );
    }
    
    /// <summary>
    /// 获取简化的缓存统计数据
    /// </summary>
    public object GetCacheStatistics()
    {
        // Returns an anonymous object for callers to serialize; current is the live dictionary
        // count, not _currentCacheCount.
        return new
        {
            scriptCacheMaxSize = SCRIPT_CONTENT_CACHE_MAX_SIZE,
            current = _scriptContentCache.Count,
            contextKey = _precompiledAssemblyContextKey,
            precompiledBaseReady = _precompiledAssemblyContext != null,
            optimization = "程序集预编译优化（消除重复存储）",
            description = "单一缓存层，无重复存储"
        };
    }
    
    /// <summary>
    /// 计算脚本哈希
    /// </summary>
    private string ComputeHash(string input)
    {
        // MD5 of the UTF-8 bytes as 32 uppercase hex characters without dashes, used only as a
        // compact part of cache keys.
        using var md5 = MD5.Create();
        var bytes = Encoding.UTF8.GetBytes(input);
        var hash = md5.ComputeHash(bytes);
        return BitConverter.ToString(hash).Replace("-", "");
    }
    
    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        // Stopping the timer ends periodic trimming, so afterwards the cache shrinks only through
        // eviction on insert, memory pressure or the clear methods.
        _cleanupTimer?.Dispose();
        
        // 保持程序集上下文复用，不释放预编译脚本
        // 这样第二次执行时仍然可以享受到预编译的速度优势
        // 如果需要清理，请显式调用 ClearCache() 方法
        
        _logger.LogInformation("RoslynScriptCompiler 已释放资源");
    }
}
