/*
 * A page where a signed-in user types or dictates a question. The question goes to the database
 * question service along with the user's dashboard role, and the page shows the reply with up to
 * twelve label/value rows. OnAppearing loads the current user and stores the role. While the role
 * is empty, SetBusyState keeps the editor and both buttons disabled. Voice input streams partial
 * text into the editor and submits the final text when recognition succeeds. The flags
 * _isSubmitting and _isListening drive SetBusyState, and every voice session ends through
 * CleanupSpeechSubscriptions.
 */
using System.Globalization;
using BelroRen.Mobile.Services;
using CommunityToolkit.Maui.Media;

namespace BelroRen.Mobile;

public sealed class TalkToDatabasePage : ContentPage
{
    private readonly ITalkToDatabaseService _talkToDatabaseService;
    private readonly ISignedInUserService _signedInUserService;
    private readonly ISpeechToText _speechToText;
    private readonly Editor _questionEditor;
    private readonly Label _contextLabel;
    private readonly Label _statusLabel;
    private readonly VerticalStackLayout _answerHost;
    private readonly ActivityIndicator _activityIndicator;
    private readonly Button _askButton;
    private readonly Button _voiceButton;
    /// <summary>
    /// Stays empty until OnAppearing finds a signed-in user. SetBusyState reads an empty or
    /// whitespace value as "not signed in", and the same value is passed to AskAsync with each
    /// question.
    /// </summary>
    private string _dashboardRole = string.Empty;
    /// <summary>
    /// Blocks overlapping submissions. While it is true, the editor and both buttons are disabled.
    /// </summary>
    private bool _isSubmitting;
    /// <summary>
    /// Set only after permissions are granted and handlers are attached, and cleared only by
    /// CleanupSpeechSubscriptions. It decides the voice button's text and whether
    /// StopListeningAsync does anything.
    /// </summary>
    private bool _isListening;
    /// <summary>
    /// Null when no voice attempt is pending. Each attempt gets a fresh source that cancels itself
    /// after 30 seconds.
    /// </summary>
    private CancellationTokenSource? _speechCancellationTokenSource;

