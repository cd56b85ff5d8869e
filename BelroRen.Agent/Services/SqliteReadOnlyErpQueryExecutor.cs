/*
 * Opens SQLite connections for the shared provider executor, choosing the database file from the
 * profile and always opening it read-only.
 */
using System.Data.Common;
using BelroRen.Agent.Configuration;
using BelroRen.Shared.Integration;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace BelroRen.Agent.Services;

internal sealed class SqliteReadOnlyErpQueryExecutor : DbProviderReadOnlyErpQueryExecutor
{
    public SqliteReadOnlyErpQueryExecutor(IOptions<AgentOptions> options)
        : base(options)
    {
    }

    public override string ProviderName => DatabaseProviderNames.Sqlite;

    protected override DbConnection CreateConnection(ResolvedConnectionProfile profile)
    {
        return new SqliteConnection(BuildConnectionString(profile));
    }

    private static string BuildConnectionString(ResolvedConnectionProfile profile)
    {
        var builder = string.IsNullOrWhiteSpace(profile.ConnectionString)
            ? new SqliteConnectionStringBuilder()
            : new SqliteConnectionStringBuilder(profile.ConnectionString);

        // DataSource wins over DatabaseName, and either replaces the file in the connection
        // string: "Data Source=a.db" with DatabaseName "b.db" opens b.db.
        var dataSource = !string.IsNullOrWhiteSpace(profile.DataSource)
            ? profile.DataSource
            : profile.DatabaseName;

        if (!string.IsNullOrWhiteSpace(dataSource))
        {
            builder.DataSource = dataSource;
        }

        // Fails when neither the connection string nor the profile names a file.
        if (string.IsNullOrWhiteSpace(builder.DataSource))
        {
            throw new InvalidOperationException("A SQLite connection string or data source parameter is required.");
        }

        // Set after parsing, so it overrides any Mode in the supplied string; in ReadOnly mode a
        // missing file is not created.
        builder.Mode = SqliteOpenMode.ReadOnly;
        return builder.ToString();
    }
}
