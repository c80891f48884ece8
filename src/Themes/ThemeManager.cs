/*
 * Switches between the Dark and Light resource dictionaries by copying every key of the chosen
 * theme into the application resources, overwriting existing entries; IsDark starts false.
 */
using System.Windows;

namespace ZalvaNex.WindowsClient.Themes;

public static class ThemeManager {
    public static bool IsDark { get; private set; }

    public static void Toggle() {
        var resources = Application.Current.Resources;
        var makeDark = !IsDark;
        var newThemeDict = new ResourceDictionary {
            Source = new Uri($"/ZalvaNex.WindowsClient;component/Themes/{(makeDark ? "Dark" : "Light")}.xaml",
                UriKind.Relative)
        };

        foreach (var key in newThemeDict.Keys) resources[key] = newThemeDict[key];

        IsDark = makeDark;
    }
}
