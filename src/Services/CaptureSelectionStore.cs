using System.IO;
using System.Text.Json;

namespace ZalvaNex.WindowsClient.Services;

/// <summary>
/// The executable paths of the programs the user ticked, kept across runs in a JSON file. Paths
/// compare ignoring case; each change is saved at once.
/// </summary>
public sealed class CaptureSelectionStore {
    private readonly string _file;
    private readonly HashSet<string> _paths;

    public CaptureSelectionStore(string file) {
        _file = file;
        _paths = new HashSet<string>(
            File.Exists(file) ? JsonSerializer.Deserialize<string[]>(File.ReadAllText(file)) ?? [] : [],
            StringComparer.OrdinalIgnoreCase);
    }

    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvaNex", "capture-selection.json");

    public IReadOnlyCollection<string> Paths => _paths;

    public bool Contains(string? path) => !string.IsNullOrWhiteSpace(path) && _paths.Contains(path);

    /// <summary>A blank path (a window whose executable is unknown) is never stored.</summary>
    public void SetSelected(string path, bool selected) {
        if (string.IsNullOrWhiteSpace(path) || !(selected ? _paths.Add(path) : _paths.Remove(path))) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(_paths));
    }
}
