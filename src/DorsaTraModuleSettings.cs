/*
 * Empty settings type, named by SettingsType; it adds no options.
 */
namespace Celeste.Mod.DorsaTra {
    public class DorsaTraModuleSettings : EverestModuleSettings {
    }
}
