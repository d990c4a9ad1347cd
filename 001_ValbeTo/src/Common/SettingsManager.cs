/*
 * Loads settings from settings.json in the app data Settings folder when the object is built, then
 * serves them and saves changes back. A missing file keeps the defaults. An unreadable file resets
 * them. Save errors are ignored.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ValbeTo.Common;

public class SettingsManager
{
    private SettingsData _settingsData;
    /// <summary>
    /// The semaphore is static, so async loads and saves from all instances run one at a time.
    /// </summary>
    private static readonly SemaphoreSlim _semaphore = new(1, 1);

    private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true
    };

    public SettingsManager()
    {
        _settingsData = new SettingsData
        {
            // Inicjalizacja domyślnych wartości
        };
        LoadSettingsSync();
    }

    public SettingsData GetSettings() => _settingsData;

    public async Task UpdateSettingsAsync(SettingsData newSettings)
    {
        // The new settings are live at once, even if the save that follows fails.
        _settingsData = newSettings;
        await SaveSettingsAsync();
    }

    public async Task LoadSettingsAsync()
    {
        string filePath = GetSettingsFilePath();
        // When there is no file, the current settings stay as they are.
        if (File.Exists(filePath))
        {
            try
            {
                await _semaphore.WaitAsync();
                try
                {
                    string json = await File.ReadAllTextAsync(filePath);
                    _settingsData = JsonSerializer.Deserialize<SettingsData>(json) ?? new SettingsData();
                }
                finally
                {
                    _semaphore.Release();
                }
            }
            catch
            {
                _settingsData = new SettingsData();
            }
        }
    }

    public async Task SaveSettingsAsync()
    {
        try
        {
            await _semaphore.WaitAsync();
            try
            {
                string json = JsonSerializer.Serialize(_settingsData, _jsonOptions);
                await File.WriteAllTextAsync(GetSettingsFilePath(), json);
            }
            finally
            {
                _semaphore.Release();
            }
        }
        catch
        {
            // Ignorowanie błędów zapisu
        }
    }

    /// <summary>
    /// This runs from the constructor and does not take the semaphore.
    /// </summary>
    private void LoadSettingsSync()
    {
        string filePath = GetSettingsFilePath();
        if (File.Exists(filePath))
        {
            try
            {
                string json = File.ReadAllText(filePath);
                _settingsData = JsonSerializer.Deserialize<SettingsData>(json) ?? new SettingsData();
            }
            catch
            {
                _settingsData = new SettingsData();
            }
        }
    }

    /// <summary>
    /// Creates the Settings folder if it is missing, even when only reading.
    /// </summary>
    private string GetSettingsFilePath()
    {
        string settingsDir = AppDataPaths.GetDirectoryPath("Settings");
        if (!Directory.Exists(settingsDir))
            Directory.CreateDirectory(settingsDir);

        return Path.Combine(settingsDir, "settings.json");
    }
}
