namespace ZalvaNex.WindowsClient.Services;

public interface ICredentialStorage {
    string? GetValue(string key);
    void SaveValue(string key, string value);
    void DeleteValue(string key);
}
