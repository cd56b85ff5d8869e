/*
 * The dashboard's widget layout; an empty Widgets list triggers the phone's empty-state message.
 */
namespace BelroRen.Shared.Metadata;

public sealed record LayoutGridDefinition
{
    public int Columns { get; init; }
    public IReadOnlyList<WidgetDefinition> Widgets { get; init; } = [];
}
