/*
 * Enemies heal from damage they deal, can parry hits from other enemies, and have their targeting
 * routed through helper rules, all by Harmony patches on game code. EnemyAttackAttributionPatch
 * wraps methods that spawn objects, hurt the player or deliver damage: it sets the thread-static
 * LifestealRules.Attacker for the call and tags each spawned object with an
 * UltraMiseryAttackOwner, so Resolve can still credit the enemy later. The two GetHurt patches
 * compare health before and after a hit and pass the loss to Heal, which caps healing at the
 * maximum that State records. The melee and projectile parry patches skip the original hit, heal
 * the struck enemy, and send projectiles back at their source. LargeBossAttackPointsPatch scans IL
 * for target reads and wraps them in LargeBossTargetRules calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using ULTRAKILL.Cheats;
using ULTRAKILL.Enemy;

namespace UltraMisery
{
    [HarmonyPatch]
    static class LargeBossAttackPointsPatch
    {
        /// <summary>
        /// Maps each opcode's value to its OpCode, built from the public static fields of OpCodes;
        /// GroupBy keeps the first field when several share a value.
        /// </summary>
        static readonly Dictionary<short, OpCode> Codes = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(OpCode)).Select(f => (OpCode)f.GetValue(null)).GroupBy(o => o.Value).ToDictionary(g => g.Key, g => g.First());

        // Match only methods which read target positions, ask for nav points or set nav destinations.
        static bool HasRelevantRead(MethodInfo method)
        {
            // The raw IL is walked by hand so the filter can decide which methods to patch before
            // any patching happens.
            byte[] il = method.GetMethodBody().GetILAsByteArray();
            for (int i = 0; i < il.Length;)
            {
                // Two-byte opcodes begin with 0xFE; OR-ing in the next byte and casting to short
                // gives the same signed value that OpCode.Value reports, for example bytes 0xFE
                // 0x01 give 0xFE01.
                short code = il[i++]; if (code == 0xFE) code = (short)(0xFE00 | il[i++]);
                OpCode opcode = Codes[code];
                // Call, Callvirt and Ldfld each carry a 4-byte metadata token right after the
                // opcode; it is read here without moving i, and the switch then skips it as a
                // 4-byte operand.
                if ((opcode == OpCodes.Call || opcode == OpCodes.Callvirt || opcode == OpCodes.Ldfld) && Relevant(method.Module.ResolveMember(BitConverter.ToInt32(il, i)))) return true;
                // Moves i past the operand by its encoded size, so the next pass starts on an
                // opcode byte.
                switch (opcode.OperandType)
                {
                    case OperandType.ShortInlineBrTarget: case OperandType.ShortInlineI: case OperandType.ShortInlineVar: i++; break;
                    case OperandType.InlineVar: i += 2; break;
                    case OperandType.InlineI8: case OperandType.InlineR: i += 8; break;
                    // A switch operand is a 4-byte count N followed by N 4-byte targets, so N = 3
                    // skips 4 + 12 = 16 bytes.
                    case OperandType.InlineSwitch: i += 4 + BitConverter.ToInt32(il, i) * 4; break;
                    case OperandType.InlineNone: break;
                    // InlineField, InlineString, InlineSig, InlineBrTarget and InlineI also land
                    // in default, and each of them is 4 bytes wide.
                    case OperandType.InlineMethod: case OperandType.InlinePhi: case OperandType.InlineTok: case OperandType.InlineType: case OperandType.ShortInlineR: default: i += 4; break;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches reads of position or headPosition on TargetData fields or EnemyTarget getters,
        /// instance GetNavPoint calls, and NavMeshAgent.SetDestination; a static GetNavPoint does
        /// not count. Both the scan and the transpiler rely on this.
        /// </summary>
        static bool Relevant(MemberInfo member) =>
            member is FieldInfo f && f.DeclaringType == typeof(TargetData) && (f.Name == "position" || f.Name == "headPosition") ||
            member is MethodInfo m && (m.DeclaringType == typeof(EnemyTarget) && (m.Name == "get_position" || m.Name == "get_headPosition" || (m.Name == "GetNavPoint" && !m.IsStatic)) ||
            m.DeclaringType == typeof(NavMeshAgent) && m.Name == "SetDestination");

        // Retarget enemy, projectile and enemy weapon code, skipping anything that handles portals.
        static IEnumerable<MethodBase> TargetMethods() => typeof(EnemyScript).Assembly.GetTypes().Where(t => typeof(EnemyScript).IsAssignableFrom(t) || t == typeof(Projectile) || typeof(IEnemyWeapon).IsAssignableFrom(t)).SelectMany(t => t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(m => !m.IsAbstract && !m.ContainsGenericParameters && m.Name.IndexOf("Portal", StringComparison.OrdinalIgnoreCase) < 0 && m.GetMethodBody() != null && HasRelevantRead(m)).Cast<MethodBase>());

        /// <summary>
        /// Instance methods only reach here, so ldarg.0 below always loads the running object.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(NavMeshAgent) && method.Name == "SetDestination")
                {
                    // The original call instruction is reused as ldarg.0, which keeps any labels
                    // or blocks attached to it; the stack then holds agent, destination and
                    // instance for LargeBossTargetRules.SetDestination.
                    instruction.opcode = OpCodes.Ldarg_0;
                    instruction.operand = null;
                    yield return instruction;
                    yield return new CodeInstruction(OpCodes.Call, typeof(LargeBossTargetRules).GetMethod("SetDestination", BindingFlags.Static | BindingFlags.NonPublic));
                    continue;
                }
                yield return instruction;
                // SetDestination is also Relevant but never gets here, because the branch above
                // continues first. Every other matching field load or call has just left its
                // result on the stack.
                if (!(instruction.operand is MemberInfo member) || !Relevant(member) || instruction.opcode != OpCodes.Ldfld && instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt) continue;
                // GetNavPoint results go through Approach and position reads through Aim; each
                // helper receives the value and this, and what it returns takes the original
                // value's place.
                string helper = member.Name == "GetNavPoint" ? "Approach" : "Aim";
                yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Call, typeof(LargeBossTargetRules).GetMethod(helper, BindingFlags.Static | BindingFlags.NonPublic));
            }
        }
    }

    // Keeps enemy-owned attacks identifiable even after they detach from their source object.
    sealed class UltraMiseryAttackOwner : MonoBehaviour
    {
        /// <summary>
        /// The enemy credited for this attack.
        /// </summary>
        internal EnemyIdentifier Owner;
        /// <summary>
        /// Set when an enemy parried the projectile, so Resolve credits Owner ahead of the
        /// player-owned and parried checks.
        /// </summary>
        internal bool ReflectedByEnemy;
    }

    /// <summary>
    /// Added lazily by LifestealRules.State, once per enemy object.
    /// </summary>
    sealed class UltraMiseryLifeState : MonoBehaviour
    {
        /// <summary>
        /// MaximumHealth is the cap Heal stops at; NextParry is the Time.time before which CanParry
        /// refuses.
        /// </summary>
        internal float MaximumHealth, NextParry;
    }

    static class LifestealRules
    {
        /// <summary>
        /// Private EnemyIdentifier fields read by reflection in ParryHealth; difficulty is unboxed
        /// as int and getFireDamageMultiplier as bool.
        /// </summary>
        static readonly System.Reflection.FieldInfo DifficultyField = AccessTools.Field(typeof(EnemyIdentifier), "difficulty");
        static readonly System.Reflection.FieldInfo FireMultiplierField = AccessTools.Field(typeof(EnemyIdentifier), "getFireDamageMultiplier");
        /// <summary>
        /// Holds the enemy whose damaging method is running. The attribution prefix sets it and the
        /// finalizer restores it; each thread keeps its own copy.
        /// </summary>
        [ThreadStatic] internal static EnemyIdentifier Attacker;

        /// <summary>
        /// Whether enemies may fight each other; the decision combines mod state, whether cheats
        /// are on and EnemiesHateEnemies, and is made in AiCombatRules.
        /// </summary>
        internal static bool AiCombatAllowed => AiCombatRules.AllowsAiCombat(UltraMiseryState.IsActive, MonoSingleton<CheatsController>.Instance && MonoSingleton<CheatsController>.Instance.cheatsEnabled, EnemiesHateEnemies.Active);

        /// <summary>
        /// The checks run in order: an enemy-reflected tag wins first, then player shots,
        /// player-parried projectiles and deflected swords credit no enemy, then a plain tag, then
        /// origin fields, and finally the nearest EnemyIdentifier in the parents.
        /// </summary>
        internal static EnemyIdentifier Resolve(Component source)
        {
            if (!source) return null;
            UltraMiseryAttackOwner owner = source.GetComponentInParent<UltraMiseryAttackOwner>();
            if (owner && owner.ReflectedByEnemy && owner.Owner) return owner.Owner;
            if (source is Projectile projectile && (projectile.playerBullet || projectile.friendly || projectile.parried)) return null;
            if (source is ThrownSword sword && sword.deflected) return null;
            if (owner && owner.Owner) return owner.Owner;
            if (source is Explosion explosion && explosion.originEnemy) return explosion.originEnemy;
            if (source is Grenade grenade && grenade.originEnemy) return grenade.originEnemy;
            if (source is SwingCheck2 swing && swing.eid) return swing.eid;
            return source.GetComponentInParent<EnemyIdentifier>();
        }

        /// <summary>
        /// Called by transpiled code with an Instantiate result and the spawning component.
        /// </summary>
        internal static void TagSpawn(UnityEngine.Object spawned, Component source)
        {
            if (!UltraMiseryState.IsActive || !spawned) return;
            EnemyIdentifier attacker = Resolve(source);
            if (!attacker) return;
            GameObject gameObject = spawned as GameObject;
            // A spawned component is tagged on its GameObject.
            if (spawned is Component component) gameObject = component.gameObject;
            if (!gameObject) return;
            // Spawned enemies are not attacks and are left untagged.
            if (gameObject.GetComponent<EnemyIdentifier>()) return;
            // An existing tag is reused, and its Owner is overwritten with the current attacker.
            UltraMiseryAttackOwner tag = gameObject.GetComponent<UltraMiseryAttackOwner>() ?? gameObject.AddComponent<UltraMiseryAttackOwner>();
            tag.Owner = attacker;
            UltraMiseryAttackOwner sourceTag = source.GetComponentInParent<UltraMiseryAttackOwner>();
            // The reflected flag is inherited from the source, so objects spawned by a reflected
            // projectile keep crediting the parrying enemy.
            tag.ReflectedByEnemy = sourceTag && sourceTag.ReflectedByEnemy;
            // An explosive projectile fired by Mass, or anything spawned under an object already
            // marked, gets UltraMiseryMassCannon once.
            if ((source is Mass && gameObject.TryGetComponent(out Projectile projectile) && projectile.explosive) || source.GetComponentInParent<UltraMiseryMassCannon>()) if (!gameObject.GetComponent<UltraMiseryMassCannon>()) gameObject.AddComponent<UltraMiseryMassCannon>();
            // Projectiles from a MortarLauncher get an UltraMiseryMortarClearance bound to the
            // attacker.
            if (source is MortarLauncher && gameObject.GetComponent<Projectile>()) (gameObject.GetComponent<UltraMiseryMortarClearance>() ?? gameObject.AddComponent<UltraMiseryMortarClearance>()).Bind(attacker);
        }

        /// <summary>
        /// The first call fixes MaximumHealth: originalHealth if it is positive, otherwise current
        /// health, for example originalHealth 0 and health 15 give 15; with no Enemy component it
        /// is 0, so Heal never adds health. Later calls return the stored state.
        /// </summary>
        internal static UltraMiseryLifeState State(EnemyIdentifier enemy)
        {
            UltraMiseryLifeState state = enemy.GetComponent<UltraMiseryLifeState>();
            if (!state) { state = enemy.gameObject.AddComponent<UltraMiseryLifeState>(); Enemy body = enemy.GetComponent<Enemy>(); state.MaximumHealth = body ? body.originalHealth > 0 ? body.originalHealth : body.health : 0; }
            return state;
        }

        internal static void Heal(EnemyIdentifier enemy, float amount)
        {
            // Heal works whenever the mod is active, even when AI combat is not allowed, so
            // player-damage lifesteal does not depend on it.
            if (!UltraMiseryState.IsActive || !enemy || enemy.dead || amount <= 0 || float.IsNaN(amount)) return;
            // The amount is scaled by AiStalemateRules before the cap is applied.
            amount *= AiStalemateRules.Scale(enemy);
            Enemy body = enemy.GetComponent<Enemy>();
            if (!body || body.health <= 0) return;
            float maximum = State(enemy).MaximumHealth;
            // An enemy at or above its recorded maximum is left unchanged.
            if (maximum <= body.health) return;
            // Clamps to the maximum, for example maximum 20, health 12 and amount 10 give 20. The
            // identifier's health is then set to match the body's.
            body.health = Mathf.Min(maximum, body.health + amount);
            enemy.health = body.health;
        }

        internal static bool CanParry(EnemyIdentifier defender, EnemyIdentifier attacker)
        {
            // An enemy cannot parry itself, while dead, or a dead or missing attacker;
            // MirrorReaper and Swordsmachine never parry, nor does anything without an Enemy
            // component.
            if (!AiCombatAllowed || !defender || defender.dead || !attacker || attacker == defender || attacker.dead || defender.enemyType == EnemyType.MirrorReaper || defender.enemyType == EnemyType.Swordsmachine || !defender.GetComponent<Enemy>()) return false;
            UltraMiseryLifeState state = State(defender);
            if (Time.time < state.NextParry) return false;
            // A successful parry starts a one-second cooldown, so a second hit within that second
            // takes normal damage.
            state.NextParry = Time.time + 1;
            return true;
        }

        // Mirror the player's pre-floor hurt multiplications and total penalties for target differences.
        internal static float ParryHealth(EnemyIdentifier defender, UnityEngine.GameObject hit, float damage)
        {
            // Blessed enemies, or any enemy while invincibility is on, gain nothing.
            if (defender.blessed || InvincibleEnemies.Enabled) return 0;
            // Every multiplier the game applies to incoming damage is passed through
            // DamageBonusRules.InvertBonus and multiplied in; the health modifier is floored at
            // 0.001 so the division cannot be by zero.
            damage *= DamageBonusRules.InvertBonus(defender.totalDamageTakenMultiplier) / Mathf.Max(0.001f, defender.totalHealthModifier);
            int difficulty = (int)DifficultyField.GetValue(defender);
            // Bosses divide by 1.5 at difficulty 4 and by 2 at difficulty 5, so 3 becomes 2 or
            // 1.5.
            if (defender.isBoss && difficulty >= 4) damage /= difficulty == 5 ? 2 : 1.5f;
            // The null checks sit in the loop condition, so a missing array ends the loop at once,
            // and the shorter array bounds i.
            for (int i = 0; defender.weaknesses != null && defender.weaknessMultipliers != null && i < defender.weaknesses.Length && i < defender.weaknessMultipliers.Length; i++) if (defender.weaknesses[i] == "enemy") damage *= DamageBonusRules.InvertBonus(defender.weaknessMultipliers[i]);
            // The fire multiplier counts only while the private flag is set and burners are
            // present.
            if ((bool)FireMultiplierField.GetValue(defender) && defender.burners != null && defender.burners.Count > 0) damage *= DamageBonusRules.InvertBonus(1.5f);
            Enemy enemy = defender.GetComponent<Enemy>();
            if (enemy && enemy.IsZombie() && enemy.gc && !enemy.gc.onGround) damage *= DamageBonusRules.InvertBonus(1.5f);
            // Statue bonus zones count only when the collider that was hit is listed in
            // extraDamageZones.
            if (enemy && enemy.IsStatue() && enemy.extraDamageZones.Contains(hit)) damage *= DamageBonusRules.InvertBonus(enemy.extraDamageMultiplier);
            return Mathf.Max(0, damage);
        }
    }

    [HarmonyPatch]
    static class EnemyAttackAttributionPatch
    {
        /// <summary>
        /// Same opcode table as in LargeBossAttackPointsPatch.
        /// </summary>
        static readonly Dictionary<short, OpCode> OpCodesByValue = typeof(OpCodes).GetFields(BindingFlags.Public|BindingFlags.Static).Where(f=>f.FieldType==typeof(OpCode)).Select(f=>(OpCode)f.GetValue(null)).GroupBy(o=>o.Value).ToDictionary(g=>g.Key,g=>g.First());
        /// <summary>
        /// Component types patched along with every EnemyScript subclass.
        /// </summary>
        static readonly HashSet<Type> DamageTypes = new HashSet<Type>{typeof(Projectile),typeof(ProjectileSpread),typeof(Explosion),typeof(Grenade),typeof(SwingCheck2),typeof(RevolverBeam),typeof(PhysicalShockwave),typeof(MassSpear),typeof(VirtueInsignia),typeof(HurtZone),typeof(FireZone),typeof(EnemyShotgun),typeof(DroneFlesh),typeof(Enemy),typeof(BlackHoleProjectile),typeof(ContinuousBeam),typeof(Nail),typeof(ThrownSword),typeof(LeviathanController),typeof(Mandalore),typeof(MortarLauncher),typeof(EnemyRevolver),typeof(EnemyNailgun)};

        static bool RelevantCall(MethodInfo method) => method.DeclaringType==typeof(UnityEngine.Object)&&method.Name=="Instantiate"||method.DeclaringType==typeof(NewMovement)&&method.Name=="GetHurt"||method.DeclaringType==typeof(EnemyIdentifier)&&method.Name=="DeliverDamage";
        /// <summary>
        /// Because Enemy is in DamageTypes, the GetHurt name exclusion keeps Enemy.GetHurt from
        /// getting this prefix and setting Attacker to the hurt enemy while its body runs.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods() => typeof(EnemyIdentifier).Assembly.GetTypes().Where(t=>typeof(Component).IsAssignableFrom(t)&&(typeof(EnemyScript).IsAssignableFrom(t)||DamageTypes.Contains(t))).SelectMany(t=>t.GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly).Where(m=>!m.IsStatic&&!m.IsAbstract&&m.Name!="GetHurt"&&!m.ContainsGenericParameters&&m.GetMethodBody()!=null&&ContainsRelevantCall(m)).Cast<MethodBase>());

        /// <summary>
        /// Uses the same IL walk as HasRelevantRead but checks only method-token operands;
        /// constructors resolved from them fail the MethodInfo test.
        /// </summary>
        static bool ContainsRelevantCall(MethodInfo method)
        {
            byte[] bytes = method.GetMethodBody().GetILAsByteArray();
            for (int index=0;index<bytes.Length;)
            {
                short code = bytes[index++]; if (code==0xFE) code = (short)(0xFE00|bytes[index++]);
                OpCode opcode = OpCodesByValue[code];
                // The token is read at index before the switch moves index past it.
                if (opcode.OperandType==OperandType.InlineMethod&&method.Module.ResolveMethod(BitConverter.ToInt32(bytes,index)) is MethodInfo called&&RelevantCall(called)) return true;
                switch(opcode.OperandType){case OperandType.ShortInlineBrTarget:case OperandType.ShortInlineI:case OperandType.ShortInlineVar:index+=1;break;case OperandType.InlineVar:index+=2;break;case OperandType.InlineI8:case OperandType.InlineR:index+=8;break;case OperandType.InlineSwitch:index+=4+BitConverter.ToInt32(bytes,index)*4;break;case OperandType.InlineNone:break;case OperandType.InlineMethod:case OperandType.InlinePhi:case OperandType.InlineTok:case OperandType.InlineType:case OperandType.ShortInlineR:default:index+=4;break;}
            }
            return false;
        }

        static void Prefix(Component __instance,out EnemyIdentifier __state)
        {
            // The previous Attacker is saved so nested patched calls form a stack: each inner call
            // restores its caller's value.
            __state=LifestealRules.Attacker;
            LifestealRules.Attacker=UltraMiseryState.IsActive?LifestealRules.Resolve(__instance):null;
        }
        /// <summary>
        /// Finalizers run even when the method throws, so Attacker is restored on every exit.
        /// </summary>
        static void Finalizer(EnemyIdentifier __state)=>LifestealRules.Attacker=__state;

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo tag=AccessTools.Method(typeof(LifestealRules),"TagSpawn");
            foreach(CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if(instruction.operand is MethodInfo called&&(called.DeclaringType==typeof(UnityEngine.Object)&&called.Name=="Instantiate"||called.DeclaringType==typeof(HomingOrbRules)&&called.Name.StartsWith("Instantiate")))
                {
                    // Only results that are UnityEngine.Object are tagged.
                    if(!typeof(UnityEngine.Object).IsAssignableFrom(called.ReturnType)) continue;
                    // The spawned result is duplicated, so TagSpawn(result, this) uses the copy
                    // and the original stays on the stack for the caller.
                    yield return new CodeInstruction(OpCodes.Dup);
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call,tag);
                }
            }
        }
    }

    // Records each enemy's maximum health once it has started.
    [HarmonyPatch(typeof(Enemy),"Start")]
    static class LifestealMaximumHealthPatch
    {
        /// <summary>
        /// Recording the maximum at Start means it is fixed before the enemy takes any damage.
        /// </summary>
        static void Postfix(Enemy __instance)
        {
            if(!UltraMiseryState.IsActive)return;
            EnemyIdentifier identifier=__instance.GetComponent<EnemyIdentifier>();
            if(identifier)LifestealRules.State(identifier);
        }
    }

    [HarmonyPatch(typeof(SwingCheck2),"CheckEidCollision")]
    static class EnemyMeleeParryPatch
    {
        static readonly MethodInfo RelevantMask=AccessTools.PropertyGetter(typeof(SwingCheck2),"relevantLMask");
        static bool Prefix(SwingCheck2 __instance,EnemyIdentifier enid,Collider other,List<EnemyIdentifier> ___hitEnemies)
        {
            // The swinging enemy is __instance.eid, stored in defender; enid is the enemy struck,
            // and it is the one that may parry.
            EnemyIdentifier defender=__instance.eid;Enemy enemy=defender?defender.GetComponent<Enemy>():null;
            // Returning true lets the original collision run; the parry is tried only for damaging
            // swings from a parryable enemy against a target it has not hit yet.
            if(!LifestealRules.AiCombatAllowed||!__instance.damaging||!enemy||!enemy.parryable||!enid||!other||___hitEnemies.Contains(enid))return true;
            if(enid.enemyType==__instance.type||defender.immuneToFriendlyFire||EnemyIdentifier.CheckHurtException(__instance.type,enid.enemyType,defender.target))return true;
            // With a raycast check on, anything blocking the line from the swinger at swing height
            // to the struck collider leaves the hit to the original.
            if(__instance.useRaycastCheck)
            {
                Vector3 origin=new Vector3(defender.transform.position.x,__instance.transform.position.y,defender.transform.position.z);
                LayerMask mask=(LayerMask)RelevantMask.Invoke(__instance,null);
                if(Physics.Raycast(origin,other.transform.position-origin,Vector3.Distance(origin,other.transform.position),mask))return true;
            }
            if(!LifestealRules.CanParry(enid,defender))return true;
            // Uses enemyDamage, or damage / 10 when that is zero, times the swinger's modifier,
            // for example damage 30, enemyDamage 0 and modifier 1.5 give 4.5.
            float damage=((__instance.enemyDamage==0?__instance.damage/10:__instance.enemyDamage)*defender.totalDamageModifier);
            // Ferryman swings count four times against a Stray.
            if(__instance.type==EnemyType.Ferryman&&enid.enemyType==EnemyType.Stray)damage*=4;
            LifestealRules.Heal(enid,LifestealRules.ParryHealth(enid,other.gameObject,damage));
            // Recording the hit stops this swing from hitting the same enemy again, and returning
            // false skips the original so no damage is dealt.
            ___hitEnemies.Add(enid);
            if(other)__instance.hitColliders.Add(other);
            return false;
        }
    }

    [HarmonyPatch(typeof(Projectile),"Collided")]
    static class EnemyProjectileParryPatch
    {
        static bool Prefix(Projectile __instance,Collider other,bool ___active)
        {
            // Player shots, and projectiles that cannot be parried or deflected or are decorative,
            // go through the original.
            if(!LifestealRules.AiCombatAllowed||!___active||__instance.unparryable||__instance.undeflectable||__instance.decorative||__instance.playerBullet)return true;
            EnemyIdentifier attacker=LifestealRules.Resolve(__instance), defender=FriendlyFireRules.GetEnemy(other);
            // Hits on armor, on non-enemies or on enemies already hit are not parried.
            if(!defender||!other||other.CompareTag("Armor")||__instance.alreadyHitEnemies.Contains(defender))return true;
            // Only hits on body-part tags are parried.
            if(!other.CompareTag("Head")&&!other.CompareTag("Body")&&!other.CompareTag("Limb")&&!other.CompareTag("EndLimb"))return true;
            if(defender.enemyType==__instance.safeEnemyType||EnemyIdentifier.CheckHurtException(__instance.safeEnemyType,defender.enemyType,__instance.targetHandle))return true;
            ProjectileSpread shell=__instance.spreaded?__instance.GetComponentInParent<ProjectileSpread>():null;
            // A spread shot that already hit this enemy through its shell is left to the original.
            if(shell&&shell.hitEnemies.Contains(defender))return true;
            // A null attacker fails CanParry, so attacker is non-null from here on.
            if(!LifestealRules.CanParry(defender,attacker))return true;
            // For example damage 20 and multiplier 1 give 2 health.
            float original=__instance.damage/10*__instance.enemyDamageMultiplier;
            LifestealRules.Heal(defender,LifestealRules.ParryHealth(defender,other.gameObject,original));
            // Detached from any spread parent, the projectile moves on its own as a single shot.
            __instance.spreaded=false;__instance.transform.SetParent(null,true);
            UltraMiseryAttackOwner tag=__instance.GetComponent<UltraMiseryAttackOwner>()??__instance.gameObject.AddComponent<UltraMiseryAttackOwner>();
            // The reflected flag makes Resolve credit the parrying enemy for later hits.
            tag.Owner=defender;tag.ReflectedByEnemy=true;
            // The target becomes the original attacker, and the defender's type is now safe from
            // this projectile.
            __instance.targetHandle=null;__instance.target=new EnemyTarget(attacker.transform);__instance.safeEnemyType=defender.enemyType;
            __instance.parried=false;__instance.friendly=false;
            Vector3 direction=(attacker.overrideCenter?attacker.overrideCenter.position:attacker.transform.position)-__instance.transform.position;
            // Near-zero directions are skipped so a tiny vector is not normalized.
            if(direction.sqrMagnitude>0.001f)__instance.transform.forward=direction.normalized;
            Rigidbody body=__instance.GetComponent<Rigidbody>();
            // Speed is kept but raised to at least 10, so 4 becomes 10 and 25 stays 25.
            if(body)body.velocity=__instance.transform.forward*Mathf.Max(10,body.velocity.magnitude);
            // The half-unit step moves the projectile out of the parrying enemy's collider.
            __instance.transform.position += __instance.transform.forward*0.5f;
            // Only the parrier stays in the hit list, so the reflected shot can hit the attacker
            // or any other enemy.
            __instance.alreadyHitEnemies.Clear();__instance.alreadyHitEnemies.Add(defender);
            return false;
        }
    }

    // Damage dealt to the player heals the enemy that caused it.
    [HarmonyPatch(typeof(NewMovement),"GetHurt")]
    static class PlayerDamageLifestealPatch
    {
        internal struct Hit{internal EnemyIdentifier Attacker;internal int Health;}
        /// <summary>
        /// The attacker and hp are captured before GetHurt, because the hit can change both.
        /// </summary>
        static void Prefix(NewMovement __instance,out Hit __state) => __state=new Hit{Attacker=LifestealRules.Attacker,Health=__instance.hp};
        static void Postfix(NewMovement __instance,Hit __state)
        {
            // Negative hp counts as 0, so hp 100 falling to -20 heals 100; a null attacker is
            // ignored inside Heal.
            LifestealRules.Heal(__state.Attacker,Mathf.Max(0,__state.Health - Mathf.Max(0,__instance.hp)));
        }
    }

    [HarmonyPatch(typeof(Enemy),"GetHurt")]
    static class EnemyDamageLifestealPatch
    {
        // Capture before Enemy.GetHurt because certain attacks can destroy the source before its postfix.
        internal struct Hit{internal EnemyIdentifier Attacker;internal float Health;}
        /// <summary>
        /// The attacker is kept only while AI combat is allowed; otherwise the postfix does
        /// nothing.
        /// </summary>
        static void Prefix(Enemy __instance,out Hit __state)=>__state=new Hit{Attacker=LifestealRules.AiCombatAllowed?LifestealRules.Attacker:null,Health=__instance.health};
        static void Postfix(Enemy __instance,Hit __state)
        {
            // Damage an enemy does to itself gives no credit.
            if(!__state.Attacker||__state.Attacker.gameObject==__instance.gameObject)return;
            EnemyIdentifier id=__instance.GetComponent<EnemyIdentifier>();
            // The health lost, with negative health counted as 0, is reported to
            // AiTargetRecoveryRules.
            AiTargetRecoveryRules.Damage(__state.Attacker,id,Mathf.Max(0,__state.Health - Mathf.Max(0,__instance.health)));
            // Lifesteal needs AiStalemateRules to allow the type pair; health 10 falling to -3
            // heals 10.
            if(id && AiStalemateRules.AllowsHitLifesteal(__state.Attacker.enemyType,id.enemyType))LifestealRules.Heal(__state.Attacker,Mathf.Max(0,__state.Health - Mathf.Max(0,__instance.health)));
        }
    }
}
