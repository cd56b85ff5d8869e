/*
 * Android launcher activity for the MAUI app; it opens with the splash theme, runs single-top and
 * handles the listed configuration changes without being recreated.
 */
using Android.App;
using Android.Content.PM;

namespace BelroRen.Mobile
{
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
    public class MainActivity : MauiAppCompatActivity
    {
    }
}
