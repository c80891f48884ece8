/*
 * Settings object carrying the API URL, null when unset.
 */
namespace ZalvaNex.WindowsClient.Settings;

class AppSettings {
    public string? ApiUrl { get; set; }
}
