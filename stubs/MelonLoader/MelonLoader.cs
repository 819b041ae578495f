// Stand-in for MelonLoader: the MelonMod base, its logger and preferences, and MelonLoader's own part
// of loading a mod and running the game's frames, shared by the example and the tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public readonly Type SystemType;
        public readonly string Name, Author;

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            (SystemType, Name, Author) = (type, name, author);
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    public static class MelonLogger
    {
        /// <summary>A mod's logger: to the console, the mod's name in front.</summary>
        public class Instance
        {
            readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
            public void Error(string text) => Console.WriteLine($"[{_name}] [Error] {text}");
        }
    }

    public static class MelonPreferences
    {
        internal const string CfgPath = "UserData/MelonPreferences.cfg";
        public static MelonPreferences_Category CreateCategory(string identifier, string displayName = null) => new(identifier);
    }

    public class MelonPreferences_Entry<T> { public T Value { get; set; } }

    /// <summary>A [section] of the preferences file, one "Name = value" line per entry.</summary>
    public class MelonPreferences_Category
    {
        readonly string _id;
        internal MelonPreferences_Category(string id) { _id = id; }

        /// <summary>The file's value when it has one; else the default, written to the file.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName = null, string description = null)
        {
            var lines = File.Exists(MelonPreferences.CfgPath) ? File.ReadAllLines(MelonPreferences.CfgPath).ToList() : new List<string>();
            int end = lines.IndexOf($"[{_id}]") + 1;
            if (end == 0) { lines.Add($"[{_id}]"); end = lines.Count; }
            for (; end < lines.Count && !lines[end].StartsWith("["); end++)
            {
                var kv = lines[end].Split('=', 2);
                if (kv.Length < 2 || kv[0].Trim() != identifier) continue;
                var text = kv[1].Trim().Trim('"');
                return new() { Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) };
            }
            var value = defaultValue is Enum ? $"\"{defaultValue}\"" : defaultValue is bool b ? (b ? "true" : "false") : Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            lines.Insert(end, $"{identifier} = {value}");
            Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.CfgPath));
            File.WriteAllLines(MelonPreferences.CfgPath, lines);
            return new() { Value = defaultValue };
        }
    }

    /// <summary>MelonLoader's own part: loading the plug-ins and the mod, then the game's frame loop.</summary>
    public static class Loader
    {
        public const float FixedStep = 0.02f;   // Unity's default fixed timestep
        static MelonMod s_mod;
        static float s_fixedTime;

        /// <summary>Loads the installed plug-ins, then the mod its MelonInfo names, patches it and starts it.</summary>
        public static MelonMod Load(Assembly mod, params string[] plugins)
        {
            foreach (var path in plugins) Assembly.LoadFrom(path);
            var info = mod.GetCustomAttribute<MelonInfoAttribute>();
            s_mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            s_mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            new HarmonyLib.Harmony(info.Author + "." + info.Name).PatchAll(mod);
            s_mod.OnInitializeMelon();
            return s_mod;
        }

        /// <summary>One frame: the physics steps that fit the clock, each followed by OnFixedUpdate, then OnUpdate and OnLateUpdate.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.time += deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            Time.frameCount++;
            for (; s_fixedTime + FixedStep <= Time.time; s_fixedTime += FixedStep)
            {
                Physics.Simulate(FixedStep);
                s_mod.OnFixedUpdate();
            }
            s_mod.OnUpdate();
            s_mod.OnLateUpdate();
            Keyboard.EndFrame();
        }
    }
}
