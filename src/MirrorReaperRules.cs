/*
 * Lets other enemies fight a Reaper's ground-wave limbs, and shapes its ranged attacks. Each
 * GroundWave owned by a Reaper gets a ReaperHandCombat that, while AI combat is allowed and the
 * limb is live, keeps a disabled EnemyIdentifier proxy on it and retags its hitbox as a body.
 * Damage delivered to the proxy is sent to the limb's own Breakable, and Restore undoes the
 * retagging. Other enemies switch to a nearer live limb at most every quarter second.
 * PickRangedAttack alternates between the projectile barrage and the native choice, and each
 * barrage plays faster with a shorter cooldown.
 */
namespace UltraMisery;

using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Marks the proxy target of a Reaper ground-wave limb, so damage dealt to it
/// goes to that limb's own Breakable instead of the Reaper.
/// </summary>
internal sealed class ReaperHandIdentity : MonoBehaviour
{
    internal ReaperHandCombat Hand;
}

internal sealed class ReaperHandCombat : MonoBehaviour
{
    internal EnemyIdentifier Owner;
    internal EnemyIdentifier Target;
    internal Breakable Breakable;
    internal GroundWave Wave;
    /// <summary>
    /// Registry read by the targeting patch: added in Initialize and OnEnable, removed in OnDisable
    /// and OnDestroy.
    /// </summary>
    internal static readonly HashSet<ReaperHandCombat> Hands = [];
    private HurtZone zone;
    private Collider hitbox;
    private EnemyIdentifierIdentifier link;
    private GameObject proxy;
    /// <summary>
    /// Layer, tag and affected subjects are saved before any change so Restore can put them back.
    /// </summary>
    private int layer;
    private string originalTag;
    private bool applied;
    private AffectedSubjects affected;

    /// <summary>
    /// The leading check makes a destroyed component count as not live.
    /// </summary>
    internal bool Live => this && Wave && Wave.lifetime > 0f && Breakable && !Breakable.broken && gameObject.activeInHierarchy;

    /// <summary>
    /// Disables itself unless the wave resolves to a Reaper and has both a Breakable with a
    /// collider and a HurtZone. Update is called at once so the proxy applies in the same frame.
    /// </summary>
    internal void Initialize()
    {
        Wave = GetComponent<GroundWave>();
        Owner = LifestealRules.Resolve(Wave);
        if (!Owner || Owner.enemyType != EnemyType.Reaper) { enabled = false; return; }
        Breakable = GetComponentInChildren<Breakable>();
        zone = GetComponentInChildren<HurtZone>();
        hitbox = Breakable ? Breakable.GetComponent<Collider>() : null;
        if (!hitbox || !zone) { enabled = false; return; }
        layer = hitbox.gameObject.layer;
        originalTag = hitbox.tag;
        affected = zone.affected;
        Hands.Add(this);
        Update();
    }

    private void CreateTarget()
    {
        // The proxy is a child of the wave, so it is destroyed along with it.
        proxy = new GameObject("UltraMisery Reaper hand target");
        proxy.transform.SetParent(transform, false);
        // ReaperHandIdentity is added before the EnemyIdentifier so the Awake prefix already finds
        // it and skips native Awake for the proxy.
        proxy.AddComponent<ReaperHandIdentity>().Hand = this;
        Target = proxy.AddComponent<EnemyIdentifier>();
        Target.enabled = false;
        Target.enemyType = EnemyType.Reaper;
        Target.dontCountAsKills = true;
        Target.ignorePlayer = true;
        Target.overrideCenter = proxy.transform;
        Target.immuneToFriendlyFire = false;
        // The hitbox gets its own disabled EnemyIdentifierIdentifier; its eid is pointed at the
        // proxy in Update.
        link = hitbox.gameObject.AddComponent<EnemyIdentifierIdentifier>();
        link.enabled = false;
        SupportEnemyCombatRules.EnsureVisionTarget(Target);
    }

