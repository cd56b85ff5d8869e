/*
 * Tests the phone app's question services against the control-plane host: widget questions that
 * narrow a widget to matching rows, refusals before and after sign-in, and database questions
 * answered by a real agent reading a temporary SQLite file. Each test builds a new app and signs
 * it in with SignedInAppAsync only after the host has started and set its URL, and it disposes the
 * host when it ends.
 */
using BelroRen.Mobile.Services;
using BelroRen.Stubs.ControlPlane;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BelroRen.Tests;

[Collection(ControlPlaneHost.Collection)]
public sealed class QuestionTests
{
    /// <summary>
    /// Signs in through ISignedInUserService directly, skipping the view model, with the same
    /// plant-manager account that MobileAppTests uses.
    /// </summary>
    private static async Task<IServiceProvider> SignedInAppAsync()
    {
        var services = ControlPlaneHost.BuildMobileApp();
        await services.GetRequiredService<ISignedInUserService>().SignInAsync("plant.manager", "Plant-2026");
        return services;
    }

    [Fact]
    public async Task Widget_question_that_names_a_row_label_comes_back_with_only_that_row()
    {
        await using var controlPlane = await ControlPlaneHost.StartAsync();
        var questions = (await SignedInAppAsync()).GetRequiredService<IWidgetQuestionService>();

        // The question is written in lower case; the match is expected to ignore case and return
        // the row label with its stored casing.
        var answer = await questions.ResolveAsync("PlantManager", "widget_stockouts", "show item chain lock / assembly");

        Assert.True(answer.Matched);
        // Only the matching row remains in SummaryRows, so Single also proves that the filter
        // dropped every other row.
        Assert.Equal("Chain Lock / Assembly", Assert.Single(answer.Metric.SummaryRows).Label);
        // The suggestions repeat the matched label with its stored casing, and the item suggestion
        // is expected at index 4.
        Assert.Equal("Show item Chain Lock / Assembly", answer.Suggestions[4].Text);
    }

    [Fact]
    public async Task Widget_question_needs_a_sign_in_before_anything_is_sent_and_surfaces_the_server_detail()
    {
        // No stand-in runs yet: a request that was sent would fail to connect.
        var signedOut = ControlPlaneHost.BuildMobileApp().GetRequiredService<IWidgetQuestionService>();
        // With no signed-in user the service throws UnauthorizedAccessException before any
        // request; had a request gone out, it would have failed to connect instead.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => signedOut.ResolveAsync("PlantManager", "widget_stockouts", "Show item Chain Lock"));

        await using var controlPlane = await ControlPlaneHost.StartAsync();
        var questions = (await SignedInAppAsync()).GetRequiredService<IWidgetQuestionService>();
        // A widget that is not on the CFO layout gives InvalidOperationException, and its message
        // carries the server's detail.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => questions.ResolveAsync("CFO", "widget_stockouts", string.Empty));
        Assert.Equal("Widget 'widget_stockouts' is not on the CFO dashboard.", missing.Message);
    }

    [Fact]
    public async Task Talk_to_database_returns_the_agents_rows_and_its_refusal()
    {
        await using var controlPlane = await ControlPlaneHost.StartAsync();
        // A unique file name for each run keeps this database apart from any other run or leftover
        // file.
        var databasePath = Path.Combine(Path.GetTempPath(), $"belroren-talk-{Guid.NewGuid():N}.db");
        // The setup connection is closed before the agent starts, so from then on only the agent
        // reads the file.
        await using (var connection = new SqliteConnection($"Data Source={databasePath}"))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE items (name TEXT, qty INTEGER); INSERT INTO items VALUES ('Chain Lock', 3), ('Road Frame', 12);";
            await command.ExecuteNonQueryAsync();
        }

        // Points the agent at this host's URL and maps this tenant to the Sqlite provider with the
        // temporary file as its connection string.
        await using var agent = AgentTests.BuildAgent(null,
            ("Agent:ControlPlaneUrl", controlPlane.Url),
            ("Agent:TenantConnections:mfg_client_091:Provider", "Sqlite"),
            ("Agent:TenantConnections:mfg_client_091:ConnectionString", $"Data Source={databasePath}"));
        // Single expects exactly one hosted service in the agent and throws if there is none or
        // more than one.
        var processor = agent.GetServices<IHostedService>().Single();
        await processor.StartAsync(CancellationToken.None);
        try
        {
            // Questions are only asked once the host's tunnel has registered an agent for this
            // tenant, because the query needs an agent to run it.
            await ControlPlaneHost.UntilAsync(() => controlPlane.Services.GetRequiredService<AgentTunnel>().HasAgent("mfg_client_091"));
            var talk = (await SignedInAppAsync()).GetRequiredService<ITalkToDatabaseService>();
            Assert.True(await talk.HasAllocatedSourcesAsync("PlantManager"));

            // The columns are aliased to Label and Value so the rows fit the answer's row shape,
            // and ORDER BY qty fixes the order asserted below.
            var answer = await talk.AskAsync("PlantManager", "SELECT name AS Label, qty AS Value FROM items ORDER BY qty");
            // Plain words are refused; the message says that queries must begin with SELECT or
            // WITH.
            var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => talk.AskAsync("PlantManager", "which items are low?"));

            Assert.Equal("2 rows", answer.Answer);
            Assert.Equal(["Chain Lock: 3", "Road Frame: 12"], answer.Rows.Select(row => $"{row.Label}: {row.Value}"));
            Assert.Equal("Enterprise ERP queries must begin with SELECT or WITH.", refusal.Message);
        }
        finally
        {
            await processor.StopAsync(CancellationToken.None);
            // Pooled SQLite connections can keep the file open, so the pools are cleared before
            // the file is deleted.
            SqliteConnection.ClearAllPools();
            File.Delete(databasePath);
        }
    }
}
