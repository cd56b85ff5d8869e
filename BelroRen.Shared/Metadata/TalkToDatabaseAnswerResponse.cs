/*
 * Payload of the talk-to-database ask call: an answer text and summary rows.
 */
using BelroRen.Shared.Metrics;

namespace BelroRen.Shared.Metadata;

public sealed record TalkToDatabaseAnswerResponse
{
    public string Answer { get; init; } = string.Empty;
    public IReadOnlyList<SummaryRow> Rows { get; init; } = [];
}
