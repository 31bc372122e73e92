namespace Celeste.Mod.DarkTheme;

/// <summary>
/// Like <see cref="Logger"/>, except it identifies the mod by name.
/// </summary>
internal static class Logging {
    // Name= in everest.yaml, NOT folder name.
    private static string ModName => DarkThemeModule.Instance.Metadata.Name;

    /// <summary>
    /// Messages carry the mod's metadata name, so Instance must exist before any call.
    /// </summary>
    public static void Log(string message)   => Logger.Info(ModName, message);
    public static void Warn(string message)  => Logger.Warn(ModName, message);
    public static void Error(string message) => Logger.Error(ModName, message);
}
