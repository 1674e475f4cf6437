// Stand-in for the game's mod loader (namespace Celeste.Mod): the module base types, the logger,
// the custom entity attribute, and the host's part: loading content and a map into a level.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Celeste.Mod.Entities;
using Celeste.Mod.Helpers;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.Entities {
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEntityAttribute : Attribute {
        public string[] IDs;

        public CustomEntityAttribute(params string[] ids) {
            IDs = ids;
        }
    }
}

namespace Celeste.Mod {
    public class EverestModuleSettings { }
    public class EverestModuleSession { }
    public class EverestModuleSaveData { }

    public abstract class EverestModule {
        public EverestModuleSettings _Settings;
        public EverestModuleSession _Session;
        public EverestModuleSaveData _SaveData;

        public virtual Type SettingsType => null;
        public virtual Type SessionType => null;
        public virtual Type SaveDataType => null;

        public abstract void Load();
        public abstract void Unload();
    }

    public enum LogLevel { Verbose }

    public static class Logger {
        public static void SetLogLevel(string tag, LogLevel level) { }
    }

    /// <summary>The loader's part that the mod can't do itself: content, maps and the frame loop.</summary>
    public static class Host {
        /// <summary>The mod's folder: the nearest folder above the program that holds everest.yaml.</summary>
        public static string ModRoot() {
            DirectoryInfo folder = new(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "everest.yaml"))) {
                folder = folder.Parent ?? throw new FileNotFoundException("everest.yaml");
            }
            return folder.FullName;
        }

        /// <summary>
        /// A level from a map's JSON: its session (coreMode, flags) and its entities, each added and
        /// awake before the first frame.
        /// </summary>
        public static Level LoadLevel(string json) {
            using JsonDocument map = JsonDocument.Parse(json);
            Level level = new();
            if (map.RootElement.TryGetProperty("session", out JsonElement session)) {
                if (session.TryGetProperty("coreMode", out JsonElement coreMode)) {
                    level.Session.CoreMode = Enum.Parse<Session.CoreModes>(coreMode.GetString(), true);
                }
                if (session.TryGetProperty("flags", out JsonElement flags)) {
                    foreach (JsonElement flag in flags.EnumerateArray()) {
                        level.Session.SetFlag(flag.GetString());
                    }
                }
            }
            foreach (JsonElement entity in map.RootElement.GetProperty("entities").EnumerateArray()) {
                level.Add(CreateEntity(ReadEntityData(entity)));
            }
            level.UpdateLists();
            return level;
        }

        private static EntityData ReadEntityData(JsonElement entity) {
            EntityData data = new() { Name = entity.GetProperty("name").GetString() };
            foreach (JsonProperty property in entity.EnumerateObject()) {
                switch (property.Name) {
                    case "x": data.Position.X = property.Value.GetSingle(); break;
                    case "y": data.Position.Y = property.Value.GetSingle(); break;
                    case "nodes":
                        data.Nodes = property.Value.EnumerateArray().Select(node => new Vector2(node[0].GetSingle(), node[1].GetSingle())).ToArray();
                        break;
                    default:
                        data.Values[property.Name] = property.Value.ValueKind switch {
                            JsonValueKind.Number => property.Value.GetDouble(),
                            JsonValueKind.True or JsonValueKind.False => property.Value.GetBoolean(),
                            _ => property.Value.ToString()
                        };
                        break;
                }
            }
            return data;
        }

        /// <summary>
        /// A mod's [CustomEntity] class by its id, built from the data; else the game's class of that
        /// name, its constructor's parameters taken from the data by name.
        /// </summary>
        public static Entity CreateEntity(EntityData data) {
            Type custom = FakeAssembly.GameAndMods().SelectMany(assembly => assembly.GetTypes())
                .FirstOrDefault(type => type.GetCustomAttribute<CustomEntityAttribute>()?.IDs.Contains(data.Name) == true);
            if (custom != null) {
                return (Entity) Activator.CreateInstance(custom, data, Vector2.Zero);
            }
            Type game = typeof(Player).Assembly.GetType("Celeste." + data.Name, false, true) ?? throw new KeyNotFoundException($"No entity {data.Name}");
            ConstructorInfo constructor = game.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return (Entity) constructor.Invoke(constructor.GetParameters().Select(parameter =>
                parameter.Name == "position" ? data.Position
                : data.Values.TryGetValue(parameter.Name, out object value) ? Convert.ChangeType(value, parameter.ParameterType)
                : parameter.HasDefaultValue ? parameter.DefaultValue
                : parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null).ToArray());
        }

        public static void RunFrames(Level level, int frames) {
            for (int i = 0; i < frames; i++) {
                level.Update();
            }
        }

        /// <summary>What one frame draws, a line a call.</summary>
        public static List<string> RenderFrame(Level level) {
            Draw.Log.Clear();
            level.Render();
            return new List<string>(Draw.Log);
        }
    }
}
