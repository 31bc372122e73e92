/*
 * Holds the chosen sprite theme, kept out of Everest's generated settings menu.
 */
namespace Celeste.Mod.DarkTheme;
public class DarkThemeSettings : EverestModuleSettings {
    [SettingIgnore]
    public SpriteTheme Theme { get; set; }
}
