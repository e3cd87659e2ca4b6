/*
 * Success-or-failure wrapper whose private init setters can only be filled through Success, which
 * sets Data, or Failure, which sets ErrorMessage.
 */
namespace Bio.Core.Services;

/// <summary>
/// 操作结果：成功时带数据，失败时带错误信息
/// </summary>
public class OperationResult<T>
{
    public bool IsSuccess { get; private init; }

    public T? Data { get; private init; }

    public string? ErrorMessage { get; private init; }

    public static OperationResult<T> Success(T data) => new() { IsSuccess = true, Data = data };

    public static OperationResult<T> Failure(string errorMessage) => new() { IsSuccess = false, ErrorMessage = errorMessage };
}
