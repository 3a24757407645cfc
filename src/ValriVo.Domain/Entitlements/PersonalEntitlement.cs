namespace ValriVo.Domain.Entitlements;

/// <param name="ExternalHubPortLimit">当前订阅允许共享的扩展坞/Hub 下游 USB 口数量。0 表示不能共享插在扩展坞/Hub 上的 USB。</param>
public sealed record PersonalEntitlement(int ExternalHubPortLimit)
{
    public static PersonalEntitlement Basic { get; } = new(ExternalHubPortLimit: 0);

    /// <summary>
    /// Zero or negative limits both mean no hub sharing; only a positive limit allows it.
    /// </summary>
    public bool AllowsExternalHub => ExternalHubPortLimit > 0;
}
