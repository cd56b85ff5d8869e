// A plain stand-in for CommunityToolkit.Maui's speech recogniser, which is not served here: only the
// members that the phone app calls. There is no microphone on these machines, so listening completes
// unsuccessfully with a message that says so.
using System.Globalization;

namespace CommunityToolkit.Maui.Media;

public interface ISpeechToText
{
    event EventHandler<SpeechToTextRecognitionResultUpdatedEventArgs> RecognitionResultUpdated;

    event EventHandler<SpeechToTextRecognitionResultCompletedEventArgs> RecognitionResultCompleted;

    Task<bool> RequestPermissions(CancellationToken cancellationToken = default);

    Task StartListenAsync(SpeechToTextOptions options, CancellationToken cancellationToken = default);

    Task StopListenAsync(CancellationToken cancellationToken = default);
}

public sealed class SpeechToTextOptions
{
    public CultureInfo Culture { get; init; } = CultureInfo.CurrentCulture;

    public bool ShouldReportPartialResults { get; init; }
}

public sealed class SpeechToTextResult(string text, Exception? exception)
{
    public string Text { get; } = text;

    public Exception? Exception { get; } = exception;

    public bool IsSuccessful => Exception is null;
}

public sealed class SpeechToTextRecognitionResultUpdatedEventArgs(string recognitionResult) : EventArgs
{
    public string RecognitionResult { get; } = recognitionResult;
}

public sealed class SpeechToTextRecognitionResultCompletedEventArgs(SpeechToTextResult recognitionResult) : EventArgs
{
    public SpeechToTextResult RecognitionResult { get; } = recognitionResult;
}

public static class SpeechToText
{
    public static ISpeechToText Default { get; } = new NoMicrophoneSpeechToText();

    private sealed class NoMicrophoneSpeechToText : ISpeechToText
    {
        // Nothing is heard, so no partial result is ever reported.
        public event EventHandler<SpeechToTextRecognitionResultUpdatedEventArgs>? RecognitionResultUpdated
        {
            add { }
            remove { }
        }

        public event EventHandler<SpeechToTextRecognitionResultCompletedEventArgs>? RecognitionResultCompleted;

        /// <summary>
        /// Reports permission as granted without asking anyone, where the toolkit asks the user for
        /// microphone access.
        /// </summary>
        public Task<bool> RequestPermissions(CancellationToken cancellationToken = default) => Task.FromResult(true);

        public Task StartListenAsync(SpeechToTextOptions options, CancellationToken cancellationToken = default)
        {
            // The failed result is raised synchronously, inside this call and before its task
            // returns, not later when speech ends as in the toolkit.
            RecognitionResultCompleted?.Invoke(this, new SpeechToTextRecognitionResultCompletedEventArgs(
                new SpeechToTextResult(string.Empty, new InvalidOperationException("No microphone is available on this device."))));
            return Task.CompletedTask;
        }

        public Task StopListenAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
