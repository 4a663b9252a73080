// Stand-in for Jotunn's plug-in class Jotunn.Main (Jotunn.dll). Init() loads it as BepInEx would; its Awake hooks the game
// stand-in with Harmony, as the real library does, so the managers register their content and raise their events when the
// game comes up: ObjectDB.CopyOtherDB (main menu), ZNetScene.Awake and ObjectDB.Awake (world), ZNet.Awake (RPCs).
// Harmony (0Harmony, Lib.Harmony 2.4.3) is reached by reflection at run time: its netcoreapp3.1 build cannot be compiled
// against from netstandard2.1 (CS1705), and the host loads it anyway for the mod.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.24.3")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public static Main Instance { get; private set; }
        private static bool initializing;
        private static GameObject root;
        private static ManualLogSource log;

        internal static ManualLogSource Log => log ??= BepInEx.Logging.Logger.CreateLogSource("Jotunn");
        internal static MonoBehaviour Runner { get { Init(); return Instance; } }
        internal static GameObject RootObject
        {
            get
            {
                if (root) return root;
                root = new GameObject("_JotunnRoot");
                DontDestroyOnLoad(root);
                return root;
            }
        }

        // Loads Jotunn (once): the host calls this before the world comes up; the managers also call it on first use.
        public static void Init()
        {
            if (Instance || initializing) return;
            initializing = true;
            try { BepInEx.Bootstrap.Chainloader.Load(typeof(Main)); }
            finally { initializing = false; }
        }

        private void Awake()
        {
            Instance = this;
            var harmonyType = Type.GetType("HarmonyLib.Harmony, 0Harmony");
            if (harmonyType == null) { Log.LogError("0Harmony is not loaded: Jotunn cannot hook the game"); return; }
            object harmony = Activator.CreateInstance(harmonyType, ModGuid);
            Hook(harmony, typeof(ObjectDB), "CopyOtherDB", nameof(CopyOtherDBPrefix), nameof(CopyOtherDBPostfix));
            Hook(harmony, typeof(ZNetScene), "Awake", nameof(ZNetSceneAwakePrefix), nameof(ZNetSceneAwakePostfix));
            Hook(harmony, typeof(ObjectDB), "Awake", nameof(ObjectDBAwakePrefix), nameof(ObjectDBAwakePostfix));
            Hook(harmony, typeof(ZNet), "Awake", null, nameof(ZNetAwakePostfix));
        }

        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        private static void Hook(object harmony, Type type, string method, string prefix, string postfix)
        {
            MethodBase target = type.GetMethod(method, All);
            if (target == null) { Log.LogWarning($"{type.Name}.{method} is missing: Jotunn cannot hook it"); return; }
            var patch = harmony.GetType().GetMethods().First(m => m.Name == "Patch" && m.GetParameters().Length >= 3 && m.GetParameters()[0].ParameterType == typeof(MethodBase));
            var args = new object[patch.GetParameters().Length];
            args[0] = target;
            args[1] = Patch(harmony, prefix);
            args[2] = Patch(harmony, postfix);
            patch.Invoke(harmony, args);
        }

        // A HarmonyMethod for one of the hooks below, run first among the patches (Priority.First = 800).
        private static object Patch(object harmony, string name)
        {
            if (name == null) return null;
            var methodType = harmony.GetType().Assembly.GetType("HarmonyLib.HarmonyMethod");
            object made = Activator.CreateInstance(methodType, typeof(Main).GetMethod(name, All));
            methodType.GetField("priority")?.SetValue(made, 800);
            return made;
        }

        private static void CopyOtherDBPrefix() => PrefabManager.RaiseVanillaPrefabsAvailable();
        private static void CopyOtherDBPostfix(ObjectDB __instance) => ItemManager.Instance.RegisterFejd(__instance);
        private static void ZNetSceneAwakePrefix(ZNetScene __instance)
        {
            PrefabManager.RaiseVanillaPrefabsAvailable();
            PrefabManager.Instance.RegisterAllToZNetScene(__instance);
        }
        private static void ZNetSceneAwakePostfix(ZNetScene __instance) => PrefabManager.Instance.AfterZNetSceneAwake(__instance);
        private static void ObjectDBAwakePrefix() => PrefabManager.RaiseVanillaPrefabsAvailable();
        private static void ObjectDBAwakePostfix(ObjectDB __instance)
        {
            ItemManager.Instance.Register(__instance);
            PieceManager.Instance.Register();
        }
        private static void ZNetAwakePostfix() => NetworkManager.Instance.RegisterAll();

        // Each handler runs on its own, so one failing mod does not stop the others.
        internal static void SafeInvoke(Action action, string name)
        {
            if (action == null) return;
            foreach (Action handler in action.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Log.LogWarning($"Exception thrown at event {name} in {handler.Method.DeclaringType?.FullName}.{handler.Method.Name}:\n{e}"); }
            }
        }
    }
}

namespace Jotunn.Utils
{
    // The mods' Jotunn.Utils helpers the code reaches by name only.
    internal static class Placeholder { }
}

namespace Jotunn.Extensions
{
    internal static class Placeholder { }
}
