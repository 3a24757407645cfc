/*
 * Record of premium-quote inputs; the last four string fields may be null.
 */
namespace ValriVo.Contracts;

public sealed record PremiumQuoteQuery(
    string ProjectType,
    string ApplyType,
    string TemplateTextType,
    string? AptitudeType,
    string? AptitudeTypeLevel,
    string? Amount,
    string? GuaranteeValidity);
