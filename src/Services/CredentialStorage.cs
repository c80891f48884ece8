using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalvaNex.WindowsClient.Services;

/// <summary>Keeps each value in its own file under %LOCALAPPDATA%\ZalvaNex, readable by the current Windows user only.</summary>
public sealed class CredentialStorage : ICredentialStorage {
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvaNex");

    public string? GetValue(string key) {
        var path = GetPath(key);
        if (!File.Exists(path)) return null;
        return Encoding.UTF8.GetString(
            ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
    }

    public void SaveValue(string key, string value) {
        Directory.CreateDirectory(Folder);
        File.WriteAllBytes(GetPath(key),
            ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    }

    public void DeleteValue(string key) => File.Delete(GetPath(key));

    private static string GetPath(string key) => Path.Combine(Folder, key + ".dat");
}
