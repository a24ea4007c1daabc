/*
 * Keeps Geryon enraged while the mod is active. After Start, the second phase is forced on, the
 * animator is sped up, a permanent enrage aura is attached, and IsInMaxHeat is made to report
 * false. The GeryonPermanentEnrage component added in Start then fires the phase change callback
 * once, when health first falls below half of the value read at setup.
 */
using HarmonyLib;
using UnityEngine;

namespace UltraMisery;

internal sealed class GeryonPermanentEnrage : MonoBehaviour
{
    Geryon geryon;
    EnemyIdentifier enemy;
    float phaseTwoThreshold;
    bool phaseChangeInvoked;

    internal void Initialize(Geryon target, EnemyIdentifier identifier)
    {
        geryon = target;
        enemy = identifier;
        // Read once at setup, so Health 100 gives a threshold of 50.
        phaseTwoThreshold = identifier.Health / 2f;
    }

    void Update()
    {
        if (!UltraMiseryState.IsActive || !geryon || !enemy || enemy.dead || phaseChangeInvoked ||
            enemy.health >= phaseTwoThreshold) return;

        // Latched before the invoke, so the callback fires at most once per component.
        phaseChangeInvoked = true;
        geryon.onPhaseChange?.Invoke("");
    }
}

[HarmonyPatch(typeof(Geryon), "IsInMaxHeat")]
internal static class GeryonNoOverheatPatch
{
    static bool Prefix(ref bool __result)
    {
        if (!UltraMiseryState.IsActive) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Geryon), "Start")]
internal static class GeryonHeatBarPatch
{
    static void Postfix(Geryon __instance)
    {
        if (!UltraMiseryState.IsActive) return;

        var heatBar = __instance.GetComponent<BossHealthBar>();
        if (heatBar) heatBar.secondaryBar = false;

        var enemy = __instance.GetComponent<EnemyIdentifier>();
        var animator = __instance.GetComponent<Animator>();
        if (!enemy || !animator) return;

        var traverse = Traverse.Create(__instance);
        traverse.Field("secondPhase").SetValue(true);
        // Multiplied rather than set, so a speed of 1 becomes 1.25.
        animator.speed *= 1.25f;

        var currentAura = traverse.Field("currentEnrageEffect").GetValue<GameObject>();
        // An aura that is already present is reused, and a new one is built only when the
        // reference manager offers an enrage prefab.
        if (!currentAura && MonoSingleton<DefaultReferenceManager>.Instance &&
            MonoSingleton<DefaultReferenceManager>.Instance.enrageEffect)
        {
            var anchor = enemy.weakPoint ? enemy.weakPoint.transform : enemy.transform;
            currentAura = Object.Instantiate(MonoSingleton<DefaultReferenceManager>.Instance.enrageEffect,
                anchor.position, Quaternion.identity);
            currentAura.name = "UltraMisery Geryon Permanent Enrage";
            // Parented with its world pose kept, so it follows the weak point or body before being
            // scaled up tenfold.
            currentAura.transform.SetParent(anchor, true);
            currentAura.transform.localScale *= 10f;

            var effect = currentAura.GetComponentInChildren<EnrageEffect>(true);
            if (effect) effect.activated = true;
            UltraMiseryForcedEnrage.MakePresentationNonInteractive(currentAura);
            // Stored back in currentEnrageEffect, where the existence check above finds it on a
            // later run.
            traverse.Field("currentEnrageEffect").SetValue(currentAura);
        }

        var enrage = __instance.GetComponent<GeryonPermanentEnrage>();
        // Reused if present, so a second Start re-initializes one component instead of adding
        // another.
        if (!enrage) enrage = __instance.gameObject.AddComponent<GeryonPermanentEnrage>();
        enrage.Initialize(__instance, enemy);
    }
}
