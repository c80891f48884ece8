/*
 * Lists top-level windows worth offering as capture targets. The EnumWindows callback drops the
 * shell window, windows failing IsCaptureCandidate, parented or owned windows, and windows without
 * a non-blank title. Each remaining window becomes a CaptureWindowItem with its title, process
 * name, executable path and icon. Executable paths are looked up once per process id within one
 * call. Icons come from the optional icons map when it has an entry for the window and process,
 * and otherwise from WindowIconService.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalvaNex.WindowsClient.Services;

public static class WindowEnumerationService
{
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    private const uint GW_OWNER = 4;

    /// <summary>
    /// Sequential layout matches the Win32 RECT that GetClientRect fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetWindowText( IntPtr hWnd, StringBuilder lpString, int nMaxCount);
    
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetWindowTextLength(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern IntPtr GetShellWindow();

    [DllImport("user32.dll")]
    private static extern IntPtr GetParent(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(
        SafeProcessHandle process,
        uint flags,
        StringBuilder path,
        ref uint size);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int index);
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr hWnd, out NativeRect rect);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool GetWindowDisplayAffinity(IntPtr hWnd, out uint affinity);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr hWnd, int attribute, out uint value, int size);
    
    /// <summary>
    /// Returns an empty string when the process cannot be opened or its image name cannot be
    /// queried, for example after the process has exited.
    /// </summary>
    private static string GetExecutablePath(uint processId)
    {
        using var process =
            OpenProcess(0x1000, false, processId);
        if (process.IsInvalid)
            return "";
        // 32768 characters fits the longest extended-length Windows path. size goes in as the
        // buffer capacity and comes back as the written length.
        var path = new StringBuilder(32768);
        uint size = (uint)path.Capacity;
        
        return QueryFullProcessImageName(process, 0, path, ref size) ?
            path.ToString() : "";
    }

    /// <summary>
    /// A window qualifies only if it is visible and not cloaked, and has neither extended style
    /// tested below. It also needs a non-empty client area unless minimized, and a display affinity
    /// of zero. A failed cloak query counts as not cloaked.
    /// </summary>
    private static bool IsCaptureCandidate(IntPtr hWnd)
    {
        if (!IsWindowVisible(hWnd))
            return false;

        // Skip cloaked windows.
        if (DwmGetWindowAttribute(hWnd, 14, out var cloaked, sizeof(uint)) == 0 && cloaked != 0)
            return false;
        // The value read here is tested as extended style bits against the WS_EX_ flags below.
        var style = GetWindowLongPtr(hWnd, -20).ToInt64();
        const long WS_EX_TOOLWINDOW = 0x00000080;
        const long WS_EX_NOACTIVATE = 0x08000000;
        if ((style & (WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE)) != 0)
            return false;

        // Minimized windows skip the client-area test and stay listed; a restored window with a
        // zero-width or zero-height client area is dropped.
        if (!IsIconic(hWnd))
        {
            if (!GetClientRect(hWnd, out var client) || client.Right <= client.Left || client.Bottom <= client.Top)
                return false;
        }
        // If GetWindowDisplayAffinity fails the window stays eligible; only a successful call
        // returning a nonzero affinity excludes it.
        if (GetWindowDisplayAffinity(hWnd, out var affinity) && affinity != 0)
            return false;
        return true;
    }
    
    /// <summary>
    /// The icons map lets a caller reuse icons already loaded for a (window, process) pair; without
    /// it, or on a miss, each icon is read from the window.
    /// </summary>
    public static List<Models.CaptureWindowItem>GetCapturableWindows(IReadOnlyDictionary<(nint Hwnd, uint ProcessId), System.Windows.Media.ImageSource>? icons = null)
    {
        var result = new List<Models.CaptureWindowItem>();
        // Caches executable paths per process id for this call only, so several windows of one
        // process open that process once.
        var executablePaths = new Dictionary<uint, string>();
        var shellWindow = GetShellWindow();
 
        // The callback returns true on every path, so enumeration always runs to the end. A false
        // return from EnumWindows itself becomes a Win32Exception built from the last error.
        if (!EnumWindows(
                (hWnd, _) =>
                {
                    // Skip the shell/taskbar explicitly.
                    if (hWnd == shellWindow)
                        return true;
                    if (!IsCaptureCandidate(hWnd))
                        return true;
                    // Exclude owned popups and child controls.
                    if (GetParent(hWnd) != IntPtr.Zero)
                        return true;
                    if (GetWindow(hWnd, GW_OWNER) != IntPtr.Zero)
                        return true;
                    // A zero length covers both a window without a title and a failed query, and
                    // either way the window is skipped.
                    var length = GetWindowTextLength(hWnd);
                    if (length == 0)
                        return true;
                    // One extra character leaves room for the terminating null, and GetWindowText
                    // receives the full capacity as its limit.
                    var builder = new StringBuilder(length + 1);
                    GetWindowText(hWnd, builder, builder.Capacity);
                    var title = builder.ToString();
                    if (string.IsNullOrWhiteSpace(title))
                        return true;
                    GetWindowThreadProcessId(hWnd, out var processId);
                    string processName;
                    // The process lookup throws for a process that has exited since its window was
                    // found, so the name falls back to Unknown.
                    try
                    {
                        using var process =
                            System.Diagnostics.Process.GetProcessById((int)processId);
                        processName = process.ProcessName;
                    }
                    catch
                    {
                        processName = "Unknown";
                    }

                    if (!executablePaths.TryGetValue(processId, out var executablePath))
                        executablePaths[processId] = executablePath =
                            GetExecutablePath(processId);
                    // IsSelected starts false for every item. The icon comes from the caller's map
                    // on a hit and from the window otherwise.
                    result.Add(new Models.CaptureWindowItem
                    {
                        Hwnd = hWnd,
                        ProcessId = processId,
                        Title = title,
                        ProcessName = processName,
                        ExecutablePath = executablePath,
                        Icon = icons is not null &&
                            icons.TryGetValue((hWnd, processId), out var icon)
                            ? icon : WindowIconService.GetIcon(hWnd),
                        IsSelected = false
                    });

                    return true;
                },
                IntPtr.Zero))
        {
            throw new System.ComponentModel.Win32Exception(
                Marshal.GetLastWin32Error());
        }

        return result;
    }

}
