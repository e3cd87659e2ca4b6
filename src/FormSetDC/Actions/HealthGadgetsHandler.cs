/*
 * Takes a linker rule whose single publisher question holds a patient measure or habit, reads that
 * question's answer from a formset databox, and stores it as a unique patient tag. DG_1N checks
 * the rule and resolves the question keys. It then loads the patient event to get the patient id,
 * copies that id into the databox when the databox can be written, and maps the answer to a tag
 * name by a fixed question id. The tag service is built lazily per handler. DG_1N returns null on
 * every path and rethrows any failure after logging it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Bio.Models;

namespace Bio.Core.FormSetDC.Actions;

/// <summary>
/// Handler 类，用于处理 HealthGadgets 规则。
/// </summary>
public class HealthGadgetsHandler
{
    /// <summary>
    /// 日志记录器
    /// </summary>
    private readonly Microsoft.Extensions.Logging.ILogger<HealthGadgetsHandler> _logger;

    /// <summary>
    /// HealthGadgetsService 实例，用于处理患者标签
    /// </summary>
    private HealthGadgetsService _healthGadgetsService;

    /// <summary>
    /// DbContext 工厂，用于创建数据库上下文
    /// </summary>
    private readonly IDbContextFactory<CubeDbContext> _contextFactory;

    /// <summary>
    /// HealthGadgetsService 的控制台日志工厂，所有实例共用一个
    /// </summary>
    private static readonly ILoggerFactory ConsoleLoggerFactory = LoggerFactory.Create(builder => { builder.AddConsole(); });

    /// <summary>
    /// 初始化 HealthGadgetsHandler 的新实例。
    /// </summary>
    /// <param name="logger">日志记录器</param>
    /// <param name="contextFactory">DbContext 工厂</param>
    public HealthGadgetsHandler(Microsoft.Extensions.Logging.ILogger<HealthGadgetsHandler> logger, IDbContextFactory<CubeDbContext> contextFactory)
    {
        // Both dependencies are required, so a null argument stops construction at once instead of
        // failing later during a rule run.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
    }

    /// <summary>
    /// 获取 HealthGadgetsService 实例
    /// </summary>
    private HealthGadgetsService HealthGadgetsService
    {
        // The service is built once per handler on first use. It logs through the console logger
        // factory that all handlers share, not through the injected logger.
        get
        {
            // The service is created only while the field is null, so later calls on this handler
            // reuse the same instance.
            if (_healthGadgetsService == null)
            {
                var logger = ConsoleLoggerFactory.CreateLogger<HealthGadgetsService>();
                // The service receives the context factory itself, not the context that DG_1N
                // opens for the patient event lookup.
                _healthGadgetsService = new HealthGadgetsService(_contextFactory, logger);
            }

            return _healthGadgetsService;
        }
    }

    /// <summary>
    /// 处理 HealthGadgets 规则
    /// </summary>
    /// <param name="dataObject">数据对象</param>
    /// <param name="linkerRule">规则对象</param>
    /// <returns>可选的变更对象</returns>
    public DataboxChanges? DG_1N(IReadonlyFormsetDatabox dataObject, form_linker_rule linkerRule)
    {
        try
        {
            _logger.LogInformation($"开始执行 HealthGadgetsHandler 规则: {linkerRule.id} - {linkerRule.rule_name}");

            // 检查发布者问题ID列表是否有且仅有一个元素
            if (linkerRule.publish_obj_id == null || linkerRule.publish_obj_id.Count != 1)
            {
                // A missing list and a list with zero or two or more ids both end the rule here.
                // The logged count falls back to 0 when the list is null.
                _logger.LogInformation(
                    $"规则 {linkerRule.id}: publish_obj_id 必须包含且仅包含一个ID，实际数量: {linkerRule.publish_obj_id?.Count ?? 0}");
                return null;
            }

            Guid publisherQuestionId = linkerRule.publish_obj_id[0];
            // A question can have several keys. Only the last key's answer is used further down.
            var allKeys = dataObject.GetQuestionKeysForQuestionId(publisherQuestionId);
            if (allKeys == null || !allKeys.Any())
            {
                _logger.LogInformation($"规则 {linkerRule.id}: 无法找到发布者问题ID '{publisherQuestionId}' 对应的 QuestionKey。");
                return null;
            }

            // 获取数据库上下文
            CubeDbContext dbContext = _contextFactory.CreateDbContext();

            // The try/finally closes the context on every exit, including the early null returns
            // and exceptions thrown by the tag writes.
            try
            {
                // 获取 patient_event 表对应的患者信息
                var patientEvent = dbContext.patient_event.Where(e => e.id == dataObject.PatientEventID)
                    .FirstOrDefault();
                // With no matching event, no tag is written and the databox keeps its patient id.
                if (patientEvent == null)
                {
                    _logger.LogWarning($"规则 {linkerRule.id}: 无法找到患者事件ID '{dataObject.PatientEventID}'");
                    return null;
                }

                // 从 patient_event 中获取 patient_id
                var correctPatientId = patientEvent.patient_id;

                // 检查并更新数据对象中的患者ID
                if (dataObject.PatientID != correctPatientId)
                {
                    // 使用 FormsetDatabox 类来设置 PatientID
                    if (dataObject is FormsetDatabox databox)
                    {
                        databox.PatientID = correctPatientId;
                    }
                    else
                    {
                        // Even when the databox cannot take the new id, the tags below still use
                        // the patient id from the event.
                        _logger.LogWarning($"规则 {linkerRule.id}: 无法更新数据对象的患者ID，对象类型不支持写入操作");
                    }
                }

                // 根据 allKeys 的最后一个元素找到发布者问题的答案
                QuestionKey lastKey = allKeys.Last();
                // If the last key has no answer, nothing is written and nothing is logged. For
                // example, with keys [k1, k2] only k2 is looked up, even if k1 has an answer.
                if (dataObject.TryGetQuestionAnswer(lastKey, out object? publisherAnswer))
                {
                    if (publisherAnswer == null)
                    {
                        // A null answer ends the rule without writing a tag.
                        return null;
                    }

                    // 添加唯一患者标签
                    if (lastKey.QuestionId == Guid.Parse("c14eea8d-a744-44f5-9b06-83dadcd804fb") &&
                        publisherAnswer != null)
                    {
                        // Wait blocks until the asynchronous tag write finishes, so it completes
                        // before the context is disposed. A failed write surfaces as an
                        // AggregateException and reaches the outer catch.
                        HealthGadgetsService.AddUniquePatientTag(correctPatientId.ToString(), "smoking", publisherAnswer)
                            .Wait();
                    }

                    // 添加唯一患者标签
                    if (lastKey.QuestionId == Guid.Parse("a182ca6f-3484-4475-8b20-913577a6ba44") &&
                        publisherAnswer != null)
                    {
                        HealthGadgetsService.AddUniquePatientTag(correctPatientId.ToString(), "drinking",
                            publisherAnswer).Wait();
                    }

                    // 添加身高标签，处理数组类型
                    if (lastKey.QuestionId == Guid.Parse("58066c93-943d-4600-8918-822eb3121723"))
                    {
                        // For a list answer only the first element is stored. For example, [172,
                        // "cm"] stores 172. An empty list fails the Any check, so the empty list
                        // itself is stored by the else branch.
                        if (publisherAnswer is IList<object> heightArray && heightArray.Any())
                        {
                            // 如果是数组，存储第一个元素
                            HealthGadgetsService.AddUniquePatientTag(correctPatientId.ToString(), "height_value",
                                heightArray.First()).Wait();
                        }
                        else
                        {
                            // 如果不是数组，直接存储
                            HealthGadgetsService.AddUniquePatientTag(correctPatientId.ToString(), "height_value",
                                publisherAnswer).Wait();
                        }
                    }

                    // 添加体重标签，处理数组类型
                    if (lastKey.QuestionId == Guid.Parse("c02c32b8-b0c6-4e35-bd71-822f1c88480d"))
                    {
                        // Weight answers follow the same rule as height: the first element of a
                        // non-empty list, otherwise the answer as given.
                        if (publisherAnswer is IList<object> weightArray && weightArray.Any())
                        {
                            // 如果是数组，存储第一个元素
                            HealthGadgetsService.AddUniquePatientTag(correctPatientId.ToString(), "weight_value",
                                weightArray.First()).Wait();
                        }
                        else
                        {
                            // 如果不是数组，直接存储
                            HealthGadgetsService.AddUniquePatientTag(correctPatientId.ToString(), "weight_value",
                                publisherAnswer).Wait();
                        }
                    }

                    // 添加 BMI 标签，处理数组类型
                    if (lastKey.QuestionId == Guid.Parse("9a58cb2b-09d9-4d64-af27-822f3b7ca3ed"))
                    {
                        // BMI answers also follow this rule: the first element of a non-empty
                        // list, otherwise the whole answer.
                        if (publisherAnswer is IList<object> bmiArray && bmiArray.Any())
                        {
                            // 如果是数组，存储第一个元素
                            HealthGadgetsService.AddUniquePatientTag(correctPatientId.ToString(), "bmi_value",
                                bmiArray.First()).Wait();
                        }
                        else
                        {
                            // 如果不是数组，直接存储
                            HealthGadgetsService.AddUniquePatientTag(correctPatientId.ToString(), "bmi_value",
                                publisherAnswer).Wait();
                        }
                    }

                    // This line is logged whenever an answer exists, even when its question id
                    // matched none of the five tag ids and nothing was stored.
                    _logger.LogInformation(
                        $"规则 {linkerRule.id}: 在 dataObject 中找到发布者问题 '{lastKey}' 的答案。");
                }

                // No databox changes are returned. The rule's only effects are the tag writes and
                // the possible patient id update above.
                return null;
            }
            finally
            {
                dbContext?.Dispose();
            }
        }
        catch (Exception ex)
        {
            // The message does not include the rule id. The bare throw rethrows the original
            // exception with its stack trace, so the caller still sees the failure.
            _logger.LogError(ex, "执行HealthGadgetsHandler规则时发生错误");
            throw;
        }
    }
}
