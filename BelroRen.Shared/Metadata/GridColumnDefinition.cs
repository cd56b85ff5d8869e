/*
 * One entry of a widget's Columns list: a header and a field name.
 */
namespace BelroRen.Shared.Metadata;

public sealed record GridColumnDefinition
{
    public string Header { get; init; } = string.Empty;
    public string Field { get; init; } = string.Empty;
}
