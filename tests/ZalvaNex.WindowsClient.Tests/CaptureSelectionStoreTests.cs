/*
 * Checks that CaptureSelectionStore keeps selected program paths in a JSON file across store
 * instances, matches them regardless of case, and ignores blank paths. Each test uses a file in a
 * new randomly named temp folder, which Dispose deletes.
 */
using ZalvaNex.WindowsClient.Services;

namespace ZalvaNex.WindowsClient.Tests;

public sealed class CaptureSelectionStoreTests : IDisposable {
    /// <summary>
    /// The Guid-named folder does not exist yet, so the blank-path test can check that no file was
    /// created at all.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "selection.json");

    public void Dispose() {
        if (File.Exists(_file)) Directory.Delete(Path.GetDirectoryName(_file)!, true);
    }

    [Fact]
    public void ASelectionSurvivesANewStoreOnTheSameFile() {
        Assert.Empty(new CaptureSelectionStore(_file).Paths);
        new CaptureSelectionStore(_file).SetSelected(@"C:\Apps\Editor.exe", true);

        var reopened = new CaptureSelectionStore(_file);

        Assert.Equal([@"C:\Apps\Editor.exe"], reopened.Paths);
        // The path keeps the spelling it was first given, while Contains matches any casing of it.
        Assert.True(reopened.Contains(@"c:\apps\EDITOR.EXE"));
    }

    [Fact]
    public void SetSelected_TreatsAPathDifferingInCaseAsTheSameProgramAndRemovesItOnDeselect() {
        var store = new CaptureSelectionStore(_file);
        store.SetSelected(@"C:\Apps\Editor.exe", true);
        // This call differs only in case, so the store still holds a single entry.
        store.SetSelected(@"C:\APPS\editor.exe", true);
        Assert.Single(store.Paths);

        store.SetSelected(@"c:\apps\editor.exe", false);

        Assert.Empty(store.Paths);
        Assert.Empty(new CaptureSelectionStore(_file).Paths);
    }

    [Fact]
    public void SetSelected_NeverStoresABlankPath() {
        var store = new CaptureSelectionStore(_file);

        store.SetSelected(" ", true);

        Assert.Empty(store.Paths);
        Assert.False(store.Contains(" "));
        Assert.False(File.Exists(_file));
    }
}
