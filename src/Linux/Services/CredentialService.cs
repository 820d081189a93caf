using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TERMinator.Linux.Services;

/// <summary>
/// Credential storage for the Linux client.
/// Uses AES-256-CBC encryption with a machine-specific key derived from the
/// machine-id via PBKDF2. Credentials are stored as a single dictionary in
/// {appdata}/credentials.dat.
/// </summary>
public class CredentialService
{
    private readonly string _filePath;
    private readonly string _legacyFilePath;
    private bool _lastLoadFailed;

    public CredentialService()
    {
        var appDataDir = Models.AppSettings.GetAppDataDir();
        _filePath = Path.Combine(appDataDir, "credentials.dat");
        _legacyFilePath = Path.Combine(appDataDir, "credentials.json");

        // Migrate from old JSON format on first load
        MigrateLegacy();
    }

    /// <summary>Stores (or overwrites) the password for a connection.</summary>
    public void SavePassword(string connectionId, string password)
    {
        // Every call does a full read-modify-write of the whole file; nothing is cached between
        // calls.
        var credentials = LoadAll();
        if (_lastLoadFailed)
            File.Copy(_filePath, _filePath + "." + DateTime.UtcNow.Ticks + ".unreadable");
        credentials[connectionId] = password;
        SaveAll(credentials);
    }

    /// <summary>Retrieves the password for a connection, or null if not found.</summary>
    public string? GetPassword(string connectionId)
    {
        var credentials = LoadAll();
        return credentials.TryGetValue(connectionId, out var password) ? password : null;
    }

    /// <summary>Removes the stored password for a connection.</summary>
    public void DeletePassword(string connectionId)
    {
        var credentials = LoadAll();
        // The file is only rewritten when an entry was actually removed.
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
            var plaintext = Decrypt(encrypted);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(plaintext) ?? new Dictionary<string, string>();
        }
        catch
        {
            _lastLoadFailed = true;
            return new Dictionary<string, string>();
        }
    }

    private void SaveAll(Dictionary<string, string> credentials)
    {
        var json = JsonSerializer.Serialize(credentials);
        var encrypted = Encrypt(Encoding.UTF8.GetBytes(json));
        var dir = Path.GetDirectoryName(_filePath);
        if (dir != null)
            Directory.CreateDirectory(dir);
        File.WriteAllBytes(_filePath, encrypted);
        // The key comes from the machine-id, which every local user can read, so only the owner
        // may read the file.
        File.SetUnixFileMode(_filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    /// <summary>Migrates credentials from the legacy JSON file on first startup.</summary>
    private void MigrateLegacy()
    {
        // Once credentials.dat exists the legacy file is never read again; an empty legacy
        // dictionary leaves that file where it is.
        if (!File.Exists(_legacyFilePath) || File.Exists(_filePath))
            return;

        try
        {
            var json = File.ReadAllText(_legacyFilePath);
            var credentials = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (credentials != null && credentials.Count > 0)
            {
                SaveAll(credentials);
                // The legacy file is only deleted after the encrypted copy has been written.
                File.Delete(_legacyFilePath);
            }
        }
        catch { }
    }

    // ---- Key derivation ------------------------------------------------

    /// <summary>
    /// Derives a 32-byte AES key from the Linux machine-id using PBKDF2 (100 000 iterations, SHA-256).
    /// Falls back to the user profile path if machine-id is unavailable.
    /// </summary>
    private static byte[] DeriveKey()
    {
        string? seed = null;

        // Try /etc/machine-id first (systemd-provided, unique per install)
        try
        {
            if (File.Exists("/etc/machine-id"))
                seed = File.ReadAllText("/etc/machine-id").Trim();
            else if (File.Exists("/var/lib/dbus/machine-id"))
                seed = File.ReadAllText("/var/lib/dbus/machine-id").Trim();
        }
        catch { }

        // Without a machine-id the key depends on the home path, so moving the home directory
        // makes saved passwords unreadable.
        if (string.IsNullOrEmpty(seed))
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            seed = "TERMinator-" + home + "-fallback";
        }

        // A fixed salt: the same seed always yields the same key, and the stored file depends on
        // that.
        var salt = Encoding.UTF8.GetBytes("TERMinator-Linux-Cred-Salt-v1");
        return Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(seed),
            salt,
            100000,
            HashAlgorithmName.SHA256,
            32);
    }

    // ---- AES-256-CBC ---------------------------------------------------

    private static byte[] Encrypt(byte[] plaintext)
    {
        // The key is derived again on each call, which costs 100 000 PBKDF2 rounds for every save.
        var key = DeriveKey();
        using var aes = Aes.Create();
        aes.Key = key;
        // A fresh random IV on every save; it is stored in clear as the first 16 bytes of the
        // file.
        aes.GenerateIV();

        using var ms = new MemoryStream();
        ms.Write(aes.IV, 0, aes.IV.Length);  // Prepend 16-byte IV

        using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
        {
            cs.Write(plaintext, 0, plaintext.Length);
        }

        // Read only after the CryptoStream is disposed, because disposal writes the final padded
        // block.
        return ms.ToArray();
    }

    private static byte[] Decrypt(byte[] ciphertext)
    {
        // 16 bytes of IV and at least one byte of ciphertext; a wrong key usually fails later, on
        // padding.
        if (ciphertext.Length < 17)
            throw new CryptographicException("Invalid ciphertext");

        var key = DeriveKey();
        using var aes = Aes.Create();
        aes.Key = key;
        var iv = new byte[16];
        Array.Copy(ciphertext, 0, iv, 0, 16);
        aes.IV = iv;

        using var ms = new MemoryStream(ciphertext, 16, ciphertext.Length - 16, writable: false);
        using var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read);
        using var result = new MemoryStream();
        cs.CopyTo(result);
        return result.ToArray();
    }
}
