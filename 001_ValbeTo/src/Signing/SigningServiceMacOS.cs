using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using ValbeTo.Common;
using ValbeTo.Shared.Signing;
using ValbeTo.Signing;

namespace ValbeTo.MacCatalyst.Signing;

/// <summary>
/// Reads the smart card through the signer process (ValbeTo.Signer), which talks PKCS#11. Calls
/// reach the one process one at a time.
/// </summary>
public class SigningServiceMacOS : ISigningService
{
    /// <summary>
    /// The OpenSC module of macOS, used when VALBETO_PKCS11_LIBRARIES names no modules.
    /// </summary>
    public const string DefaultPkcs11Library = "/Library/OpenSC/lib/opensc-pkcs11.so";

    private static readonly object _gate = new();
    private static Process? _signer;
    private static TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Starts the signer process from the app's output folder, unless it is running.
    /// </summary>
    public static Task StartSignerProcessAsync()
    {
        lock (_gate)
        {
            if (_signer is { HasExited: false })
                return Task.CompletedTask;

            var modules = Environment.GetEnvironmentVariable("VALBETO_PKCS11_LIBRARIES")?
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var startInfo = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ValbeTo.Signer.dll"));
            foreach (var module in modules is { Length: > 0 } ? modules : new[] { DefaultPkcs11Library })
                startInfo.ArgumentList.Add(module);

            var signer = Process.Start(startInfo)!;
            // A new process says it is ready anew.
            if (_ready.Task.IsCompleted)
                _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
            var ready = _ready;
            _signer = signer;
            return Task.Run(() =>
            {
                // The first line says the process is ready.
                var line = signer.StandardOutput.ReadLine();
                if (line != null && JsonNode.Parse(line)?["ready"]?.GetValue<bool>() == true)
                    ready.TrySetResult();
            });
        }
    }

    /// <summary>
    /// Completes when the signer process has said it is ready; throws TimeoutException past the limit.
    /// </summary>
    public static Task WaitForSignerReadyAsync(int timeoutMs)
    {
        Task ready;
        lock (_gate)
            ready = _ready.Task;
        return ready.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs));
    }

    public static void StopSignerProcess()
    {
        lock (_gate)
        {
            if (_signer is null)
                return;
            // The signer ends when its input ends.
            _signer.StandardInput.Close();
            if (!_signer.WaitForExit(5000))
                _signer.Kill();
            _signer = null;
            _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    public List<X509Certificate2Ext> GetAvailableCertificates(bool showAllCertificates = false)
    {
        var certificates = new List<X509Certificate2Ext>();
        foreach (var item in Send(new JsonObject { ["command"] = "list" })["certificates"]!.AsArray())
        {
            var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String((string)item!["der"]!));
            // Without showAll: only certificates with a key on the token, inside their validity dates.
            if (!showAllCertificates && (!(bool)item["hasPrivateKey"]! || DateTime.Now < certificate.NotBefore || DateTime.Now > certificate.NotAfter))
                continue;
            certificates.Add(new X509Certificate2Ext(certificate, new Pkcs11SignatureLibrary((string)item["module"]!, (bool)item["pinRequired"]!)));
        }
        return certificates;
    }

    public byte[] Sign(byte[] dataToSign, ISignatureLibrary signatureLibrary, string thumbprint, string PIN)
    {
        var response = Send(new JsonObject
        {
            ["command"] = "sign",
            ["module"] = ((Pkcs11SignatureLibrary)signatureLibrary).ModulePath,
            ["thumbprint"] = thumbprint,
            ["pin"] = PIN,
            ["data"] = Convert.ToBase64String(dataToSign)
        });
        return Convert.FromBase64String((string)response["signature"]!);
    }

    /// <summary>
    /// One request line, one response line; an error response throws SignerException.
    /// </summary>
    private static JsonObject Send(JsonObject request)
    {
        lock (_gate)
        {
            if (_signer is null || !_ready.Task.IsCompletedSuccessfully)
                throw new InvalidOperationException("The signer process is not running or not ready.");
            _signer.StandardInput.WriteLine(request.ToJsonString());
            var line = _signer.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The signer process has ended.");
            var response = JsonNode.Parse(line)!.AsObject();
            if (response["error"] is { } error)
                throw new SignerException((string)error!);
            return response;
        }
    }
}

/// <summary>
/// A PKCS#11 module and whether its token needs a login.
/// </summary>
public class Pkcs11SignatureLibrary : ISignatureLibrary
{
    public Pkcs11SignatureLibrary(string modulePath, bool isPinRequired)
    {
        ModulePath = modulePath;
        IsPinRequired = isPinRequired;
    }

    public string ModulePath { get; }

    public bool IsPinRequired { get; }
}

/// <summary>
/// A failure the signer process reports: certificate_not_found, no_private_key, or a PKCS#11
/// return value such as CKR_PIN_INCORRECT.
/// </summary>
public class SignerException : Exception
{
    public const string CertificateNotFound = "certificate_not_found";
    public const string NoPrivateKey = "no_private_key";

    public SignerException(string code) : base($"Signer: {code}") => Code = code;

    public string Code { get; }
}
