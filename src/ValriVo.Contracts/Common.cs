namespace ValriVo.Contracts;

/// <summary>设备指纹上报（登录时一并提交）。</summary>
public sealed record DeviceInfo(string MachineCode, string Name, string OperatingSystem);

/// <summary>统一错误响应体。</summary>
public sealed record ApiError(string Code, string Message);
