/*
 * Provider names; a DataSource scheme is matched against SupportedProviders, ignoring case.
 */
namespace BelroRen.Shared.Integration;

public static class DatabaseProviderNames
{
    public const string SqlServer = "SqlServer";
    public const string Sqlite = "Sqlite";

    public static IReadOnlyList<string> SupportedProviders { get; } = [SqlServer, Sqlite];
}
