/*
 * Empty per-session state type, named by the module's SessionType property.
 */
namespace Celeste.Mod.DorsaTra {
    public class DorsaTraModuleSession : EverestModuleSession {
    }
}
