using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BepInEx.Logging;
using UltraMisery.Example;
using ULTRAKILL.Cheats;
using UnityEngine;
using Xunit;

namespace UltraMisery.Tests
{
    /// <summary>
    /// Base of the tests that run jobs through the started plug-in: each test begins in a freshly
    /// loaded scene with the mode off and the cheats off, and records the plug-in's log.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public abstract class PluginTest : IDisposable
    {
        protected readonly List<string> Log = new List<string>();
        private readonly Harmony spies = new Harmony("UltraMisery.Tests.spy");

        protected PluginTest(PluginFixture fixture)
        {
            Fixture = fixture;
            UltraMiseryState.SetSelected(false);
            SetCheats(false);
            Host.LoadScene("Test Scene");
            Plugin.Log.LogEvent += Record;
        }

        protected PluginFixture Fixture { get; }

        private void Record(object sender, LogEventArgs e) => Log.Add(e.Data?.ToString());

        /// <summary>Selects or deselects the mode the way the difficulty button does.</summary>
        protected static void Select(bool selected) => UltraMiseryState.SetSelected(selected);

        /// <summary>The cheat menu's flags: cheats on and "enemies hate enemies" active, or both off.</summary>
        protected static void SetCheats(bool enemiesHateEnemies)
        {
            if (!CheatsController.Instance)
                CheatsController.Instance = new GameObject("Cheats").AddComponent<CheatsController>();
            CheatsController.Instance.cheatsEnabled = enemiesHateEnemies;
            EnemiesHateEnemies.Active = enemiesHateEnemies;
            BlindEnemies.Blind = false;
        }

        /// <summary>
        /// Watches a plain stand-in method: the test's own static prefix/postfix (found by name on the
        /// test class) runs after the plug-in's patches, so it sees the arguments the method receives;
        /// a postfix may take bool __runOriginal to see whether the plug-in skipped the method. Another
        /// priority (e.g. Priority.First) runs the test's patch before the plug-in's.
        /// </summary>
        protected void Spy(MethodBase original, string prefix = null, string postfix = null, int priority = Priority.Last)
        {
            HarmonyMethod Patch(string name) =>
                name == null ? null : new HarmonyMethod(AccessTools.Method(GetType(), name)) { priority = priority };
            spies.Patch(original, prefix: Patch(prefix), postfix: Patch(postfix));
        }

        /// <summary>Restarts the plug-in (see PluginFixture.Restart) and keeps recording the new instance's log.</summary>
        protected void Restart(Action whileStopped = null)
        {
            Fixture.Restart(whileStopped);
            Plugin.Log.LogEvent += Record;
        }

        protected static MethodInfo M<T>(string name) => AccessTools.Method(typeof(T), name);

        /// <summary>Calls a game method as the game would, at any visibility.</summary>
        protected static object Call(object target, string method, params object[] args) => AccessTools.Method(target.GetType(), method).Invoke(target, args);

        protected static void Set(object target, string field, object value) => AccessTools.Field(target.GetType(), field).SetValue(target, value);

        protected static T Get<T>(object target, string field) => (T)AccessTools.Field(target.GetType(), field).GetValue(target);

        protected static void Frames(int count = 1) => Host.RunFrames(count);

        protected static void RunFor(float seconds) => Host.RunFor(seconds);

        /// <summary>A live enemy of the given type: EnemyIdentifier, the Enemy body, a collider and the type's own script.</summary>
        protected static EnemyIdentifier Enemy(EnemyType type, Vector3 position, params Type[] scripts)
        {
            var go = new GameObject(type.ToString());
            go.transform.position = position;
            go.AddComponent<BoxCollider>();
            foreach (Type script in scripts)
                go.AddComponent(script);
            var enemy = go.AddComponent<Enemy>();
            EnemyIdentifier eid = go.AddComponent<EnemyIdentifier>();
            eid.enemyType = type;
            eid.health = enemy.health = 10f;
            return eid;
        }

        public virtual void Dispose()
        {
            Plugin.Log.LogEvent -= Record;
            spies.UnpatchAll(spies.Id);
            UltraMiseryState.SetSelected(false);
            SetCheats(false);
        }
    }
}
