/*
 * Loads dashboard data through the view model, rebuilds the layout in DashboardHost whenever
 * CurrentBundle changes, and pushes the talk, metric-detail or widget-query page on request. The
 * page subscribes to the view model's PropertyChanged on appearing and unsubscribes on
 * disappearing, so bundle changes while the page is hidden are not rendered. The renderer gets
 * OpenMetricDetailAsync and OpenWidgetQueryAsync as callbacks. Each navigation method has its own
 * flag against double navigation. Load and render failures replace the host content with a
 * two-label error view.
 */
using System.ComponentModel;
using BelroRen.Application;
using BelroRen.Mobile.Rendering;
using BelroRen.Mobile.Services;
using BelroRen.Mobile.ViewModels;
using CommunityToolkit.Maui.Media;
using Microsoft.Extensions.DependencyInjection;

namespace BelroRen.Mobile;

public partial class MainPage : ContentPage
{
    private readonly DashboardViewModel _viewModel;
    private readonly DashboardLayoutRenderer _layoutRenderer;
    private readonly IWidgetQuestionService _widgetQuestionService;
    private readonly ISpeechToText _speechToText;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Stops OnAppearing from attaching the handler again each time the page reappears.
    /// </summary>
    private bool _isSubscribed;
    /// <summary>
    /// Each navigation flag is true only while its PushAsync is awaited, so a second tap during
    /// that await is ignored.
    /// </summary>
    private bool _isNavigatingToDetail;
    private bool _isNavigatingToQuery;
    private bool _isNavigatingToTalk;

    public MainPage(
        DashboardViewModel viewModel,
        DashboardLayoutRenderer layoutRenderer,
        IWidgetQuestionService widgetQuestionService,
        ISpeechToText speechToText,
        IServiceProvider serviceProvider)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _layoutRenderer = layoutRenderer;
        _widgetQuestionService = widgetQuestionService;
        _speechToText = speechToText;
        _serviceProvider = serviceProvider;
        BindingContext = viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (!_isSubscribed)
        {
            _viewModel.PropertyChanged += ViewModelOnPropertyChanged;
            _isSubscribed = true;
        }

        // Loads on first appearance when no bundle exists yet, and reloads on every return while a
        // user is signed in; otherwise the existing bundle is kept.
        if (_viewModel.CurrentBundle is null || _viewModel.HasSignedInUser)
        {
            try
            {
                // ConfigureAwait(true) resumes on the UI context, which the catch block needs to
                // set DashboardHost.Content.
                await _viewModel.LoadAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // OnAppearing is async void, so no caller would see an exception; catching it
                // shows the message in the page instead.
                DashboardHost.Content = CreateErrorView("Unable to load the dashboard.", ex.Message);
            }

        }
    }

    private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only when the flag becomes true; a change back to false fails the CurrentBundle
        // name check below and is ignored.
        if (e.PropertyName == nameof(DashboardViewModel.IsTalkToDatabaseLandingRequested) &&
            _viewModel.IsTalkToDatabaseLandingRequested)
        {
            // The result is discarded because a PropertyChanged handler returns void and cannot
            // await.
            _ = OpenTalkToDatabaseAsync();
            return;
        }

        if (e.PropertyName != nameof(DashboardViewModel.CurrentBundle))
        {
            return;
        }

        if (_viewModel.CurrentBundle is null)
        {
            // A null bundle clears the host rather than leaving the previous layout on screen.
            DashboardHost.Content = null;
            return;
        }

        try
        {
            // The widgets that Build creates open pages only through these two callbacks.
            DashboardHost.Content = _layoutRenderer.Build(
                _viewModel.CurrentBundle,
                OpenMetricDetailAsync,
                OpenWidgetQueryAsync);
        }
        catch (Exception ex)
        {
            DashboardHost.Content = CreateErrorView(
                "Dashboard data loaded, but the mobile layout could not be rendered.",
                ex.Message);
        }
    }

    private async Task OpenTalkToDatabaseAsync()
    {
        if (_isNavigatingToTalk)
        {
            return;
        }

        try
        {
            _isNavigatingToTalk = true;
            // The page is fetched from the container on each request, so whether it is a fresh
            // instance depends on its registration.
            var landingPage = _serviceProvider.GetRequiredService<TalkToDatabasePage>();
            await Navigation.PushAsync(landingPage);
        }
        finally
        {
            // Resetting in finally means a PushAsync that throws does not block later navigation.
            _isNavigatingToTalk = false;
        }
    }

    private async Task OpenMetricDetailAsync(DashboardMetricDetailContext context)
    {
        if (_isNavigatingToDetail)
        {
            return;
        }

        try
        {
            _isNavigatingToDetail = true;
            var detailPage = new MetricDetailPage(context);
            await Navigation.PushAsync(detailPage);
        }
        finally
        {
            _isNavigatingToDetail = false;
        }
    }

    private async Task OpenWidgetQueryAsync(DashboardMetricDetailContext context)
    {
        if (_isNavigatingToQuery)
        {
            return;
        }

        try
        {
            _isNavigatingToQuery = true;
            // The query page gets the same renderer, question service and speech-to-text instance
            // as this page.
            var queryPage = new WidgetQueryPage(
                context,
                _layoutRenderer,
                _widgetQuestionService,
                _speechToText);
            await Navigation.PushAsync(queryPage);
        }
        finally
        {
            _isNavigatingToQuery = false;
        }
    }

    private static View CreateErrorView(string title, string detail)
    {
        return new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                new Label
                {
                    Text = title,
                    FontSize = 18,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Colors.DarkRed
                },
                new Label
                {
                    Text = detail,
                    FontSize = 14,
                    TextColor = Colors.DarkSlateGray
                }
            }
        };
    }

    protected override void OnDisappearing()
    {
        if (_isSubscribed)
        {
            // After this, the view model no longer calls this handler while the page is hidden.
            _viewModel.PropertyChanged -= ViewModelOnPropertyChanged;
            _isSubscribed = false;
        }

        base.OnDisappearing();
    }
}