    private void Update()
    {
        // Changes are reapplied every frame, so the proxy's health follows the Breakable's
        // durability and its position follows the hitbox's bounds center.
        if (!hitbox || !zone) { Restore(); return; }
        if (LifestealRules.AiCombatAllowed && Live)
        {
            if (!Target) CreateTarget();
            Target.dead = false;
            Target.health = Breakable.durability;
            proxy.transform.position = hitbox.bounds.center;
            proxy.SetActive(true);
            link.eid = Target;
            hitbox.gameObject.layer = 10;
            hitbox.tag = "Body";
            // Any setting but EnemiesOnly is widened to All while applied.
            if (zone.affected != AffectedSubjects.EnemiesOnly) zone.affected = AffectedSubjects.All;
            applied = true;
        }
        else Restore();
    }

    private void Restore()
    {
        // The proxy is always marked dead and hidden, but saved values are restored only if they
        // were applied, so repeated calls never reapply stale originals.
        if (Target) Target.dead = true;
        if (proxy) proxy.SetActive(false);
        if (!applied) return;
        if (link) link.eid = null;
        if (hitbox) { hitbox.gameObject.layer = layer; hitbox.tag = originalTag; }
        if (zone) zone.affected = affected;
        applied = false;
    }

    internal void Damage(float amount)
    {
        // Ignores a dead limb and any amount that is not positive.
        if (!Live || amount <= 0f) return;
        // Each limb has its own Breakable, so limbs never share one damage pool.
        Breakable.Break(amount);
        if (Target) { Target.health = Breakable.durability; Target.dead = !Live; }
    }

    private void OnDisable() { Restore(); Hands.Remove(this); }
    /// <summary>
    /// OnEnable runs during AddComponent before Initialize sets Wave, so registration there waits
    /// for Initialize.
    /// </summary>
    private void OnEnable() { if (Wave) Hands.Add(this); }
    private void OnDestroy() { Restore(); Hands.Remove(this); }
}

[HarmonyPatch(typeof(EnemyIdentifier), "Awake")]
static class ReaperHandIdentityBalancePatch
{
    /// <summary>
    /// Skips native Awake only for proxy identifiers.
    /// </summary>
    static bool Prefix(EnemyIdentifier __instance) =>
        !__instance.GetComponent<ReaperHandIdentity>();
}

[HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.DeliverDamage))]
static class ReaperHandDamageBalancePatch
{
    /// <summary>
    /// Runs first and swallows every hit on a proxy; the multiplier becomes limb damage only when
    /// AI combat is allowed and the attacker is not the limb's own Reaper.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    static bool Prefix(EnemyIdentifier __instance, float multiplier)
    {
        var mine = __instance.GetComponent<ReaperHandIdentity>();
        if (!mine) return true;
        if (LifestealRules.AiCombatAllowed && mine.Hand
            && LifestealRules.Attacker != mine.Hand.Owner) mine.Hand.Damage(multiplier);
        return false;
    }
}

[HarmonyPatch(typeof(GroundWave), "Start")]
static class ReaperHandSpawnBalancePatch
{
    static void Postfix(GroundWave __instance)
    {
        // The component check keeps a wave from getting a second ReaperHandCombat.
        if (!UltraMiseryState.IsActive || __instance.GetComponent<ReaperHandCombat>()) return;
        var owner = LifestealRules.Resolve(__instance);
        if (owner && owner.enemyType == EnemyType.Reaper)
            __instance.gameObject.AddComponent<ReaperHandCombat>().Initialize();
    }
}

/// <summary>
/// Lets other enemies retarget to a nearer living Reaper limb.
/// </summary>
[HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.UpdateTarget))]
static class ReaperHandTargetBalancePatch
{
    private sealed class Timer { internal float Next; }
    private static readonly ConditionalWeakTable<EnemyIdentifier, Timer> Timers = new();

