using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ZalvaNex.WindowsClient.Services;

/// <summary>
/// Handles the zalvanex:// URLs the program is started or handed with: sign-in callbacks, and topic
/// links from the web site (zalvanex://topic/&lt;topic id&gt;), whose id is kept for the main window.
/// </summary>
public sealed class DesktopActivationService(Func<string, bool> completeSignIn) {
    private const string Scheme = "zalvanex";
    private Guid? _linkedTopicId;

    public event Action? TopicRequested;

    public void HandleUrl(string url) {
        if (completeSignIn(url)) return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != Scheme || uri.Host != "topic" ||
            !Guid.TryParse(uri.AbsolutePath.Trim('/'), out var topicId)) return;
        _linkedTopicId = topicId;
        TopicRequested?.Invoke();
    }

    /// <summary>Returns the linked topic's id once, or null when no link is waiting.</summary>
    public Guid? TakeLinkedTopicId() {
        var topicId = _linkedTopicId;
        _linkedTopicId = null;
        return topicId;
    }

    /// <summary>Registers the zalvanex scheme for the current user, so Windows starts this executable with the URL.</summary>
    [SupportedOSPlatform("windows")]
    public static void RegisterUrlScheme() {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
        key.SetValue("", "URL:ZalvaNex Capture Studio");
        key.SetValue("URL Protocol", "");
        using var command = key.CreateSubKey(@"shell\open\command");
        command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
    }
}
