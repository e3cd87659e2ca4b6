namespace Bio.Common;

/// <summary>
/// 顺序 Guid 生成器：按时间递增（UUID v7），新行在索引中按插入顺序排列。
/// </summary>
public static class SequentialGuidGenerator
{
    public static Guid NewGuid() => Guid.CreateVersion7();
}
