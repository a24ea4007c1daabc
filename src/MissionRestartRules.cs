/*
 * Forces a full restart of the current regular mission when, while the mode is active and cheats
 * are off, a listed message is about to show outside custom levels, or a secret scene is being
 * loaded or has loaded. Harmony patches intercept HudMessage.PlayMessage and
 * SceneHelper.LoadSceneAsync. A rejected load is rewritten in place to the restart target, while a
 * suppressed message or an arrived secret scene goes through Request, which queues a coroutine on
 * the plugin instance. Static state holds the last regular mission, one queued restart per scene
 * handle and a one-shot permission for a secret load made with cheats on, and OnSceneLoaded must
 * see each Single load to keep it current.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace UltraMisery;
internal static class MissionRestartRules
{
    /// <summary>
    /// Handle of the scene a restart is already queued for, or -1. It stops repeated Request calls
    /// in one scene from starting several coroutines, and it is cleared on every Single scene load.
    /// </summary>
    private static int requestedHandle = -1;
    /// <summary>
    /// Canonical name of the latest regular mission loaded in Single mode. It is preferred over
    /// SceneHelper.LastScene as the fallback restart target.
    /// </summary>
    private static string lastRegularMission;
    /// <summary>
    /// One-shot permission holding the canonical secret scene last requested with cheats on, or
    /// null. Any other load clears it, and the next Single scene load consumes it.
    /// </summary>
    private static string allowedSecretLoad;
    internal static bool CheatsEnabled => MonoSingleton<CheatsController>.TryGetInstance(out var cheats) && cheats.cheatsEnabled;
    internal static bool Enforced => UltraMiseryState.IsActive && !CheatsEnabled;
    /// <summary>
    /// Strips anything in angle brackets, turns '$' into a space, straightens curly quotes and
    /// collapses whitespace, so "&lt;b&gt;PIPE  CLIP&lt;/b&gt;" followed by a newline and "LIVES"
    /// becomes "PIPE CLIP LIVES". Null or blank input gives an empty string.
    /// </summary>
    internal static string NormalizeMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return "";
        message = Regex.Replace(message, "<[^>]*>", "");
        message = message.Replace('$', ' ').Replace('\u2019', '\'').Replace('\u2018', '\'').Replace('“', '"').Replace('”', '"');
        return Regex.Replace(message, @"\s+", " ").Trim();
    }
    private static readonly Dictionary<string,string> quotes = new(StringComparer.OrdinalIgnoreCase)
    { ["Level 0-1"] = "PIPE CLIP LIVES", ["Level 0-2"] = "WHAT'S UPDOOR?", ["Level 1-S"] = "LOOKS LIKE YOU'RE AT WIT'S END", ["Level 2-4"] = "OFF THE BEATEN TRACK", ["Level 3-1"] = "YUP, THAT'S A CAVITY", ["Level 4-3"] = "THE FILTH IS GONE, BUT THE MEMORY REMAINS" };
    /// <summary>
    /// Compares the normalized message case-insensitively with the scene's listed quote, either
    /// bare or wrapped in double quotes, alone or followed by the attribution suffix. Scenes
    /// missing from the table never match.
    /// </summary>
    internal static bool IsForbiddenQuote(string scene, string message)
    {
        if (!quotes.TryGetValue(SecretExitRules.CanonicalScene(scene), out var expected)) return false;
        string actual = NormalizeMessage(message);
        foreach (string variant in new[] { expected, "\"" + expected + "\"" })
            if (actual.Equals(variant, StringComparison.OrdinalIgnoreCase) || actual.Equals(variant + " T. HAKITA", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
    internal static bool ShouldRestartForQuote(bool active, bool custom, bool cheats, string scene, string message) => active && !custom && !cheats && IsForbiddenQuote(scene, message);
    /// <summary>
    /// Accepts only canonical names of exactly nine characters shaped 'Level D-X', where D is a
    /// digit and X is 1-9 or E. For example, 'Level 4-3' passes, while 'Level 1-S' and two-digit
    /// layers fail.
    /// </summary>
    internal static bool IsRegularMission(string scene)
    {
        scene = SecretExitRules.CanonicalScene(scene);
        return scene.Length == 9 && scene.StartsWith("Level ", StringComparison.OrdinalIgnoreCase)
               && scene[6] >= '0' && scene[6] <= '9' && scene[7] == '-'
               && ((scene[8] >= '1' && scene[8] <= '9') || char.ToUpperInvariant(scene[8]) == 'E');
    }
    /// <summary>
    /// Prefers the current scene, then the previous one, then the first mission. For example,
    /// current 'Level 1-S' with previous 'Level 1-2' restarts 'Level 1-2'.
    /// </summary>
    internal static string RestartTarget(string current, string previous)
    {
        if (IsRegularMission(current)) return SecretExitRules.CanonicalScene(current);
        return IsRegularMission(previous) ? SecretExitRules.CanonicalScene(previous) : "Level 0-1";
    }
    internal static bool ShouldRejectLoad(bool active, bool cheats, string destination)
        => active && !cheats && SecretExitRules.IsSecretDestination(destination);
    internal static void ObserveLoad(string destination) => TrackLoad(CheatsEnabled, destination);
    /// <summary>
    /// Any load that is not both secret and made with cheats on resets the permission to null, so
    /// the permission lasts only until the next load.
    /// </summary>
    internal static void TrackLoad(bool cheats, string destination)
        => allowedSecretLoad = cheats && SecretExitRules.IsSecretDestination(destination) ? SecretExitRules.CanonicalScene(destination) : null;
    /// <summary>
    /// Always clears the permission, so it can admit at most one scene load, and only a load whose
    /// canonical name matches exactly.
    /// </summary>
    internal static bool ConsumeAllowedEntry(string scene)
    {
        bool allowed = allowedSecretLoad != null && string.Equals(allowedSecretLoad, SecretExitRules.CanonicalScene(scene), StringComparison.Ordinal);
        allowedSecretLoad = null;
        return allowed;
    }
    internal static string RuntimeRestartTarget(string current) => RestartTarget(current, lastRegularMission ?? SceneHelper.LastScene);
    /// <summary>
    /// Needs enforcement, a live plugin instance and a loaded active scene. The handle is recorded
    /// before the coroutine starts, so later calls for the same scene are ignored.
    /// </summary>
    internal static void Request(string reason)
    {
        if (!Enforced || !Plugin.Instance) return;
        var scene = SceneManager.GetActiveScene();
        if (!scene.IsValid() || !scene.isLoaded || requestedHandle == scene.handle) return;
        requestedHandle = scene.handle;
        Plugin.Log?.LogWarning("UltraMisery: full mission restart requested: " + reason);
        Plugin.Instance.StartCoroutine(RestartWhenReady(scene.handle));
    }
    /// <summary>
    /// Waits one frame, then polls every frame while another load is pending. Losing enforcement
    /// cancels the restart and frees the marker. A changed active scene just ends the coroutine and
    /// leaves the marker for OnSceneLoaded to clear. The target is worked out only once loading is
    /// idle.
    /// </summary>
    private static IEnumerator RestartWhenReady(int sceneHandle)
    {
        yield return null;
        while (SceneHelper.PendingScene != null)
        {
            if (!Enforced) { if (requestedHandle == sceneHandle) requestedHandle = -1; yield break; }
            if (SceneManager.GetActiveScene().handle != sceneHandle) yield break;
            yield return null;
        }
        if (!Enforced || SceneManager.GetActiveScene().handle != sceneHandle)
        { if (requestedHandle == sceneHandle) requestedHandle = -1; yield break; }
        string target = RuntimeRestartTarget(SceneManager.GetActiveScene().name);
        ClearTransferPosition();
        yield return SceneHelper.LoadSceneAsync(target, false);
        ResetMapStores();
    }
    /// <summary>
    /// Destroys every PlayerPosInfo object in the scene before the restart load starts.
    /// </summary>
    internal static void ClearTransferPosition()
    {
        foreach (var old in UnityEngine.Object.FindObjectsOfType<PlayerPosInfo>())
            UnityEngine.Object.Destroy(old.gameObject);
    }
    private static void ResetMapStores() { if (MonoSingleton<Logic.MapVarManager>.Instance) MonoSingleton<Logic.MapVarManager>.Instance.ResetStores(); }
    /// <summary>
    /// Gives a load redirected by the LoadSceneAsync patch the same ending as RestartWhenReady: map
    /// stores are reset only after the load coroutine finishes.
    /// </summary>
    internal static IEnumerator FinishRedirect(Coroutine load)
    {
        yield return load;
        ResetMapStores();
    }
    /// <summary>
    /// Handles only Single loads, and regular missions are recorded first. ConsumeAllowedEntry is
    /// evaluated before the rejection test, so the permission is spent on every Single load.
    /// Returns true when a restart was requested.
    /// </summary>
    internal static bool OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (mode != LoadSceneMode.Single) return false;
        requestedHandle = -1;
        if (IsRegularMission(scene.name)) lastRegularMission = SecretExitRules.CanonicalScene(scene.name);
        if (ConsumeAllowedEntry(scene.name) || !ShouldRejectLoad(UltraMiseryState.IsActive, CheatsEnabled, scene.name)) return false;
        Request("secret scene loaded: " + scene.name);
        return true;
    }
}
[HarmonyPatch(typeof(HudMessage), nameof(HudMessage.PlayMessage))]
internal static class ForbiddenQuoteRestartPatch
{
    /// <summary>
    /// Returning true runs the original, while false stops the message from showing and queues a
    /// restart instead. A message that the original's guards would skip anyway never triggers a
    /// restart.
    /// </summary>
    private static bool Prefix(HudMessage __instance, bool hasToBeEnabled, bool ___activated)
    {
        // Preserve the vanilla HudMessage guards.
        if (__instance.deactivating || (___activated && !__instance.notOneTime)
                                    || (hasToBeEnabled && (!__instance.gameObject.activeInHierarchy || !__instance.enabled)))
            return true;
        if (!MissionRestartRules.ShouldRestartForQuote(UltraMiseryState.IsActive, SceneHelper.IsPlayingCustom,
            MissionRestartRules.CheatsEnabled, SceneHelper.CurrentScene, __instance.message)) return true;
        MissionRestartRules.Request("out-of-bounds quote: " + MissionRestartRules.NormalizeMessage(__instance.message));
        return false;
    }
}
[HarmonyPatch(typeof(SceneHelper), nameof(SceneHelper.LoadSceneAsync))]
internal static class SecretSceneLoadRestartPatch
{
    /// <summary>
    /// Does nothing while another load is pending. Otherwise it records the cheat permission and
    /// rewrites a rejected secret destination to the restart target with noBlocker cleared. Setting
    /// __state tells the postfix that a redirect happened.
    /// </summary>
    private static void Prefix(ref string sceneName, ref bool noBlocker, out bool __state)
    {
        __state = false;
        if (SceneHelper.PendingScene != null) return;
        MissionRestartRules.ObserveLoad(sceneName);
        if (!MissionRestartRules.ShouldRejectLoad(UltraMiseryState.IsActive, MissionRestartRules.CheatsEnabled, sceneName)) return;
        string original = sceneName;
        sceneName = MissionRestartRules.RuntimeRestartTarget(SceneManager.GetActiveScene().name);
        noBlocker = false;
        MissionRestartRules.ClearTransferPosition();
        __state = true;
        Plugin.Log?.LogWarning("UltraMisery: secret load " + original + " replaced with mission restart " + sceneName);
    }
    /// <summary>
    /// Resets map stores once the redirected load completes, by running FinishRedirect on the
    /// plugin instance.
    /// </summary>
    private static void Postfix(Coroutine __result, bool __state)
    {
        if (__state && __result != null && Plugin.Instance) Plugin.Instance.StartCoroutine(MissionRestartRules.FinishRedirect(__result));
    }
}
