/*
 * Turns a linker rule's action_function string into a handler call and returns the resulting
 * DataboxChanges, or null. Two built-in names, matched ignoring case, go to private methods that
 * build a ScoreScriptHandler around a lazily resolved IScriptCompiler. Any other "Class.Method"
 * string is resolved by reflection to a public instance method on
 * Bio.Core.FormSetDC.Actions.{Class}Handler and cached, failures included. On each call a handler
 * instance is created with ActivatorUtilities and the cached delegate is invoked on it. Errors are
 * logged and become null instead of reaching the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Bio.Core.FormSetDC.Actions;
using Bio.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
#nullable disable
namespace Bio.Core.FormSetDC;

/// <summary>
/// 判断规则执行器
/// 职责：执行 Action Function，对数据进行处理，并返回计算结果。
/// </summary>
public class FormsetLinkerRuleExecutor : IFormsetLinkerRuleExecutor, IDisposable
{
    private readonly ILogger<FormsetLinkerRuleExecutor> _logger;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// The key is the exact action_function text under the default ordinal comparer, so
    /// "bmi.calculate" and "Bmi.Calculate" are cached separately. A null value marks a string that
    /// failed to resolve, so later calls return null without repeating the reflection lookup.
    /// Built-in script names never enter this cache.
    /// </summary>
    private readonly ConcurrentDictionary<string, (Type handlerType, MethodInfo method, Func<object, FormsetDatabox, form_linker_rule, DataboxChanges> executor)?> _handlerCache = new();

    // 持有单例的 IScriptCompiler（首次使用时从 DI 容器解析）
    // 脚本编译结果在同一进程的所有 Executor 间共享，避免每个 Executor 独立维护缓存
    private IScriptCompiler _scriptCompiler;

    public FormsetLinkerRuleExecutor(
        ILogger<FormsetLinkerRuleExecutor> logger,
        IServiceProvider serviceProvider)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Runs synchronously and only wraps its result in a completed Task. Null is returned for a
    /// blank action_function, an unresolvable handler, a failed handler construction, a handler
    /// exception, or a result whose HasChanges() is false.
    /// </summary>
    public Task<DataboxChanges> ExecuteRuleAsync(
        FormsetDatabox dataObject,
        form_linker_rule linkerRule)
    {
        // 参数验证
        ArgumentNullException.ThrowIfNull(dataObject, nameof(dataObject));
        ArgumentNullException.ThrowIfNull(linkerRule, nameof(linkerRule));

        var sw = Stopwatch.StartNew();
        var actionFunction = linkerRule.action_function;
        // Whitespace-only also counts as empty; this return happens before the try, so no
        // elapsed-time line is logged for it.
        if (string.IsNullOrWhiteSpace(actionFunction))
        {
            _logger.LogInformation("Linker Rule (ID: {RuleId}) 的 action_function 为空，跳过执行。", linkerRule.id);
            return Task.FromResult<DataboxChanges>(null);
        }

        try
        {
            _logger.LogInformation("开始执行 Linker Rule Action: {ActionFunction} for Rule ID: {RuleId}", actionFunction, linkerRule.id);

            // --- 步骤1: 获取或解析 Handler 类型、方法和结果类型 ---
            var handlerInfo = GetHandlerInfo(actionFunction, linkerRule.id);
            // A cached null comes back silently here, because its warning was logged only when it
            // was first resolved.
            if (handlerInfo == null) return Task.FromResult<DataboxChanges>(null);

            // --- 步骤2: 创建 Handler 实例 ---
            var handlerInstance = CreateHandlerInstance(handlerInfo.Value.handlerType, actionFunction, linkerRule.id);
            // For built-in names the handler type is FormsetLinkerRuleExecutor itself, so a new
            // executor is constructed and the built-in delegate runs on that instance, not on this
            // one.
            if (handlerInstance == null) return Task.FromResult<DataboxChanges>(null);

            // --- 步骤3: 调用方法 (使用缓存的 Executor 委托) ---
            DataboxChanges calculationResult = null;
            try
            {
                // 使用预先获取的执行体，避免在循环或频繁调用时使用反射 Invoke 带来的开销
                calculationResult = handlerInfo.Value.executor(handlerInstance, dataObject, linkerRule);
            }
            catch (TargetInvocationException tie)
            {
                // MethodInfo.Invoke wraps exceptions thrown by a reflected handler in
                // TargetInvocationException, so the inner exception is logged to show the
                // handler's own error.
                _logger.LogError(tie.InnerException ?? tie, "执行 Linker Rule Action 时发生错误 (来自目标方法 {MethodName}): {ActionFunction} for Rule ID: {RuleId}", handlerInfo.Value.method.Name, actionFunction, linkerRule.id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "调用方法 {MethodName} 时发生错误: {ActionFunction} for Rule ID: {RuleId}", handlerInfo.Value.method.Name, actionFunction, linkerRule.id);
            }

            // --- 返回计算结果 ---
            if (calculationResult != null && calculationResult.HasChanges())
            {
                return Task.FromResult(calculationResult);
            }
            else
            {
                return Task.FromResult<DataboxChanges>(null);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "执行 Linker Rule Action 时发生意外错误: {ActionFunction} for Rule ID: {RuleId}", actionFunction, linkerRule.id);
            // Catches failures outside the handler call itself, for example in GetHandlerInfo, so
            // the caller still gets a completed task holding null.
            return Task.FromResult<DataboxChanges>(null);
        }
        finally
        {
            // Runs on every path once the try is entered, so the logged time covers resolution,
            // construction and execution.
            _logger.LogInformation("ExecuteRuleAsync 方法调用完成: {ActionFunction}，耗时：{Elapsed:F3}ms", actionFunction, sw.Elapsed.TotalMilliseconds);
        }
    }
    /// <summary>
    /// 从 DI 容器获取单例 IScriptCompiler（首次调用时从容器解析并缓存引用）
    /// 脚本编译结果天然共享：同一 IScriptCompiler 单例被所有 Executor、ScoreScriptHandler 等共用
    /// </summary>
    private IScriptCompiler GetScriptCompiler()
    {
        if (_scriptCompiler == null)
        {
            _scriptCompiler = _serviceProvider.GetRequiredService<IScriptCompiler>();
            _logger.LogInformation("已从DI容器获取 IScriptCompiler 单例实例");
        }
        return _scriptCompiler;
    }


    /// <summary>
    /// A new ScoreScriptHandler is built on each call, and its logger factory, patient info service
    /// and static data service are resolved from the provider each time. Any exception, from
    /// resolution or from Calculate, is logged and becomes null, so it never reaches the catch
    /// blocks in ExecuteRuleAsync.
    /// </summary>
    private DataboxChanges HandleScriptScoreRule(FormsetDatabox dataObject, form_linker_rule linkerRule)
    {
        try
        {
            // 直接使用单例 IScriptCompiler
            var sharedCompiler = GetScriptCompiler();

            // 从DI容器获取必要的依赖服务
            var loggerFactory = _serviceProvider.GetRequiredService<ILoggerFactory>();
            var handlerLogger = loggerFactory.CreateLogger<Actions.ScoreScriptHandler>();
            var patientBasicInfoService = _serviceProvider.GetRequiredService<Bio.Services.IPatientBasicInfoFieldService>();
            var staticDataService = _serviceProvider.GetRequiredService<IFormsetStaticDataService>();

            // 创建处理器实例，直接传入单例 IScriptCompiler
            var scoreScriptHandler = new Actions.ScoreScriptHandler(
                handlerLogger,
                sharedCompiler,
                patientBasicInfoService,
                staticDataService);

            // 调用处理器方法
            return scoreScriptHandler.Calculate(dataObject, linkerRule);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "创建或执行脚本评分处理器时发生错误: Rule ID: {RuleId}", linkerRule.id);
            return null;
        }
    }

    // 处理Choice.Calculation规则的辅助方法
    private DataboxChanges HandleScriptChoiceRule(FormsetDatabox dataObject, form_linker_rule linkerRule)
    {
        // Repeats the steps of HandleScriptScoreRule with the same handler type and logger
        // category, so "Choice.Calculation" rules are evaluated by the same Calculate method; only
        // the error message differs.
        try
        {
            // 直接使用单例 IScriptCompiler
            var sharedCompiler = GetScriptCompiler();

            // 从DI容器获取必要的依赖服务
            var loggerFactory = _serviceProvider.GetRequiredService<ILoggerFactory>();
            var handlerLogger = loggerFactory.CreateLogger<Actions.ScoreScriptHandler>();
            var patientBasicInfoService = _serviceProvider.GetRequiredService<Bio.Services.IPatientBasicInfoFieldService>();
            var staticDataService = _serviceProvider.GetRequiredService<IFormsetStaticDataService>();

            // 新建ScoreScriptHandler实例，直接传入单例 IScriptCompiler
            var scoreScriptHandler = new Actions.ScoreScriptHandler(
                handlerLogger,
                sharedCompiler,
                patientBasicInfoService,
                staticDataService);

            // 调用处理器的Calculate方法
            return scoreScriptHandler.Calculate(dataObject, linkerRule);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "创建或执行脚本选择处理器时发生错误: Rule ID: {RuleId}", linkerRule.id);
            return null;
        }
    }
    /// <summary>
    /// 获取或解析 Handler 类型和方法信息，内置脚本规则优先，其余通过反射解析并缓存
    /// </summary>
    private (System.Type handlerType, MethodInfo method, Func<object, FormsetDatabox, form_linker_rule, DataboxChanges> executor)? GetHandlerInfo(string actionFunction, Guid ruleId)
    {
        // 第一步：查找硬编码处理器（字符串匹配）
        // 检查硬编码特例
        if (actionFunction.Equals("Score.Calculate", StringComparison.OrdinalIgnoreCase) ||
            actionFunction.Equals("ScoreScript.Calculate", StringComparison.OrdinalIgnoreCase))
        {
            // These checks run before the cache lookup, so built-in names are never cached and
            // never use the Actions naming rule; the MethodInfo is used only for the method name
            // in error logs.
            var scoreMethod = typeof(FormsetLinkerRuleExecutor).GetMethod(
                nameof(HandleScriptScoreRule),
                BindingFlags.NonPublic | BindingFlags.Instance);

            // If GetMethod found nothing, control would fall through to the reflection steps,
            // where "Score.Calculate" would be looked up as ScoreHandler.Calculate.
            if (scoreMethod != null)
            {
                // 返回执行器，直接使用脚本评分处理器
                return (
                    typeof(FormsetLinkerRuleExecutor),
                    scoreMethod,
                    (instance, data, rule) => ((FormsetLinkerRuleExecutor)instance).HandleScriptScoreRule(data, rule)
                );
            }
        }

        // 第二步：检查 Choice.Calculation 单独条件
        if (actionFunction.Equals("Choice.Calculation", StringComparison.OrdinalIgnoreCase))
        {
            var choiceMethod = typeof(FormsetLinkerRuleExecutor).GetMethod(
                nameof(HandleScriptChoiceRule),
                BindingFlags.NonPublic | BindingFlags.Instance);

            if (choiceMethod != null)
            {
                return (
                    typeof(FormsetLinkerRuleExecutor),
                    choiceMethod,
                    (instance, data, rule) => ((FormsetLinkerRuleExecutor)instance).HandleScriptChoiceRule(data, rule)
                );
            }
        }

        // 第三步：尝试从缓存中获取已知的Handler类型和方法
        if (_handlerCache.TryGetValue(actionFunction, out var cachedHandlerInfo))
        {
            // A cached null is returned as is, so a string that failed once keeps failing until
            // Dispose clears the cache.
            return cachedHandlerInfo;
        }

        _logger.LogInformation("缓存未命中，尝试解析: " + actionFunction);

        // 第四步：解析规则中定义的函数路径
        var parts = actionFunction.Split('.');
        // Exactly one dot is required: "Bmi.Calculate" gives two parts, while "Calculate" gives
        // one part and "Ns.Bmi.Calculate" gives three, and both are rejected.
        if (parts.Length != 2)
        {
            _logger.LogError("无效的 action_function 格式: {ActionFunction} for Rule ID: {RuleId}. 应为 'ClassName.MethodName'。将缓存 null。", actionFunction, ruleId);
            _handlerCache.TryAdd(actionFunction, null);
            return null;
        }

        // "Bmi.Calculate" looks up the type Bio.Core.FormSetDC.Actions.BmiHandler and the method
        // Calculate.
        var handlerTypeName = $"Bio.Core.FormSetDC.Actions.{parts[0]}Handler";
        var methodName = parts[1];
        // For a name that is not assembly-qualified, Type.GetType searches only the calling
        // assembly and the core library; passing false makes a miss return null instead of
        // throwing.
        var handlerType = System.Type.GetType(handlerTypeName, false);

        if (handlerType == null)
        {
            _logger.LogWarning("未找到类: {HandlerTypeName} for action: {ActionFunction}, Rule ID: {RuleId}。将缓存 null。", handlerTypeName, actionFunction, ruleId);
            _handlerCache.TryAdd(actionFunction, null);
            return null;
        }

        // 从Handler类型中获取方法
        var method = handlerType.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public, null,
            new[] { typeof(IReadonlyFormsetDatabox), typeof(form_linker_rule) }, null);

        // Only public instance methods whose parameters fit (IReadonlyFormsetDatabox,
        // form_linker_rule) are found, so a static method or one with other parameters ends here
        // and is cached as null.
        if (method == null)
        {
            _logger.LogWarning("方法未找到: {HandlerTypeName}.{MethodName} 带有签名 (IReadonlyFormsetDatabox, form_linker_rule) for action: {ActionFunction}, Rule ID: {RuleId}。请确保Handler方法接受IReadonlyFormsetDatabox。将缓存 null。", handlerTypeName, methodName, actionFunction, ruleId);
            _handlerCache.TryAdd(actionFunction, null);
            return null;
        }

        // 创建执行体，兼容 Dictionary
        Func<object, FormsetDatabox, form_linker_rule, DataboxChanges>? methodExecutor = null;
        var returnType = method.ReturnType;
        // 直接构建返回 DataboxChanges? 的委托
        if (returnType == typeof(DataboxChanges)) // 主要情况：返回 DataboxChanges?
        {
            // The delegate captures the MethodInfo, so later calls skip the lookup but still go
            // through Invoke.
            methodExecutor = (instance, data, rule) => (DataboxChanges)method.Invoke(instance, new object[] { data, rule });
            _logger.LogInformation("方法 {HandlerTypeName}.{MethodName} 返回有效的 DataboxChanges? 类型。", handlerTypeName, methodName);
        }
        else if (returnType == typeof(Dictionary<QuestionKey, object>)) // 兼容：返回 Dictionary
        {
            // 如果仍然返回 Dictionary，需要进行转换
            _logger.LogWarning("方法 {HandlerTypeName}.{MethodName} 返回旧的 Dictionary<QuestionKey, object> 类型 (Rule ID: {RuleId}). 将进行兼容处理。建议更新为返回 DataboxChanges? 并接受 IReadonlyFormsetDatabox。", handlerTypeName, methodName, ruleId);
            methodExecutor = (instance, data, rule) =>
            {
                var resultDict = (Dictionary<QuestionKey, object>)method.Invoke(instance, new object[] { data, rule });
                // Each dictionary entry becomes one answer change: two keys give a DataboxChanges
                // holding two AnswerChanges entries, and a null or empty dictionary gives null.
                if (resultDict != null && resultDict.Count > 0)
                {
                    var changes = new DataboxChanges();
                    foreach (var kvp in resultDict)
                    {
                        changes.AnswerChanges.Add(kvp.Key, kvp.Value);
                    }
                    return changes;
                }
                return null; // 如果字典为空或null，返回null
            };
        }
        else
        {
            // 如果返回类型既不是所需的 DataboxChanges? 也不是兼容的 Dictionary，则报错
            _logger.LogError("方法返回类型不匹配: {HandlerTypeName}.{MethodName} for action: {ActionFunction}, Rule ID: {RuleId}. 期望返回 'DataboxChanges?' 或 (兼容模式) 'Dictionary<QuestionKey, object>'，实际为 '{ActualReturnType}'. 将缓存 null。",
                handlerTypeName, methodName, actionFunction, ruleId, returnType.Name);
            // Return types are compared for exact equality, so a subclass of DataboxChanges or any
            // other dictionary type also falls into this branch.
            _handlerCache.TryAdd(actionFunction, null);
            return null;
        }

        // 缓存成功解析的结果 (Handler 类型, 方法信息, 预期返回 DataboxChanges? 的执行委托)
        var result = (handlerType, method, methodExecutor);
        // If a concurrent resolution of the same string stored its entry first, TryAdd keeps that
        // entry, and this call still returns its own equivalent result.
        _handlerCache.TryAdd(actionFunction, result);
        _logger.LogInformation("解析并缓存成功: " + actionFunction);
        return result;
    }

    /// <summary>
    /// 创建 Handler 实例，统一通过 ActivatorUtilities 创建（支持 DI 容器自动解析带参构造函数）
    /// </summary>
    private object CreateHandlerInstance(Type classType, string actionFunction, Guid ruleId)
    {
        try
        {
            _logger.LogInformation(
                "为 Action {ActionFunction} (Rule ID: {RuleId}) 创建处理器实例: {Type}",
                actionFunction,
                ruleId,
                classType.FullName);

            // ActivatorUtilities picks a constructor and fills its parameters from
            // _serviceProvider; a service it cannot resolve makes it throw, which the catch below
            // turns into null. Instances are not cached, so each rule execution gets a new
            // handler.
            var handlerInstance = ActivatorUtilities.CreateInstance(_serviceProvider, classType);
            if (handlerInstance == null)
            {
                _logger.LogError("ActivatorUtilities.CreateInstance 返回 null for {Type}, action: {ActionFunction}, Rule ID: {RuleId}", classType.FullName, actionFunction, ruleId);
                return null;
            }

            _logger.LogInformation("处理器实例创建成功: " + classType.FullName);
            return handlerInstance;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "创建处理器实例时发生错误: {Type} for action: {ActionFunction}, Rule ID: {RuleId}", classType.FullName, actionFunction, ruleId);
            return null;
        }
    }

    // 获取变更摘要的简短描述
    private string GetChangeSummary(DataboxChanges changes)
    {
        // Only non-empty categories are listed, in fixed order: 3 answer changes plus 1 question
        // config change give "3 answer(s), 1 question config(s)", and no changes give an empty
        // string.
        var summaries = new List<string>();
        if (changes.AnswerChanges.Count > 0) summaries.Add($"{changes.AnswerChanges.Count} answer(s)");
        if (changes.CardVisibilityChanges.Count > 0) summaries.Add($"{changes.CardVisibilityChanges.Count} card visibility");
        if (changes.QuestionVisibilityChanges.Count > 0) summaries.Add($"{changes.QuestionVisibilityChanges.Count} question visibility");
        if (changes.QuestionConfigChanges.Count > 0) summaries.Add($"{changes.QuestionConfigChanges.Count} question config(s)");
        if (changes.OptionVisibilityChanges.Count > 0) summaries.Add($"{changes.OptionVisibilityChanges.Count} option visibility");
        return string.Join(", ", summaries);
    }

    /// <summary>
    /// After clearing, every name used again on this instance goes through reflection once more;
    /// the script compiler reference is kept.
    /// </summary>
    public void Dispose()
    {
        // 清理缓存
        _handlerCache.Clear();
        // IScriptCompiler 为 DI 单例，不清理其缓存，仅释放自身缓存即可
        _logger.LogInformation("FormsetLinkerRuleExecutor 已 Dispose（脚本编译器为单例，不清理其缓存）");
        GC.SuppressFinalize(this);
        _logger.LogInformation("LinkerRuleExecutor 已 Dispose，缓存已清除。");
    }
}
