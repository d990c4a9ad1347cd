using ValbeTo.Common;
using ValbeTo.MacCatalyst.Signing;
using CommunityToolkit.Maui;
#if MACCATALYST
using Microsoft.Maui.Controls.Handlers.Items2;
#endif
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Extensions.DependencyInjection;
using Net.Pkcs11Interop.Common;
using Syncfusion.Maui.Toolkit.Hosting;
using ValbeTo.Pages;
using ValbeTo.PageModels;
using ValbeTo.Signing;

namespace ValbeTo;

public static class MauiProgram
{
    public static string? token { get; set; }
    public static string? hashEndpoint { get; set; }
    public static string? reportId { get; set; }
    public static string? endpoint { get; set; }
    public static string? url { get; set; }
    public static string? attIds { get; set; }
    public static string? conId { get; set; }

    public static bool ShouldSendMassSigningFallback { get; set; } = false;

    public static MauiApp CreateMauiApp()
    {
        Net.Pkcs11Interop.Common.Platform.IsMacOsX = true;

        var builder = MauiApp.CreateBuilder();

        builder.UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .ConfigureSyncfusionToolkit()
#if MACCATALYST
            .ConfigureMauiHandlers(handlers =>
            {
                handlers.AddHandler<CollectionView, CollectionViewHandler2>();
            })
#endif
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("SegoeUI-Semibold.ttf", "SegoeSemibold");
                fonts.AddFont("FluentSystemIcons-Regular.ttf", "FluentUI");
            });

        // MacCatalyst lifecycle: start/terminate signer process and close sign session
#if MACCATALYST
        builder.ConfigureLifecycleEvents(events =>
        {
            events.AddiOS(ios => 
            {
                ios.FinishedLaunching((app, launchOptions) => 
                {
                    // Start signer process when app launches
                    var logger = new Common.Logger();
                    logger.Log("=== ValbeTo Started ===");
                    logger.Log($"App version: {Common.Constants.APP_VERSION}");
                    logger.Log($"Platform: macOS / Mac Catalyst");
                    logger.Log($"Log file: {logger.LogFilePath}");
                    
                    Task.Run(async () =>
                    {
                        try
                        {
                            logger.Log("Starting signer process...");
                            await SigningServiceMacOS.StartSignerProcessAsync();
                            logger.Log("Signer process started successfully");
                        }
                        catch (Exception ex)
                        {
                            logger.LogError($"Failed to start signer process: {ex.Message}");
                        }
                    });
                    return true;
                });
                
                ios.WillTerminate(app => 
                {
                    var logger = new Common.Logger();
                    logger.Log("=== ValbeTo Terminating ===");
                    
                    // Stop signer process
                    SigningServiceMacOS.StopSignerProcess();
                    logger.Log("Signer process stopped");
                    
                    // Best-effort close signing session so token is released
                    var signingManager = new Signing.SigningManager(new SigningServiceMacOS());
                    signingManager.CloseSigningSession();
                    logger.Log("Signing session closed");
                });
            });
        });
#endif

        // Register all platform-specific services
        builder.Services.AddSingleton<ValbeTo.Signing.ISigningService, SigningServiceMacOS>();

        builder.Services.AddSingleton<MainPageModel>();
        builder.Services.AddSingleton<MainPage>();
        builder.Services.AddSingleton<SigningManager>();

        var app = builder.Build();
        ServiceHelper.Initialize(app.Services);
        return app;
    }
}
