/*
 * Decides whether one USB peripheral can be shared under a personal entitlement, returning whether
 * sharing is allowed, whether buying hub ports would unlock it, and a message for the user.
 */
using ValriVo.Domain.Devices;
using ValriVo.Domain.Entitlements;

namespace ValriVo.Domain.Policies;

public sealed record UsbAccessDecision(bool CanShare, bool UpgradeRequired, string Message);

public sealed class PersonalUsbPolicy
{
    public UsbAccessDecision Evaluate(UsbPeripheral peripheral, PersonalEntitlement entitlement)
    {
        // 扩展坞/Hub 自己也会出一个 USB 节点；真正被共享的是插在它上面的设备，
        // 这个节点本身不是设备，绝不能让用户把它当成可收费的一路。
        if (peripheral.IsHub)
            return new UsbAccessDecision(false, false, "这是扩展坞或 Hub，插在它上面的 USB 会分别显示。");

        // Only whether the hub port limit is above zero matters here: under Basic (limit 0) a
        // hub-attached device gets UpgradeRequired true, and the allowed cases carry a null
        // message.
        return peripheral.ConnectionPath switch
        {
            UsbConnectionPath.BuiltInPort => new UsbAccessDecision(true, false, null),
            UsbConnectionPath.ExternalHub when entitlement.AllowsExternalHub => new UsbAccessDecision(true, false, null),
            UsbConnectionPath.ExternalHub => new UsbAccessDecision(false, true, "这个 USB 插在扩展坞或 Hub 上，购买扩展端口后可以共享。"),
            _ => new UsbAccessDecision(false, false, "还不能确认这台设备插在哪里。为避免误收费，暂时不能共享。")
        };
    }
}
