// Does what the loader does for the mod: creates DorsaTraModule with its settings, session and save
// data, loads it, loads the map file named on the command line into a level, runs the map's steps
// and prints what each leaves, then unloads the module. Usage: Example <map.json>
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.DorsaTra;
using Celeste.Mod.DorsaTra.Entities;
using Microsoft.Xna.Framework;
using Monocle;

// Replays a JSON map one step at a time after building the module as the loader does. Each step
// first writes its inputs into shared state: the player's position, the static feather and
// vertical input values, the core mode and the session flags. It then advances the level by the
// given number of frames through Host and prints every entity's state, and can also print the draw
// calls of one rendered frame. Input values are statics, so a value set in one step stays in force
// for every later step until another step overwrites it.
if (args.Length != 1) {
    Console.Error.WriteLine("usage: Example <map.json>");
    return 2;
}
// Invariant culture makes Format and the step header print a dot as the decimal mark on every
// machine, so 1.5 always prints as "1.5" and never as "1,5".
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

DorsaTraModule module = new();
module._Settings = (EverestModuleSettings) Activator.CreateInstance(module.SettingsType);
module._Session = (EverestModuleSession) Activator.CreateInstance(module.SessionType);
module._SaveData = (EverestModuleSaveData) Activator.CreateInstance(module.SaveDataType);
module.Load();
// This must come before LoadLevel, because the Booster constructor calls GFX.SpriteBank.Create on
// the level's entities.
GFX.Load(Host.ModRoot());

string json = File.ReadAllText(args[0]);
// The same text is parsed twice: Host builds the level from it, and the JsonDocument below only
// reads the steps.
Level level = Host.LoadLevel(json);
using JsonDocument map = JsonDocument.Parse(json);
int number = 0;
foreach (JsonElement step in map.RootElement.GetProperty("steps").EnumerateArray()) {
    if (step.TryGetProperty("player", out JsonElement position)) {
        // Player is tracked, so this finds it, but a step with "player" throws when the map holds
        // no Player.
        level.Tracker.GetEntity<Player>().Position = ReadVector(position);
    }
    if (step.TryGetProperty("feather", out JsonElement feather)) {
        Input.Feather.Value = ReadVector(feather);
    }
    if (step.TryGetProperty("moveY", out JsonElement moveY)) {
        Input.MoveY.Value = moveY.GetInt32();
    }
    if (step.TryGetProperty("coreMode", out JsonElement coreMode)) {
        // The parse ignores case, so "hot" gives Hot. Setting the mode through the level notifies
        // the CoreModeListeners, and it does so only when the mode changes.
        level.CoreMode = Enum.Parse<Session.CoreModes>(coreMode.GetString(), true);
    }
    if (step.TryGetProperty("flags", out JsonElement flags)) {
        foreach (JsonProperty flag in flags.EnumerateObject()) {
            level.Session.SetFlag(flag.Name, flag.Value.GetBoolean());
        }
    }
    // A step without "frames" runs 0 frames, so it only applies its settings and prints the
    // current state.
    int frames = step.TryGetProperty("frames", out JsonElement count) ? count.GetInt32() : 0;
    Host.RunFrames(level, frames);
    // The prefix increment numbers the first step 1.
    Console.WriteLine($"-- step {++number}: {frames} frames, at {level.TimeActive:0.00} s");
    foreach (Entity entity in level.Entities) {
        Console.WriteLine("  " + Describe(entity));
    }
    if (step.TryGetProperty("render", out JsonElement render) && render.GetBoolean()) {
        foreach (string line in Host.RenderFrame(level)) {
            Console.WriteLine("    draw " + line);
        }
    }
}
module.Unload();
return 0;

// A vector is a two-element JSON array, so [8, -16] gives (8, -16).
static Vector2 ReadVector(JsonElement pair) => new(pair[0].GetSingle(), pair[1].GetSingle());

// Floats and vector parts keep at most two decimals, so 3.14159f prints "3.14" and 2f prints "2".
// A null value gives null, which prints as nothing.
static string Format(object value) => value switch {
    float number => number.ToString("0.##"),
    Vector2 vector => $"{vector.X:0.##},{vector.Y:0.##}",
    _ => value?.ToString()
};

static string Describe(Entity entity) {
    StringBuilder line = new($"{entity.GetType().Name} at {Format(entity.Position)} {(entity.Collidable ? "collidable" : "uncollidable")}/{(entity.Visible ? "visible" : "hidden")}");
    if (entity.Get<Sprite>() is { } sprite) {
        line.Append($" sprite {sprite.Path}{sprite.CurrentAnimationID}");
    }
    if (entity is Player player) {
        // State is the raw StateMachine integer: 0 normal, 3 swim, 4 boost, 11 dummy.
        line.Append($" state {player.StateMachine.State} dashFraction {Format(FractionRefill.GetDashFraction(player))}");
    }
    foreach (FieldInfo field in entity.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)) {
        Type type = field.FieldType;
        // GetFields also returns inherited public fields, so fields declared on Entity itself are
        // dropped here. Only simple values are printed, so a Refill adds its twoDashes, oneUse and
        // respawnTimer, but not references such as sprites.
        if (field.DeclaringType != typeof(Entity) && (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Vector2))) {
            line.Append($" {field.Name}={Format(field.GetValue(entity))}");
        }
    }
    return line.ToString();
}
