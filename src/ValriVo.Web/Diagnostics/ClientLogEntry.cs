namespace ValriVo.Web.Diagnostics;

/// <summary>浏览器页面脚本自己的报错</summary>
public sealed record ClientLogEntry(string Message, string Source);
