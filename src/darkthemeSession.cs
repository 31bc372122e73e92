/*
 * Empty per-session data class for the module; adds no fields.
 */
namespace Celeste.Mod.DarkTheme;
public class darkthemeSession : EverestModuleSession {
}
