/*
 * Shows one dashboard widget and lets the user ask about it by typed text, by tapping a suggested
 * question, or by speech, then redraws the widget with the metric the question service returns.
 * The Run button, the suggestion buttons and a completed speech recognition all lead into
 * SubmitQuestionAsync, which calls ResolveAsync, rebuilds the preview, sets the status text and
 * replaces the suggestion list. The two flags _isSubmitting and _isListening are the shared state,
 * and SetBusyState has to run after either one changes so the controls match them. Speech handlers
 * are attached only for a listening session, and CleanupSpeechSubscriptions removes them and
 * disposes that session's token source.
 */
using BelroRen.Mobile.Rendering;
using BelroRen.Mobile.Services;
using BelroRen.Shared.Metrics;
using CommunityToolkit.Maui.Media;
using System.Globalization;

namespace BelroRen.Mobile;

public sealed class WidgetQueryPage : ContentPage
{
    private readonly DashboardMetricDetailContext _context;
    private readonly DashboardLayoutRenderer _layoutRenderer;
    private readonly IWidgetQuestionService _widgetQuestionService;
    private readonly ISpeechToText _speechToText;
    private readonly ContentView _previewHost;
    private readonly VerticalStackLayout _suggestionsHost;
    private readonly Editor _questionEditor;
    private readonly Label _statusLabel;
    private readonly ActivityIndicator _activityIndicator;
    private readonly Button _runButton;
    private readonly Button _voiceButton;

    /// <summary>
    /// Holds the token for the current speech session only, with a 30-second timeout. It is null
    /// when no session is active.
    /// </summary>
    private CancellationTokenSource? _speechCancellationTokenSource;
    /// <summary>
    /// OnAppearing fires again whenever the user returns to the page, so this flag limits the
    /// initial load to the first appearance.
    /// </summary>
    private bool _isLoaded;
    /// <summary>
    /// Blocks overlapping ResolveAsync calls. A second request made during a submit is dropped, not
    /// queued.
    /// </summary>
    private bool _isSubmitting;
    private bool _isListening;

