/*
 * Checks the app's startup wiring, the main page's signing summary, the app-level styles, settings
 * persistence, file logging and the debug-mode switch for server certificate checks. The app is
 * built once per process through a shared Lazy, and the class sits in the "App" collection so it
 * never runs alongside other classes that touch the same static state. The certificate test turns
 * debug mode back off before it asserts, so no other code sees it left on.
 */
using System.Net.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using RestSharp;
using ValbeTo.Common;
using ValbeTo.PageModels;
using ValbeTo.Pages;
using ValbeTo.Signing;

namespace ValbeTo.Tests;

/// <summary>
/// Shares the "App" collection with the signing tests, so these run one at a time with them and
/// receive the same SmartCard fixture.
/// </summary>
[Collection("App")]
public class AppTests
{
    // CreateMauiApp sets Pkcs11Interop's platform, which a process can do only once.
    private static readonly Lazy<MauiApp> MauiApp = new(MauiProgram.CreateMauiApp);

    [Fact]
    public void StartHandsOutTheMainPageThroughTheShell()
    {
        // The first test to read Value builds the app, and every later test reuses that same
        // instance.
        var app = MauiApp.Value;

        var page = app.Services.GetRequiredService<MainPage>();
        // The shell's first item, its first section and that section's first content give the
        // entry whose template should produce the main page.
        var shellContent = new AppShell().CurrentItem.CurrentItem.CurrentItem;

        // The same instance on both sides means the page took the very model the container hands
        // out, not a fresh copy.
        Assert.Same(app.Services.GetRequiredService<MainPageModel>(), page.model);
        Assert.NotNull(app.Services.GetRequiredService<SigningManager>());
        // The shell template must return the exact page the container resolved, not a new one.
        Assert.Same(page, shellContent.ContentTemplate.CreateContent());
    }

    [Fact]
    public void SummaryQuitsOnlyWhenEveryDocumentIsSigned()
    {
        var page = MauiApp.Value.Services.GetRequiredService<MainPage>();
        // Builds a status with only its status field set, which is all GetSummaryText is given to
        // judge by here.
        AttStatus Status(SignatureStatus status) => new() { status = status };

        // The return value says whether the app may quit, and the out text is the summary shown to
        // the user.
        var allSigned = page.GetSummaryText([Status(SignatureStatus.Signed), Status(SignatureStatus.Signed)], out var allText);
        var oneFailed = page.GetSummaryText([Status(SignatureStatus.Signed), Status(SignatureStatus.SignDocumentFailed)], out var failedText);
        var onlyFailure = page.GetSummaryText([Status(SignatureStatus.NetworkError)], out _);

        Assert.True(allSigned);
        // Two signed documents should make the count 2 appear in the text.
        Assert.Contains("2", allText);
        Assert.False(oneFailed);
        // With one document failed, the Polish summary must give the unsigned count as 1.
        Assert.Contains("Liczba niepodpisanych dokumentów: 1", failedText);
        // A network error with nothing signed also keeps the app open.
        Assert.False(onlyFailure);
    }

    [Fact]
    public void AppHoldsTheStylesOfTheMainPage()
    {
        // Built directly rather than through the container, so only the App's own resources are
        // checked.
        var app = new App();

        Assert.Equal(3, app.Resources.MergedDictionaries.Count);
        foreach (var style in new[] { "NormalItem", "CertSubjectLabelStyle", "CertInfoLabel1Style", "CertInfoLabel2Style", "CertInfoLabel3Style" })
            Assert.IsType<Style>(app.Resources[style]);
    }

    [Fact]
    public async Task SettingsAreSavedAndMalformedOnesGiveDefaults()
    {
        // Saves through one instance and reads through a new one, so the value must come back from
        // disk rather than from memory.
        await new SettingsManager().UpdateSettingsAsync(new SettingsData { DebugMode = true });
        Assert.True(new SettingsManager().GetSettings().DebugMode);

        // Overwrites the saved file with broken JSON so the next read has to fall back instead of
        // throwing.
        File.WriteAllText(Path.Combine(AppDataPaths.GetDirectoryPath("Settings"), "settings.json"), "{ not json");
        var defaults = new SettingsManager().GetSettings();

        // The defaults are debug mode off and the pl-PL language.
        Assert.Equal((false, "pl-PL"), (defaults.DebugMode, defaults.Language));
    }

    [Fact]
    public void LoggerAppendsToItsFile()
    {
        var logger = new Logger();

        logger.Log("info line");
        logger.LogError("error line");

        // Contains is used instead of an exact match because the log is appended to, so earlier
        // lines may already be in the file.
        var lines = File.ReadAllLines(logger.LogFilePath);
        Assert.Contains(lines, l => l.EndsWith("INFO: info line"));
        Assert.Contains(lines, l => l.EndsWith("ERROR: error line"));
    }

    [Fact]
    public void DebugModeAcceptsAnyServerCertificate()
    {
        var strict = new RestClientOptions("https://127.0.0.1");
        // With default settings no callback is installed, so normal certificate validation stays
        // in place.
        ServerCertValidationHelper.ApplyServerCertValidationBasedOnSettings(new SettingsData());
        ServerCertValidationHelper.ConfigureRestClientOptions(strict);

        var debug = new RestClientOptions("https://127.0.0.1");
        ServerCertValidationHelper.ApplyServerCertValidationBasedOnSettings(new SettingsData { DebugMode = true });
        ServerCertValidationHelper.ConfigureRestClientOptions(debug);
        // Restores the non-debug state before the asserts, because the setting is static and would
        // otherwise leak into later tests.
        ServerCertValidationHelper.ApplyServerCertValidationBasedOnSettings(new SettingsData());

        Assert.Null(strict.RemoteCertificateValidationCallback);
        // A chain error that would normally fail the handshake is accepted, even with no
        // certificate or chain given.
        Assert.True(debug.RemoteCertificateValidationCallback!(this, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
    }
}
