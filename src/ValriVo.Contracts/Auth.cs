/*
 * Immutable records for phone login: a code request, SMS-code or password login with device
 * details, the resulting token, and the account view.
 */
using System;

namespace ValriVo.Contracts;

public sealed record SmsCodeRequest(string PhoneNumber);

/// <summary>
/// ExpiresAt is a point in time, while ResendAfterSeconds is a delay counted in seconds.
/// </summary>
public sealed record SmsCodeSent(
    string MaskedPhoneNumber,
    int ResendAfterSeconds,
    DateTimeOffset ExpiresAt);

public sealed record SmsLoginRequest(string PhoneNumber, string Code, DeviceInfo Device);

public sealed record PasswordLoginRequest(string PhoneNumber, string Password, DeviceInfo Device);

public sealed record LoginResult(
    string Token,
    Guid UserId,
    Guid DeviceId,
    string DisplayName);

public sealed record AccountDto(
    Guid UserId,
    Guid DeviceId,
    string DisplayName,
    string MaskedPhoneNumber,
    bool HasPassword);
