/*
 * Validates a publisher's constant-arithmetic rule and applies it to a submitted answer. The rule
 * parameters are JSON with type constant and one of two shapes. One shape is a steps array,
 * deserialized into ConstantCalculationStep items and applied in order, each result feeding the
 * next. The other is a single calculationOperation and constantValue pair. Calculate runs Validate
 * first, reads the steps again, then takes the decimal multi-step path or the double single-step
 * path, and both paths round the final result to two decimals.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bio.Core.FormSetDC;

/// <summary>单个常数计算步骤。</summary>
public sealed class ConstantCalculationStep
{
    [JsonPropertyName("calculationOperation")]
    public string CalculationOperation { get; set; } = default!;

    [JsonPropertyName("constantValue")]
    public decimal? ConstantValue { get; set; }
}

/// <summary>
/// 常数计算是唯一可执行规则；以发布者保存的正式选项为输入。
/// 单步规则保持原语义，多步规则按顺序使用上一步结果继续计算。
/// </summary>
public static class ConstantCalculation
{
    public static void Validate(JsonElement parameters)
    {
        if (parameters.ValueKind != JsonValueKind.Object
            || !parameters.TryGetProperty("type", out JsonElement type)
            || type.ValueKind != JsonValueKind.String
            || !string.Equals(type.GetString(), "constant", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("常数计算参数的 type 必须为 constant。");
        }

        // A steps array takes over entirely: when it is present, the top-level
        // calculationOperation and constantValue are not checked at all.
        if (ReadSteps(parameters) is not null)
        {
            return;
        }

        // Single-step form: the constant must be a finite JSON number, and whether it is zero is
        // passed on so division by zero can be refused.
        if (!parameters.TryGetProperty("calculationOperation", out JsonElement operation)
            || operation.ValueKind != JsonValueKind.String
            || !parameters.TryGetProperty("constantValue", out JsonElement constant)
            || constant.ValueKind != JsonValueKind.Number
            || !constant.TryGetDouble(out double constantValue)
            || !double.IsFinite(constantValue))
        {
            throw new InvalidOperationException("常数计算规则参数无效。");
        }

        ValidateOperation(operation.GetString(), constantValue == 0d, "常数计算");
    }

    /// <summary>兼容单步旧格式；存在 steps 时按顺序校验每一步。</summary>
    private static List<ConstantCalculationStep>? ReadSteps(JsonElement parameters)
    {
        if (!parameters.TryGetProperty("steps", out JsonElement stepsElement))
        {
            return null;
        }

        // An empty array or a non-array value under steps is an error, not a fallback to the
        // single-step form.
        if (stepsElement.ValueKind != JsonValueKind.Array || stepsElement.GetArrayLength() == 0)
        {
            throw new InvalidOperationException("常数计算至少需要一个计算步骤。");
        }

        // Property names must match the JsonPropertyName attributes; an array element that is JSON
        // null becomes a null step and is caught below.
        List<ConstantCalculationStep>? steps = JsonSerializer.Deserialize<List<ConstantCalculationStep>>(stepsElement);
        for (int index = 0; index < steps!.Count; index++)
        {
            ConstantCalculationStep? step = steps[index];
            if (step is null || !step.ConstantValue.HasValue)
            {
                // Step numbers in messages are 1-based, so the first array element is reported as
                // step 1.
                throw new InvalidOperationException($"第 {index + 1} 步必须填写有效常数。");
            }

            ValidateOperation(step.CalculationOperation, step.ConstantValue.Value == 0m, $"第 {index + 1} 步");
        }

        return steps;
    }

    private static void ValidateOperation(string? operation, bool isZero, string location)
    {
        string? normalized = operation?.ToLowerInvariant();
        // Names are compared after lowercasing, so Division and DIVISION are both accepted.
        if (normalized is not ("addition" or "subtraction" or "multiplication" or "division"))
        {
            throw new InvalidOperationException(location + "的运算类型无效。");
        }

        if (string.Equals(operation, "division", StringComparison.OrdinalIgnoreCase) && isZero)
        {
            throw new InvalidOperationException(location + "的除数不能为零。");
        }
    }

    public static decimal Calculate(object? rawAnswer, JsonElement parameters)
    {
        Validate(parameters);
        // A null answer becomes an empty string here and then fails parsing below.
        string answer = Convert.ToString(rawAnswer, CultureInfo.InvariantCulture)!;
        List<ConstantCalculationStep>? steps = ReadSteps(parameters);
        if (steps is null)
        {
            // NumberStyles.Any with the invariant culture also accepts forms such as 1,000 (read
            // as 1000) or 1e3.
            if (!double.TryParse(answer, NumberStyles.Any, CultureInfo.InvariantCulture, out double legacyInputValue)
                || !double.IsFinite(legacyInputValue))
            {
                throw new InvalidOperationException("发布者答案不是有效数值。");
            }

            double constantValue = parameters.GetProperty("constantValue").GetDouble();
            string operation = parameters.GetProperty("calculationOperation").GetString()!.ToLowerInvariant();
            double legacyResult = operation switch
            {
                "addition" => legacyInputValue + constantValue,
                "subtraction" => legacyInputValue - constantValue,
                "multiplication" => legacyInputValue * constantValue,
                "division" => legacyInputValue / constantValue,
                _ => throw new InvalidOperationException("不支持的运算类型。")
            };

            // Rounded to two decimals while still a double, then converted; for example 10 divided
            // by 3 gives 3.33.
            return Convert.ToDecimal(Math.Round(legacyResult, 2));
        }

        // The multi-step path works in decimal, so sums like 0.1 + 0.2 stay exactly 0.3.
        if (!decimal.TryParse(answer, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal inputValue))
        {
            throw new InvalidOperationException("发布者答案不是有效数值。");
        }

        // Each step replaces inputValue: answer 10 with steps addition 5 then division 4 gives 15,
        // then 3.75, and rounding happens only once after the last step.
        for (int index = 0; index < steps.Count; index++)
        {
            ConstantCalculationStep step = steps[index];
            decimal constantValue = step.ConstantValue!.Value;
            // Decimal arithmetic throws OverflowException when a result exceeds decimal range; the
            // handler rethrows it with the 1-based step number.
            try
            {
                inputValue = step.CalculationOperation.ToLowerInvariant() switch
                {
                    "addition" => inputValue + constantValue,
                    "subtraction" => inputValue - constantValue,
                    "multiplication" => inputValue * constantValue,
                    "division" => inputValue / constantValue,
                    _ => throw new InvalidOperationException("不支持的运算类型。")
                };
            }
            catch (OverflowException ex)
            {
                throw new InvalidOperationException($"第 {index + 1} 步计算溢出。", ex);
            }
        }

        // Midpoints round to the even digit: 2.345 becomes 2.34 and 2.355 becomes 2.36.
        return Math.Round(inputValue, 2, MidpointRounding.ToEven);
    }
}
