namespace FendeTro.Services;

public static class AppDataHelper
{
    /// <summary>
    /// The app's own folder under LocalApplicationData, made on first use so the stores can
    /// write into it at once.
    /// </summary>
    public static string LocalFolderPath
    {
        get
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FendeTro");
            Directory.CreateDirectory(path);
            return path;
        }
    }
}

public enum AppThemeKind { DeepSapphire, ClearGlass, CelestialIvory }
