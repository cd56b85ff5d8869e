using Microsoft.Extensions.DependencyInjection;

namespace BelroRen.Mobile;

/// <summary>
/// The application: the palette that the pages ask for as static resources, and a window that
/// shows MainPage inside a NavigationPage, since the pages navigate with Navigation.PushAsync.
/// </summary>
public sealed class App : Microsoft.Maui.Controls.Application
{
    private readonly IServiceProvider serviceProvider;

    public App(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
        Resources.Add("Surface", Color.FromArgb("#F4FBFA"));
        Resources.Add("Panel", Colors.White);
        Resources.Add("Ink", Color.FromArgb("#102A2E"));
        Resources.Add("Accent", Color.FromArgb("#0F766E"));
        Resources.Add("MutedInk", Color.FromArgb("#5C6F73"));
    }

    /// <summary>
    /// MainPage is resolved here, once the palette is in place, because its XAML looks the colours up
    /// as it loads.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState)
        => new(new NavigationPage(serviceProvider.GetRequiredService<MainPage>()));
}
