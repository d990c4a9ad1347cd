/*
 * Holds the user settings that are stored as JSON.
 */
using System.Text.Json;

namespace ValbeTo.Common;

public class SettingsData
{
    public bool ShowAllCertificates { get; set; }

    public bool DebugMode { get; set; }

    public string Language { get; set; } = "pl-PL";
}
