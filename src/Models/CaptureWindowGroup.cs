using System.ComponentModel;
using System.IO;
using System.Windows.Media;
using ZalvaNex.WindowsClient.Services;

namespace ZalvaNex.WindowsClient.Models;

/// <summary>
/// One row per program in the window list. Ticking it from the list calls the callback; Update and
/// UpdateInactive set its values, the selection included, without calling it.
/// </summary>
public sealed class CaptureWindowGroup(string key, Action<CaptureWindowGroup, bool> selectionChanged)
    : INotifyPropertyChanged {
    private bool _isSelected;

    public string Key { get; } = key;
    public string ProcessName { get; private set; } = "";
    public string ExecutablePath { get; private set; } = "";
    public IReadOnlyList<string> Titles { get; private set; } = [];
    public ImageSource? Icon { get; private set; }
    public bool HasWindows { get; private set; }

    public bool IsSelected {
        get => _isSelected;
        set {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            selectionChanged(this, value);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Takes the group's values from its sorted windows, which are never empty.</summary>
    public void Update(IReadOnlyList<CaptureWindowItem> windows, bool selected) {
        ProcessName = windows[0].ProcessName;
        ExecutablePath = windows[0].ExecutablePath;
        Titles = windows.Select(w => w.Title).ToList();
        Icon = windows.Select(w => w.Icon).FirstOrDefault(icon => icon is not null);
        HasWindows = true;
        _isSelected = selected;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>Shows a selected program that has no window open, with its icon greyed.</summary>
    public void UpdateInactive(string path, ImageSource? icon) {
        ProcessName = Path.GetFileNameWithoutExtension(path);
        ExecutablePath = path;
        Titles = [];
        Icon = icon is null ? null : WindowIconService.ToGrayscale(icon);
        HasWindows = false;
        _isSelected = true;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
