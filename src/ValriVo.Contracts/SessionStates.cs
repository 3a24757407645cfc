/*
 * String constants naming six session states, where each value spells its constant's name exactly,
 * in the same case.
 */
namespace ValriVo.Contracts;

public static class SessionStates
{
    public const string Reserved = "Reserved";
    public const string Connecting = "Connecting";
    public const string InUse = "InUse";
    public const string Released = "Released";
    public const string Expired = "Expired";
    public const string Faulted = "Faulted";
}
