/*
 * Loads the bundled FFmpeg DLLs once per process under a lock and checks that their major versions
 * match the bindings. It then initializes network support. Check turns FFmpeg's negative result
 * codes into exceptions that carry the library's own message.
 */
using FFmpeg.AutoGen;
using System.IO;
using System.Runtime.InteropServices;

namespace ZalvaNex.WindowsClient.Services.VideoOutput;

internal static unsafe class FfmpegRuntime
{
    private static readonly Lock Sync = new();
    private static bool _loaded;

    public static void EnsureLoaded()
    {
        using var _ = Sync.EnterScope();
        if (_loaded)
            return;

        var directory = Path.Combine(AppContext.BaseDirectory, "ffmpeg");
        string[] libraries =
            ["avutil-59.dll", "swresample-5.dll", "swscale-8.dll",
                "avcodec-61.dll", "avformat-61.dll"];
        // Every file is checked before any is loaded, so a missing DLL fails without loading only
        // part of the set.
        foreach (var library in libraries)
        {
            if (!File.Exists(Path.Combine(directory, library)))
            {
                throw new InvalidOperationException(
                    "FFmpeg runtime is missing. Run scripts/setup-ffmpeg.ps1 and rebuild the client.");
            }
        }
        foreach (var library in libraries)
            NativeLibrary.Load(Path.Combine(directory, library));

        ffmpeg.RootPath = directory;
        // FFmpeg packs a version as major << 16 | minor << 8 | micro, so shifting right by 16
        // leaves the major number; 61.19.100 yields 61.
        if (ffmpeg.avcodec_version() >> 16 != 61 ||
            ffmpeg.avformat_version() >> 16 != 61 ||
            ffmpeg.avutil_version() >> 16 != 59)
        {
            throw new InvalidOperationException(
                "FFmpeg DLLs do not match the bundled 7.1 bindings.");
        }
        Check(ffmpeg.avformat_network_init(),
            "Initialize FFmpeg network support");
        // Set only after every step succeeds, so a failed attempt is retried on the next call.
        _loaded = true;
    }

    /// <summary>
    /// Zero and positive results pass through unchanged; a negative code is described through
    /// av_strerror into a 256-byte stack buffer.
    /// </summary>
    public static void Check(int result, string operation)
    {
        if (result >= 0)
            return;
        var buffer = stackalloc byte[256];
        ffmpeg.av_strerror(result, buffer, 256);
        throw new InvalidOperationException(
            $"{operation}: {Marshal.PtrToStringUTF8((nint)buffer)} ({result}).");
    }
}
