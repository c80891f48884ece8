/*
 * Keeps the signed-in user's topic list, creates topics, and fetches a checked RTMP publishing
 * address for the selected topic. It also keeps the list of capturable windows, and their
 * per-program groups, in step with a capture selection store keyed by executable path. Topic
 * loading and creation share two busy flags, so only one of them runs at a time. Window
 * enumeration runs off the UI thread. Its results are merged into existing items, so bound objects
 * and their selection survive each refresh. Selection changes flow from window items, groups and
 * the store back into each other, and WindowSelectionChanged is raised whenever the set of
 * selected windows changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;
using ZalvaNex.Common;
using ZalvaNex.WindowsClient.ApiClients;
using ZalvaNex.WindowsClient.Services;
using ZalvaNex.WindowsClient.Models;

namespace ZalvaNex.WindowsClient.ViewModels;

public class MainViewModel : INotifyPropertyChanged
{
    private readonly TopicClient _topicClient;
    private readonly UserClient _userClient;
    private readonly StreamPublishClient _streamPublishClient;
    /// <summary>
    /// Holds the executable paths of selected programs. Window IsSelected flags and group states
    /// are derived from it and written back to it.
    /// </summary>
    private readonly CaptureSelectionStore _captureSelection;
    private TopicDto? _selectedTopic;
    public ObservableCollection<TopicDto> Topics { get; } = new();
    /// <summary>
    /// Holds one item per (Hwnd, ProcessId) pair. UpdateWindows keeps this pair unique, so later
    /// ToDictionary calls on it do not meet duplicate keys.
    /// </summary>
    public ObservableCollection<CaptureWindowItem> Windows { get; } = new();
    /// <summary>
    /// Holds one group per executable path, or per window when the path is unknown, plus inactive
    /// groups for stored paths that have no open windows.
    /// </summary>
    public ObservableCollection<CaptureWindowGroup> WindowGroups { get; } = new();
    /// <summary>
    /// IsLoadingTopics and IsCreatingTopic act together as one busy guard. Their setters are
    /// private, so each change is announced by hand with OnPropertyChanged.
    /// </summary>
    public bool IsLoadingTopics { get; private set; }
    public bool IsCreatingTopic { get; private set; }
    public string TopicsStatus { get; private set; } = "";

    public TopicDto? SelectedTopic
    {
        get => _selectedTopic;
        set
        {
            _selectedTopic = value;
            OnPropertyChanged(nameof(SelectedTopic));
        }
    }

    /// <summary>
    /// Uses a selection store at its default path. The internal constructor accepts any store
    /// instead.
    /// </summary>
    public MainViewModel(TopicClient topicClient, UserClient userClient, StreamPublishClient streamPublishClient)
        : this(topicClient, userClient, new CaptureSelectionStore(CaptureSelectionStore.DefaultPath),
            streamPublishClient)
    {
    }

    internal MainViewModel(TopicClient topicClient, UserClient userClient, CaptureSelectionStore captureSelection,
        StreamPublishClient streamPublishClient)
    {
        _streamPublishClient = streamPublishClient;
        _topicClient = topicClient;
        _userClient = userClient;
        _captureSelection = captureSelection;
        // Building the groups at once lets stored programs appear as inactive groups before the
        // first window enumeration finishes.
        UpdateWindowGroups();
    }

    public async Task LoadTopicsAsync(CancellationToken cancellationToken = default)
    {
        // A busy call returns quietly here, whereas CreateTopicAsync throws in the same situation.
        if (IsLoadingTopics || IsCreatingTopic) return;
        IsLoadingTopics = true;
        var previousStatus = TopicsStatus;
        TopicsStatus = "Loading topics…";
        OnPropertyChanged(nameof(IsLoadingTopics));
        OnPropertyChanged(nameof(TopicsStatus));
        // Remembers the selection so a refresh keeps it. If the topic is still listed it stays
        // selected; otherwise the first topic is selected.
        var selectedId = SelectedTopic?.Id;

        try
        {
            // The current user's nickname is used to filter each page down to the user's own
            // topics.
            var user = await _userClient.GetCurrentUserAsync(cancellationToken);
            var allTopics = new List<TopicDto>();
            // Records every continuation token already followed, so a server that repeats a token
            // cannot make the loop run forever.
            var seenTokens = new HashSet<string>();
            string? continuationToken = null;
            do
            {
                var response = await _topicClient.GetTopicListAsync(
                    TopicListType.Recent,
                    takeTotal: 100,
                    continuationToken,
                    cancellationToken: cancellationToken);

                // Topics whose Owner is null never match the nickname and are dropped.
                allTopics.AddRange(response.Items.Where(topic => topic.Owner?.Nickname == user.Nickname));
                continuationToken = response.ContinuationToken;
                if (!string.IsNullOrEmpty(continuationToken) && !seenTokens.Add(continuationToken))
                    throw new InvalidOperationException("The server returned a repeated topics page.");
            } while (!string.IsNullOrEmpty(continuationToken));

            // The collection is replaced only after every page has loaded, so a failure part-way
            // through never leaves a partial list.
            Topics.Clear();
            // DistinctBy keeps the first copy of a topic that appears on several pages.
            foreach (var topic in allTopics.DistinctBy(topic => topic.Id)) Topics.Add(topic);
            SelectedTopic = Topics.FirstOrDefault(t => t.Id == selectedId) ?? Topics.FirstOrDefault();
            TopicsStatus = Topics.Count == 0 ? "You have no topics yet." : "Select a topic for streaming.";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A cancelled refresh leaves the current topics and their status as they are.
            TopicsStatus = previousStatus;
        }
        catch (Exception)
        {
            // Any failure other than a requested cancellation empties the list and the selection
            // and shows the retry message.
            Topics.Clear();
            SelectedTopic = null;
            TopicsStatus = "Could not load topics. Click Refresh to try again.";
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the busy flag is always released
            // and the status is always re-announced.
            IsLoadingTopics = false;
            OnPropertyChanged(nameof(IsLoadingTopics));
            OnPropertyChanged(nameof(TopicsStatus));
        }
    }

    public async Task CreateTopicAsync(string title, CancellationToken cancellationToken = default)
    {
        // The title is checked as given, before the busy check. The trimmed form is what gets
        // sent.
        if (!TopicTitleRules.HasValidLength(title))
            throw new ArgumentException(TopicTitleRules.LengthError, nameof(title));
        // Throws rather than returning, so the caller can tell the user why nothing happened.
        if (IsLoadingTopics || IsCreatingTopic) throw new InvalidOperationException("Topics are busy. Please try again.");

        IsCreatingTopic = true;
        OnPropertyChanged(nameof(IsCreatingTopic));
        try
        {
            var created = await _topicClient.CreateAsync(new CreateTopicModel
            {
                Title = title.Trim(),
                Tags = new List<TagModel>(),
                Insights = new List<InsightModel>()
            }, cancellationToken);

            // Converts the create response into the list item shape. Null URLs become empty
            // strings, and null recordings become an empty list.
            var topic = new TopicDto
            {
                Id = created.Id,
                Title = created.Title,
                TitleSlug = created.TitleSlug,
                SpriteUrl = created.SpriteUrl ?? "",
                ThumbnailUrl = created.ThumbnailUrl ?? "",
                Owner = new TopicOwnerDto
                {
                    Nickname = created.Owner.Nickname,
                    FullName = created.Owner.FullName,
                    Title = created.Owner.Title,
                    AvatarUrl = created.Owner.AvatarUrl ?? ""
                },
                Recordings = (created.Recordings ?? new List<RecordingModel>()).Select(r => new TopicRecordingDto
                {
                    StartTime = r.StartTime,
                    EndTime = r.EndTime
                }).ToList()
            };
            // The new topic goes to the front of the list without a full reload.
            Topics.Insert(0, topic);
            SelectedTopic = topic;
            TopicsStatus = "Select a topic for streaming.";
            // Exceptions from CreateAsync propagate to the caller and leave the list and status
            // unchanged. The finally block still clears the busy flag.
            OnPropertyChanged(nameof(TopicsStatus));
        }
        finally
        {
            IsCreatingTopic = false;
            OnPropertyChanged(nameof(IsCreatingTopic));
        }
    }

    public void SelectLinkedTopic(Guid topicId)
    {
        // Only topics already loaded for the signed-in user can be selected.
        var topic = Topics.FirstOrDefault(t => t.Id == topicId)
            ?? throw new InvalidOperationException("This topic is unavailable for the current account.");
        // Only works after LoadTopicsAsync has filled Topics; until then every id throws.
        SelectedTopic = topic;
        TopicsStatus = "Check your selected windows, then click Start stream.";
        OnPropertyChanged(nameof(TopicsStatus));
    }

    public async Task<string> PrepareStreamDestinationAsync(CancellationToken cancellationToken = default)
    {
        // The topic is captured before the await so the response can be checked against it
        // afterwards.
        var selected = SelectedTopic ?? throw new InvalidOperationException("Select a topic first.");
        try
        {
            var response = await _streamPublishClient.CreateAsync(
                selected.Id,
                new CreateStreamPublishSessionRequest { Transport = StreamTransport.Rtmp },
                cancellationToken);
            // If the selection changed while the request was in flight, the address belongs to the
            // previous topic and is discarded.
            if (SelectedTopic?.Id != selected.Id)
                throw new InvalidOperationException("The selected topic changed. Try starting again.");
            if (!Uri.TryCreate(response.PublishUrl, UriKind.Absolute, out var publish) ||
                publish.Scheme is not ("rtmp" or "rtmps") || string.IsNullOrEmpty(publish.Host) ||
                !string.IsNullOrEmpty(publish.UserInfo) || !string.IsNullOrEmpty(publish.Fragment))
            {
                throw new InvalidOperationException("The server returned invalid publishing credentials.");
            }
            // Returns the server's own string rather than the parsed Uri, so its exact form is
            // kept.
            return response.PublishUrl;
        }
        // ApiException messages may contain transport details; show a generic message instead.
        catch (ApiException)
        {
            // Only ApiException is replaced here. The topic-change and URL-check errors above are
            // InvalidOperationException and pass through unchanged.
            throw new InvalidOperationException("Could not prepare the stream. Check your connection and topic access, then try again.");
        }
    }



    public event EventHandler? WindowSelectionChanged;

    /// <summary>
    /// Holds the enumeration in flight, so that overlapping calls share one run.
    /// </summary>
    private Task _loadWindowsTask = Task.CompletedTask;

    public Task LoadWindowsAsync(CancellationToken cancellationToken = default)
    {
        // Enumeration reads icons, process names and executable paths.  Keep the UI thread responsive.
        if (!_loadWindowsTask.IsCompleted) return _loadWindowsTask; // ignore repeated ticks/kicks
        // Only the first caller's token controls a run. Tokens passed while a run is in progress
        // are ignored.
        _loadWindowsTask = LoadWindowsCoreAsync(cancellationToken);
        return _loadWindowsTask;
    }

    private async Task LoadWindowsCoreAsync(CancellationToken cancellationToken)
    {
        // These snapshots are taken on the calling thread so the background work never reads the
        // observable collections. Known icons are passed to enumeration so they can be reused.
        var icons = Windows.ToDictionary(w => (w.Hwnd, w.ProcessId), w => w.Icon);
        var savedPaths = _captureSelection.Paths.ToArray();
        var inactiveIcons = new Dictionary<string, ImageSource?>(_inactiveIcons, StringComparer.OrdinalIgnoreCase);
        var newWindows = await Task.Run(() =>
        {
            // Windows are ordered by process name and then title, and that order is also the order
            // in which new items are added.
            var available = WindowEnumerationService.GetCapturableWindows(icons)
                .OrderBy(w => w.ProcessName).ThenBy(w => w.Title).ToList();
            var livePaths = available.Select(w => w.ExecutablePath).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Icon lookup touches both the file and the shell, so only read what the UI does not already know.
            foreach (var path in savedPaths.Where(path => !livePaths.Contains(path) && !inactiveIcons.ContainsKey(path)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only stored programs with no live window and no cached icon are looked up. For
                // example, with stored paths a.exe and b.exe, where a.exe is running and b.exe is
                // already cached, nothing is read.
                inactiveIcons[path] = WindowIconService.GetExecutableIcon(path);
            }

            return available;
        }, cancellationToken);

        // A cancellation after the worker finishes skips both the icon merge and the list update.
        cancellationToken.ThrowIfCancellationRequested();
        // Icons loaded in the background are merged into the shared cache only here, back on the
        // calling thread.
        foreach (var icon in inactiveIcons) _inactiveIcons[icon.Key] = icon.Value;
        UpdateWindows(newWindows);
    }

    /// <summary>
    /// Icons for selected programs that currently have no windows, keyed by path and compared
    /// case-insensitively.
    /// </summary>
    private readonly Dictionary<string, ImageSource?> _inactiveIcons = new(StringComparer.OrdinalIgnoreCase);

    internal void UpdateWindows(IReadOnlyList<CaptureWindowItem> available)
    {
        // Identity pairs the handle with the process id, so a handle reused by a different process
        // counts as a new window.
        var handles = available.Select(w => (w.Hwnd, w.ProcessId)).ToHashSet();
        var changed = false;

        // The ToList is needed because items are removed while iterating. Each removed item is
        // unsubscribed, and removing a selected one counts as a selection change.
        foreach (var window in Windows.Where(w => !handles.Contains((w.Hwnd, w.ProcessId))).ToList())
        {
            window.PropertyChanged -= WindowChanged;
            changed |= window.IsSelected;
            Windows.Remove(window);
        }

        var existing = Windows.ToDictionary(w => (w.Hwnd, w.ProcessId));
        var resolvedSelections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var window in available)
        {
            // Existing items are updated in place so bindings keep the same objects. An icon is
            // filled only if one is missing.
            if (existing.TryGetValue((window.Hwnd, window.ProcessId), out var current))
            {
                current.Title = window.Title;
                current.ProcessName = window.ProcessName;
                current.Icon ??= window.Icon;
                if (string.IsNullOrEmpty(current.ExecutablePath) && !string.IsNullOrEmpty(window.ExecutablePath))
                {
                    // The executable path was not known when this window was first seen; use it as the stable key now.
                    current.ExecutablePath = window.ExecutablePath;
                    // A window selected before its path was known writes that path to the store
                    // and marks the path so its sibling windows are selected below.
                    if (current.IsSelected) { _captureSelection.SetSelected(current.ExecutablePath, true); resolvedSelections.Add(current.ExecutablePath); }
                    // A window whose newly known path is already stored becomes selected. The
                    // handler is detached first so this does not also toggle its whole group.
                    if (!current.IsSelected && _captureSelection.Contains(current.ExecutablePath))
                    {
                        current.PropertyChanged -= WindowChanged;
                        current.IsSelected = true;
                        current.PropertyChanged += WindowChanged;
                        changed = true;
                    }
                }
            }
            else
            {
                // New windows take their selection from the store. The handler is attached after
                // that, so the initial value does not fire WindowChanged.
                window.IsSelected = _captureSelection.Contains(window.ExecutablePath);
                changed |= window.IsSelected;
                window.PropertyChanged += WindowChanged;
                Windows.Add(window);
            }
        }
        // Select every other window of a program whose path was resolved for a selected window in this pass.
        foreach (var window in Windows.Where(w => !w.IsSelected && resolvedSelections.Contains(w.ExecutablePath)).ToList())
        {
            // For example, suppose window A was selected while its key was window:1:10. Once A's
            // path resolves to p, another window with path p becomes selected here as well.
            SetWindowSelected(window, true);
            changed = true;
        }
        UpdateWindowGroups();
        // The groups are rebuilt on every pass, but the event fires only when some selection
        // actually changed.
        if (changed) WindowSelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void WindowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Ticking one window applies the same state to every window in its group and to the store.
        if (e.PropertyName == nameof(CaptureWindowItem.IsSelected) && sender is CaptureWindowItem window)
            SelectWindowGroup(GetWindowGroupKey(window), window.IsSelected);
    }

    /// <summary>
    /// Example: path C:\App\a.exe gives the key path:C:\App\a.exe. A window without a path, say
    /// handle 5 in process 9, gives window:5:9, so unknown-path windows are never merged together.
    /// </summary>
    private static string GetWindowGroupKey(CaptureWindowItem window) =>
        string.IsNullOrWhiteSpace(window.ExecutablePath)
            ? $"window:{window.Hwnd}:{window.ProcessId}"
            : "path:" + window.ExecutablePath;

    private void UpdateWindowGroups()
    {
        // Existing group objects are reused by key, so the UI keeps the same instances across
        // rebuilds.
        var existing = WindowGroups.ToDictionary(g => g.Key, StringComparer.OrdinalIgnoreCase);
        var desired = new List<CaptureWindowGroup>();
        foreach (var windows in Windows.GroupBy(GetWindowGroupKey, StringComparer.OrdinalIgnoreCase))
        {
            var sortedWindows = windows.OrderBy(w => w.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (!existing.TryGetValue(windows.Key, out var group)) group = new CaptureWindowGroup(windows.Key, (g, selected) => SelectWindowGroup(g.Key, selected));
            // A group counts as selected when its path is stored or any of its windows is
            // selected. sortedWindows is never empty because it comes from GroupBy.
            group.Update(sortedWindows, _captureSelection.Contains(sortedWindows[0].ExecutablePath) || sortedWindows.Any(w => w.IsSelected));
            desired.Add(group);
        }

        // Selected programs without open windows are shown as inactive groups.
        var represented = desired.Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var path in _captureSelection.Paths)
        {
            // Uses the same path: prefix as GetWindowGroupKey, so when the program opens a window,
            // its inactive group becomes the live group.
            var key = "path:" + path;
            if (represented.Contains(key)) continue;
            if (!existing.TryGetValue(key, out var group)) group = new CaptureWindowGroup(key, (g, selected) => SelectWindowGroup(g.Key, selected));
            _inactiveIcons.TryGetValue(path, out var inactiveIcon);
            // The icon stays null until a background enumeration has loaded it.
            group.UpdateInactive(path, inactiveIcon);
            desired.Add(group);
        }

        // Groups with windows come first, then they are ordered by process name, path and first
        // title.
        var ordered = desired.OrderByDescending(g => g.HasWindows).ThenBy(g => g.ProcessName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(g => g.ExecutablePath, StringComparer.OrdinalIgnoreCase).ThenBy(g => g.Titles.FirstOrDefault(), StringComparer.CurrentCultureIgnoreCase).ToList();
        // Stale groups are removed first, then each group is inserted or moved into place, so the
        // bound list changes item by item instead of being rebuilt.
        foreach (var group in WindowGroups.Except(ordered).ToList()) WindowGroups.Remove(group);
        for (var target = 0; target < ordered.Count; target++)
        {
            var group = ordered[target];
            var current = WindowGroups.IndexOf(group);
            if (current < 0) WindowGroups.Insert(target, group);
            else if (current != target) WindowGroups.Move(current, target);
        }
    }

    private void SelectWindowGroup(string key, bool selected)
    {
        var matches = Windows.Where(w => GetWindowGroupKey(w).Equals(key, StringComparison.OrdinalIgnoreCase)).ToList();
        // With no open windows, the path comes from the inactive group, so unticking that group
        // removes the program from the store.
        var path = matches.Count > 0 ? matches[0].ExecutablePath
            : WindowGroups.FirstOrDefault(g => g.Key.Equals(key, StringComparison.OrdinalIgnoreCase))?.ExecutablePath;
        if (path is null) return;

        _captureSelection.SetSelected(path, selected);
        foreach (var window in matches) SetWindowSelected(window, selected);
        UpdateWindowGroups();
        // Toggling an inactive group changes only the store, so no selection event is raised.
        if (matches.Count > 0) WindowSelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SetWindowSelected(CaptureWindowItem window, bool selected)
    {
        // Detaching the handler keeps this change from re-entering SelectWindowGroup through
        // WindowChanged.
        window.PropertyChanged -= WindowChanged;
        window.IsSelected = selected;
        window.PropertyChanged += WindowChanged;
    }

    /// <summary>
    /// Unticks just this window. The store and other windows of the same program are left as they
    /// are, so the group may still show as selected.
    /// </summary>
    internal void DeselectFailedWindow(CaptureWindowItem window)
    {
        // An unselected window is a no-op, so no event is raised.
        if (!window.IsSelected) return;
        SetWindowSelected(window, false);
        UpdateWindowGroups();
        WindowSelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string prop) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
}
