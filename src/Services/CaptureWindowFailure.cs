namespace ZalvaNex.WindowsClient.Services;

/// <summary>A selected window that could not be captured, and why.</summary>
public sealed record CaptureWindowFailure(nint Hwnd, Exception Error);
