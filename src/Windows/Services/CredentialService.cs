/*
 * Stores a map from connection id to password in one file under the app data directory, encrypted
 * as a whole with Windows DPAPI for the current user. Each public call reloads and decrypts the
 * whole file, and SavePassword and DeletePassword rewrite it in full. LoadAll sets
 * _lastLoadFailed, which SavePassword reads right after loading to decide whether to copy the old
 * file aside first.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TERMinator.Windows.Models;

namespace TERMinator.Windows.Services;

public class CredentialService
{
    private readonly string _filePath;
    /// <summary>
    /// Reset by each LoadAll call, so it only describes the most recent load.
    /// </summary>
    private bool _lastLoadFailed;

    public CredentialService()
    {
        var dataDir = AppSettings.GetAppDataDir();
        _filePath = Path.Combine(dataDir, "credentials.dat");
    }

    public void SavePassword(string connectionId, string password)
    {
        var credentials = LoadAll();
        // The UTC ticks give each kept copy its own name, so File.Copy, which does not overwrite,
        // finds no existing target.
        if (_lastLoadFailed)
            File.Copy(_filePath, _filePath + "." + DateTime.UtcNow.Ticks + ".unreadable");
        credentials[connectionId] = password;
        SaveAll(credentials);
    }

    public string? GetPassword(string connectionId)
    {
        var credentials = LoadAll();
        return credentials.TryGetValue(connectionId, out var password) ? password : null;
    }

    public void DeletePassword(string connectionId)
    {
        var credentials = LoadAll();
        // When the id was absent, the file is left untouched.
        if (credentials.Remove(connectionId))
        {
            SaveAll(credentials);
        }
    }

    private Dictionary<string, string> LoadAll()
    {
        _lastLoadFailed = false;
        if (!File.Exists(_filePath))
            return new Dictionary<string, string>();

        try
        {
            var encrypted = File.ReadAllBytes(_filePath);
            // CurrentUser scope means only the same Windows user can decrypt; any other user's
            // data lands in the catch.
            var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(decrypted);
            // A file holding JSON null deserializes to null and is treated as an empty map.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
        }
        catch
        {
            // An unreadable, undecryptable or malformed file reads as empty; the next save keeps
            // a copy of it before writing a file holding only the new entry.
            _lastLoadFailed = true;
            return new Dictionary<string, string>();
        }
    }

    private void SaveAll(Dictionary<string, string> credentials)
    {
        var json = JsonSerializer.Serialize(credentials);
        var bytes = Encoding.UTF8.GetBytes(json);
        var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);

        var dir = Path.GetDirectoryName(_filePath);
        if (dir != null)
            Directory.CreateDirectory(dir);

        File.WriteAllBytes(_filePath, encrypted);
    }
}
