/*
 * Runs the agent's read-only ERP query path against a fresh SQLite file made for each test. It
 * covers how the executor shapes built-in and custom results, how its guard refuses write SQL
 * before connecting, and how a query finds its provider through the tenant's entry, the data
 * source's scheme or SQL Server parameters. It also covers how the hosted processor answers a
 * refused query and backs off between reconnects. BuildAgent assembles the agent's services from
 * in-memory settings, and its hook swaps in a scripted tunnel and a delay-recording clock.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using BelroRen.Agent;
using BelroRen.Agent.Services;
using BelroRen.Shared.Integration;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BelroRen.Tests;

public sealed class AgentTests : IDisposable
{
    private const string Tenant = "mfg_client_091";
    private readonly string databasePath = Path.Combine(Path.GetTempPath(), $"belroren-agent-{Guid.NewGuid():N}.db");

    /// <summary>
    /// Seeds three items whose quantities 3, 12 and 40 set the sort orders below; Bottle Cage gets
    /// a NULL status for the summary test to map.
    /// </summary>
    public AgentTests()
    {
        using var connection = new SqliteConnection($"Data Source={databasePath}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            "CREATE TABLE items (name TEXT, qty INTEGER, status TEXT);" +
            "INSERT INTO items VALUES ('Chain Lock', 3, 'Critical'), ('Road Frame', 12, 'Warning'), ('Bottle Cage', 40, NULL);";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Pooled SQLite connections can keep the file open, so the pools are cleared before the file
    /// is deleted.
    /// </summary>
    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(databasePath);
    }

    /// <summary>
    /// Settings become an in-memory configuration; replace runs after AddBelroRenAgent, so a single
    /// service it registers is the one resolved.
    /// </summary>
    internal static ServiceProvider BuildAgent(Action<IServiceCollection>? replace = null, params (string Key, string Value)[] settings)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(settings.Select(setting => KeyValuePair.Create(setting.Key, (string?)setting.Value)))
            .Build();
        var services = new ServiceCollection().AddLogging().AddBelroRenAgent(configuration);
        replace?.Invoke(services);
        return services.BuildServiceProvider();
    }

    private IReadOnlyErpQueryExecutor SqliteTenantExecutor(string path) => BuildAgent(null,
        ($"Agent:TenantConnections:{Tenant}:Provider", "sqlite"),
        ($"Agent:TenantConnections:{Tenant}:ConnectionString", $"Data Source={path}"))
        .GetRequiredService<IReadOnlyErpQueryExecutor>();

    private static EnterpriseReadQuery Custom(string shape, string sql) => new()
    {
        TenantId = Tenant,
        MetricId = "custom/items",
        DisplayName = "Items",
        SqlText = sql,
        ResultShape = shape,
        Parameters = new Dictionary<string, string> { ["custom_metric"] = "TRUE" }
    };

    [Fact]
    public async Task Sqlite_executor_reads_a_built_in_metric_and_custom_summary_and_series_queries()
    {
        var executor = SqliteTenantExecutor(databasePath);

        // A built-in metric id with a one-value SELECT: the unit and status asserted below come
        // from the agent, not from the query.
        var oee = await executor.ExecuteAsync(
            new EnterpriseReadQuery { TenantId = Tenant, MetricId = "manufacturing/oee-overall", SqlText = "SELECT 88.6 AS OeePercent" },
            CancellationToken.None);
        var summary = await executor.ExecuteAsync(
            Custom("Summary", "SELECT name AS Label, qty AS Value, status AS Status FROM items ORDER BY qty"),
            CancellationToken.None);
        // The leading spaces still pass the SELECT check, and the unaliased name and qty columns
        // still become labels and values.
        var series = await executor.ExecuteAsync(
            Custom("Series", "  SELECT name, qty FROM items ORDER BY qty DESC"),
            CancellationToken.None);

        Assert.Equal((88.6m, "Optimal", "%"), (oee[0].Value, oee[0].Status, oee[0].Unit));
        // The snapshot's value and status match the first row, Chain Lock with 3 and Critical, and
        // its name is the query's DisplayName.
        Assert.Equal(("Items", 3m, "Critical"), (summary[0].DisplayName, summary[0].Value, summary[0].Status));
        // Bottle Cage's NULL status comes back as Optimal.
        Assert.Equal(["Chain Lock: 3 Critical", "Road Frame: 12 Warning", "Bottle Cage: 40 Optimal"],
            summary[0].SummaryRows.Select(row => $"{row.Label}: {row.Value} {row.Status}"));
        // The Value column is also kept as a text cell, keyed in lower case.
        Assert.Equal("12", summary[0].SummaryRows[1].Cells["value"]);
        // Points keep the ORDER BY qty DESC order: 40, 12, 3.
        Assert.Equal(["Bottle Cage", "Road Frame", "Chain Lock"], series[0].Series.Select(point => point.Label));
        // The series snapshot's value is the last point's quantity, 3, and the series, falling
        // from 40 to 3, is marked Down.
        Assert.Equal((3m, "Down"), (series[0].Value, series[0].TrendDirection));
    }

    [Fact]
    public async Task Guard_refuses_write_queries_before_any_connection()
    {
        // The file does not exist: a query that got as far as opening it would fail on the open.
        var executor = SqliteTenantExecutor(Path.Combine(Path.GetTempPath(), $"missing-{Guid.NewGuid():N}.db"));

        async Task<string> RefusalAsync(EnterpriseReadQuery query) =>
            (await Assert.ThrowsAsync<InvalidOperationException>(() => executor.ExecuteAsync(query, CancellationToken.None))).Message;

        // DELETE fails the first check, which wants the query to open with SELECT or WITH.
        Assert.Equal("Enterprise ERP queries must begin with SELECT or WITH.",
            await RefusalAsync(new EnterpriseReadQuery { TenantId = Tenant, SqlText = "DELETE FROM items" }));
        // Leading whitespace and a lower-case select pass that check, so it is the DROP after the
        // semicolon that gets caught.
        Assert.Equal("Enterprise ERP queries cannot contain write operations.",
            await RefusalAsync(new EnterpriseReadQuery { TenantId = Tenant, SqlText = "\n select 1; drop table items" }));
        Assert.Equal("Enterprise agent only executes read-only queries.",
            await RefusalAsync(new EnterpriseReadQuery { TenantId = Tenant, SqlText = "SELECT 1", IsReadOnly = false }));
    }

    [Fact]
    public async Task Resolver_takes_the_tenant_entry_then_the_data_source_scheme_and_the_router_names_an_unknown_provider()
    {
        var executor = SqliteTenantExecutor(databasePath);
        EnterpriseReadQuery Query(string tenant, string dataSource) => new()
        {
            TenantId = tenant,
            MetricId = "hr/active-headcount",
            DataSource = dataSource,
            SqlText = "SELECT COUNT(*) FROM items",
            Parameters = new Dictionary<string, string> { ["server"] = databasePath, ["database"] = "ignored" }
        };

        // The tenant's entry wins over the SQL Server named by the query.
        var fromTenantEntry = await executor.ExecuteAsync(Query(Tenant.ToUpperInvariant(), "SQLSERVER://sql01.example/AdventureWorks2019"), CancellationToken.None);
        // Without an entry the scheme picks the provider, and the "server" parameter the file.
        var fromScheme = await executor.ExecuteAsync(Query("other_tenant", "sqlite://local/erp"), CancellationToken.None);
        // other_tenant has no entry, so the POSTGRES scheme decides, and the agent has no such
        // provider.
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(
            () => executor.ExecuteAsync(Query("other_tenant", "POSTGRES://db01/erp"), CancellationToken.None));
        var neither = await Assert.ThrowsAsync<InvalidOperationException>(
            () => executor.ExecuteAsync(Query("other_tenant", "sql01.example"), CancellationToken.None));
        // SQL Server does not run here: its executor gets as far as the connection attempt.
        var sqlServerExecutor = BuildAgent(null, ("Agent:AdventureWorksConnectionString", "Connect Timeout=1"))
            .GetRequiredService<IReadOnlyErpQueryExecutor>();
        // The configured string carries only Connect Timeout=1, one second, so the server comes
        // from the parameter and the expected SqlException arrives quickly.
        await Assert.ThrowsAsync<SqlException>(() => sqlServerExecutor.ExecuteAsync(
            Query("other_tenant", "SQLSERVER://sql01.example/AdventureWorks2019") with
            {
                Parameters = new Dictionary<string, string> { ["server"] = "tcp:127.0.0.1,9", ["database"] = "AdventureWorks2019" }
            },
            CancellationToken.None));
        // Without a connection string the server and database parameters alone make the
        // connection, and its pre-login packet asks the server for encryption.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system pick a free port, read back from LocalEndpoint below.
        listener.Start();
        // Started before the connection attempt so the listener is already accepting; it is
        // awaited only after the client has failed.
        var encryption = ReadPreloginEncryptionAsync(listener);
        await Assert.ThrowsAsync<SqlException>(() => BuildAgent().GetRequiredService<IReadOnlyErpQueryExecutor>().ExecuteAsync(
            Query("other_tenant", "SQLSERVER://sql01.example/AdventureWorks2019") with
            {
                Parameters = new Dictionary<string, string>
                {
                    ["server"] = $"tcp:127.0.0.1,{((IPEndPoint)listener.LocalEndpoint).Port}",
                    ["database"] = "AdventureWorks2019"
                }
            },
            CancellationToken.None));

        Assert.Equal(1, await encryption);
        // COUNT(*) over three items gives 3, and the name and status come from the built-in
        // hr/active-headcount metric; the upper-case tenant id still found the lower-case entry,
        // so the lookup ignores case.
        Assert.Equal((3m, "Active Headcount", "Critical"), (fromTenantEntry[0].Value, fromTenantEntry[0].DisplayName, fromTenantEntry[0].Status));
        Assert.Equal(3m, fromScheme[0].Value);
        Assert.Equal("Provider 'POSTGRES' is not supported by the agent. Supported providers: Sqlite, SqlServer.", unknown.Message);
        Assert.Contains("'other_tenant'", neither.Message);
    }

    /// <summary>
    /// Takes one connection, reads its TDS pre-login packet and returns the value of its ENCRYPTION
    /// option (0 off, 1 on), then closes the connection.
    /// </summary>
    private static async Task<byte> ReadPreloginEncryptionAsync(TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        // A TDS packet header is 8 bytes, and bytes 2 and 3 hold the whole packet's length, high
        // byte first.
        var header = new byte[8];
        await stream.ReadExactlyAsync(header);
        // The length counts the header too, so the payload is that length minus 8; for example, a
        // 55-byte packet leaves 47 bytes of options.
        var options = new byte[((header[2] << 8) | header[3]) - header.Length];
        await stream.ReadExactlyAsync(options);
        // Each option entry is 5 bytes (a token, then a two-byte offset and a two-byte length),
        // and the list ends at token 0xFF.
        for (var token = 0; options[token] != 0xFF; token += 5)
        {
            // Token 0x01 is ENCRYPTION; its offset, high byte first, counts from the start of the
            // payload, so bytes 00 1A read byte 26.
            if (options[token] == 0x01)
            {
                return options[(options[token + 1] << 8) | options[token + 2]];
            }
        }

        throw new InvalidDataException("The pre-login packet has no ENCRYPTION option.");
    }

    [Fact]
    public async Task Processor_answers_a_failed_query_with_its_error_and_reconnects_with_the_documented_delays()
    {
        var tunnel = new ScriptedTunnel();
        var clock = new RecordingTimeProvider();
        using var agent = BuildAgent(
            services => services.AddSingleton<IOutboundTunnelClient>(tunnel).AddSingleton<TimeProvider>(clock),
            ($"Agent:TenantConnections:{Tenant}:Provider", "Sqlite"),
            ($"Agent:TenantConnections:{Tenant}:ConnectionString", $"Data Source={databasePath}"));
        // Single also asserts that the agent registers exactly one hosted service.
        var processor = agent.GetServices<IHostedService>().Single();

        await processor.StartAsync(CancellationToken.None);
        // The eighth connect comes only after six refusals, one session and one reconnect; the
        // 30-second cap guards against a hang, since every wait passes at once.
        await tunnel.SecondSessionStarted.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await processor.StopAsync(CancellationToken.None);

        // Connects 1 to 6 fail, and the waits double from 2 s up to a 30 s cap: 2, 4, 8, 16, 30,
        // 30. Connect 7 succeeds, the third receive breaks the session, and the wait before
        // connect 8 starts again at 2.
        Assert.Equal([2, 4, 8, 16, 30, 30, 2], clock.Delays.Select(delay => delay.TotalSeconds));
        // The empty first receive sends nothing, so the one response is the refused DELETE's.
        var response = Assert.Single(tunnel.Sent);
        Assert.Equal((tunnel.Request.RequestId, Tenant, "agent-dev-local"), (response.RequestId, response.TenantId, response.AgentId));
        Assert.Equal("Enterprise ERP queries must begin with SELECT or WITH.", response.ErrorMessage);
        Assert.Empty(response.Metrics);
    }

    /// <summary>
    /// Refuses six connects, then hands out nothing, one refused query and a broken receive; the
    /// eighth connect marks the second session.
    /// </summary>
    private sealed class ScriptedTunnel : IOutboundTunnelClient
    {
        private int connects;
        private int receives;

        public AgentDataRequest Request { get; } = new()
        {
            TenantId = Tenant,
            Query = new EnterpriseReadQuery { TenantId = Tenant, SqlText = "DELETE FROM items" }
        };

        public ConcurrentQueue<AgentDataResponse> Sent { get; } = new();

        public TaskCompletionSource SecondSessionStarted { get; } = new();

        public async Task ConnectAsync(CancellationToken cancellationToken)
        {
            // Calls 1 to 6 throw, call 7 falls through and connects, and call 8 signals the test
            // and then waits until cancelled.
            switch (++connects)
            {
                case <= 6:
                    throw new HttpRequestException("Connection refused");
                case 8:
                    SecondSessionStarted.TrySetResult();
                    await Task.Delay(Timeout.Infinite, cancellationToken);
                    break;
            }
        }

        public Task<AgentDataRequest?> ReceiveRequestAsync(CancellationToken cancellationToken) => ++receives switch
        {
            1 => Task.FromResult<AgentDataRequest?>(null),
            2 => Task.FromResult<AgentDataRequest?>(Request),
            _ => throw new HttpRequestException("Connection reset")
        };

        public Task SendResponseAsync(AgentDataResponse response, CancellationToken cancellationToken)
        {
            Sent.Enqueue(response);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Records each delay asked for and lets it pass at once.
    /// </summary>
    private sealed class RecordingTimeProvider : TimeProvider
    {
        public ConcurrentQueue<TimeSpan> Delays { get; } = new();

        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
        {
            Delays.Enqueue(dueTime);
            // A zero due time on the system clock makes the timer fire at once, so a delay taken
            // through this provider ends almost immediately.
            return System.CreateTimer(callback, state, TimeSpan.Zero, period);
        }
    }
}
