/*
 * Empty save-data type, named by the module's SaveDataType property.
 */
namespace Celeste.Mod.DorsaTra {
    public class DorsaTraModuleSaveData : EverestModuleSaveData {
    }
}
