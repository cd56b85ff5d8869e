/*
 * Prints the visible elements of the window's current page, the top of any navigation stack, and
 * carries out typed commands on them. Render and tap share one naming of enabled buttons and
 * tappable labels, so a printed "[name]" is exactly what "tap" takes.
 */
using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace BelroRen.Stubs.MobileHost;

/// <summary>
/// Reads the current page as text and carries out the typed commands on it.
/// </summary>
internal sealed class HostScreen(Window window)
{
    private Page CurrentPage => window.Page is NavigationPage navigation ? navigation.CurrentPage : window.Page!;

    public string Render()
    {
        var text = new StringBuilder($"== {CurrentPage.Title} ==\n");
        var names = NameTappables();
        foreach (var element in Visible(CurrentPage))
        {
            switch (element)
            {
                case Button button:
                    text.AppendLine(names.TryGetValue(button, out var buttonName) ? $"[{buttonName}]" : $"({button.Text})");
                    break;
                case Label label when !string.IsNullOrWhiteSpace(label.Text):
                    text.AppendLine(names.TryGetValue(label, out var name) ? $"[{name}]" : label.Text);
                    break;
                case InputView input when input is Entry or Editor:
                    var value = input is Entry { IsPassword: true } && !string.IsNullOrEmpty(input.Text) ? "****" : input.Text;
                    text.AppendLine($"<{input.Placeholder}: {value}>");
                    break;
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// Carries out one command; returns a message when it could not.
    /// </summary>
    public string? Execute(string command)
    {
        if (command == "back")
        {
            if (window.Page is NavigationPage navigation && navigation.Navigation.NavigationStack.Count > 1)
            {
                _ = navigation.PopAsync();
                return null;
            }

            return "There is no page to go back to.";
        }

        if (command.StartsWith("type ", StringComparison.Ordinal) && command.IndexOf(':') is var colon and > 5)
        {
            var placeholder = command[5..colon].Trim();
            var input = Visible(CurrentPage).OfType<InputView>()
                .FirstOrDefault(view => view.Placeholder?.StartsWith(placeholder, StringComparison.Ordinal) == true);
            if (input is null)
            {
                return $"No field shows \"{placeholder}\".";
            }

            input.Text = command[(colon + 1)..].Trim();
            return null;
        }

        if (command.StartsWith("tap ", StringComparison.Ordinal))
        {
            var name = command[4..].Trim();
            var target = NameTappables().FirstOrDefault(pair => pair.Value == name).Key;
            switch (target)
            {
                case Button button:
                    ((IButton)button).Clicked();
                    return null;
                case View view:
                    var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().First();
                    // Only the first tap recognizer's Command runs here, with no CanExecute check
                    // and no Tapped event, whereas a real tap in MAUI checks CanExecute and raises
                    // Tapped too.
                    tap.Command?.Execute(tap.CommandParameter);
                    return null;
                default:
                    return $"Nothing to tap shows \"{name}\".";
            }
        }

        return "Commands: type <placeholder>: <text> | tap <text> | back | quit";
    }

    private IEnumerable<(View Element, string Text)> Tappables() =>
        Visible(CurrentPage).Select(element => element switch
        {
            Button button when button.IsEnabled => (Element: (View)button, button.Text),
            Label label when label.GestureRecognizers.OfType<TapGestureRecognizer>().Any() => (Element: label, label.Text),
            _ => (Element: null!, Text: string.Empty)
        }).Where(pair => pair.Element is not null);

    /// <summary>
    /// A text that stands on more than one tappable element gets "#n" after it, counted in page order.
    /// </summary>
    private Dictionary<View, string> NameTappables()
    {
        var tappables = Tappables().ToList();
        var counts = tappables.GroupBy(pair => pair.Text).ToDictionary(group => group.Key, group => group.Count());
        var seen = new Dictionary<string, int>();
        return tappables.ToDictionary(
            pair => pair.Element,
            pair => counts[pair.Text] == 1 ? pair.Text : $"{pair.Text} #{seen[pair.Text] = seen.GetValueOrDefault(pair.Text) + 1}");
    }

    private static IEnumerable<Element> Visible(Element element)
    {
        if (element is VisualElement { IsVisible: false })
        {
            yield break;
        }

        yield return element;
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
        {
            foreach (var descendant in Visible(child))
            {
                yield return descendant;
            }
        }
    }
}