    /// <summary>
    /// Builds the whole control tree. SetBusyState is not called here, so the controls keep their
    /// default enabled state until OnAppearing runs it.
    /// </summary>
    public TalkToDatabasePage(ITalkToDatabaseService talkToDatabaseService, ISignedInUserService signedInUserService, ISpeechToText speechToText)
    {
        _talkToDatabaseService = talkToDatabaseService;
        _signedInUserService = signedInUserService;
        _speechToText = speechToText;

        Title = "Talk to database";
        BackgroundColor = Color.FromArgb("#F4FBFA");

        _contextLabel = new Label
        {
            Text = "Sign in to ask questions against your allocated database sources.",
            FontSize = 13,
            TextColor = Color.FromArgb("#5C6F73")
        };

        _questionEditor = new Editor
        {
            Placeholder = "Ask about your database, for example top customers, overdue invoices, stock levels, or monthly sales.",
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 120,
            BackgroundColor = Colors.White,
            TextColor = Color.FromArgb("#102A2E")
        };

        _askButton = new Button
        {
            Text = "Ask Vanna",
            BackgroundColor = Color.FromArgb("#0F766E"),
            TextColor = Colors.White
        };
        // Reads the editor text at click time. A null or blank value is ignored by
        // SubmitQuestionAsync.
        _askButton.Clicked += async (_, _) => await SubmitQuestionAsync(_questionEditor.Text);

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

        _statusLabel = new Label
        {
            Text = "Ask with text or voice.",
            FontSize = 13,
            TextColor = Color.FromArgb("#5C6F73")
        };

        _answerHost = new VerticalStackLayout
        {
            Spacing = 10
        };

        // Three cards are stacked inside a scroll view: sign-in context, question input with
        // controls, and the answer area.
        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(20, 16, 20, 28),
                Spacing = 16,
                Children =
                {
                    CreateCard("Talk to database", new VerticalStackLayout
                    {
                        Spacing = 10,
                        Children =
                        {
                            _contextLabel
                        }
                    }),
                    CreateCard("Question", new VerticalStackLayout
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
                                    CreateAskButtonHost()
                                }
                            },
                            _activityIndicator,
                            _statusLabel
                        }
                    }),
                    CreateCard("Answer", _answerHost)
                }
            }
        };
    }

    /// <summary>
    /// Runs on every appearance, so a user who signs in on another page and comes back gets a
    /// refreshed role. With no user, the role becomes empty and SetBusyState disables the input
    /// controls.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        var user = await _signedInUserService.GetCurrentUserAsync();
        _dashboardRole = user?.DashboardRole ?? string.Empty;
        _contextLabel.Text = user is null
            ? "Sign in on the Home page before using Talk to database."
            : $"Tenant {user.TenantId} · Role {_dashboardRole}";
        SetBusyState();
    }

    /// <summary>
    /// Ends any active voice session before the page goes away, so recognition events stop writing
    /// into a hidden page. When nothing is listening, this does nothing.
    /// </summary>
    protected override async void OnDisappearing()
    {
        await StopListeningAsync();
        base.OnDisappearing();
    }

    /// <summary>
    /// Puts the ask button in the second grid column. The voice button has no column set and stays
    /// in column zero.
    /// </summary>
    private View CreateAskButtonHost()
    {
        Grid.SetColumn(_askButton, 1);
        return _askButton;
    }

    /// <summary>
    /// Returns at once if a submit is already running or the text is blank, and trims the text
    /// before sending. Any exception from AskAsync is shown as its message in the status label. The
    /// finally block always clears the flag and refreshes the controls, so a failure never leaves
    /// them disabled.
    /// </summary>
    private async Task SubmitQuestionAsync(string questionText)
    {
        if (_isSubmitting || string.IsNullOrWhiteSpace(questionText))
        {
            return;
        }

        try
        {
            _isSubmitting = true;
            SetBusyState();
            _statusLabel.Text = "Asking Vanna...";
            _statusLabel.TextColor = Color.FromArgb("#0F766E");

            var response = await _talkToDatabaseService.AskAsync(_dashboardRole, questionText.Trim());
            // Each row is flattened to "Label: Value". For example, a row with label "March" and
            // value 1200 becomes "March: 1200".
            RenderAnswer(response.Answer, response.Rows.Select(row => $"{row.Label}: {row.Value}").ToArray());

            _statusLabel.Text = "Answer returned from the connected database agent.";
            _statusLabel.TextColor = Color.FromArgb("#0F766E");
        }
        catch (Exception exception)
        {
            _statusLabel.Text = exception.Message;
            _statusLabel.TextColor = Colors.DarkRed;
        }
        finally
        {
            _isSubmitting = false;
            SetBusyState();
        }
    }

    /// <summary>
    /// Replaces the previous answer entirely: the answer text comes first, then the row lines. If
    /// 20 rows arrive, only the first 12 are added.
    /// </summary>
    private void RenderAnswer(string answer, IReadOnlyList<string> rows)
    {
        _answerHost.Children.Clear();
        _answerHost.Children.Add(new Label
        {
            Text = answer,
            FontSize = 14,
            TextColor = Color.FromArgb("#102A2E")
        });

        // Take(12) caps the number of row labels regardless of how many rows the service returns.
        foreach (var row in rows.Take(12))
        {
            _answerHost.Children.Add(new Label
            {
                Text = row,
                FontSize = 13,
                TextColor = Color.FromArgb("#5C6F73")
            });
        }
    }

    /// <summary>
    /// Acts as a toggle. When listening, it stops; otherwise it asks for both microphone and speech
    /// permissions. The handlers are attached before StartListenAsync so that early results are not
    /// missed.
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
            // Any leftover token source from an earlier attempt is cancelled and disposed before a
            // new one replaces it. The new source also cancels permission requests and listening
            // after 30 seconds.
            _speechCancellationTokenSource?.Cancel();
            _speechCancellationTokenSource?.Dispose();
            _speechCancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var microphonePermission = await Permissions.RequestAsync<Permissions.Microphone>();
            var speechPermission = await _speechToText.RequestPermissions(_speechCancellationTokenSource.Token);
            // A denial returns before any handler is attached or _isListening is set. The new
            // token source stays until the next attempt or cleanup replaces it.
            if (microphonePermission != PermissionStatus.Granted || !speechPermission)
            {
                _statusLabel.Text = "Microphone permission is required for voice questions.";
                _statusLabel.TextColor = Colors.DarkRed;
                return;
            }

            _speechToText.RecognitionResultUpdated += OnRecognitionResultUpdated;
            _speechToText.RecognitionResultCompleted += OnRecognitionResultCompleted;

            _isListening = true;
            SetBusyState();
            _statusLabel.Text = "Listening for your question...";
            _statusLabel.TextColor = Color.FromArgb("#0F766E");

            // Partial results are turned on so that RecognitionResultUpdated fires while the user
            // speaks. Recognition uses the device's current culture and stops when the 30-second
            // token fires.
            await _speechToText.StartListenAsync(new SpeechToTextOptions
            {
                Culture = CultureInfo.CurrentCulture,
                ShouldReportPartialResults = true
            }, _speechCancellationTokenSource.Token);
        }
        catch (Exception exception)
        {
            // Any failure, including cancellation by the 30-second token, detaches the handlers,
            // cancels the token and resets the listening state before the message is shown.
            CleanupSpeechSubscriptions();
            _statusLabel.Text = exception.Message;
            _statusLabel.TextColor = Colors.DarkRed;
        }
    }

    /// <summary>
    /// Errors from StopListenAsync are swallowed on purpose. The cleanup in finally still detaches
    /// the handlers and resets the buttons whether or not stopping succeeded.
    /// </summary>
    private async Task StopListeningAsync()
    {
        if (!_isListening)
        {
            return;
        }

        try
        {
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

    /// <summary>
    /// Each partial result overwrites the whole editor text rather than appending. The update is
    /// sent to the main thread because the editor is a UI control.
    /// </summary>
    private void OnRecognitionResultUpdated(object? sender, SpeechToTextRecognitionResultUpdatedEventArgs args)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _questionEditor.Text = args.RecognitionResult;
        });
    }

    private void OnRecognitionResultCompleted(object? sender, SpeechToTextRecognitionResultCompletedEventArgs args)
    {
        // The event can arrive off the UI thread, so the cleanup, which also resets the controls,
        // runs on the main thread. Unsubscribing there also cancels and disposes the token source
        // and clears _isListening. This happens before the result is shown, so the voice button
        // reads "Use voice" again even if the submit fails.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            CleanupSpeechSubscriptions();
            if (!args.RecognitionResult.IsSuccessful)
            {
                _statusLabel.Text = args.RecognitionResult.Exception?.Message ?? "Voice recognition did not complete successfully.";
                _statusLabel.TextColor = Colors.DarkRed;
                return;
            }

            _questionEditor.Text = args.RecognitionResult.Text;
            // The returned task is discarded, and SubmitQuestionAsync reports its own errors in
            // the status label. The recognized text is passed directly, so it is sent even though
            // the editor holds the same value. If a submit is already running, the guard drops
            // this one.
            _ = SubmitQuestionAsync(args.RecognitionResult.Text);
        });
    }

    /// <summary>
    /// Can be called more than once: removing a handler that is not attached has no effect, and the
    /// token source is checked for null. It ends by refreshing the controls to the non-listening
    /// state.
    /// </summary>
    private void CleanupSpeechSubscriptions()
    {
        _speechToText.RecognitionResultUpdated -= OnRecognitionResultUpdated;
        _speechToText.RecognitionResultCompleted -= OnRecognitionResultCompleted;
        _speechCancellationTokenSource?.Cancel();
        _speechCancellationTokenSource?.Dispose();
        _speechCancellationTokenSource = null;
        _isListening = false;
        SetBusyState();
    }

    private void SetBusyState()
    {
        // The presence of a role stands in for the signed-in state.
        var hasSignedInUser = !string.IsNullOrWhiteSpace(_dashboardRole);
        var busy = _isSubmitting || _isListening;
        _activityIndicator.IsVisible = busy;
        _activityIndicator.IsRunning = busy;
        // Only _isSubmitting disables these controls. While listening, the voice button stays
        // enabled so the user can press "Stop voice".
        _askButton.IsEnabled = hasSignedInUser && !_isSubmitting;
        _questionEditor.IsEnabled = hasSignedInUser && !_isSubmitting;
        _voiceButton.IsEnabled = hasSignedInUser && !_isSubmitting;
        _voiceButton.Text = _isListening ? "Stop voice" : "Use voice";
    }

    /// <summary>
    /// Wraps content in a rounded white card with a soft drop shadow and a bold title label above
    /// the content.
    /// </summary>
    private static Border CreateCard(string title, View content)
    {
        return new Border
        {
            Padding = 16,
            BackgroundColor = Colors.White,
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
}
