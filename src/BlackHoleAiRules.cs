/*
 * Takes over black hole projectiles that pass Active, so that they follow the owner's target,
 * explode on their first enemy contact and zap enemies inside their aura, all through Damage. Each
 * projectile's state sits in a weak table. The impact patch sets its Impact latch, the aura
 * trigger patch fills its Hits map from enter and exit events, and the lightning patch reads that
 * map every half second.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
namespace UltraMisery;
internal static class BlackHoleAiRules
{
    /// <summary>
    /// Weak keys let each projectile's state go away with the projectile, and GetOrCreateValue
    /// makes a fresh BlackHoleAiContacts on first lookup.
    /// </summary>
    static readonly ConditionalWeakTable<BlackHoleProjectile, BlackHoleAiContacts> Contacts=new ConditionalWeakTable<BlackHoleProjectile,BlackHoleAiContacts>();
    internal static BlackHoleAiContacts State(BlackHoleProjectile hole){return Contacts.GetOrCreateValue(hole);}
    internal static bool Active(BlackHoleProjectile hole,out EnemyIdentifier owner)
    {
        // owner is assigned before the checks, so callers get it even when the result is false.
        owner=LifestealRules.Resolve(hole);
        return hole && hole.enemy && FleshPrisonAiRules.Active(owner);
    }
    internal static void Damage(BlackHoleProjectile hole,EnemyIdentifier owner,EnemyIdentifier victim,Collider hit,float damage)
    {
        if(!FleshPrisonAiRules.Alive(victim)||victim==owner)return;
        var previous=LifestealRules.Attacker;
        try
        {
            // With Attacker set to the owner and hitter set to "enemy", the DeliverDamage prefix
            // in EnemyDamageEntryFriendlyFirePatch treats this as an enemy hit, so the damage
            // lands only while SuppressEnemyDamage is false.
            LifestealRules.Attacker=owner;
            // Returning here still runs the finally, so the previous attacker is put back on every
            // path.
            if(hit&&SupportEnemyCombatRules.BreakOnEnemyContact(hole,hit,damage))return;
            victim.hitter="enemy";
            // With no collider, the damage is aimed at the victim's own object and position.
            victim.DeliverDamage(hit?hit.gameObject:victim.gameObject,Vector3.zero,hit?hit.bounds.center:victim.transform.position,damage,false);
        }
        finally{LifestealRules.Attacker=previous;}
    }
}
[HarmonyPatch(typeof(BlackHoleProjectile),"FixedUpdate")]
internal static class BlackHoleTargetBalancePatch
{
    static bool Prefix(BlackHoleProjectile __instance,Rigidbody ___rb)
    {
        if(!BlackHoleAiRules.Active(__instance,out var owner))return true;
        // A lost target is replaced with the owner's, after EnsureTarget has had a chance to set
        // one.
        if(!FleshPrisonAiRules.Valid(__instance.target,owner)){FleshPrisonAiRules.EnsureTarget(owner);__instance.target=owner.target;}
        if(FleshPrisonAiRules.Valid(__instance.target,owner))return true;
        // When there is still no valid target, the hole is held in place and the original
        // FixedUpdate is skipped.
        if(___rb)___rb.velocity=Vector3.zero;
        return false;
    }
}
[HarmonyPatch(typeof(BlackHoleProjectile),"OnTriggerEnter")]
internal static class BlackHoleImpactBalancePatch
{
    static bool Prefix(BlackHoleProjectile __instance,Collider other,bool ___activated,bool ___collapsing)
    {
        if(!BlackHoleAiRules.Active(__instance,out var owner))return true;
        var victim=FriendlyFireRules.GetEnemy(other);var state=BlackHoleAiRules.State(__instance);
        // The original trigger handler never runs for these holes, and ignored contacts just
        // return false.
        if(!___activated||___collapsing||state.Impact||!FleshPrisonAiRules.Alive(victim)||victim==owner)return false;
        // Impact is set before the damage and Explode, so any later trigger call on the same hole
        // sees it and stops.
        state.Impact=true;BlackHoleAiRules.Damage(__instance,owner,victim,other,100f);__instance.Explode();
        return false;
    }
}
[HarmonyPatch]
internal static class BlackHoleAuraContactBalancePatch
{
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {yield return WeaponPatchReflection.Method(typeof(BlackHoleTrigger),"OnTriggerEnter");yield return WeaponPatchReflection.Method(typeof(BlackHoleTrigger),"OnTriggerExit");}
    /// <summary>
    /// One prefix serves both trigger methods and tells them apart by the name of the patched
    /// method.
    /// </summary>
    static bool Prefix(BlackHoleTrigger __instance,Collider other,System.Reflection.MethodBase __originalMethod)
    {
        var hole=__instance.GetComponentInParent<BlackHoleProjectile>();
        if(!BlackHoleAiRules.Active(hole,out var owner))return true;
        var hits=BlackHoleAiRules.State(hole).Hits;
        // Hits is keyed by collider, so one enemy with several colliders can have several entries.
        if(__originalMethod.Name=="OnTriggerExit")hits.Remove(other);
        else{var victim=FriendlyFireRules.GetEnemy(other);if(FleshPrisonAiRules.Alive(victim)&&victim!=owner)hits[other]=victim;}
        return false;
    }
}
[HarmonyPatch(typeof(BlackHoleProjectile),"ShootTargetLightning")]
internal static class BlackHoleAuraDamageBalancePatch
{
    static bool Prefix(BlackHoleProjectile __instance)
    {
        if(!BlackHoleAiRules.Active(__instance,out var owner))return true;
        // Returning without rescheduling ends the lightning loop for an inactive hole.
        if(!__instance.gameObject.activeInHierarchy)return false;
        var state=BlackHoleAiRules.State(__instance);var stale=new List<Collider>();var damaged=new HashSet<EnemyIdentifier>();
        foreach(var hit in new Dictionary<Collider,EnemyIdentifier>(state.Hits))
        {
            if(!hit.Key||!hit.Key.enabled||!hit.Key.gameObject.activeInHierarchy||!FleshPrisonAiRules.Alive(hit.Value)){stale.Add(hit.Key);continue;}
            // The damaged set allows each enemy one hit per pass, so three colliders of one enemy
            // still give a single 1-point hit.
            if(hit.Value==owner||!damaged.Add(hit.Value))continue;
            if(__instance.lightningBolt2){var bolt=UnityEngine.Object.Instantiate(__instance.lightningBolt2,__instance.transform.position,__instance.transform.rotation).GetComponent<LineRenderer>();if(bolt){bolt.SetPosition(0,__instance.transform.position);bolt.SetPosition(1,hit.Key.bounds.center);}}
            BlackHoleAiRules.Damage(__instance,owner,hit.Value,hit.Key,1f);
        }
        foreach(var dead in stale)state.Hits.Remove(dead);
        // Cancelling first leaves exactly one pending call, so the half-second cycle cannot stack.
        __instance.CancelInvoke("ShootTargetLightning");
        __instance.Invoke("ShootTargetLightning",0.5f);
        return false;
    }
}
