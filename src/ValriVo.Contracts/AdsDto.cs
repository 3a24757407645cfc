/*
 * Positional records for advertising content: AdsDto nests one AdGuarantee, whose items carry
 * rates, points and apply URLs, alongside a tool list and a quote-availability flag.
 */
using System.Collections.Generic;

namespace ValriVo.Contracts;

public sealed record AdsDto(AdGuarantee Guarantee, IReadOnlyList<AdTool> Tools, bool QuoteAvailable);

public sealed record AdGuarantee(
    string Brand,
    string PartnersStrong,
    string PartnersRest,
    IReadOnlyList<AdGuaranteeItem> Items);

public sealed record AdGuaranteeItem(
    string Name,
    string Stage,
    string Rate,
    string Desc,
    IReadOnlyList<string> Points,
    string ApplyUrl,
    string QuoteType);

public sealed record AdTool(string Name, string Desc, string Url);
