/*
 * Prepares the test environment: a module initializer moves HOME to a temp folder before any test
 * runs, and Run executes command-line tools and throws with their output if they fail. SmartCard
 * builds a SoftHSM2 token holding one certificate paired with a key and one without, and it sets
 * SOFTHSM2_CONF and VALBETO_PKCS11_LIBRARIES for the whole process, so processes started later
 * inherit them. AppCollection shares a single SmartCard across the "App" collection.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ValbeTo.MacCatalyst.Signing;

namespace ValbeTo.Tests;

internal static class TestHome
{
    /// <summary>
    /// An empty string is used when HOME is unset.
    /// </summary>
    public static readonly string OriginalHome = Environment.GetEnvironmentVariable("HOME") ?? "";

    /// <summary>
    /// AppDataPaths falls back to ~/.local/share/ValbeTo here: the app's logs and settings go to a temp HOME.
    /// </summary>
    [ModuleInitializer]
    internal static void PointHomeAtTempFolder() =>
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("valbeto-home").FullName);

    /// <summary>
    /// Runs a tool and throws with its command line, stdout and stderr when it exits with a
    /// non-zero code.
    /// </summary>
    public static void Run(string file, params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Stdout is read asynchronously while stderr is read in full, so neither pipe can fill up
        // and block the tool.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{file} {string.Join(' ', args)}: {output.Result}{error}");
    }
}

/// <summary>
/// The user's smart card: a SoftHSM2 token in a temp folder with one certificate with its key and
/// one without, and the signer process pointed at it.
/// </summary>
public class SmartCard
{
    /// <summary>
    /// The SoftHSM2 PKCS#11 module, loaded both by pkcs11-tool and, through
    /// VALBETO_PKCS11_LIBRARIES, by the signer.
    /// </summary>
    public const string Module = "/usr/lib/softhsm/libsofthsm2.so";
    public const string Pin = "1234";

    /// <summary>
    /// The key is imported into the token and kept here, so tests can verify what the card signs.
    /// </summary>
    public readonly RSA Key = RSA.Create(2048);
    public readonly X509Certificate2 WithKey;
    public readonly X509Certificate2 WithoutKey;

    public SmartCard()
    {
        var folder = Directory.CreateTempSubdirectory("valbeto-token").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "tokens"));
        var config = Path.Combine(folder, "softhsm2.conf");
        // Keeps the token files inside the temp folder, so every run starts with a fresh token.
        File.WriteAllText(config, $"directories.tokendir = {folder}/tokens\nobjectstore.backend = file\n");
        Environment.SetEnvironmentVariable("SOFTHSM2_CONF", config);
        Environment.SetEnvironmentVariable("VALBETO_PKCS11_LIBRARIES", Module);

        // --free puts the new token labelled card in the first free slot; later commands find it
        // by that label.
        TestHome.Run("softhsm2-util", "--init-token", "--free", "--label", "card", "--pin", Pin, "--so-pin", "5678");
        WithKey = SelfSigned("CN=With key", Key);
        WithoutKey = SelfSigned("CN=Without key", RSA.Create(2048));
        var keyFile = Path.Combine(folder, "key.pem");
        File.WriteAllText(keyFile, Key.ExportPkcs8PrivateKeyPem());
        // The key gets id 01, the same id as WithKey's certificate, which pairs them; WithoutKey
        // is stored under 02 with no key.
        TestHome.Run("softhsm2-util", "--import", keyFile, "--token", "card", "--label", "key", "--id", "01", "--pin", Pin);
        foreach (var (certificate, id) in new[] { (WithKey, "01"), (WithoutKey, "02") })
        {
            var certFile = Path.Combine(folder, $"cert{id}.der");
            File.WriteAllBytes(certFile, certificate.RawData);
            // Writing objects needs a user login, so the PIN is passed each time.
            TestHome.Run("pkcs11-tool", "--module", Module, "--token-label", "card", "--login", "--pin", Pin,
                "--write-object", certFile, "--type", "cert", "--id", id);
        }
    }

    /// <summary>
    /// Valid from a day ago to thirty days ahead.
    /// </summary>
    private static X509Certificate2 SelfSigned(string subject, RSA key) =>
        new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));

    /// <summary>
    /// Starts the signer process and waits up to 30 seconds for it to be ready before handing out a
    /// service.
    /// </summary>
    public async Task<SigningServiceMacOS> StartSignerAsync()
    {
        await SigningServiceMacOS.StartSignerProcessAsync();
        await SigningServiceMacOS.WaitForSignerReadyAsync(30000);
        return new SigningServiceMacOS();
    }
}

/// <summary>
/// Tests that share the app's static state (MauiProgram's link, the signer process) run one at a time.
/// </summary>
[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<SmartCard> { }
