using System;
using System.IO;

namespace FendeTro.Services;

public static class ThemeManager
{
    public static AppThemeKind Current { get; private set; } = AppThemeKind.DeepSapphire;

    /// <summary>
    /// Raised after a theme has been applied (so the root page can re-apply
    /// its chrome brushes).
    /// </summary>
    public static event Action? Applied;

    private static string FilePath =>
        Path.Combine(AppDataHelper.LocalFolderPath, "theme.txt");

    public static void Apply(AppThemeKind kind)
    {
        // Current is set before the save, so a failed write still changes the theme for this
        // session.
        Current = kind;
        try
        {
            // Save the user's choice.
            File.WriteAllText(FilePath, kind.ToString());
        }
        catch
        {
            // Non-fatal; theme persistence is best-effort.
        }
        // Raised even when saving failed, so the UI still picks up the new theme.
        Applied?.Invoke();
    }

    /// <summary>
    /// Restores the previously saved theme choice, if any.
    /// Call once at startup.
    /// </summary>
    public static void RestoreSaved()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                string raw = File.ReadAllText(FilePath).Trim();
                // Text matching none of the branches below leaves the default theme and raises no
                // event.
                if (Enum.TryParse<AppThemeKind>(raw, out var kind))
                {
                    Current = kind;
                    Applied?.Invoke();
                }
                // Backward compatibility: map old "Light"/"Dark" values
                else if (raw.Equals("Light", StringComparison.OrdinalIgnoreCase))
                {
                    Current = AppThemeKind.CelestialIvory;
                    Applied?.Invoke();
                }
                else if (raw.Equals("Dark", StringComparison.OrdinalIgnoreCase))
                {
                    Current = AppThemeKind.DeepSapphire;
                    Applied?.Invoke();
                }
            }
        }
        catch
        {
            // Use default theme if saved preference can't be read.
        }
    }
}
