/*
 * Opens SQL Server connections for the shared provider executor, building the connection string
 * from a resolved profile and setting ApplicationIntent to ReadOnly on both paths.
 */
using System.Data.Common;
using BelroRen.Agent.Configuration;
using BelroRen.Shared.Integration;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace BelroRen.Agent.Services;

internal sealed class SqlServerReadOnlyErpQueryExecutor : DbProviderReadOnlyErpQueryExecutor
{
    public SqlServerReadOnlyErpQueryExecutor(IOptions<AgentOptions> options)
        : base(options)
    {
    }

    public override string ProviderName => DatabaseProviderNames.SqlServer;

    protected override DbConnection CreateConnection(ResolvedConnectionProfile profile)
    {
        return new SqlConnection(BuildConnectionString(profile));
    }

    private static string BuildConnectionString(ResolvedConnectionProfile profile)
    {
        // A full connection string takes precedence; DataSource and DatabaseName, when present,
        // override its server and database.
        if (!string.IsNullOrWhiteSpace(profile.ConnectionString))
        {
            // The initializer runs after the string is parsed, so ReadOnly replaces any
            // ApplicationIntent the supplied string names.
            var builder = new SqlConnectionStringBuilder(profile.ConnectionString)
            {
                ApplicationIntent = ApplicationIntent.ReadOnly
            };

            if (!string.IsNullOrWhiteSpace(profile.DataSource))
            {
                builder.DataSource = profile.DataSource;
            }

            if (!string.IsNullOrWhiteSpace(profile.DatabaseName))
            {
                builder.InitialCatalog = profile.DatabaseName;
            }

            return builder.ConnectionString;
        }

        // Without a connection string, both server and database must be given; blank or whitespace
        // in either fails here.
        if (string.IsNullOrWhiteSpace(profile.DataSource) || string.IsNullOrWhiteSpace(profile.DatabaseName))
        {
            throw new InvalidOperationException("A SQL Server connection string or server/database parameters are required.");
        }

        // On this path integrated security comes from the profile, encryption is on and the server
        // certificate is validated.
        return new SqlConnectionStringBuilder
        {
            DataSource = profile.DataSource,
            InitialCatalog = profile.DatabaseName,
            IntegratedSecurity = profile.IntegratedSecurity,
            Encrypt = true,
            TrustServerCertificate = false,
            ApplicationIntent = ApplicationIntent.ReadOnly,
            ApplicationName = "BelroRen.Agent"
        }.ConnectionString;
    }
}
