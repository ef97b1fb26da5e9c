namespace Brilelin.Infrastructure.Authentication;

/// <summary>
/// 考生自主注册的结果；RegistrationNumber 为空表示失败，此时 ErrorMessage 说明原因。
/// </summary>
public sealed record RegistrationCreationResult(int StatusCode, string? RegistrationNumber, string? ErrorMessage);
