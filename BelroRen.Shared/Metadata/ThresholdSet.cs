/*
 * Three decimal levels a widget may carry; each defaults to zero.
 */
namespace BelroRen.Shared.Metadata;

public sealed record ThresholdSet
{
    public decimal Critical { get; init; }
    public decimal Warning { get; init; }
    public decimal Optimal { get; init; }
}
