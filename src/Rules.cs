/*
 * Enforces the harder mode's rules through Harmony patches, and nearly every patch checks
 * UltraMiseryState.IsActive (or a rule that depends on mission restart enforcement) before
 * changing anything. A transpiler hooks each GameObject Instantiate in Grenade.Explode so
 * RocketBonusRules.Mark can tag super-rocket bonus explosions. It tags them with a damage factor,
 * which a Collide prefix loads into a thread-static value for a DeliverDamage prefix to apply, and
 * a finalizer then restores it. After a scene loads, bonus orbs, dual-wield pickups and, outside
 * sandbox, soap are swept out: once after one frame, then by a sanitizer every half real second,
 * with Start and CreateCopy prefixes catching new ones. Secret exits and secret-level loads become
 * mission restart requests, and capped shotgun traces are logged.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltraMisery {
	internal static class RocketBonusRules {
		/// <summary>
		/// Holds the factor for the Explosion.Collide call running on this thread. On a thread
		/// where it was never set it is 0, which the DeliverDamage prefix ignores, because it
		/// scales only for values strictly between 0 and 1.
		/// </summary>
		[ThreadStatic] internal static float CurrentCorrection;
		/// <summary>
		/// Called from the patched Explode with the Instantiate result still on the IL stack, and
		/// returns it unchanged so the original store receives the same object. Example: a source
		/// explosion of 10 damage and a bonus of 20 give ratio 0.5 and factor 0.25.
		/// </summary>
		internal static GameObject Mark(GameObject spawned, Grenade grenade, bool super) {
			if (!UltraMiseryState.IsActive || !super || !grenade.rocket || !spawned || !grenade.explosion) {
				return spawned;
			}
			Explosion[] source = grenade.explosion.GetComponentsInChildren<Explosion>(true);
			Explosion[] bonus = spawned.GetComponentsInChildren<Explosion>(true);
			// Source and bonus explosions are paired by index, so mismatched counts leave the
			// bonus untagged.
			if (source.Length != bonus.Length) {
				return spawned;
			}
			for (int i = 0; i < bonus.Length; i++) {
				// Only bonus components stronger than their source get a factor. A zero-damage
				// source is skipped, since its ratio would be 0.
				if (source[i].damage > 0 && bonus[i].damage > source[i].damage) {
					float ratio = (float)source[i].damage / bonus[i].damage;
					bonus[i].gameObject.AddComponent<UltraMiseryRocketDamageCorrection>().Factor = ratio * ratio;
				}
			}
			return spawned;
		}
	}

	[HarmonyPatch(typeof(Grenade), "Explode")]
	static class InvertedSuperRocketBonusPatch {
		/// <summary>
		/// Every instruction is passed through. After each matching Instantiate call it pushes this
		/// and the third declared parameter (ldarg.3 on an instance method), then calls Mark, which
		/// pops them along with the GameObject and pushes the GameObject back.
		/// </summary>
		static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions) {
			int spawnCalls = 0;
			foreach (CodeInstruction instruction in instructions) {
				yield return instruction;
				if (instruction.opcode == OpCodes.Call
					&& instruction.operand is System.Reflection.MethodInfo method
					&& method.DeclaringType == typeof(UnityEngine.Object)
					&& method.Name == "Instantiate"
					&& method.ReturnType == typeof(GameObject)) {
					yield return new CodeInstruction(OpCodes.Ldarg_0);
					yield return new CodeInstruction(OpCodes.Ldarg_3);
					yield return new CodeInstruction(OpCodes.Call, typeof(RocketBonusRules).GetMethod("Mark", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
					++spawnCalls;
				}
			}
			// Exactly three hooked calls are required; any other count throws, so Harmony fails to
			// apply this patch instead of tagging the wrong spawns.
			if (spawnCalls != 3) {
				throw new InvalidOperationException("Rocket explosion spawn IL changed: " + spawnCalls);
			}
		}
	}

	[HarmonyPatch(typeof(Explosion), "Collide")]
	static class RocketDamageCorrectionScopePatch {
		/// <summary>
		/// Saves the previous value in __state so it can be restored later. An untagged explosion,
		/// or an inactive mode, sets the factor to 1, which leaves damage unscaled.
		/// </summary>
		static void Prefix(Explosion __instance, out float __state) {
			__state = RocketBonusRules.CurrentCorrection;
			UltraMiseryRocketDamageCorrection marker = __instance.GetComponent<UltraMiseryRocketDamageCorrection>();
			RocketBonusRules.CurrentCorrection = UltraMiseryState.IsActive && marker ? marker.Factor : 1f;
		}
		/// <summary>
		/// A finalizer runs even if Collide throws, so the saved factor is always put back and
		/// cannot leak into later damage.
		/// </summary>
		static void Finalizer(float __state) {
			RocketBonusRules.CurrentCorrection = __state;
		}
	}

	[HarmonyPatch(typeof(EnemyIdentifier), "DeliverDamage")]
	static class ApplyRocketDamageCorrectionPatch {
		/// <summary>
		/// Example: a multiplier of 1.5 with a factor of 0.25 becomes 0.375. The multiplier is
		/// scaled rather than replaced.
		/// </summary>
		static void Prefix(ref float multiplier) {
			if (UltraMiseryState.IsActive && RocketBonusRules.CurrentCorrection > 0f && RocketBonusRules.CurrentCorrection < 1f) {
				// Preserve bestowed-rocket damage upgrades while removing only the bonus.
				multiplier *= RocketBonusRules.CurrentCorrection;
			}
		}
	}

	internal static class SceneRules {
		/// <summary>
		/// Waits one frame, then sweeps including inactive objects. It adds a sanitizer object
		/// moved into the loaded scene, so it belongs to and unloads with that scene, then runs the
		/// marked-for-death activation as a nested coroutine.
		/// </summary>
		internal static IEnumerator ApplyAfterLoad(Scene scene) {
			yield return null;
			if (!UltraMiseryState.IsActive || !scene.IsValid() || !scene.isLoaded) {
				yield break;
			}
			RemoveForbiddenPickups(scene, true);
			GameObject guardObject = new GameObject("UltraMisery Scene Sanitizer");
			SceneManager.MoveGameObjectToScene(guardObject, scene);
			guardObject.AddComponent<UltraMiserySceneSanitizer>();
			yield return MarkedForDeathRules.ActivateAfterLoad(scene);
		}
		/// <summary>
		/// Collects targets into a set first, so an object matched by several components is
		/// destroyed and counted once. The return value is how many objects were destroyed. In
		/// sandbox, bonus and dual-wield objects are still removed but soap is kept. Items also
		/// count as soap when their name contains "soap" in any case.
		/// </summary>
		internal static int RemoveForbiddenPickups(Scene scene, bool includeInactive) {
			if (!UltraMiseryState.IsActive || !scene.IsValid() || !scene.isLoaded) {
				return 0;
			}
			bool sandbox = IsSandboxScene(scene);
			HashSet<GameObject> removals = new HashSet<GameObject>();
			foreach (GameObject root in scene.GetRootGameObjects()) {
				foreach (Bonus bonus in root.GetComponentsInChildren<Bonus>(includeInactive)) {
					removals.Add(bonus.gameObject);
				}
				foreach (Soap soap in root.GetComponentsInChildren<Soap>(includeInactive)) {
					if (!sandbox) {
						removals.Add(soap.gameObject);
					}
				}
				foreach (ItemIdentifier item in root.GetComponentsInChildren<ItemIdentifier>(includeInactive)) {
					if (!sandbox && (item.itemType == ItemType.Soap
						|| item.gameObject.name.IndexOf("soap", StringComparison.OrdinalIgnoreCase) >= 0)) {
						removals.Add(item.gameObject);
					}
				}
				foreach (DualWieldPickup dual in root.GetComponentsInChildren<DualWieldPickup>(includeInactive)) {
					removals.Add(dual.gameObject);
				}
			}
			int removed = 0;
			foreach (GameObject target in removals) {
				// Checked again at destruction, so in sandbox an object reached through Bonus or
				// DualWieldPickup is still spared if it also looks like soap. Only soap removals
				// are logged.
				if (target && (!sandbox || !IsSoapObject(target))) {
					if (IsSoapObject(target)) {
						Plugin.Log.LogInfo("Removed Soap pickup '" + target.name + "' from " + scene.name + ".");
					}
					UnityEngine.Object.Destroy(target);
					++removed;
				}
			}
			return removed;
		}
		internal static bool IsSandboxScene(Scene scene) {
			if (!scene.IsValid() || !scene.isLoaded) {
				return false;
			}
			// Looks up the first active SandboxSaver in any loaded scene and treats the scene as
			// sandbox only if that saver lives in it.
			SandboxSaver saver = UnityEngine.Object.FindObjectOfType<SandboxSaver>();
			return saver && saver.gameObject.scene == scene;
		}
		static bool IsSoapObject(GameObject target) {
			return target && (target.GetComponent<Soap>() || target.TryGetComponent<ItemIdentifier>(out ItemIdentifier item) && item.itemType == ItemType.Soap || target.name.IndexOf("soap", StringComparison.OrdinalIgnoreCase) >= 0);
		}
	}

	internal sealed class UltraMiserySceneSanitizer : MonoBehaviour {
		/// <summary>
		/// Reuses one real-time wait, so the half-second cadence ignores Time.timeScale. The loop
		/// ends for good once the mode turns off or the scene unloads.
		/// </summary>
		IEnumerator Start() {
			WaitForSecondsRealtime delay = new WaitForSecondsRealtime(0.5f);
			while (UltraMiseryState.IsActive && gameObject.scene.IsValid() && gameObject.scene.isLoaded) {
				SceneRules.RemoveForbiddenPickups(gameObject.scene, true);
				yield return delay;
			}
		}
	}

	[HarmonyPatch(typeof(Bonus), "Start")]
	static class SoulAndBloodOrbStartPatch {
		/// <summary>
		/// Destroys the orb and returns false, so the original Start never runs for it.
		/// </summary>
		static bool Prefix(Bonus __instance) {
			if (!UltraMiseryState.IsActive) {
				return true;
			}
			UnityEngine.Object.Destroy(__instance.gameObject);
			return false;
		}
	}

	[HarmonyPatch(typeof(Soap), "Start")]
	static class SoapStartPatch {
		static bool Prefix(Soap __instance) {
			// Soap is left alone in sandbox scenes.
			if (!UltraMiseryState.IsActive || SceneRules.IsSandboxScene(__instance.gameObject.scene)) {
				return true;
			}
			UnityEngine.Object.Destroy(__instance.gameObject);
			return false;
		}
	}

	[HarmonyPatch(typeof(ItemIdentifier), "CreateCopy")]
	static class SoapCopyPatch {
		/// <summary>
		/// Destroys a soap copy and swaps the result to null, so the caller of CreateCopy receives
		/// null instead of the copy.
		/// </summary>
		static void Postfix(ref ItemIdentifier __result) {
			if (UltraMiseryState.IsActive
				&& __result && !SceneRules.IsSandboxScene(__result.gameObject.scene)
				&& (__result.itemType == ItemType.Soap || __result.GetComponent<Soap>())) {
				UnityEngine.Object.Destroy(__result.gameObject);
				__result = null;
			}
		}
	}

	[HarmonyPatch(typeof(DualWieldPickup), "OnTriggerEnter")]
	static class DualWieldPickupPatch {
		static bool Prefix() {
			// Skips the trigger while active, so the pickup can never be collected.
			return !UltraMiseryState.IsActive;
		}
	}

	internal static class SecretExitRules {
		/// <summary>
		/// Requires restart enforcement, a non-custom level, no SandboxNavmesh instance, and a
		/// current scene whose name starts with "Level ".
		/// </summary>
		internal static bool Enabled => MissionRestartRules.Enforced
			&& !SceneHelper.IsPlayingCustom
			&& !MonoSingleton<SandboxNavmesh>.Instance
			&& IsCampaign(SceneHelper.CurrentScene);
		internal static bool IsCampaign(string scene) => !string.IsNullOrEmpty(scene)
			&& scene.StartsWith("Level ", StringComparison.Ordinal);
		/// <summary>
		/// Normalizes scene paths. Example: "Assets\Scenes\level 1-s.unity" becomes "level 1-s",
		/// then "Level 1-S". Null or blank input gives "".
		/// </summary>
		internal static string CanonicalScene(string scene) {
			if (string.IsNullOrWhiteSpace(scene)) {
				return "";
			}
			scene = scene.Trim().Replace('\\', '/');
			if (scene.StartsWith("Assets/Scenes/", StringComparison.OrdinalIgnoreCase)) {
				scene = scene.Substring("Assets/Scenes/".Length);
			}
			if (scene.EndsWith(".unity", StringComparison.OrdinalIgnoreCase)) {
				scene = scene.Substring(0, scene.Length - 6);
			}
			if (scene.StartsWith("Level ", StringComparison.OrdinalIgnoreCase)) {
				scene = "Level " + scene.Substring(6).ToUpperInvariant();
			}
			return scene;
		}
		internal static bool IsSecretDestination(string scene) {
			scene = CanonicalScene(scene);
			// Accepts only nine-character names shaped like "Level 4-S" (a digit, a dash and S) or
			// "Level P-2" (P, a dash and a digit from 1 to 9). "Level 4-1" fails.
			return scene.Length == 9 && scene.StartsWith("Level ", StringComparison.OrdinalIgnoreCase)
				&& ((scene[6] >= '0' && scene[6] <= '9' && scene[7] == '-' && char.ToUpperInvariant(scene[8]) == 'S')
					|| (char.ToUpperInvariant(scene[6]) == 'P' && scene[7] == '-' && scene[8] >= '1' && scene[8] <= '9'));
		}
		internal static bool Blocks(FinalPit pit) {
			// A pit also counts as a secret exit when it carries a SecretMissionPit component,
			// whatever its target.
			return Enabled && (IsSecretDestination(pit.targetLevelName)
				|| pit.GetComponent<SecretMissionPit>());
		}
	}

	[HarmonyPatch(typeof(SecretMissionPit), "OnTriggerEnter")]
	static class SecretExitUnlockPatch {
		static bool Prefix(SecretMissionPit __instance, Collider other) {
			if (!SecretExitRules.Enabled) {
				return true;
			}
			// While enabled, the original trigger never runs. Only a player entering a pit whose
			// halfUnlock is false produces a restart request.
			if (!__instance.halfUnlock && other && other.CompareTag("Player")) {
				MissionRestartRules.Request("secret mission entrance");
			}
			return false;
		}
	}

	[HarmonyPatch]
	static class SecretExitPitPatch {
		static IEnumerable<System.Reflection.MethodBase> TargetMethods() {
			yield return typeof(FinalPit).GetMethod("OnTriggerEnter", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
			yield return typeof(FinalPit).GetMethod("OnTriggerStay", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
			yield return typeof(FinalPit).GetMethod("SendInfo", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
		}
		/// <summary>
		/// For blocked pits, SendInfo always turns into a restart request. The trigger methods do
		/// so only when their first argument is a player-tagged Collider, and any other collider
		/// lets the original run.
		/// </summary>
		static bool Prefix(FinalPit __instance, System.Reflection.MethodBase __originalMethod, object[] __args) {
			if (!SecretExitRules.Blocks(__instance)) {
				return true;
			}
			if (__originalMethod.Name != "SendInfo" && !(__args.Length > 0 && __args[0] is Collider collider && collider && collider.CompareTag("Player"))) {
				return true;
			}
			MissionRestartRules.Request("secret exit: " + __instance.targetLevelName);
			return false;
		}
	}

	[HarmonyPatch]
	static class SecretExitScriptedChangePatch {
		static IEnumerable<System.Reflection.MethodBase> TargetMethods() {
			yield return typeof(AbruptLevelChanger).GetMethod("AbruptChangeLevel");
			yield return typeof(AbruptLevelChanger).GetMethod("NormalChangeLevel");
			yield return typeof(AbruptLevelChanger).GetMethod("PositionChangeLevel");
		}

		/// <summary>
		/// Harmony binds this parameter by its name, levelname, in all three targets. ObserveLoad
		/// is reported for every scripted change, before and regardless of the secret check.
		/// </summary>
		static bool Prefix(string levelname) {
			MissionRestartRules.ObserveLoad(levelname);
			if (!SecretExitRules.Enabled || !SecretExitRules.IsSecretDestination(levelname)) {
				return true;
			}
			MissionRestartRules.Request("scripted secret exit: " + levelname);
			return false;
		}
	}

	[HarmonyPatch(typeof(AbruptLevelChanger), "GoToLevel")]
	static class SecretExitNumberedChangePatch {
		static bool Prefix(int missionNumber) {
			// Resolves the mission number to its scene name so the same secret-destination test
			// applies.
			string levelname = GetMissionName.GetSceneName(missionNumber);
			if (!SecretExitRules.Enabled || !SecretExitRules.IsSecretDestination(levelname)) {
				return true;
			}
			MissionRestartRules.Request("numbered secret exit: " + levelname);
			return false;
		}
	}

	internal static class ShotgunRuntimeTrace {
		/// <summary>
		/// Each counter caps one log kind until Reset: 40 entries, 40 decisions, 40 pellet groups
		/// and 12 blocked inputs.
		/// </summary>
		static int attempts;
		static int decisions;
		static int pelletGroups;
		static int blockedInputs;
		static float lastAccepted = -1f;
		static float lastAcceptedReal = -1f;
		static float nextBlockedLog;
		static int lastPelletFrame = -1;
		static int lastPelletGun;
		internal static void Attempt(Shotgun gun) {
			if (attempts++ < 40) Write("enter", gun, "");
		}
		internal static void Decision(Shotgun gun, bool accepted) {
			// Gaps are measured since the last accepted shot in both game time and real time, and
			// report -1 before the first acceptance.
			if (decisions++ < 40) Write(accepted ? "accept" : "reject", gun, " gameGap=" + (lastAccepted < 0f ? -1f : Time.time - lastAccepted).ToString("F4") + " realGap=" + (lastAcceptedReal < 0f ? -1f : Time.realtimeSinceStartup - lastAcceptedReal).ToString("F4"));
			if (accepted) {
				lastAccepted = Time.time;
				lastAcceptedReal = Time.realtimeSinceStartup;
			}
		}
		internal static void Input(bool native, bool result) {
			// Logs only when native input was true but the result was false, at most once per 0.25
			// real seconds.
			if (!native || result || blockedInputs >= 12 || Time.realtimeSinceStartup < nextBlockedLog) {
				return;
			}
			nextBlockedLog = Time.realtimeSinceStartup + 0.25f;
			++blockedInputs;
			Write("input-blocked", null, "");
		}
		internal static void Pellet(Projectile projectile) {
			if (pelletGroups >= 40 || !projectile.sourceWeapon) {
				return;
			}
			Shotgun gun = projectile.sourceWeapon.GetComponent<Shotgun>();
			if (!gun) {
				return;
			}
			int id = gun.GetInstanceID();
			// Pellets from the same gun within one frame count as a single group. Example: twelve
			// pellets in frame 500 produce one log line.
			if (lastPelletFrame == Time.frameCount && lastPelletGun == id) {
				return;
			}
			lastPelletFrame = Time.frameCount;
			lastPelletGun = id;
			++pelletGroups;
			Write("pellets-observed", gun, "");
		}
		internal static void Reset(string reason) {
			blockedInputs = pelletGroups = decisions = attempts = 0;
			lastPelletFrame = -1;
			lastAccepted = lastAcceptedReal = -1f;
			nextBlockedLog = 0f;
			Plugin.Log?.LogInfo("Shotgun trace reset: " + reason);
			// Lists every prefix, transpiler and postfix on Shotgun.Update and Shoot as
			// owner/class.method, or "NONE" if a method has no patches.
			foreach (string name in new[] { "Update", "Shoot" }) {
				var info = HarmonyLib.Harmony.GetPatchInfo(WeaponPatchReflection.Method(typeof(Shotgun), name));
				Plugin.Log?.LogInfo("Shotgun trace patches " + name + ": " + (info == null ? "NONE" :
					string.Join(", ", info.Prefixes.Concat(info.Transpilers).Concat(info.Postfixes)
						.Select(p => p.owner + "/" + p.PatchMethod.DeclaringType.Name + "." + p.PatchMethod.Name))));
			}
		}
		static void Write(string kind, Shotgun gun, string detail) {
			Plugin.Log?.LogInfo("Shotgun trace " + kind + ": active=" + WeaponBalanceRules.Active +
				" gun=" + (gun ? gun.GetInstanceID() : 0) + " variant=" + (gun ? gun.variation : -1) +
				" frame=" + Time.frameCount + " game=" + Time.time.ToString("F4") +
				" real=" + Time.realtimeSinceStartup.ToString("F4") + " scale=" + Time.timeScale.ToString("F3") +
				" ready=" + ShotgunBalance.SharedReady + detail);
		}
	}

	[HarmonyPatch(typeof(Shotgun), "Shoot")]
	static class ShotgunTraceEntryBalancePatch {
		/// <summary>
		/// First priority puts this ahead of other Shoot prefixes, so each attempt is recorded
		/// before they act.
		/// </summary>
		[HarmonyPriority(Priority.First)]
		static void Prefix(Shotgun __instance) => ShotgunRuntimeTrace.Attempt(__instance);
	}

	[HarmonyPatch(typeof(Projectile), "Start")]
	static class ShotgunTracePelletBalancePatch {
		static void Prefix(Projectile __instance) => ShotgunRuntimeTrace.Pellet(__instance);
	}
}
