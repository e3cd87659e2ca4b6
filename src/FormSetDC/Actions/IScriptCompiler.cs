/*
 * Contract for running script code asynchronously against a globals object, and for clearing its
 * cache.
 */
namespace Bio.Core.FormSetDC.Actions
{
    /// <summary>
    /// 脚本编译执行接口
    /// </summary>
    public interface IScriptCompiler
    {
        Task<object> ExecuteAsync(string scriptCode, object globals);
        void ClearCache(string? scriptId = null);
    }
}
