// The host's part, shared by the start (Program.cs) and the tests: what the BepInEx loader and
// the game do around the plug-in, and no more.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltraMisery.Example
{
    public static class Host
    {
        public const float FrameTime = 1f / 60f;

        /// <summary>
        /// Creates a plug-in as the loader does: skipped with a log line when a hard dependency is not
        /// loaded, else created on its own kept GameObject (so Awake runs) and entered in PluginInfos.
        /// </summary>
        public static T Load<T>() where T : BaseUnityPlugin => (T)Load(typeof(T));

        public static BaseUnityPlugin Load(Type pluginType)
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            string missing = pluginType.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>()
                .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !Chainloader.PluginInfos.ContainsKey(d.DependencyGUID))
                .Select(d => d.DependencyGUID).FirstOrDefault();
            if (missing != null)
            {
                Console.WriteLine($"[Error  :   BepInEx] Could not load [{metadata.Name} {metadata.Version}] because it has missing dependencies: {missing}");
                return null;
            }
            var holder = new GameObject(metadata.GUID);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            var plugin = (BaseUnityPlugin)holder.AddComponent(pluginType);
            Chainloader.PluginInfos[metadata.GUID] = plugin.Info;
            return plugin;
        }

        /// <summary>Destroys a plug-in's object, so its OnDestroy runs, and forgets it.</summary>
        public static void Unload(BaseUnityPlugin plugin)
        {
            if (plugin == null)
                return;
            Chainloader.PluginInfos.Remove(plugin.Info.Metadata.GUID);
            UnityEngine.Object.DestroyImmediate(plugin.gameObject);
        }

        /// <summary>Loads a scene as the game does; sceneLoaded fires.</summary>
        public static void LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single) => LoadScene(name, null, mode);

        /// <summary>
        /// Loads a scene as the game does, its objects built by content first. A Single load records the
        /// level in SceneHelper (the one before it as LastScene) before sceneLoaded fires.
        /// </summary>
        public static void LoadScene(string name, Action content, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (mode == LoadSceneMode.Single)
                (SceneHelper.LastScene, SceneHelper.CurrentScene) = (SceneHelper.CurrentScene, name);
            EngineLoop.LoadScene(name, mode, content);
        }

        public static void RunFrames(int count, float deltaTime = FrameTime)
        {
            for (int i = 0; i < count; i++)
                EngineLoop.RunFrame(deltaTime);
        }

        /// <summary>Runs frames until at least the given time has passed.</summary>
        public static void RunFor(float seconds, float deltaTime = FrameTime) =>
            RunFrames(Math.Max(1, (int)Math.Ceiling(seconds / deltaTime - 1e-4f)), deltaTime);
    }
}
