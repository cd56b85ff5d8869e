// The control plane's plain stand-in, not the real server (which commands the agents and is not
// rebuilt here). It answers the HTTP contract of shared/control-plane-api.md on this machine: the
// agent tunnel, the operator calls that send a query to a tenant's agent, and the phone app's calls.
// Start: dotnet run --project stubs/ControlPlane -- --urls http://127.0.0.1:5080
using BelroRen.Stubs.ControlPlane;

await ControlPlaneApp.Build(args).RunAsync();
