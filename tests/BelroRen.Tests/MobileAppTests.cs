/*
 * Drives the phone app's DashboardViewModel end to end against a freshly started control-plane
 * host: sign-in, its refusals, password change and sign-out. Commands finish asynchronously, so
 * each step runs a command and then polls with ControlPlaneHost.UntilAsync until IsBusy clears or
 * a status text changes. The collection attribute stops these tests from running in parallel,
 * because each one sets the process-wide control-plane URL.
 */
using BelroRen.Mobile;
using BelroRen.Mobile.Services;
using BelroRen.Mobile.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace BelroRen.Tests;

[Collection(ControlPlaneHost.Collection)]
public sealed class MobileAppTests
{
    /// <summary>
    /// The plant-manager account the host accepts; each test starts a fresh host, so the password
    /// change in one test does not affect the others.
    /// </summary>
    private const string UserName = "plant.manager";
    private const string Password = "Plant-2026";

    /// <summary>
    /// Setting the fields and executing the command only starts the sign-in; waiting for IsBusy to
    /// turn false is what lets the following asserts see its outcome.
    /// </summary>
    private static async Task SignInAsync(DashboardViewModel viewModel, string userName, string password)
    {
        viewModel.SignInUserName = userName;
        viewModel.SignInPassword = password;
        viewModel.SignInCommand.Execute(null);
        await ControlPlaneHost.UntilAsync(() => !viewModel.IsBusy);
    }

    [Fact]
    public async Task Sign_in_loads_the_dashboard_into_the_main_page()
    {
        await using var controlPlane = await ControlPlaneHost.StartAsync();
        var services = ControlPlaneHost.BuildMobileApp();
        // Creating the window through IApplication and then raising Created and Activated walks
        // through the same start-up as the platform, so the main page and its view model exist as
        // they would on a device.
        var window = services.GetRequiredService<IApplication>().CreateWindow(new ActivationState(new MauiContext(services)));
        window.Created();
        window.Activated();
        var mainPage = (MainPage)((NavigationPage)((Window)window).Page!).CurrentPage;
        var viewModel = (DashboardViewModel)mainPage.BindingContext;
        // The view model can still be busy right after activation, so the test waits before
        // checking that the sign-in form is shown.
        await ControlPlaneHost.UntilAsync(() => !viewModel.IsBusy);
        Assert.True(viewModel.ShowSignIn);

        await SignInAsync(viewModel, UserName, Password);

        Assert.Equal(("Dana Plant", "mfg_client_091", "PlantManager"), (viewModel.SignedInDisplayName, viewModel.TenantId, viewModel.DashboardRole));
        // The agent status line combines the agent id, its connection state and its latency as the
        // host reports them.
        Assert.Equal("Agent agent-mfg_client_091 Connected, 184 ms", viewModel.AgentStatus);
        Assert.StartsWith("Last refresh ", viewModel.LastRefreshDisplay);
        // The plant manager signed in here is not expected to have the talk-to-database feature.
        Assert.False(viewModel.IsTalkToDatabaseAvailable);
        // After sign-in, DashboardHost holds a grid with one child per widget, eight for this
        // role.
        var dashboard = Assert.IsType<Grid>(mainPage.FindByName<ContentView>("DashboardHost").Content);
        Assert.Equal(8, dashboard.Children.Count);
    }

    [Fact]
    public async Task Sign_in_shows_the_server_refusal_and_asks_for_blank_fields_without_a_call()
    {
        await using var controlPlane = await ControlPlaneHost.StartAsync();
        var viewModel = ControlPlaneHost.BuildMobileApp().GetRequiredService<DashboardViewModel>();

        // A wrong password reaches the server, and the server's refusal message is shown as it was
        // sent.
        await SignInAsync(viewModel, UserName, "wrong");
        Assert.Equal("The user name or password is incorrect.", viewModel.AuthenticationStatus);

        // The host is disposed first, so a sent request would fail to connect; getting the prompt
        // text instead shows that blank fields are caught before any call.
        await controlPlane.DisposeAsync();
        await SignInAsync(viewModel, UserName, " ");
        Assert.Equal("Enter your user name and password.", viewModel.AuthenticationStatus);
        Assert.True(viewModel.ShowSignIn);
    }

    [Fact]
    public async Task Change_password_shows_the_server_refusal_of_a_mismatch_and_the_new_password_signs_in()
    {
        await using var controlPlane = await ControlPlaneHost.StartAsync();
        var viewModel = ControlPlaneHost.BuildMobileApp().GetRequiredService<DashboardViewModel>();
        await SignInAsync(viewModel, UserName, Password);

        // Each attempt fills all three password fields again and then waits until the status moves
        // past the in-progress text.
        async Task ChangeAsync(string confirmation)
        {
            viewModel.CurrentPassword = Password;
            viewModel.NewPassword = "Plant-2027";
            viewModel.ConfirmNewPassword = confirmation;
            viewModel.ChangePasswordCommand.Execute(null);
            await ControlPlaneHost.UntilAsync(() => viewModel.PasswordChangeStatus != "Changing password...");
        }

        // A mismatched confirmation is sent and comes back with the server's refusal, not with a
        // check made inside the app.
        await ChangeAsync("Plant-2028");
        Assert.Equal("The new password and its confirmation differ.", viewModel.PasswordChangeStatus);
        await ChangeAsync("Plant-2027");
        Assert.Equal("Password changed.", viewModel.PasswordChangeStatus);

        // Signing out and back in with the new password checks that the change took effect on the
        // host.
        viewModel.SignOutCommand.Execute(null);
        await SignInAsync(viewModel, UserName, "Plant-2027");
        Assert.True(viewModel.HasSignedInUser);
    }

    [Fact]
    public async Task Sign_out_forgets_the_user_and_the_dashboard()
    {
        await using var controlPlane = await ControlPlaneHost.StartAsync();
        var services = ControlPlaneHost.BuildMobileApp();
        var viewModel = services.GetRequiredService<DashboardViewModel>();
        await SignInAsync(viewModel, UserName, Password);
        Assert.NotNull(viewModel.CurrentBundle);

        // Sign-out also finishes asynchronously, so the wait is on the sign-in form coming back.
        viewModel.SignOutCommand.Execute(null);
        await ControlPlaneHost.UntilAsync(() => viewModel.ShowSignIn);

        Assert.Null(viewModel.CurrentBundle);
        // Besides clearing the view model, sign-out clears the signed-in user service, and a
        // service that needs a user then throws UnauthorizedAccessException.
        Assert.Null(await services.GetRequiredService<ISignedInUserService>().GetCurrentUserAsync());
        await Assert.ThrowsAsync<UnauthorizedAccessException>(
            () => services.GetRequiredService<ITalkToDatabaseService>().HasAllocatedSourcesAsync("PlantManager"));
    }
}
