using Celeste;
using Celeste.Mod;
using Celeste.Mod.DorsaTra;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorsaTra.Tests;

/// <summary>Each test runs with the module created and loaded as the loader does it, and unloaded after.</summary>
public abstract class ModTest : IDisposable {
    protected readonly DorsaTraModule Module = new();

    static ModTest() => GFX.Load(Host.ModRoot());

    protected ModTest() {
        Input.Feather.Value = Vector2.Zero;
        Input.MoveY.Value = 0;
        Module._Settings = (EverestModuleSettings) Activator.CreateInstance(Module.SettingsType);
        Module._Session = (EverestModuleSession) Activator.CreateInstance(Module.SessionType);
        Module._SaveData = (EverestModuleSaveData) Activator.CreateInstance(Module.SaveDataType);
        Module.Load();
    }

    public void Dispose() => Module.Unload();

    /// <summary>A level from map JSON written with single quotes.</summary>
    protected static Level Load(string entities, string session = "{}") =>
        Host.LoadLevel($"{{'session':{session},'entities':[{entities}]}}".Replace('\'', '"'));

    protected static void Run(Level level, float seconds) => Host.RunFrames(level, (int) MathF.Round(seconds * 60f));

    protected static T Get<T>(Level level) where T : Entity => level.Entities.OfType<T>().First();
}
