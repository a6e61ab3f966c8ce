// The host's part: what the game engine and the plug-in loader do at start. It makes the
// game's managers, puts Solbero's plug-in and then GalmeRex's Plugin on GameObjects (Awake),
// runs frames (Update, LateUpdate, OnRenderObject, with Time advancing) and destroys them at
// the end (OnDestroy).
using System;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace GalmeRex.Example
{
    public static class Host
    {
        public static GameObject Managers { get; private set; }
        public static GameObject Loader { get; private set; }
        public static BaseUnityPlugin Solbero { get; private set; }
        public static Plugin GalmeRex { get; private set; }

        /// <summary>Starts the game's managers and the plug-ins (Solbero, the optional Better
        /// Organisation unless left out, then GalmeRex), with the .cfg files kept in configDir
        /// (default: a config folder beside the program).</summary>
        public static void Start(string configDir = null, bool withBetterOrganisation = true)
        {
            Paths.ConfigPath = configDir ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config");
            Managers = new GameObject("_GameMain");
            Managers.AddComponent<ZNet>();
            Managers.AddComponent<ZNetScene>();
            Managers.AddComponent<ObjectDB>();
            Managers.AddComponent<ZoneSystem>();
            Managers.AddComponent<Pathfinding>();
            Loader = new GameObject("BepInEx_Manager");
            Solbero = Loader.AddComponent<global::Solbero.SolberoPlugin>();
            if (withBetterOrganisation) StartBetterOrganisation();
            StartDrawerBridge();
            GalmeRex = Loader.AddComponent<Plugin>();
        }

        // Kept apart so that a start without Better Organisation never loads its assembly.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartBetterOrganisation()
        {
            Loader.AddComponent<global::ChestCategories.ChestCategoriesPlugin>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartDrawerBridge()
        {
            Loader.AddComponent<global::SolberoBetrValheimDrawerBridge.BridgePlugin>();
        }

        public static void RunFrames(int count, float deltaTime = 0.1f)
        {
            for (int i = 0; i < count; i++) Engine.Frame(deltaTime);
        }

        public static void Stop()
        {
            UnityEngine.Object.Destroy(Loader);
            UnityEngine.Object.Destroy(Managers);
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            int frames = args.Length > 0 ? int.Parse(args[0]) : 50;
            Host.Start();
            Host.RunFrames(frames);
            Console.WriteLine("Ran " + frames + " frames; GalmeRex enabled=" + Host.GalmeRex.enabled + ".");
            Host.Stop();
            return 0;
        }
    }
}
