/*
 * Loads and saves the agent's settings as indented JSON in one file. By default that file is
 * agent.settings.json under the user's roaming application-data ProjectFlow folder. The client
 * secret is encrypted with Windows data protection for the current user before saving and
 * decrypted on load, so the file does not hold it as plain text. After every load, an empty or
 * whitespace ApiUrl is replaced by the DefaultApiUrl assembly metadata value.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ProjectFlow.Agent.Models;

namespace ProjectFlow.Agent.Services;

public sealed class AgentSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Extra entropy passed to both Protect and Unprotect; changing it makes previously saved
    /// secrets undecryptable, and Unprotect then returns an empty string.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ProjectFlow.Agent.ClientSecret");
    private readonly string _settingsPath;

    public AgentSettingsService(string? settingsPathOverride = null)
    {
        if (settingsPathOverride is not null)
        {
            var dir = Path.GetDirectoryName(settingsPathOverride);
            // A bare file name such as settings.json yields an empty directory, and
            // CreateDirectory would throw on that, so the call is skipped.
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            _settingsPath = settingsPathOverride;
            return;
        }

        var appDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ProjectFlow");

        Directory.CreateDirectory(appDataDir);
        _settingsPath = Path.Combine(appDataDir, "agent.settings.json");
    }

    public async Task<AgentSettings> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_settingsPath))
        {
            return ApplyBuiltInApiUrlFallback(new AgentSettings());
        }

        var raw = await File.ReadAllTextAsync(_settingsPath, ct);
        // A file holding the JSON literal null deserializes to null and falls back to default
        // settings.
        var settings = JsonSerializer.Deserialize<AgentSettings>(raw, JsonOptions) ?? new AgentSettings();
        settings.ClientSecret = Unprotect(settings.ClientSecret);

        return ApplyBuiltInApiUrlFallback(settings);
    }

    private static AgentSettings ApplyBuiltInApiUrlFallback(AgentSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.ApiUrl))
        {
            settings.ApiUrl = GetBuiltInApiUrl();
        }

        return settings;
    }

    /// <summary>
    /// Reads the DefaultApiUrl AssemblyMetadata attribute of this assembly and returns an empty
    /// string when it is absent, so ApiUrl can still be empty after loading.
    /// </summary>
    private static string GetBuiltInApiUrl()
    {
        return Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(m => m.Key == "DefaultApiUrl")?.Value ?? string.Empty;
    }

    public async Task SaveAsync(AgentSettings settings, CancellationToken ct = default)
    {
        // A new object is written so the caller's instance keeps its plaintext secret. Only these
        // four properties reach the file, and a built-in ApiUrl applied at load gets saved as if
        // it had been configured.
        var toSave = new AgentSettings
        {
            SyncIntervalMinutes = settings.SyncIntervalMinutes,
            ApiUrl = settings.ApiUrl,
            ClientId = settings.ClientId,
            ClientSecret = Protect(settings.ClientSecret)
        };

        var json = JsonSerializer.Serialize(toSave, JsonOptions);
        await File.WriteAllTextAsync(_settingsPath, json, ct);
    }

    private static string Protect(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            return string.Empty;
        }

        var bytes = Encoding.UTF8.GetBytes(plainText);
        var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    private static string Unprotect(string protectedText)
    {
        if (string.IsNullOrEmpty(protectedText))
        {
            return string.Empty;
        }

        try
        {
            var encryptedBytes = Convert.FromBase64String(protectedText);
            var plainBytes = ProtectedData.Unprotect(encryptedBytes, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch
        {
            // Invalid Base64, or data protected under another user account, yields an empty secret
            // instead of failing the whole load.
            return string.Empty;
        }
    }
}
