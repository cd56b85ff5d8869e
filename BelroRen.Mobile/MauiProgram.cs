/*
 * Builds the MAUI app with App as its application and one service container. The shared HttpClient
 * and configuration service feed the three API-backed services, while dashboard data comes from
 * SampleDashboardDataService.
 */
using BelroRen.Application;
using BelroRen.Mobile.Rendering;
using BelroRen.Mobile.Services;
using BelroRen.Mobile.ViewModels;
using CommunityToolkit.Maui.Media;
using Microsoft.Extensions.DependencyInjection;

namespace BelroRen.Mobile;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        builder.Services.AddBelroRenApplication();
        builder.Services.AddSingleton<IMobileAppConfigurationService, MobileAppConfigurationService>();
        builder.Services.AddSingleton<HttpClient>();
        // This one instance holds the signed-in user in memory, so it must stay a singleton for
        // everything that takes ISignedInUserService to see the same sign-in.
        builder.Services.AddSingleton<ISignedInUserService, ApiSignedInUserService>();
        builder.Services.AddSingleton<IWidgetQuestionService, ApiWidgetQuestionService>();
        builder.Services.AddSingleton<ITalkToDatabaseService, ApiTalkToDatabaseService>();
        builder.Services.AddSingleton<IMobileDashboardDataService, SampleDashboardDataService>();
        builder.Services.AddSingleton<DashboardLayoutRenderer>();
        builder.Services.AddSingleton<DashboardViewModel>();
        builder.Services.AddSingleton<MainPage>();
        // Transient, so each resolve builds a fresh page.
        builder.Services.AddTransient<TalkToDatabasePage>();
        builder.Services.AddSingleton(SpeechToText.Default);
        return builder.Build();
    }
}
