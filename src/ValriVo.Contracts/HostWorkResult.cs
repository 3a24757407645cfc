/*
 * Record pairing success and retryable flags with a result code string.
 */
namespace ValriVo.Contracts;

public sealed record HostWorkResult(bool Succeeded, bool Retryable, string Code);
