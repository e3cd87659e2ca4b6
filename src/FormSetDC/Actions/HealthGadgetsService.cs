/*
 * Writes one questionnaire answer onto a patient's row in followup_unique_patient_tag.
 * AddUniquePatientTag checks its arguments and maps the given patient id to the patient's
 * unique_id. It then loads that person's tag row or builds a new one, lets UpdateTagValue set the
 * field named by belongsField, and inserts or updates the row. Each call creates and disposes its
 * own DbContext from the factory, and the tag is read without tracking, so saving attaches it
 * again through Add or Update. An unknown field name makes the call return false with nothing
 * written.
 */
using Bio.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Bio.Core.FormSetDC.Actions;

/// <summary>
/// 健康工具服务实现
/// </summary>
public class HealthGadgetsService : IHealthGadgetsService
{
    private readonly IDbContextFactory<CubeDbContext> _contextFactory;
    private readonly ILogger<HealthGadgetsService> _logger;
    /// <summary>
    /// For each field, the first array holds answers that set the flag to false and the second
    /// holds answers that set it to true; answers are trimmed and must match one of these strings
    /// exactly.
    /// </summary>
    private static readonly Dictionary<string, (string[] othersOptions, string[] 
                                    eventOptions)> _fieldOptions = new()
    {
        ["smoking"] = (
            new[] { "从不吸烟", "已戒烟" },
            new[] { "偶尔吸（＜1支/天）", "经常吸（≥1支/天）", "吸二手烟" }
        ),
        ["drinking"] = (
            new[] { "从不饮酒", "已戒酒" },
            new[] { "偶尔饮酒（＜1次/月）", "经常饮酒（≥1次/月）",
                          "少量饮酒（白酒≤50ml约1两，红酒≤150ml约3两，啤酒≤500ml约1瓶）",
                          "过量饮酒（白酒＞50ml，红酒＞150ml，啤酒＞500ml）" }
        )
    };
    
    /// <summary>
    /// Ranges are half-open [min, max), so a boundary value belongs to the higher category: 24 is
    /// 超重 and 27 is 肥胖.
    /// </summary>
    private static readonly Dictionary<string, (decimal min, decimal max, string result)[]> _bmiRanges = new()
    {
        ["bmi_value"] = new[]
        {
            (decimal.MinValue, 18.5m, "偏瘦"),
            (18.5m, 24m, "正常"),
            (24m, 27m, "超重"),
            (27m, decimal.MaxValue, "肥胖")
        }
    };
    
