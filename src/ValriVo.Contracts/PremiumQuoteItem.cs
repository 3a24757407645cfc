/*
 * Immutable record pairing an institution name with a decimal premium, compared by value.
 */
namespace ValriVo.Contracts;

public sealed record PremiumQuoteItem(string InstitutionName, decimal Premium);
