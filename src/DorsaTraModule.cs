/*
 * Registers the mod with Everest and links the settings, session and save-data types to it. The
 * constructor stores the one instance that the static Settings, Session and SaveData accessors
 * cast from. Load attaches the hook sets of four entities, and Unload detaches the same four in
 * the same order.
 */
using System;

namespace Celeste.Mod.DorsaTra {
    public class DorsaTraModule : EverestModule {
        public static DorsaTraModule Instance { get; private set; }

        public override Type SettingsType => typeof(DorsaTraModuleSettings);
        /// <summary>
        /// Casts the base-class storage to this mod's own type, so it works only after the
        /// constructor has set Instance.
        /// </summary>
        public static DorsaTraModuleSettings Settings => (DorsaTraModuleSettings) Instance._Settings;

        public override Type SessionType => typeof(DorsaTraModuleSession);
        public static DorsaTraModuleSession Session => (DorsaTraModuleSession) Instance._Session;

        public override Type SaveDataType => typeof(DorsaTraModuleSaveData);
        public static DorsaTraModuleSaveData SaveData => (DorsaTraModuleSaveData) Instance._SaveData;

        public DorsaTraModule() {
            Instance = this;
            Logger.SetLogLevel("DorsaTraModule", LogLevel.Verbose);
        }

        public override void Load() {
            Entities.FreezeBooster.Hooks.Hook();
            Entities.WaterBlock.Hooks.Hook();
            Entities.FractionRefill.Hooks.Hook();
            Entities.FeatherMinigameNonSoftlock.Hooks.Hook();
        }

        public override void Unload() {
            Entities.FreezeBooster.Hooks.Unhook();
            Entities.WaterBlock.Hooks.Unhook();
            Entities.FractionRefill.Hooks.Unhook();
            Entities.FeatherMinigameNonSoftlock.Hooks.Unhook();
        }
    }
}
