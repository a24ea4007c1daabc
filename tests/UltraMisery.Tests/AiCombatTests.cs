/*
 * Tests for enemies fighting each other: lifesteal, parries, targeting of support enemies and
 * bosses, and what stays off while the mode is disabled. Each test places enemies with E, hooks
 * the static spy methods below onto game methods with Spy, drives the scene with Frames or RunFor
 * or calls game methods directly, then compares Seen, health, targets and positions. The spies are
 * Harmony prefixes or postfixes, so their parameter names (__instance, __result, __runOriginal,
 * __originalMethod) follow Harmony's injection rules. Seen, next, precheckHit and aimed are static
 * so the patches can reach them; the constructor and Dispose reset that shared state between
 * tests.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace UltraMisery.Tests;

// Enemies fighting each other, lifesteal, parries and friendly fire.
public sealed class AiCombatTests : PluginTest
{
    /// <summary>
    /// Spy entries in the order they ran; several tests compare the whole list, so a single extra
    /// entry fails them.
    /// </summary>
    private static readonly List<string> Seen = new List<string>();
    /// <summary>
    /// Enemy that Pick makes a turret's target after each UpdateTarget; null makes Pick clear the
    /// target.
    /// </summary>
    private static EnemyIdentifier next;
    /// <summary>
    /// Collider that StepAndHit passes to Projectile.Collided on every FixedUpdate.
    /// </summary>
    private static Collider precheckHit;
    /// <summary>
    /// Last position Aim received; the boss case checks that it lies inside the head box.
    /// </summary>
    private static Vector3 aimed;

    /// <summary>
    /// xUnit builds a new instance for each test, so clearing here gives every test an empty Seen
    /// even though the list is static.
    /// </summary>
    public AiCombatTests(PluginFixture fixture) : base(fixture) => Seen.Clear();

    /// <summary>
    /// Attacker is static and read by the Deliver spy, so a test that sets it directly (the
    /// lifesteal one) or stops inside Deal would otherwise leave it set for the next test.
    /// </summary>
    public override void Dispose() { LifestealRules.Attacker = null; base.Dispose(); }

    // Spies: what was skipped or reached, and the game's bodies a job needs (health lost, a hurt exception, a passed cooldown).
    private static void Ran(bool __runOriginal, MethodBase __originalMethod) { if (!__runOriginal) Seen.Add("skip " + __originalMethod.Name); }
    /// <summary>
    /// Records the declaring type and method, such as Idol.Death.
    /// </summary>
    private static void Called(MethodBase __originalMethod) => Seen.Add(__originalMethod.DeclaringType.Name + "." + __originalMethod.Name);
    /// <summary>
    /// Needs LifestealRules.Attacker to be set while DeliverDamage runs; in the Cerberus and Flesh
    /// Prison tests the test itself never sets it, so the expected entries there show whom the
    /// plugin names as attacker.
    /// </summary>
    private static void Deliver(EnemyIdentifier __instance, float multiplier) => Seen.Add($"{__instance.enemyType} {multiplier} by {LifestealRules.Attacker.enemyType}");
    /// <summary>
    /// Runs as a prefix, so it records HitterCanKillIdol before DeliverDamage's own body runs.
    /// </summary>
    private static void IdolKill(EnemyIdentifier __instance) => Seen.Add("can kill idol " + __instance.HitterCanKillIdol());
    /// <summary>
    /// Prefix that records the enemy flag, friendly fire, the subjects hit and the ignore count as
    /// they stand when Collide is entered.
    /// </summary>
    private static void Blast(Explosion __instance) => Seen.Add($"{__instance.enemy} {__instance.friendlyFire} {__instance.canHit} {__instance.toIgnore.Count}");
    private static void Break(float damage) => Seen.Add("Break " + damage);
    /// <summary>
    /// Logs position, direction and distance to two decimals, and keeps the position in aimed
    /// through the assignment inside the interpolation.
    /// </summary>
    private static void Aim(Vector3 position, Vector3 direction, float distance) => Seen.Add($"{aimed = position} {direction} {distance:0.00}");
    /// <summary>
    /// Puts a turret's eye at (0, 1, 0), so aiming at a chest at (0, 2, 10) gives direction (0, 1,
    /// 10) normalized and distance √101 ≈ 10.05, the first expected entry.
    /// </summary>
    private static void Eye(EnemyScript __instance, ref Vector3 __result) { if (__instance is Turret) __result = Vector3.up; }
    /// <summary>
    /// Postfix that overrides the target the game picked for a turret with next, so the test
    /// decides which enemy a burst moves on to.
    /// </summary>
    private static void Pick(EnemyIdentifier __instance) { if (__instance.GetComponent<Turret>()) __instance.target = next ? new EnemyTarget(next) : null; }
    /// <summary>
    /// Forces a bool result to true: CheckHurtException in the first test, and TryHurtCheckEnemy so
    /// hurt cooldowns never block the Cerberus test's hits.
    /// </summary>
    private static void True(ref bool __result) => __result = true;
    private static void PlayerLoses(NewMovement __instance, int damage) => __instance.hp -= damage;
    private static void EnemyLoses(Enemy __instance, float multiplier) => __instance.health -= multiplier;
    /// <summary>
    /// Moves the projectile one unit forward and then hits precheckHit, so each frame is a step
    /// followed by a collision at close range.
    /// </summary>
    private static void StepAndHit(Projectile __instance) { __instance.transform.position += Vector3.forward; __instance.Collided(precheckHit); }

    /// <summary>
    /// Reads the private inAction field, which the burst and Flesh Prison tests check.
    /// </summary>
    private static bool InAction(Component body) => Get<bool>(body, "inAction");
    /// <summary>
    /// With the EnemyLoses prefix in place, the victim's health falls by exactly amount: 3 from 10
    /// leaves 7.
    /// </summary>
    private static void Hurt(EnemyIdentifier victim, float amount) => victim.GetComponent<Enemy>().GetHurt(victim.gameObject, Vector3.zero, amount, 0f);
    private static Collider Hit(Component enemy) => enemy.GetComponent<Collider>();
    private static EnemyIdentifier E(EnemyType type, float x, float z = 0f, params Type[] scripts) => Enemy(type, new Vector3(x, 0, z), scripts);
    /// <summary>
    /// Makes a child object named after T; SetParent with false keeps the zero local position, so
    /// the child sits on its parent, and a null parent gives a root object.
    /// </summary>
    private static T Under<T>(Component parent) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        if (parent) go.transform.SetParent(parent.transform, false);
        return go.AddComponent<T>();
    }
    /// <summary>
    /// Fixes originalHealth at 10 and sets the current health, so the lifesteal tests have a
    /// ceiling of 10 for healing to reach.
    /// </summary>
    private static Enemy Wounded(EnemyIdentifier enemy, float health)
    {
        Enemy body = enemy.GetComponent<Enemy>();
        (body.originalHealth, body.health) = (10f, health);
        return body;
    }
    private static Projectile Shot(EnemyIdentifier owner, float damage)
    {
        var shot = new GameObject("Shot").AddComponent<Projectile>();
        (shot.damage, shot.enemyDamageMultiplier) = (damage, 1f);
        // The shot is switched on through its private field before any collision is tried.
        Set(shot, "active", true);
        // TagSpawn records which enemy fired the shot; a null owner leaves it untagged so a test
        // can tag it to something else.
        if (owner) LifestealRules.TagSpawn(shot.gameObject, owner);
        return shot;
    }
    /// <summary>
    /// Names the attacker for this one DeliverDamage call only and then clears it, so later hits
    /// are not credited to it.
    /// </summary>
    private static void Deal(EnemyIdentifier attacker, EnemyIdentifier victim, float multiplier = 1f)
    {
        LifestealRules.Attacker = attacker;
        victim.DeliverDamage(victim.gameObject, Vector3.zero, Vector3.zero, multiplier, false);
        LifestealRules.Attacker = null;
    }
    /// <summary>
    /// Both switches are set for enemies to fight; the first test turns cheats back off and sees
    /// fighting stop.
    /// </summary>
    private static void Fight() { Select(true); SetCheats(true); }

    [Fact]
    public void EnemiesFightEachOtherButNeverHitThemselves()
    {
        Fight();
        Spy(M<EnemyIdentifier>("UpdateTarget"), postfix: nameof(Called));
        // Priority.First runs this postfix ahead of the plugin's, so it sets the game's answer to
        // true; the false asserted below shows the plugin's answer wins for two Filth.
        Spy(AccessTools.Method(typeof(EnemyIdentifier), "CheckHurtException", new[] { typeof(EnemyType), typeof(EnemyType), typeof(EnemyTarget) }),
            postfix: nameof(True), priority: Priority.First);
        foreach (MethodInfo method in new[] { M<Projectile>("Collided"), M<SwingCheck2>("CheckEidCollision"), M<EnemyIdentifier>("DeliverDamage") })
            Spy(method, postfix: nameof(Ran));
        EnemyIdentifier a = E(EnemyType.Filth, 0), b = E(EnemyType.Filth, 5);
        // A player target, which the plugin should drop once fighting is on.
        a.target = new EnemyTarget(new GameObject("Player").transform) { isPlayer = true, isEnemy = false };
        Frames(1);
        // After one frame the player target is gone and a counts only itself as friendly; b, also
        // a Filth, is not.
        Assert.True(a.target == null && a.IgnorePlayer && a.AttackEnemies && a.IsTypeFriendly(a));
        Assert.False(a.IsTypeFriendly(b) || EnemyIdentifier.CheckHurtException(EnemyType.Filth, EnemyType.Filth, (EnemyTarget)null));
        var shot = Shot(a, 1f);
        var swing = a.gameObject.AddComponent<SwingCheck2>();
        swing.eid = a;
        // Every hit path is tried on a itself and on b; the expected log has one skip per path, so
        // only the self hits are blocked and the hits on b go through.
        foreach (EnemyIdentifier victim in new[] { a, b })
        {
            shot.Collided(Hit(victim));
            Call(swing, "CheckEidCollision", victim, Hit(victim));
            Deal(a, victim);
        }
        // UpdateTarget comes first, from the frame above, followed by one skip each for the shot,
        // the swing and the direct damage.
        Assert.Equal(new[] { "EnemyIdentifier.UpdateTarget", "skip Collided", "skip CheckEidCollision", "skip DeliverDamage" }, Seen);

        // With cheats off, one frame turns enemy attacks off, makes a immune to friendly fire and
        // drops its enemy target.
        SetCheats(false);
        a.target = new EnemyTarget(b);
        Frames(1);
        Assert.Equal((false, true, null), (a.AttackEnemies, a.immuneToFriendlyFire, a.target));
    }

    [Fact]
    public void EnemyDamageToEnemiesIsSkippedWhileAiCombatIsOff()
    {
        // No SetCheats here, so the mode stays off and every enemy-on-enemy hit path below is
        // expected to be skipped.
        Select(true);
        EnemyIdentifier a = E(EnemyType.Soldier, 0), b = E(EnemyType.Stray, 3);
        Collider hit = Hit(b);
        var checks = new (MethodInfo Method, Action Run)[]
        {
            (M<Projectile>("Collided"), () => Shot(a, 1f).Collided(hit)),
            (M<Explosion>("Collide"), () => { var blast = Under<Explosion>(a); blast.enemy = true; blast.Collide(hit); }),
            (M<EnemyIdentifier>("FallOnEnemy"), () => a.FallOnEnemy(b)),
            (M<EnemyIdentifier>("DeliverDamage"), () => { b.hitter = "enemy"; Deal(null, b); }),
            (M<SwingCheck2>("CheckEidCollision"), () => { var swing = Under<SwingCheck2>(a); swing.eid = a; Call(swing, "CheckEidCollision", b, hit); }),
            (M<Drone>("HandleCollisionWithEnemy"), () => Call(Under<Drone>(a), "HandleCollisionWithEnemy")),
            (M<VirtueInsignia>("OnTriggerEnter"), () => Call(Under<VirtueInsignia>(a), "OnTriggerEnter", hit)),
            (M<HurtZone>("DamageEnemy"), () => Assert.True(Under<HurtZone>(a).DamageEnemy(b))),
            (M<FireZone>("OnTriggerStay"), () => Call(Under<FireZone>(Under<Streetcleaner>(a)), "OnTriggerStay", hit)),
            (M<PhysicalShockwave>("CheckCollision"), () => Call(Under<PhysicalShockwave>(a), "CheckCollision", hit)),
        };
        // Each spy is attached just before its own run, so a run that reaches a method checked
        // later is not logged, and Seen holds exactly one skip per check, in order.
        foreach (var check in checks)
        {
            Spy(check.Method, postfix: nameof(Ran));
            check.Run();
        }
        Assert.Equal(Array.ConvertAll(checks, c => "skip " + c.Method.Name), Seen.ToArray());
        // b.hitter was set to "enemy" before the skipped DeliverDamage and is expected to end
        // empty.
        Assert.Equal("", b.hitter);
    }

    [Fact]
    public void StalledTargetIsDroppedForTheNearestOtherEnemyAndHeld()
    {
        Fight();
        var tracker = new GameObject("Tracker").AddComponent<EnemyTracker>();
        // owner at the origin, stalled 30 away, near 5 and far 10 away; only owner and stalled are
        // tracked at first.
        EnemyIdentifier owner = E(EnemyType.Filth, 0), stalled = E(EnemyType.Stray, 0, 30), near = E(EnemyType.Stray, 5), far = E(EnemyType.Stray, 10);
        tracker.currentEnemies.AddRange(new[] { owner, stalled });
        owner.target = new EnemyTarget(stalled);
        RunFor(13f);
        // After 13 s there is no other tracked enemy, so the stalled target is kept.
        Assert.Same(stalled, owner.target.enemyIdentifier);
        // Timed out between 12 and 13 s with nobody to switch to: the next search is 2 s later.
        tracker.currentEnemies.AddRange(new[] { far, near });
        // The timeout falls at 12–13 s and the next search at 14–15 s: 0.9 s later is 13.9 s,
        // still too early; 1.3 s more is 15.2 s, past it, and near (5 away) wins over far (10
        // away).
        RunFor(0.9f);
        Assert.Same(stalled, owner.target.enemyIdentifier);
        RunFor(1.3f);
        Assert.Same(near, owner.target.enemyIdentifier);
        // The game's targeting turning back to the old target is undone while the hold lasts.
        owner.target = new EnemyTarget(stalled);
        Frames(1);
        Assert.Same(near, owner.target.enemyIdentifier);
    }

    [Fact]
    public void EnemiesHealFromThePlayerAndOtherKindsLessWhileLockedOnEachOther()
    {
        Fight();
        Spy(M<NewMovement>("GetHurt"), prefix: nameof(PlayerLoses));
        Spy(M<Enemy>("GetHurt"), prefix: nameof(EnemyLoses));
        var player = new GameObject("Player").AddComponent<NewMovement>();
        player.hp = 100;
        EnemyIdentifier filth = E(EnemyType.Filth, 0), stray = E(EnemyType.Stray, 3), otherFilth = E(EnemyType.Filth, -3);
        // filth starts at 2 of its 10.
        Enemy body = Wounded(filth, 2f);
        Frames(1);
        // Set directly and never cleared within this test, so every later hit, on the player or on
        // an enemy, counts as filth's until Dispose.
        LifestealRules.Attacker = filth;
        player.GetHurt(3, false);
        // Hurting the player for 3 heals filth by 3: 2 + 3 = 5, on the body and on the identifier
        // alike.
        Assert.Equal((97, 5f, 5f), (player.hp, body.health, filth.health));
        player.GetHurt(30, false);
        // 30 more would give 35, but healing stops at the original 10.
        Assert.Equal(10f, body.health);
        body.health = 2f;
        // +3 from the Stray, nothing from the other Filth, then 3 lost hurting itself.
        foreach (EnemyIdentifier victim in new[] { stray, otherFilth, filth })
            Hurt(victim, 3f);
        Assert.Equal((7f, 7f, 2f), (stray.GetComponent<Enemy>().health, otherFilth.GetComponent<Enemy>().health, body.health));
        (filth.target, stray.target) = (new EnemyTarget(stray), new EnemyTarget(filth));
        // Locked on each other, a 1-damage hit still heals the full 1 before any stalemate: 2 + 1
        // = 3.
        Hurt(stray, 1f);
        Assert.Equal(3f, body.health);
        RunFor(30f);
        Assert.Contains(Log, line => line.StartsWith("AI stalemate: reducing lifesteal/parry healing equally for Filth"));
        // After 30 s of the lock HealingScale gives 0.5, so the same hit heals only 0.5: 3 + 0.5 =
        // 3.5, compared to two decimals.
        Hurt(stray, 1f);
        Assert.Equal(3.5f, body.health, 2);
    }

    [Fact]
    public void EnemyParriesSwingsOnceASecondAndSendsProjectilesBack()
    {
        Fight();
        Spy(M<SwingCheck2>("CheckEidCollision"), postfix: nameof(Ran));
        Spy(M<Projectile>("Collided"), postfix: nameof(Ran));
        EnemyIdentifier attacker = E(EnemyType.Soldier, 0), defender = E(EnemyType.Stray, 0, 10), reaper = E(EnemyType.MirrorReaper, -1);
        // The attacker's swings are made parryable; the defender is tagged Body and left at 5
        // health.
        attacker.GetComponent<Enemy>().parryable = true;
        defender.gameObject.tag = "Body";
        Enemy body = Wounded(defender, 5f);
        Frames(1);
        foreach (EnemyIdentifier victim in new[] { defender, defender, reaper })
        {
            var swing = Under<SwingCheck2>(attacker);
            (swing.eid, swing.type, swing.damaging, swing.damage) = (attacker, attacker.enemyType, true, 30);
            Call(swing, "CheckEidCollision", victim, Hit(victim));
        }
        // Only the first swing is parried (one skip) and heals the defender from 5 to 8; the
        // repeat within the second and the hit on the MirrorReaper are not skipped.
        Assert.Equal((1, 8f), (Seen.Count, body.health));
        // Past the one-second wait the defender can parry again.
        RunFor(1.1f);
        var shot = Shot(attacker, 10f);
        shot.transform.position = new Vector3(0, 0, 9);
        shot.Collided(Hit(defender));
        Assert.Equal(new[] { "skip CheckEidCollision", "skip Collided" }, Seen);
        // The shot at z 9 is skipped, heals 8 → 9, is moved to z 8.5 toward its owner at the
        // origin and now targets that owner.
        Assert.Equal((9f, new Vector3(0, 0, 8.5f), attacker), (body.health, shot.transform.position, shot.target.enemyIdentifier));
    }

    [Fact]
    public void EnemiesTargetAndBreakIdolsAndDeathcatchers()
    {
        Fight();
        var tracker = new GameObject("Tracker").AddComponent<EnemyTracker>();
        EnemyIdentifier blessed = E(EnemyType.Stray, 0, 10), puppet = E(EnemyType.Filth, 0, -10), idol = E(EnemyType.Idol, 0, 20, typeof(Idol)),
            catcher = E(EnemyType.Deathcatcher, 0, -20, typeof(Deathcatcher));
        // The idol guards blessed, and the active deathcatcher holds puppet as caught, so each is
        // the support behind one enemy.
        tracker.currentEnemies.AddRange(new[] { blessed, puppet, idol, catcher });
        (blessed.blessed, puppet.puppet, idol.GetComponent<Idol>().target) = (true, true, blessed);
        var caught = catcher.GetComponent<Deathcatcher>();
        caught.active = true;
        Set(caught, "deadCaughtEnemies", new List<CaughtEnemy> { new CaughtEnemy { puppet = puppet.gameObject } });
        // A new Soldier aimed at a guarded enemy is sent to its support instead: blessed to idol,
        // puppet to catcher.
        foreach ((EnemyIdentifier target, EnemyIdentifier support) in new[] { (blessed, idol), (puppet, catcher) })
        {
            var attacker = E(EnemyType.Soldier, 0);
            attacker.target = new EnemyTarget(target);
            attacker.UpdateTarget();
            Assert.Same(support, attacker.target.enemyIdentifier);
        }

        Spy(M<Idol>("Death"), postfix: nameof(Called));
        Spy(M<Deathcatcher>("Death"), postfix: nameof(Called));
        Spy(M<Projectile>("Collided"), postfix: nameof(Ran));
        Spy(M<EnemyIdentifier>("DeliverDamage"), prefix: nameof(IdolKill), postfix: nameof(Ran));
        // The zero-damage shot leaves no entry; the 10-damage one kills the idol, is itself
        // skipped and is gone after a frame.
        Shot(blessed, 0f).Collided(Hit(idol));
        var breaking = Shot(blessed, 10f);
        breaking.Collided(Hit(idol));
        Frames(1);
        Assert.False(breaking);
        Deal(blessed, idol);
        Deal(blessed, catcher);
        // After the idol's entries, HitterCanKillIdol reads true in both Deal calls, the
        // deathcatcher dies, and one DeliverDamage is skipped.
        Assert.Equal(new[] { "Idol.Death", "skip Collided", "can kill idol True", "Deathcatcher.Death", "can kill idol True", "skip DeliverDamage" }, Seen);
    }

    [Fact]
    public void CerberusSlamStreetcleanerFireAndMassCannonHitOtherEnemies()
    {
        Fight();
        Spy(M<EnemyIdentifier>("DeliverDamage"), prefix: nameof(Deliver));
        Spy(M<HurtCooldownCollection>("TryHurtCheckEnemy"), postfix: nameof(True));
        Spy(M<Explosion>("Collide"), prefix: nameof(Blast), postfix: nameof(Ran));
        EnemyIdentifier cerberus = E(EnemyType.Cerberus, 0), victim = E(EnemyType.Stray, 5), cleaner = E(EnemyType.Streetcleaner, -5, 0, typeof(Streetcleaner)),
            mass = E(EnemyType.HideousMass, 0, -5, typeof(Mass));
        var wave = Under<PhysicalShockwave>(cerberus);
        (wave.enemy, wave.enemyType, wave.damage) = (true, EnemyType.Cerberus, 30);
        Call(wave, "CheckCollision", Hit(victim));
        // A second collider under the same victim adds no entry, so the wave hits that victim
        // once.
        Call(wave, "CheckCollision", Under<BoxCollider>(victim));
        var flamer = cleaner.GetComponent<Streetcleaner>();
        (flamer.eid, flamer.damaging, cleaner.totalDamageModifier) = (cleaner, true, 2f);
        Under<FireZone>(flamer).source = FlameSource.Streetcleaner;
        Call(flamer.GetComponentInChildren<FireZone>(), "OnTriggerStay", Hit(victim));
        // The flame hit is logged as Stray 2 by Streetcleaner and leaves the victim's hitter as
        // fire.
        Assert.Equal("fire", victim.hitter);
        var shell = Shot(null, 10f);
        shell.explosive = true;
        // The shell is credited to the Mass and the blast to the shell, a chain from the explosion
        // back to the enemy.
        LifestealRules.TagSpawn(shell.gameObject, mass.GetComponent<Mass>());
        var blast = new GameObject("Blast").AddComponent<Explosion>();
        (blast.enemy, blast.damage, blast.canHit) = (true, 10, AffectedSubjects.PlayerOnly);
        blast.toIgnore.Add(EnemyType.HideousMass);
        LifestealRules.TagSpawn(blast.gameObject, shell);
        blast.Collide(Hit(victim));
        blast.Collide(Hit(mass));
        // For the outside victim the blast reaches Collide as friendly fire (enemy false, friendly
        // fire true, hits All, no ignored types); on the Mass itself its settings read as built
        // and Collide is skipped.
        Assert.Equal(new[] { "Stray 3 by Cerberus", "Stray 2 by Streetcleaner", "False True All 0", "True False PlayerOnly 1", "skip Collide" }, Seen);
    }

    [Fact]
    public void FleshPrisonTargetsTheNearestEnemyAndItsBlackHoleHitsIt()
    {
        Fight();
        Spy(M<EnemyIdentifier>("DeliverDamage"), prefix: nameof(Deliver));
        Spy(M<BlackHoleProjectile>("Explode"), postfix: nameof(Called));
        var tracker = new GameObject("Tracker").AddComponent<EnemyTracker>();
        // near is 5 away and far 20, so near is the expected target.
        EnemyIdentifier prison = E(EnemyType.FleshPrison, 0, 0, typeof(FleshPrison)), near = E(EnemyType.Stray, 5), far = E(EnemyType.Filth, 0, 20);
        tracker.currentEnemies.AddRange(new[] { prison, far, near });
        var body = prison.GetComponent<FleshPrison>();
        Set(body, "eid", prison);
        Set(body, "inAction", true);
        Frames(1);
        // One frame gives the prison near as its target and clears the inAction flag set above.
        Assert.Equal((near, false), (prison.target.enemyIdentifier, InAction(body)));
        var hole = new GameObject("Black hole").AddComponent<BlackHoleProjectile>();
        hole.enemy = true;
        LifestealRules.TagSpawn(hole.gameObject, body);
        Frames(1);
        // The black hole tagged to the prison shares its target after a frame.
        Assert.Same(prison.target, hole.target);
        Call(Under<BlackHoleTrigger>(hole), "OnTriggerEnter", Hit(far));
        Call(hole, "ShootTargetLightning");
        RunFor(1.1f);
        Set(hole, "activated", true);
        // Expected: the three Filth hits on far come first; the prison's own touch adds nothing,
        // near takes 100 and the hole explodes, and the far touch after that adds nothing.
        foreach (EnemyIdentifier touched in new[] { prison, near, far })
            Call(hole, "OnTriggerEnter", Hit(touched));
        Assert.Equal(new[] { "Filth 1 by FleshPrison", "Filth 1 by FleshPrison", "Filth 1 by FleshPrison", "Stray 100 by FleshPrison",
            "BlackHoleProjectile.Explode" }, Seen);
    }

    [Fact]
    public void ReaperHandsAreTargetsThatOnlyOtherEnemiesBreak()
    {
        Fight();
        Spy(M<Breakable>("Break"), prefix: nameof(Break));
        EnemyIdentifier reaper = E(EnemyType.Reaper, 0, 40), attacker = E(EnemyType.Filth, 5), aimedAt = E(EnemyType.Stray, 25);
        var wave = new GameObject("Ground wave").AddComponent<GroundWave>();
        (wave.lifetime, wave.target) = (5f, new EnemyTarget(attacker));
        // The wave is credited to the Reaper and aimed at attacker.
        LifestealRules.TagSpawn(wave.gameObject, reaper);
        var limb = Under<Breakable>(wave);
        limb.gameObject.AddComponent<BoxCollider>();
        // The limb's durability becomes the hand target's health.
        limb.durability = 6f;
        Under<HurtZone>(wave);
        Frames(1);
        var hand = wave.transform.Find("UltraMisery Reaper hand target").GetComponent<EnemyIdentifier>();
        // One frame adds a disabled identifier under the wave that carries the 6.
        Assert.Equal((false, 6f), (hand.enabled, hand.health));
        Deal(reaper, hand, 3f);
        Deal(attacker, hand, 3f);
        // The Reaper's own hit breaks nothing; the other enemy's 3 reaches Break as 3.
        Assert.Equal(new[] { "Break 3" }, Seen);
        attacker.target = new EnemyTarget(aimedAt);
        attacker.UpdateTarget();
        // attacker, whom the wave is aimed at, is turned from aimedAt to the hand.
        Assert.Same(hand, attacker.target.enemyIdentifier);
    }

    [Fact]
    public void SentriesAimAtChestsAndBossHitboxesAndFireAcrossTargetsAndRamsSweep()
    {
        Fight();
        Spy(AccessTools.PropertyGetter(typeof(EnemyScript), "VisionSourcePosition"), postfix: nameof(Eye));
        Spy(M<Turret>("AimAt"), prefix: nameof(Aim));
        Spy(M<EnemyIdentifier>("UpdateTarget"), postfix: nameof(Pick));
        Spy(M<SwingCheck2>("CheckEidCollision"), prefix: nameof(Called));
        EnemyIdentifier sentry = E(EnemyType.Turret, 0, 0, typeof(Turret)), target = E(EnemyType.Stray, 0, 10), boss = E(EnemyType.V2, 0, 20);
        var turret = sentry.GetComponent<Turret>();
        // The Stray's chest at (0, 2, 10) is the point the turret should aim at.
        target.GetComponent<Enemy>().chest = new GameObject("Chest");
        target.GetComponent<Enemy>().chest.transform.position = new Vector3(0, 2, 10);
        Collider Box(string tag, float y, float z, Vector3 size)
        {
            var box = Under<BoxCollider>(boss);
            (box.transform.localPosition, box.size, box.gameObject.tag) = (new Vector3(0, y, z), size, tag);
            return box;
        }
        // Boss boxes around (0, 0, 20): body y 0–2, head y 2.5–3.5, and the 3×3×0.5 armor in front
        // at z 18.25–18.75, rising to y 2.5.
        Box("Body", 1, 0, Vector3.one * 2);
        Collider head = Box("Head", 3, 0, Vector3.one);
        Box("Armor", 1, -1.5f, new Vector3(3, 3, 0.5f));
        foreach (EnemyIdentifier aimedAt in new[] { target, boss })
        {
            sentry.target = new EnemyTarget(aimedAt);
            turret.AimAt(Vector3.zero, Vector3.forward, 1f, null);
        }
        Assert.Equal($"{new Vector3(0, 2, 10)} {new Vector3(0, 1, 10).normalized} 10.05", Seen[0]);
        // The aim at the boss lands inside the head box.
        Assert.True(head.bounds.Contains(aimed));
        // Rewritten nav destinations near the boss go to the ring point beside it with the shortest path.
        var walker = E(EnemyType.Filth, 0);
        walker.gameObject.AddComponent<UnityEngine.AI.NavMeshAgent>();
        walker.target = new EnemyTarget(boss);
        // Expected approach point (0, 0, 17.9), 2.1 short of the boss on the walker's side.
        Assert.True(Vector3.Distance(new Vector3(0, 0, 17.9f), LargeBossTargetRules.Approach(boss.transform.position, walker)) < 1e-3f);

        // The burst goes on to the enemy the game picks next, and ends with nobody left.
        next = E(EnemyType.Filth, -5);
        // Starts a burst at the boss; once the boss is dead, the next frame moves the burst on to
        // next and keeps it going.
        turret.Shoot();
        boss.dead = true;
        Frames(1);
        Assert.Equal((next, true), (sentry.target.enemyIdentifier, InAction(turret)));
        (next.dead, next) = (true, null);
        // With next dead and nobody picked, the burst ends.
        Frames(1);
        Assert.False(InAction(turret));

        EnemyIdentifier minotaur = E(EnemyType.Minotaur, 0, -20, typeof(Minotaur)), victim = E(EnemyType.Stray, 0, -17.5f);
        victim.gameObject.layer = 10;
        var ram = Under<SwingCheck2>(minotaur);
        // The ram box is 1 unit deep around z −18, reaching z −17.5, where the victim stands.
        ram.transform.localPosition = new Vector3(0, 0, 2);
        ram.gameObject.AddComponent<BoxCollider>();
        var ramming = minotaur.GetComponent<Minotaur>();
        ramming.ramTimer = 1f;
        Set(ramming, "eid", minotaur);
        Set(ramming, "ramStuff", ram.gameObject);
        Call(ramming, "RamStart");
        Frames(1);
        // After RamStart and a frame, the last entry shows the sweep reached the swing's enemy
        // check.
        Assert.Equal("SwingCheck2.CheckEidCollision", Seen[^1]);
    }

    [Fact]
    public void OwnShotsSpareTheirOwner()
    {
        Select(true);
        Spy(M<Explosion>("Collide"), postfix: nameof(Ran));
        Spy(M<Projectile>("FixedUpdate"), prefix: nameof(StepAndHit));
        EnemyIdentifier owner = E(EnemyType.MortarTank, 0);
        Projectile shell = Shot(null, 10f), plain = Shot(null, 1f);
        Collider shellBox = shell.gameObject.AddComponent<BoxCollider>();
        // Tagging the shell to the owner's launcher makes physics ignore collisions between the
        // shell and the owner.
        LifestealRules.TagSpawn(shell.gameObject, Under<MortarLauncher>(owner));
        Assert.True(Physics.GetIgnoreCollision(shellBox, Hit(owner)));
        var blast = new GameObject("Blast").AddComponent<Explosion>();
        LifestealRules.TagSpawn(blast.gameObject, shell);
        // The blast from the owner's own shell is skipped on the owner.
        blast.Collide(Hit(owner));
        Assert.Equal(new[] { "skip Collide" }, Seen);
        // Each FixedUpdate moves the shots one unit and hits the owner at close range: only the
        // shot that prechecks its collisions goes back to where the step started.
        (shell.parried, shell.precheckForCollisions, precheckHit) = (true, true, Hit(owner));
        Frames(1);
        // Parrying the shell lifts that ignore.
        Assert.False(Physics.GetIgnoreCollision(shellBox, Hit(owner)));
        Assert.Equal((Vector3.zero, Vector3.forward), (shell.transform.position, plain.transform.position));
    }

    [Fact]
    public void AiCombatStallTimeoutHealingScaleParryHealthAndLifestealCap()
    {
        Func<bool, bool, bool, bool> allows = AiCombatRules.AllowsAiCombat;
        Func<float, float, float, bool> timedOut = AiTargetRecoveryRules.TimedOut;
        // True only when all three flags are set; turning off any one of them gives false.
        Assert.Equal(new[] { true, false, false, false }, new[] { allows(true, true, true), allows(false, true, true), allows(true, false, true), allows(true, true, false) });
        // Against a second argument of 10: with a third argument of 11, 17 times out and 16 does
        // not; with −1, 22 does and 21.9 does not.
        Assert.Equal(new[] { true, false, true, false }, new[] { timedOut(17, 10, 11), timedOut(16, 10, 11), timedOut(22, 10, -1), timedOut(21.9f, 10, -1) });
        // The scale falls from 1 at 10 s to 0.5 at 30 s and 0 at 45 s; the 0.5 is the value the
        // lifesteal test meets after 30 s.
        Assert.Equal(new[] { 1f, 0.5f, 0f }, Array.ConvertAll(new[] { 10f, 30f, 45f }, AiStalemateRules.HealingScale));
        Select(true);
        EnemyIdentifier enemy = E(EnemyType.Filth, 0);
        // A boss on difficulty 5 taking double damage heals a quarter; a blessed one nothing.
        (enemy.totalDamageTakenMultiplier, enemy.isBoss) = (2f, true);
        Set(enemy, "difficulty", 5);
        Assert.Equal(0.75f, LifestealRules.ParryHealth(enemy, enemy.gameObject, 3f));
        enemy.blessed = true;
        Assert.Equal(0f, LifestealRules.ParryHealth(enemy, enemy.gameObject, 3f));
        // An enemy already above the health it started with gets nothing.
        Enemy body = Wounded(enemy, 12f);
        LifestealRules.Heal(enemy, 5f);
        Assert.Equal(12f, body.health);
    }
}