    public WidgetQueryPage(
        DashboardMetricDetailContext context,
        DashboardLayoutRenderer layoutRenderer,
        IWidgetQuestionService widgetQuestionService,
        ISpeechToText speechToText)
    {
        _context = context;
        _layoutRenderer = layoutRenderer;
        _widgetQuestionService = widgetQuestionService;
        _speechToText = speechToText;

        Title = $"Ask {context.Widget.Title}";
        BackgroundColor = Color.FromArgb("#F4FBFA");

        // At first the preview shows the widget as it arrived in the context. Each successful
        // submit replaces it.
        _previewHost = new ContentView
        {
            Content = _layoutRenderer.BuildWidget(context)
        };

        _statusLabel = new Label
        {
            Text = "Choose a suggested question or use voice to filter this widget.",
            FontSize = 13,
            TextColor = Color.FromArgb("#5C6F73")
        };

        _suggestionsHost = new VerticalStackLayout
        {
            Spacing = 10
        };

        _questionEditor = new Editor
        {
            AutoSize = EditorAutoSizeOption.TextChanges,
            Placeholder = "Ask about a visible row, month, or label from this widget.",
            MinimumHeightRequest = 96,
            BackgroundColor = Colors.White,
            TextColor = Color.FromArgb("#102A2E")
        };

        _runButton = new Button
        {
            Text = "Run question",
            BackgroundColor = Color.FromArgb("#0F766E"),
            TextColor = Colors.White
        };
        // Editor.Text can be null. SubmitQuestionAsync turns null into an empty string before
        // calling the service.
        _runButton.Clicked += async (_, _) => await SubmitQuestionAsync(_questionEditor.Text);

        _voiceButton = new Button
        {
            Text = "Use voice",
            BackgroundColor = Color.FromArgb("#DFF3F1"),
            TextColor = Color.FromArgb("#0F766E")
        };
        _voiceButton.Clicked += async (_, _) => await ToggleVoiceAsync();

        _activityIndicator = new ActivityIndicator
        {
            IsVisible = false,
            IsRunning = false,
            Color = Color.FromArgb("#0F766E")
        };

        // The voice button stays in grid column 0 by default. CreateRunButtonHost moves the run
        // button into column 1.
        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(20, 16, 20, 28),
                Spacing = 16,
                Children =
                {
                    CreateCard("Filtered widget", _previewHost),
                    CreateCard("Possible questions", _suggestionsHost),
                    CreateCard(
                        "Ask with text or voice",
                        new VerticalStackLayout
                        {
                            Spacing = 12,
                            Children =
                            {
                                _questionEditor,
                                new Grid
                                {
                                    ColumnDefinitions =
                                    {
                                        new ColumnDefinition(GridLength.Star),
                                        new ColumnDefinition(GridLength.Star)
                                    },
                                    ColumnSpacing = 12,
                                    Children =
                                    {
                                        _voiceButton,
                                        CreateRunButtonHost()
                                    }
                                },
                                _activityIndicator,
                                _statusLabel
                            }
                        })
                }
            }
        };
    }

    /// <summary>
    /// The override must be async void. SubmitQuestionAsync catches its own exceptions, so none
    /// escape here.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (_isLoaded)
        {
            return;
        }

        _isLoaded = true;

        var hasInitialQuestion = !string.IsNullOrWhiteSpace(_context.InitialQuestion);
        if (hasInitialQuestion)
        {
            _questionEditor.Text = _context.InitialQuestion;
        }

        // A submit runs even without an initial question, so the suggestions and status load on
        // entry. In that case runLabel is false, so the service's QuestionText does not fill an
        // editor the user never typed in.
        await SubmitQuestionAsync(_context.InitialQuestion ?? string.Empty, runLabel: hasInitialQuestion);
    }

    protected override async void OnDisappearing()
    {
        // Stopping first means a speech session does not continue after the page is left.
        await StopListeningAsync();
        base.OnDisappearing();
    }

    /// <summary>
    /// Sets the Grid.Column attached property and returns the same button, so it can sit inline in
    /// the grid's Children initializer.
    /// </summary>
    private View CreateRunButtonHost()
    {
        Grid.SetColumn(_runButton, 1);
        return _runButton;
    }

    private static Border CreateCard(string title, View content)
    {
        return new Border
        {
            BackgroundColor = Colors.White,
            Padding = 16,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 18 },
            Shadow = new Shadow
            {
                Offset = new Point(0, 8),
                Radius = 16,
                Opacity = 0.12f,
                Brush = Brush.Black
            },
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children =
                {
                    new Label
                    {
                        Text = title,
                        FontSize = 16,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = Color.FromArgb("#102A2E")
                    },
                    content
                }
            }
        };
    }

    private async Task SubmitQuestionAsync(string questionText, bool runLabel = true)
    {
        // The call returns at once if a submit is running. For example, a suggestion tapped during
        // a voice-triggered submit is ignored.
        if (_isSubmitting)
        {
            return;
        }

        try
        {
            _isSubmitting = true;
            SetBusyState();

            var result = await _widgetQuestionService.ResolveAsync(
                _context.DashboardRole,
                _context.Widget.Id,
                questionText ?? string.Empty);

            // With runLabel set, the editor shows the question text the service returns, which can
            // differ from what was typed.
            if (runLabel)
            {
                _questionEditor.Text = result.QuestionText;
            }

            // Keeps the original widget but takes both role and metric from the result. _context
            // itself is not updated, so later questions still send the original role.
            _previewHost.Content = _layoutRenderer.BuildWidget(new DashboardMetricDetailContext(
                result.DashboardRole,
                _context.Widget,
                result.Metric));

            _statusLabel.Text = result.ResolutionMessage;
            // Matched chooses the status colour: green for a matched question, orange-brown
            // otherwise.
            _statusLabel.TextColor = result.Matched
                ? Color.FromArgb("#0F766E")
                : Color.FromArgb("#9A3412");

            RenderSuggestions(result.Suggestions);
        }
        catch (Exception ex)
        {
            _statusLabel.Text = ex.Message;
            _statusLabel.TextColor = Colors.DarkRed;
        }
        finally
        {
            // Runs on success and on failure, so the controls are re-enabled even when
            // ResolveAsync throws.
            _isSubmitting = false;
            SetBusyState();
        }
    }

    private void RenderSuggestions(IReadOnlyList<WidgetQuestionSuggestion> suggestions)
    {
        // The old suggestion buttons are cleared on every call, so the list always matches the
        // latest result.
        _suggestionsHost.Children.Clear();

        // With an empty list, a single explanatory label takes the place of the buttons.
        if (suggestions.Count == 0)
        {
            _suggestionsHost.Children.Add(new Label
            {
                Text = "No generated questions are available for this widget yet.",
                FontSize = 13,
                TextColor = Color.FromArgb("#5C6F73")
            });
            return;
        }

        foreach (var suggestion in suggestions)
        {
            var button = new Button
            {
                Text = suggestion.Text,
                BackgroundColor = Color.FromArgb("#ECFDF5"),
                TextColor = Color.FromArgb("#065F46"),
                CornerRadius = 12,
                HorizontalOptions = LayoutOptions.Fill
            };

            // Each foreach iteration has its own suggestion variable, so each button submits its
            // own text. The editor is filled first so the user sees the question even if runLabel
            // later replaces it.
            button.Clicked += async (_, _) =>
            {
                _questionEditor.Text = suggestion.Text;
                await SubmitQuestionAsync(suggestion.Text, runLabel: true);
            };

            _suggestionsHost.Children.Add(new VerticalStackLayout
            {
                Spacing = 4,
                Children =
                {
                    new Label
                    {
                        Text = suggestion.Category,
                        FontSize = 11,
                        TextColor = Color.FromArgb("#5C6F73"),
                        TextTransform = TextTransform.Uppercase
                    },
                    button
                }
            });
        }
    }

    /// <summary>
    /// The same button starts and stops listening, depending on _isListening.
    /// </summary>
    private async Task ToggleVoiceAsync()
    {
        if (_isListening)
        {
            await StopListeningAsync();
            return;
        }

        try
        {
            // Any earlier token source is cancelled and disposed before it is replaced.
            _speechCancellationTokenSource?.Cancel();
            _speechCancellationTokenSource?.Dispose();
            // The 30-second token covers both the speech permission request and the listen call
            // below.
            _speechCancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var microphonePermission = await Microsoft.Maui.ApplicationModel.Permissions.RequestAsync<Microsoft.Maui.ApplicationModel.Permissions.Microphone>();
            var speechPermission = await _speechToText.RequestPermissions(_speechCancellationTokenSource.Token);

            // Listening needs both the platform microphone permission and the speech service's own
            // permission.
            if (microphonePermission != PermissionStatus.Granted || !speechPermission)
            {
                _statusLabel.Text = "Microphone permission is required for voice questions.";
                _statusLabel.TextColor = Colors.DarkRed;
                return;
            }

            // Handlers are attached only after both permissions succeed, so a denied request
            // leaves nothing subscribed.
            _speechToText.RecognitionResultUpdated += OnRecognitionResultUpdated;
            _speechToText.RecognitionResultCompleted += OnRecognitionResultCompleted;
            _isListening = true;
            SetBusyState();
            _statusLabel.Text = "Listening for your question...";
            _statusLabel.TextColor = Color.FromArgb("#0F766E");

            await _speechToText.StartListenAsync(new SpeechToTextOptions
            {
                Culture = CultureInfo.CurrentCulture,
                ShouldReportPartialResults = true
            }, _speechCancellationTokenSource.Token);
        }
        catch (Exception ex)
        {
            CleanupSpeechSubscriptions();
            _statusLabel.Text = ex.Message;
            _statusLabel.TextColor = Colors.DarkRed;
        }
    }

    private async Task StopListeningAsync()
    {
        // Without an active session there is nothing to stop, so calls from OnDisappearing or the
        // toggle do nothing.
        if (!_isListening)
        {
            return;
        }

        try
        {
            // Errors from stopping are swallowed. The finally block still resets the handlers,
            // token and flag.
            await _speechToText.StopListenAsync();
        }
        catch
        {
        }
        finally
        {
            CleanupSpeechSubscriptions();
        }
    }

    private void OnRecognitionResultUpdated(object? sender, SpeechToTextRecognitionResultUpdatedEventArgs args)
    {
        // Recognition events can arrive off the UI thread, so editor updates go through the main
        // thread. Each partial result overwrites the editor text.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _questionEditor.Text = args.RecognitionResult;
        });
    }

    private void OnRecognitionResultCompleted(object? sender, SpeechToTextRecognitionResultCompletedEventArgs args)
    {
        // Unsubscribes before the question is submitted, so a later session cannot deliver a
        // second completion into this one. The cleanup also resets the controls, so it runs on the
        // main thread, like the rest of the handler.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            CleanupSpeechSubscriptions();

            // A failed recognition shows the library's exception message if there is one, and a
            // fixed message otherwise.
            if (!args.RecognitionResult.IsSuccessful)
            {
                _statusLabel.Text = args.RecognitionResult.Exception?.Message ?? "Voice recognition did not complete successfully.";
                _statusLabel.TextColor = Colors.DarkRed;
                return;
            }

            _questionEditor.Text = args.RecognitionResult.Text;
            _statusLabel.Text = "Voice question recognized. Running the filter...";
            _statusLabel.TextColor = Color.FromArgb("#0F766E");
            // The task is discarded because the handler cannot await it. SubmitQuestionAsync
            // reports its own errors in the status label.
            _ = SubmitQuestionAsync(args.RecognitionResult.Text, runLabel: true);
        });
    }

    private void CleanupSpeechSubscriptions()
    {
        _speechToText.RecognitionResultUpdated -= OnRecognitionResultUpdated;
        _speechToText.RecognitionResultCompleted -= OnRecognitionResultCompleted;
        // The token is cancelled before disposal, and setting it to null lets ToggleVoiceAsync
        // create a new one later.
        _speechCancellationTokenSource?.Cancel();
        _speechCancellationTokenSource?.Dispose();
        _speechCancellationTokenSource = null;
        _isListening = false;
        SetBusyState();
    }

    private void SetBusyState()
    {
        // The indicator spins while either submitting or listening. Only submitting disables the
        // inputs, so the voice button stays usable during listening to act as Stop.
        var isBusy = _isSubmitting || _isListening;
        _activityIndicator.IsVisible = isBusy;
        _activityIndicator.IsRunning = isBusy;
        _runButton.IsEnabled = !_isSubmitting;
        _questionEditor.IsEnabled = !_isSubmitting;
        _voiceButton.IsEnabled = !_isSubmitting;
        _voiceButton.Text = _isListening ? "Stop voice" : "Use voice";
    }
}
