/*
 * Drives MainPage through bindings: commands call the user, dashboard and talk-to-database
 * services, and each state change raises PropertyChanged. Sign-in and refresh both run LoadAsync,
 * which reads the user first and then either clears the dashboard or fetches the bundle and the
 * sources check. Computed properties such as HasSignedInUser have no setters, so SetSignedInUser
 * and the DashboardEmptyStateMessage setter raise their changes by hand.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using BelroRen.Mobile.Rendering;
using BelroRen.Mobile.Services;
using BelroRen.Shared.Metrics;

namespace BelroRen.Mobile.ViewModels;

/// <summary>
/// MainPage's state: the sign-in panel while signed out; the user, the dashboard bundle, the agent
/// status and the password change while signed in. A command's failure lands in its status text.
/// </summary>
public sealed class DashboardViewModel : INotifyPropertyChanged
{
    private readonly ISignedInUserService signedInUserService;
    private readonly IMobileDashboardDataService dashboardDataService;
    private readonly ITalkToDatabaseService talkToDatabaseService;

    /// <summary>
    /// Raised only by LoadAsync and SignInAsync; password change and sign-out never set it.
    /// </summary>
    private bool isBusy;
    private MobileSignedInUser? signedInUser;
    private DashboardBundle? currentBundle;
    private string agentStatus = string.Empty;
    private string lastRefreshDisplay = string.Empty;
    private bool isTalkToDatabaseAvailable;
    private bool isTalkToDatabaseLandingRequested;
    private string signInUserName = string.Empty;
    private string signInPassword = string.Empty;
    private string authenticationStatus = string.Empty;
    private bool isPasswordChangeVisible;
    private string currentPassword = string.Empty;
    private string newPassword = string.Empty;
    private string confirmNewPassword = string.Empty;
    private string passwordChangeStatus = string.Empty;
    /// <summary>
    /// Holds both the no-widgets message and any refresh error text that RefreshAsync writes here.
    /// </summary>
    private string dashboardEmptyStateMessage = string.Empty;

    public DashboardViewModel(
        ISignedInUserService signedInUserService,
        IMobileDashboardDataService dashboardDataService,
        ITalkToDatabaseService talkToDatabaseService)
    {
        this.signedInUserService = signedInUserService;
        this.dashboardDataService = dashboardDataService;
        this.talkToDatabaseService = talkToDatabaseService;
        // SignInAsync, RefreshAsync and ChangePasswordAsync catch their own failures and turn them
        // into status text.
        SignInCommand = new Command(async () => await SignInAsync());
        RefreshCommand = new Command(async () => await RefreshAsync());
        TogglePasswordChangeCommand = new Command(() => IsPasswordChangeVisible = !IsPasswordChangeVisible);
        ChangePasswordCommand = new Command(async () => await ChangePasswordAsync());
        SignOutCommand = new Command(async () => await SignOutAsync());
        OpenTalkToDatabaseCommand = new Command(OpenTalkToDatabase);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ICommand SignInCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand TogglePasswordChangeCommand { get; }
    public ICommand ChangePasswordCommand { get; }
    public ICommand SignOutCommand { get; }
    public ICommand OpenTalkToDatabaseCommand { get; }

    public bool IsBusy { get => isBusy; private set => Set(ref isBusy, value); }

    /// <summary>
    /// These read straight from signedInUser and have no setters, so only SetSignedInUser announces
    /// their changes.
    /// </summary>
    public bool HasSignedInUser => signedInUser is not null;
    public bool ShowSignIn => signedInUser is null;
    public string SignedInDisplayName => signedInUser?.DisplayName ?? string.Empty;
    public string SignedInUserName => signedInUser?.UserName ?? string.Empty;
    public string TenantId => signedInUser?.TenantId ?? string.Empty;
    public string DashboardRole => signedInUser?.DashboardRole ?? string.Empty;

    public DashboardBundle? CurrentBundle { get => currentBundle; private set => Set(ref currentBundle, value); }
    public string AgentStatus { get => agentStatus; private set => Set(ref agentStatus, value); }
    public string LastRefreshDisplay { get => lastRefreshDisplay; private set => Set(ref lastRefreshDisplay, value); }
    public bool IsTalkToDatabaseAvailable { get => isTalkToDatabaseAvailable; private set => Set(ref isTalkToDatabaseAvailable, value); }
    public bool IsTalkToDatabaseLandingRequested { get => isTalkToDatabaseLandingRequested; private set => Set(ref isTalkToDatabaseLandingRequested, value); }

    public string SignInUserName { get => signInUserName; set => Set(ref signInUserName, value); }
    public string SignInPassword { get => signInPassword; set => Set(ref signInPassword, value); }
    public string AuthenticationStatus { get => authenticationStatus; private set => Set(ref authenticationStatus, value); }

    public bool IsPasswordChangeVisible { get => isPasswordChangeVisible; private set => Set(ref isPasswordChangeVisible, value); }
    public string CurrentPassword { get => currentPassword; set => Set(ref currentPassword, value); }
    public string NewPassword { get => newPassword; set => Set(ref newPassword, value); }
    public string ConfirmNewPassword { get => confirmNewPassword; set => Set(ref confirmNewPassword, value); }
    public string PasswordChangeStatus { get => passwordChangeStatus; private set => Set(ref passwordChangeStatus, value); }

    /// <summary>
    /// True only while signed in with a message set, such as a role with no widgets or a refresh
    /// error.
    /// </summary>
    public bool ShowSignedInEmptyState => HasSignedInUser && !string.IsNullOrEmpty(dashboardEmptyStateMessage);
    public string DashboardEmptyStateMessage
    {
        get => dashboardEmptyStateMessage;
        private set
        {
            Set(ref dashboardEmptyStateMessage, value);
            // This is raised even when Set found the value unchanged, because Set's early return
            // does not skip this line.
            OnPropertyChanged(nameof(ShowSignedInEmptyState));
        }
    }

    /// <summary>
    /// Signed out: the sign-in panel and no bundle. Signed in: the user, the dashboard bundle, the
    /// agent status and whether Talk to database is offered. A failure is left to the caller.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // The user is set first, so the sign-in panel switches even if the dashboard fetch
            // then fails.
            SetSignedInUser(await signedInUserService.GetCurrentUserAsync());
            if (signedInUser is null)
            {
                ClearDashboard();
                return;
            }

            var bundle = await dashboardDataService.GetDashboardBundleAsync();
            var heartbeat = bundle.AgentHeartbeat;
            // For example, AgentId agent-1, Status Online and latency 42 give "Agent agent-1
            // Online, 42 ms".
            AgentStatus = $"Agent {heartbeat.AgentId} {heartbeat.Status}, {heartbeat.LatencyMilliseconds} ms";
            // The time is the phone's local clock at load, not a value from the bundle.
            LastRefreshDisplay = $"Last refresh {DashboardMetricDisplayFormatter.FormatTimestamp(DateTimeOffset.Now)}";
            // If this throws, AgentStatus and LastRefreshDisplay already show the new values while
            // CurrentBundle keeps the old bundle, and the exception goes to the caller.
            IsTalkToDatabaseAvailable = await talkToDatabaseService.HasAllocatedSourcesAsync(signedInUser.DashboardRole);
            // For example, a Finance role with zero widgets gives "No widgets are defined for the
            // Finance role."; any widget clears the message.
            DashboardEmptyStateMessage = bundle.Dashboard.LayoutGrid.Widgets.Count == 0
                ? $"No widgets are defined for the {signedInUser.DashboardRole} role."
                : string.Empty;
            // Set last, so a listener on CurrentBundle sees status, availability and empty-state
            // values already updated.
            CurrentBundle = bundle;
        }
        finally
        {
            // Runs on failure too, so this method never leaves the flag raised.
            IsBusy = false;
        }
    }

    private async Task SignInAsync()
    {
        if (string.IsNullOrWhiteSpace(SignInUserName) || string.IsNullOrWhiteSpace(SignInPassword))
        {
            AuthenticationStatus = "Enter your user name and password.";
            return;
        }

        try
        {
            // LoadAsync lowers IsBusy in its own finally, so the flag drops as soon as loading
            // ends.
            IsBusy = true;
            AuthenticationStatus = "Signing in...";
            // Only the user name is trimmed; the password is sent as typed.
            await signedInUserService.SignInAsync(SignInUserName.Trim(), SignInPassword);
            // Cleared once the service accepts the sign-in and before loading, so a rejected
            // sign-in leaves the password in place.
            SignInPassword = string.Empty;
            AuthenticationStatus = string.Empty;
            await LoadAsync();
        }
        catch (Exception exception)
        {
            // Catches a rejected sign-in and also a LoadAsync failure after a successful one; in
            // the second case the user is already set.
            AuthenticationStatus = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RefreshAsync()
    {
        try
        {
            await LoadAsync();
        }
        catch (Exception exception)
        {
            // Refresh errors reuse the empty-state message, which ShowSignedInEmptyState shows
            // only while a user is signed in.
            DashboardEmptyStateMessage = exception.Message;
        }
    }

    private async Task ChangePasswordAsync()
    {
        try
        {
            PasswordChangeStatus = "Changing password...";
            await signedInUserService.ChangePasswordAsync(CurrentPassword, NewPassword, ConfirmNewPassword);
            // Assigned right to left, with each setter raising its own change. This line is
            // reached only on success, so a failed change keeps the typed values.
            CurrentPassword = NewPassword = ConfirmNewPassword = string.Empty;
            PasswordChangeStatus = "Password changed.";
        }
        catch (Exception exception)
        {
            PasswordChangeStatus = exception.Message;
        }
    }

    private async Task SignOutAsync()
    {
        // The service forgets the user first, and the local fields and panels are reset
        // afterwards.
        await signedInUserService.SignOutAsync();
        SetSignedInUser(null);
        IsPasswordChangeVisible = false;
        PasswordChangeStatus = string.Empty;
        AuthenticationStatus = string.Empty;
        ClearDashboard();
    }

    private void OpenTalkToDatabase()
    {
        // MainPage pushes the page while the flag is raised; lowering it again lets the next tap
        // raise it anew.
        IsTalkToDatabaseLandingRequested = true;
        IsTalkToDatabaseLandingRequested = false;
    }

    /// <summary>
    /// Leaves the user, the sign-in fields and the landing flag as they are.
    /// </summary>
    private void ClearDashboard()
    {
        CurrentBundle = null;
        // Assigned right to left; the DashboardEmptyStateMessage setter also raises
        // ShowSignedInEmptyState.
        AgentStatus = LastRefreshDisplay = DashboardEmptyStateMessage = string.Empty;
        IsTalkToDatabaseAvailable = false;
    }

    private void SetSignedInUser(MobileSignedInUser? user)
    {
        signedInUser = user;
        // Every property derived from signedInUser, plus ShowSignedInEmptyState, which depends on
        // HasSignedInUser.
        foreach (var name in new[] { nameof(HasSignedInUser), nameof(ShowSignIn), nameof(SignedInDisplayName), nameof(SignedInUserName), nameof(TenantId), nameof(DashboardRole), nameof(ShowSignedInEmptyState) })
        {
            OnPropertyChanged(name);
        }
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Unchanged values raise nothing. CurrentBundle is a record, so a bundle with equal member
        // values and the same list instances counts as unchanged.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        OnPropertyChanged(propertyName);
    }

    private void OnPropertyChanged(string? propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
