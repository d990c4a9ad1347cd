/*
 * Holds a process-wide flag, taken from DebugMode in the settings, that makes RestSharp clients
 * accept any server certificate. ApplyServerCertValidationBasedOnSettings must run before clients
 * are configured for the flag to take effect.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using RestSharp;

namespace ValbeTo.Common;

public static class ServerCertValidationHelper
{
    private static bool _ignoreCertErrors = false;

    public static bool IgnoreCertErrors => _ignoreCertErrors;

    public static void ApplyServerCertValidationBasedOnSettings(SettingsData settings)
    {
        _ignoreCertErrors = settings.DebugMode;
    }

    /// <summary>
    /// Configure RestClientOptions with SSL certificate validation settings.
    /// </summary>
    public static void ConfigureRestClientOptions(RestClientOptions options)
    {
        if (_ignoreCertErrors)
        {
            // When the flag is off, the options are left as they were.
            options.RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => true;
        }
    }
}
