using BelroRen.Mobile;
using BelroRen.Stubs.ControlPlane;
using Microsoft.AspNetCore.Builder;
using Microsoft.Maui.Dispatching;

namespace BelroRen.Tests;

[CollectionDefinition(ControlPlaneHost.Collection, DisableParallelization = true)]
public sealed class ControlPlaneCollection
{
}

/// <summary>
/// A fresh control-plane stand-in on a loopback port, with the phone app pointed at it through
/// BELROREN_CONTROL_PLANE_URL; the tests that use it run one at a time.
/// </summary>
internal sealed class ControlPlaneHost : IAsyncDisposable
{
    public const string Collection = "control plane stand-in";

    private readonly WebApplication app;

    static ControlPlaneHost() => DispatcherProvider.SetCurrent(new InlineDispatcherProvider());

    private ControlPlaneHost(WebApplication app, string url)
    {
        this.app = app;
        Url = url;
    }

    public string Url { get; }

    public IServiceProvider Services => app.Services;

    public static async Task<ControlPlaneHost> StartAsync()
    {
        var app = ControlPlaneApp.Build(
            ["--urls", "http://127.0.0.1:0", "--contentRoot", AppContext.BaseDirectory, "--Logging:LogLevel:Default", "Warning"]);
        await app.StartAsync();
        var url = app.Urls.Single() + "/";
        Environment.SetEnvironmentVariable("BELROREN_CONTROL_PLANE_URL", url);
        return new ControlPlaneHost(app, url);
    }

    /// <summary>
    /// The phone app as MauiProgram builds it.
    /// </summary>
    public static IServiceProvider BuildMobileApp() => MauiProgram.CreateMauiApp().Services;

    /// <summary>
    /// Waits for the work that a command started to show.
    /// </summary>
    public static async Task UntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The condition did not come true in time.");
            await Task.Delay(10);
        }
    }

    public async ValueTask DisposeAsync()
    {
        Environment.SetEnvironmentVariable("BELROREN_CONTROL_PLANE_URL", null);
        await app.DisposeAsync();
    }

    /// <summary>
    /// Runs dispatched work at once, on the calling thread.
    /// </summary>
    private sealed class InlineDispatcherProvider : IDispatcherProvider, IDispatcher
    {
        public bool IsDispatchRequired => false;

        public IDispatcher? GetForCurrentThread() => this;

        public bool Dispatch(Action action)
        {
            action();
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action) => throw new NotSupportedException();

        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
    }
}