    [HarmonyPriority(Priority.Last)]
    static void Postfix(EnemyIdentifier __instance)
    {
        if (!LifestealRules.AiCombatAllowed || ULTRAKILL.Cheats.BlindEnemies.Blind
            || __instance.dead || AiCombatRules.SupportRole(__instance)
            || __instance.GetComponent<ReaperHandIdentity>()) return;
        var timer = Timers.GetOrCreateValue(__instance);
        // Throttles each enemy to one check per 0.25 s; the weak table drops the timer when the
        // enemy is collected.
        if (Time.time < timer.Next) return;
        timer.Next = Time.time + 0.25f;
        var original = __instance.target;
        // Squared distances are compared, with infinity when there is no valid target so any limb
        // wins; a target 10 m away (100) loses to a limb 6 m away (36).
        float distance = original != null && original.isValid
            ? (original.position - __instance.transform.position).sqrMagnitude
            : float.PositiveInfinity;
        ReaperHandCombat hand = null;
        // Pick the nearest living limb that is closer than the current target.
        foreach (var candidate in ReaperHandCombat.Hands)
        {
            if (!candidate || !candidate.Live || !candidate.Target || candidate.Target.dead
                || !candidate.Target.gameObject.activeInHierarchy
                || candidate.Owner == __instance) continue;
            float candidateDistance = (candidate.Target.transform.position - __instance.transform.position).sqrMagnitude;
            if (candidateDistance >= distance) continue;
            distance = candidateDistance;
            hand = candidate;
        }
        if (hand) __instance.target = new EnemyTarget(hand.Target);
    }
}

/// <summary>
/// Alternates the Reaper's ranged picks between a projectile barrage and its
/// native choice, and speeds the barrage up.
/// </summary>
internal static class ReaperBarrageRules
{
    private sealed class Alternation
    {
        /// <summary>
        /// Starts true, so a Reaper's first valid ranged pick is a barrage.
        /// </summary>
        internal bool NextBarrage = true;
    }

    private static readonly ConditionalWeakTable<MirrorReaper, Alternation> Turns = new();

    /// <summary>
    /// Doubles the animation speed when active.
    /// </summary>
    internal static float Speed(float native, bool active) => !active ? native : native * 2f;

    /// <summary>
    /// Halves the cooldown when active.
    /// </summary>
    internal static float Cooldown(float native, bool active) => !active ? native : native * .5f;

    /// <summary>
    /// Returns whether this pick is a barrage and flips the turn.
    /// </summary>
    internal static bool TakeBarrage(MirrorReaper reaper)
    {
        // Each Reaper keeps its own turn: true, false, true, and so on.
        var state = Turns.GetOrCreateValue(reaper);
        bool barrage = state.NextBarrage;
        state.NextBarrage = !barrage;
        return barrage;
    }
}

[HarmonyPatch(typeof(MirrorReaper), "PickRangedAttack")]
static class ReaperBarrageChoiceBalancePatch
{
    static readonly MethodInfo Barrage =
        WeaponPatchReflection.Method(typeof(MirrorReaper), "ProjectileBarrage");

    static bool Prefix(MirrorReaper __instance,
        EnemyIdentifier ___eid,
        ref float ___attacksSinceModeChange)
    {
        // TakeBarrage is reached only when every earlier check passes, so picks without a valid
        // target leave the turn unchanged.
        if (!UltraMiseryState.IsActive || !___eid || ___eid.dead
            || ___eid.target == null || !___eid.target.isValid
            || !ReaperBarrageRules.TakeBarrage(__instance)) return true;

        // Calling the method by reflection still runs its speed postfix, and the counter is raised
        // as a completed attack would.
        Barrage.Invoke(__instance, Array.Empty<object>());
        ___attacksSinceModeChange += 1f;
        return false;
    }
}

[HarmonyPatch(typeof(MirrorReaper), "ProjectileBarrage")]
static class ReaperBarrageSpeedBalancePatch
{
    static void Postfix(Animator ___anim,
        ref float ___cooldown)
    {
        if (!UltraMiseryState.IsActive) return;
        // Doubles the value currently on the animator; the cooldown native code just set is then
        // halved, 4 becoming 2.
        if (___anim) ___anim.SetFloat("ProjectileBarrageSpeed", ReaperBarrageRules.Speed(___anim.GetFloat("ProjectileBarrageSpeed"), true));
        ___cooldown = ReaperBarrageRules.Cooldown(___cooldown, true);
    }
}
