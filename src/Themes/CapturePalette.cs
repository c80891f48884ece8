/*
 * Fixed opaque clear colour for capture rendering, with each 0–255 channel divided by 255.
 */
using Vortice.Mathematics;

namespace ZalvaNex.WindowsClient.Themes;

public static class CapturePalette {
    private const byte Red = 233;
    private const byte Green = 239;
    private const byte Blue = 253;

    public static Color4 ClearColor { get; } = new(
        Red / 255f,
        Green / 255f,
        Blue / 255f,
        1f);
}
