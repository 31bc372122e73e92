/*
 * Empty save-data class for the module; it adds no fields.
 */
namespace Celeste.Mod.DarkTheme;
public class darkthemeSaveData : EverestModuleSaveData {
}