    public HealthGadgetsService(IDbContextFactory<CubeDbContext> contextFactory, ILogger<HealthGadgetsService> logger)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }
    
    /// <summary>
    /// Returns true when any trimmed piece of the answer equals one of the options.
    /// List&lt;string&gt; needs its own branch because it does not convert to IList&lt;object&gt;,
    /// and any other value is compared through its ToString text.
    /// </summary>
    private bool ContainsAnyOption(object answerObj, params string[] options)
    {
        if (answerObj == null) return false;

        if (answerObj is List<string> stringList)
        {
            return stringList.Any(str =>
                !string.IsNullOrEmpty(str) && options.Contains(str.Trim()));
        }
        if (answerObj is IList<object> objectList)
        {
            return objectList.Any(answer =>
            {
                if (answer == null) return false;
                var answerStr = answer.ToString()?.Trim();
                return !string.IsNullOrEmpty(answerStr) && options.Contains(answerStr);
            });
        }

        var singleValue = answerObj.ToString()?.Trim();
        return !string.IsNullOrEmpty(singleValue) && options.Contains(singleValue);
    }
    
    /// <summary>
    /// Reduces an answer to a decimal: a list contributes its first item, and null, unparsable text
    /// or an empty list yield 0. For example, ["23.5"] gives 23.5 and "abc" gives 0.
    /// </summary>
    private decimal SafeConvertToDecimal(object value)
    {
        if (value == null)
            return 0m;

        if (value is IList<object> list && list.Any())
            value = list.First();

        return decimal.TryParse(value.ToString(), out var result) ? result : 0m;
    }

    /// <summary>
    /// Same reduction for booleans: only text that bool.TryParse reads as true, such as "True",
    /// gives true, while null, "yes" or an empty list give false.
    /// </summary>
    private bool SafeConvertToBoolean(object value)
    {
        if (value == null)
            return false;

        if (value is IList<object> list && list.Any())
            value = list.First();

        return bool.TryParse(value.ToString(), out var result) && result;
    }
    
    public async Task<bool> AddUniquePatientTag(string patientId, string belongsField, object answer)
    {
        // 参数验证
        if (string.IsNullOrEmpty(patientId))
            throw new ArgumentNullException(nameof(patientId));

        if (string.IsNullOrEmpty(belongsField))
            throw new ArgumentNullException(nameof(belongsField));

        if (answer == null)
            throw new ArgumentNullException(nameof(answer));

        // Everything inside the try, including the not-found case and a FormatException from
        // Guid.Parse on a malformed patientId, is logged and rethrown as
        // InvalidOperationException; the argument checks above throw unwrapped.
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync();

            // 1. 获取患者ID
            var patientGuid = await GetPatientGuid(context, patientId);
            if (patientGuid == Guid.Empty)
            {
                throw new InvalidOperationException($"未找到ID为 {patientId} 的患者");
            }
            
            // 2. 获取或创建患者标签记录
            var tag = await GetOrCreateTag(context, patientGuid);
            
            // 3. 更新标签值
            var updated = await UpdateTagValue(tag, belongsField, answer);
            if (!updated)
                return false;
            
            // 4. 保存更改
            var isNew = !await context.followup_unique_patient_tag.AnyAsync(t => t.id == tag.id);
            await SaveChanges(context, tag, isNew);
            
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "更新患者健康标签失败: " + ex.Message);
            throw new InvalidOperationException("更新患者健康标签失败: " + ex.Message, ex);
        }
    }
    
    /// <summary>
    /// 获取患者GUID
    /// </summary>
    private async Task<Guid> GetPatientGuid(CubeDbContext context, string patientId)
    {
        // A missing patient and a null unique_id both come back as Guid.Empty, which the caller
        // treats as not found.
        return await context.patient
            .Where(r => r.id == Guid.Parse(patientId))
            .Select(r => r.unique_id)
            .FirstOrDefaultAsync() ?? Guid.Empty;
    }
    
    /// <summary>
    /// 获取或创建标签记录
    /// </summary>
    private async Task<followup_unique_patient_tag> GetOrCreateTag(CubeDbContext context, Guid patientGuid)
    {
        // AsNoTracking leaves the entity detached, so SaveChanges has to attach it with Add or
        // Update instead of relying on change tracking.
        var tag = await context.followup_unique_patient_tag
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.unique_patient_id == patientGuid);
        
        if (tag == null)
        {
            tag = new followup_unique_patient_tag
            {
                id = Guid.NewGuid(),
                unique_patient_id = patientGuid,
                update_time = DateTime.Now
            };
        }
        
        return tag;
    }
    
    /// <summary>
    /// 更新标签值（返回是否成功更新）
    /// </summary>
    private Task<bool> UpdateTagValue(followup_unique_patient_tag tag, string belongsField, object answer)
    {
        // 先处理 BMI 范围判断
        if (belongsField == "bmi_value" && _bmiRanges.TryGetValue(belongsField, out var ranges))
        {
            // bmi_value is stored as given, or as 0 when it cannot be parsed, and bmi_result is
            // derived from it: 22.0 falls in [18.5, 24) and becomes 正常, while 0 falls in the first
            // range and becomes 偏瘦.
            var bmiValue = SafeConvertToDecimal(answer);
            tag.bmi_value = bmiValue;

            // Each range runs from its min up to, not including, the next range's min, so every
            // value has a category: 18.5 is 正常 and 23.95 is 正常.
            var range = ranges.FirstOrDefault(r => bmiValue >= r.min && bmiValue < r.max);
            tag.bmi_result = range.result;
        }
        // 处理预定义选项
        else if (_fieldOptions.TryGetValue(belongsField, out var options))
        {
            // Both checks run on the whole answer, and when it holds options from both lists the
            // false branch wins, so ["已戒烟", "吸二手烟"] sets smoking to false. An answer matching
            // neither list leaves the flag unchanged, but the method still returns true.
            var hasOthersOption = ContainsAnyOption(answer, options.othersOptions);
            var hasEventOption = ContainsAnyOption(answer, options.eventOptions);

            switch (belongsField)
            {
                case "smoking":
                    if (hasOthersOption) tag.smoking = false;
                    else if (hasEventOption) tag.smoking = true;
                    break;
                case "drinking":
                    if (hasOthersOption) tag.drinking = false;
                    else if (hasEventOption) tag.drinking = true;
                    break;
            }
        }
        // 处理身高体重
        else
        {
            // Height and weight go through the same decimal reduction, so an unparsable answer is
            // stored as 0.
            var numericFields = new Dictionary<string, Action<followup_unique_patient_tag, object>>
            {
                ["height_value"] = (t, v) => t.height_value = SafeConvertToDecimal(v),
                ["weight_value"] = (t, v) => t.weight_value = SafeConvertToDecimal(v)
            };

            if (numericFields.TryGetValue(belongsField, out var assignAction))
            {
                assignAction(tag, answer);
            }
            else
            {
                return Task.FromResult(false);
            }
        }

        // update_time is refreshed for every recognized field, even when a smoking or drinking
        // answer changed no flag.
        tag.update_time = DateTime.Now;
        return Task.FromResult(true);
    }
    
    /// <summary>
    /// 保存更改
    /// </summary>
    private async Task SaveChanges(CubeDbContext context, followup_unique_patient_tag tag, bool isNew)
    {
        // Update marks every column of the detached tag as modified, so the whole row is written
        // rather than only the field just changed.
        if (isNew)
        {
            await context.followup_unique_patient_tag.AddAsync(tag);
        }
        else
        {
            context.followup_unique_patient_tag.Update(tag);
        }
        
        await context.SaveChangesAsync();
    }
}
