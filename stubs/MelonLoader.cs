// Stands in for MelonLoader, the mod loader: MelonMod and its lifecycle callbacks, the
// MelonInfo attribute, MelonLogger, MelonCoroutines, and the loading and calling of mods that
// the world loop (Il2CppScheduleOne.World) drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
    }

    public abstract class MelonMod
    {
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string txt) => Console.Out.WriteLine("[" + _name + "] " + txt);
            public void Warning(string txt) => Console.Out.WriteLine("[" + _name + "] [Warning] " + txt);
            public void Error(string txt) => Console.Out.WriteLine("[" + _name + "] [Error] " + txt);
        }
    }

    public static class MelonCoroutines
    {
        // Each running coroutine is a stack: a yielded IEnumerator runs to its end before its
        // caller goes on.
        private static readonly List<Stack<IEnumerator>> Running = new List<Stack<IEnumerator>>();

        public static object Start(IEnumerator routine)
        {
            var s = new Stack<IEnumerator>();
            s.Push(routine);
            Running.Add(s);
            return s;
        }

        // One step of every coroutine, once a frame: each runs on until it yields something
        // other than an IEnumerator (null is "next frame").
        internal static void Step()
        {
            foreach (var s in Running.ToArray())
            {
                try
                {
                    while (s.Count > 0)
                    {
                        var top = s.Peek();
                        if (!top.MoveNext()) { s.Pop(); continue; }
                        if (top.Current is IEnumerator inner) { s.Push(inner); continue; }
                        break;
                    }
                }
                catch (Exception e)
                {
                    Console.Out.WriteLine("[MelonLoader] [Error] a coroutine failed: " + e);
                    s.Clear();
                }
                if (s.Count == 0) Running.Remove(s);
            }
        }
    }

    // The loader's side: loads a mod assembly and calls its mods back.
    internal static class Melons
    {
        private static readonly List<MelonMod> Mods = new List<MelonMod>();
        private static readonly HashSet<Assembly> Loaded = new HashSet<Assembly>();

        internal static void Load(Assembly asm)
        {
            if (!Loaded.Add(asm)) return;
            var info = asm.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(asm.GetName().Name + " has no MelonInfo attribute");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.HarmonyInstance = new HarmonyLib.Harmony(asm.GetName().Name);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            Mods.Add(mod);
            mod.LoggerInstance.Msg(info.Name + " v" + info.Version + " by " + info.Author);
            Call(m => m.OnInitializeMelon(), mod);
        }

        internal static void SceneInitialized(int index, string name) => Each(m => m.OnSceneWasInitialized(index, name));
        internal static void Update() => Each(m => m.OnUpdate());
        internal static void LateUpdate() => Each(m => m.OnLateUpdate());
        internal static void Gui() => Each(m => m.OnGUI());

        private static void Each(Action<MelonMod> a)
        {
            foreach (var m in Mods.ToArray()) Call(a, m);
        }

        // As the loader does, a mod's exception is logged and the game goes on.
        private static void Call(Action<MelonMod> a, MelonMod m)
        {
            try { a(m); }
            catch (Exception e) { m.LoggerInstance.Error(e.ToString()); }
        }
    }
}
