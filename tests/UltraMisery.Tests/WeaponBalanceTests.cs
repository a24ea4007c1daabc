/*
 * Tests the plugin's weapon and movement balance by building game components on bare GameObjects,
 * driving them directly or with simulated time, and checking the results through Harmony spies and
 * the plugin's log. Most tests first turn the mode on with Select(true). The static fields hold
 * what the spy prefixes and postfixes record, and the constructor clears most of them so each test
 * starts from null, zero or false. Tests call private game methods through Call, Set and Get, and
 * advance time with RunFor or Frames so that cooldowns, per-frame patches and scope restoration
 * can be seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using ULTRAKILL.Enemy;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace UltraMisery.Tests;

/// <summary>Weapon and movement balance, inverted bonuses, the cutscene attack lock.</summary>
public sealed class WeaponBalanceTests : PluginTest
{
    /// <summary>
    /// Damage the player's GetHurt spy should record when a balance rule kills the player; tests
    /// compare hurt against this value or against 0.
    /// </summary>
    private const int Lethal = 1000000;
    /// <summary>
    /// Nullable so a test can tell a spied method that never ran (null) from one whose body was
    /// skipped (false) or ran (true).
    /// </summary>
    private static bool? ran;
    private static float seen, spread;
    private static int hurt, readies, ticks;
    private static bool oil, spend;
    private static Vector3 velocity;
    private static EnemyIdentifier victim;
    /// <summary>
    /// Holds each grenade's rocketSpeed as its FixedUpdate is entered. It is keyed by instance, so
    /// grenades from different tests do not overwrite each other.
    /// </summary>
    private static readonly Dictionary<Grenade, float> speeds = new Dictionary<Grenade, float>();

    /// <summary>
    /// xUnit builds a new instance for each test, so this resets the spy state per test; velocity,
    /// victim and speeds are not reset here.
    /// </summary>
    public WeaponBalanceTests(PluginFixture fixture) : base(fixture)
    {
        ran = null;
        seen = spread = hurt = readies = ticks = 0;
        oil = spend = false;
    }

    // The test's own patches: spies, and the game's part where a plain stand-in body has none.
    private static void SeeRun(bool __runOriginal) => ran = __runOriginal;
    private static void SeeHurt(int damage) => hurt = damage;
    private static void SeeMultiplier(float multiplier) => seen = multiplier;
    private static void SeeCrit(float critMultiplier) => seen = critMultiplier;
    private static void CountReady() => readies++;
    private static void CountTick(bool __runOriginal) => ticks += __runOriginal ? 1 : 0;
    /// <summary>
    /// Postfix that replaces HasProxiesAt's result, so the test decides whether the player stands
    /// in oil.
    /// </summary>
    private static void OnOil(ref bool __result) => __result = oil;
    private static void SeeVelocity(NewMovement __instance) => velocity = __instance.rb.velocity;
    /// <summary>
    /// Clears the private waitingForInput field before LateUpdate runs, which ends the cutscene
    /// wait on the next frame.
    /// </summary>
    private static void SkipCutscene(ref bool ___waitingForInput) => ___waitingForInput = false;
    /// <summary>
    /// Returning false skips the game's body and makes the method return 2, so the test can see
    /// what the balance patch turns a 2x fodder bonus into.
    /// </summary>
    private static bool FodderTwo(ref float __result) { __result = 2f; return false; }
    /// <summary>
    /// Records the spread Shoot is entered with. When spend is set it also zeroes primaryCharge, so
    /// the overpump tests can decide whether the charge counts as spent.
    /// </summary>
    private static void SeeShot(Shotgun __instance) { spread = __instance.spread; if (spend) __instance.primaryCharge = 0; }
    /// <summary>
    /// Adds 2 to downpull on every FixedUpdate, so the test can see what share of that extra pull
    /// each rocket keeps.
    /// </summary>
    private static void PullDown(Grenade __instance, ref float ___downpull) { speeds[__instance] = __instance.rocketSpeed; ___downpull += 2f; }

    /// <summary>
    /// Used as a prefix on each scoped method. It deals 1 damage while that method's scope is
    /// active, so SeeMultiplier captures the scope's cut, then throws to prove the scope is undone
    /// even when the method fails.
    /// </summary>
    private static void HitVictim()
    {
        victim.DeliverDamage(victim.gameObject, Vector3.zero, Vector3.zero, 1f, false);
        throw new InvalidOperationException("thrown inside the scope");
    }

    private static GameObject Weapon(Type type) => new GameObject(type.Name, type);
    private static EnemyIdentifier Filth() => Enemy(EnemyType.Filth, Vector3.zero);
    private static Railcannon Rail(int variation) => Add<Railcannon>(r => r.variation = variation);
    private static Shotgun Gun(int variation) => Add<Shotgun>(g => g.variation = variation);
    private static GameObject Blast(int damage) => Add<Explosion>(e => e.damage = damage).gameObject;

    private static T Add<T>(Action<T> set = null) where T : Component
    {
        var component = new GameObject(typeof(T).Name).AddComponent<T>();
        set?.Invoke(component);
        return component;
    }

    /// <summary>
    /// Builds an activated player with a Rigidbody and a child GroundCheck, and spies GetHurt so
    /// hurt receives whatever damage a rule deals to the player.
    /// </summary>
    private NewMovement Player(bool onGround = true)
    {
        var player = Add<NewMovement>(p => p.activated = true);
        player.rb = player.gameObject.AddComponent<Rigidbody>();
        player.gc = Add<GroundCheck>(g => g.onGround = onGround);
        player.gc.transform.SetParent(player.transform);
        Spy(M<NewMovement>("GetHurt"), prefix: nameof(SeeHurt));
        return player;
    }

    /// <summary>
    /// Minimal ITarget whose only meaningful members are the GameObject and Transform; it hands
    /// Coin.ExplosiveReflectCheck either a core or an enemy.
    /// </summary>
    private sealed class Target(GameObject go) : ITarget
    {
        public int Id => 0;
        public TargetType Type => TargetType.Enemy;
        public EnemyIdentifier EID => null;
        public GameObject GameObject => go;
        public Rigidbody Rigidbody => null;
        public Transform Transform => go.transform;
        public Vector3 Position => default;
        public Vector3 HeadPosition => default;
        public void UpdateCachedTransformData() { }
        public void SetData(ref TargetData data) { }
    }

    // Job 1
    [Fact]
    public void ShotgunPrimaryFiresOncePerSecondAcrossVariantsWithQuarterSpread()
    {
        Select(true);
        Spy(M<Shotgun>("Shoot"), prefix: nameof(SeeShot));
        Shotgun pump = Gun(0), saw = Gun(2);
        pump.spread = saw.spread = 8f;
        // The pump shot is accepted. The saw shot at the same moment, then 0.9 s later, is
        // rejected, so variants share one cooldown. After 1.05 s in total the saw shot is
        // accepted.
        pump.Shoot();
        saw.Shoot();
        RunFor(0.9f);
        saw.Shoot();
        RunFor(0.15f);
        saw.Shoot();
        // Pulls the decision and the variant digit from each trace line, giving strings such as
        // "accept0".
        IEnumerable<string> decisions = Log.Select(l => Regex.Match(l, @"^Shotgun trace (accept|reject): .* variant=(\d)"))
            .Where(m => m.Success).Select(m => m.Groups[1].Value + m.Groups[2].Value);
        Assert.Equal(new[] { "accept0", "reject2", "reject2", "accept2" }, decisions);
        // The shot sees a spread of 2, a quarter of 8, while both guns' fields read 8 afterwards.
        Assert.Equal((2f, 8f, 8f), (spread, pump.spread, saw.spread));
    }

    /// <summary>
    /// Only variation 1 with three pumps and its charge spent kills the player; two pumps, another
    /// variation or an unspent charge deal nothing.
    /// </summary>
    [Theory]
    [InlineData(1, 3, true, true)]
    [InlineData(0, 3, true, false)]
    [InlineData(1, 2, true, false)]
    [InlineData(1, 3, false, false)]
    public void OverpumpedVariationOneShotKillsOnceItsChargeIsSpent(int variation, int pumps, bool spent, bool kills)
    {
        Select(true);
        Player();
        Spy(M<Shotgun>("Shoot"), prefix: nameof(SeeShot));
        spend = spent;
        Add<Shotgun>(g => (g.variation, g.primaryCharge) = (variation, pumps)).Shoot();
        Assert.Equal(kills ? Lethal : 0, hurt);
    }

    [Fact]
    public void ShotgunEquipReadiesTheGunAndSecondaryFireOrPumpCancelsTheAutoReady()
    {
        Select(true);
        Spy(M<Shotgun>("ReadyGun"), postfix: nameof(CountReady));
        Shotgun gun = Gun(0);
        // Equipping sets sinceEquipped to 0.25 and readies the gun once straight away; one frame
        // later ReadyGun has run a second time.
        Assert.Equal((0.25f, 1), (Get<float>(gun, "sinceEquipped"), readies));
        Frames(1);
        Assert.Equal(2, readies);
        // Each pass waits past the one-second recovery, fires, then applies the action. The
        // primary shot counts as complete 1.05 s later only when nothing cancelled it, which is
        // the final null pass.
        foreach (Action cancel in new Action[] { gun.ShootSinks, () => gun.ShootSaw(false), gun.Pump, null })
        {
            RunFor(1.05f);
            gun.Shoot();
            cancel?.Invoke();
            Assert.Equal(cancel == null, ShotgunBalance.Primary(gun).Complete(Time.time + 1.05f));
        }
    }

    // Job 2
    [Fact]
    public void OverpumpedHammerImpactKillsAndLivingEnemyHitsOverheatTheVariant()
    {
        Select(true);
        Player();
        var charges = Add<WeaponCharges>();
        var hammer = Add<ShotgunHammer>(h => (h.variation, h.primaryCharge) = (1, 2));
        // With two pumps the impact leaves the player unhurt; at three pumps the same call kills.
        Call(hammer, "ImpactEffects");
        Assert.Equal(0, hurt);
        hammer.primaryCharge = 3;
        Call(hammer, "ImpactEffects");
        Assert.Equal(Lethal, hurt);

        EnemyIdentifier enemy = Filth();
        Set(hammer, "hitEnemy", enemy);
        enemy.dead = true;
        // Hitting a dead enemy leaves variant 1's cooldown at 0; only a living hit sets it to 7.5
        // and leaves the other variants at 0.
        Call(hammer, "DeliverDamage");
        enemy.dead = false;
        Assert.Equal(0f, charges.shoaltcooldowns[1]);
        Call(hammer, "DeliverDamage");
        Assert.Equal(new[] { 0f, 7.5f, 0f }, charges.shoaltcooldowns);
    }

    [Theory]
    [InlineData(0.5f, 1f)]
    [InlineData(0f, 0.4f)]
    public void HammerSawShotSlowsTheArmAndLocksSecondaryFireForTheClip(float sawingShot, float lockSeconds)
    {
        Select(true);
        var hammer = Add<ShotgunHammer>();
        var animator = Add<Animator>(a => a.runtimeAnimatorController = new RuntimeAnimatorController
        {
            animationClips = sawingShot > 0f ? new[] { new AnimationClip { name = "SawingShot", length = sawingShot } } : new AnimationClip[0]
        });
        animator.transform.SetParent(hammer.transform);
        hammer.ShootSaw(false);
        RunFor(lockSeconds - 0.05f);
        // Just before the lock ends, secondary fire is not ready and the arm plays at 0.5; just
        // after, it is ready and back at 1.
        Assert.Equal((false, 0.5f), (HammerRecoveryBalancePatch.Ready(true, hammer), animator.speed));
        RunFor(0.1f);
        Assert.Equal((true, 1f), (HammerRecoveryBalancePatch.Ready(true, hammer), animator.speed));
        hammer.ShootSaw(false);
        // Disabling the hammer in the middle of a second lock must restore the animator speed at
        // once.
        hammer.enabled = false;
        Assert.Equal(1f, animator.speed);
    }

    // Job 3
    [Fact]
    public void OneMagnetOutHoldingMoreBurningFasterAndZapperCablesTrackedOnLivingEnemies()
    {
        Select(true);
        var charges = Add<WeaponCharges>();
        var nailgun = Add<Nailgun>();
        Spy(M<Nailgun>("ShootMagnet"), postfix: nameof(SeeRun));
        // With no magnet out the shot runs. With one magnet registered in charges.magnets, the
        // next shot is skipped and that magnet's capacity rises from 10 to 15.
        nailgun.ShootMagnet();
        Assert.True(ran);
        var magnet = Add<Magnet>(m => m.maxWeightFinal = 10f);
        charges.magnets.Add(magnet);
        nailgun.ShootMagnet();
        Assert.Equal((false, 15f), (ran, magnet.maxWeightFinal));

        TimeBomb bomb = Add<TimeBomb>(b => b.timer = 6f), harpoonBomb = Add<TimeBomb>(b => b.timer = 6f);
        harpoonBomb.gameObject.AddComponent<Harpoon>();
        magnet.transform.SetParent(harpoonBomb.transform);
        bomb.StartCountdown();
        harpoonBomb.StartCountdown();
        // A plain bomb keeps its 6 s timer, while a bomb carrying a Harpoon with the magnet under
        // it starts at 3 s.
        Assert.Equal((6f, 3f), (bomb.timer, harpoonBomb.timer));

        EnemyIdentifier enemy = Filth();
        var zapper = Add<Zapper>(z => (z.sourceWeapon, z.attachedEnemy) = (Weapon(typeof(Nailgun)), enemy));
        // Connected holds only while a Nailgun zapper is attached to a living enemy; death or
        // Break ends it.
        Assert.False(SawConductionRules.Connected);
        zapper.attached = true;
        Assert.True(SawConductionRules.Connected);
        enemy.dead = true;
        Assert.False(SawConductionRules.Connected);
        enemy.dead = false;
        Call(zapper, "Break");
        Assert.False(SawConductionRules.Connected);
    }

    [Fact]
    public void NailgunChargesAreCappedAfterRefillsAndResets()
    {
        var charges = Add<WeaponCharges>();
        (float, float, float, float) Refill(Action reset)
        {
            // Sets every count to 100, applies the given reset and returns the four values, so
            // each call shows how that reset caps them.
            charges.naiAmmo = charges.naiSaws = charges.naiHeatsinks = charges.naiMagnetCharge = 100f;
            reset();
            return (charges.naiAmmo, charges.naiSaws, charges.naiHeatsinks, charges.naiMagnetCharge);
        }
        // With the mode off MaxCharges leaves the 100s alone; with it on the caps are 25, 5, 1 and
        // 1, and a magnet that is out holds magnet charge at 0.
        Assert.Equal((100f, 100f, 100f, 100f), Refill(charges.MaxCharges));
        Select(true);
        Assert.Equal((25f, 5f, 1f, 1f), Refill(charges.MaxCharges));
        charges.magnets.Add(Add<Magnet>());
        Assert.Equal((25f, 5f, 1f, 0f), Refill(charges.ResetNailgunAmmo));
    }

    // Job 4
    [Fact]
    public void ElectricRailcannonFiredUnderwaterKillsThePlayer()
    {
        Select(true);
        Player();
        Add<UnderwaterController>(w => w.inWater = true);
        // Variation 1 fired underwater leaves the player unhurt, while variation 0, the electric
        // one, kills.
        Call(Rail(1), "Shoot");
        Assert.Equal(0, hurt);
        Call(Rail(0), "Shoot");
        Assert.Equal(Lethal, hurt);
    }

    [Theory]
    [InlineData(0, 15f)]
    [InlineData(3, 5f)]
    public void RailcannonDrillTicksOnceAnIntervalAndAPunchRestartsItsClock(int hits, float interval)
    {
        Select(true);
        // ticks counts only FixedUpdate calls whose body ran, which are the drill's damage ticks.
        Spy(M<Harpoon>("FixedUpdate"), postfix: nameof(CountTick));
        var drill = Add<Harpoon>(h => (h.drill, h.drillHits, h.sourceWeapon) = (true, hits, Weapon(typeof(Railcannon))));
        Set(drill, "stopped", true);
        Set(drill, "drilling", true);
        Set(drill, "target", Filth().gameObject.AddComponent<EnemyIdentifierIdentifier>());
        // One frame lets the drill start its clock before the timed waits.
        Frames(1);
        RunFor(interval - 0.1f);
        Assert.Equal(0, ticks);
        RunFor(0.2f);
        Assert.Equal(1, ticks);
        RunFor(interval / 2f);
        // A punch halfway through the interval restarts the clock, so the next tick comes a full
        // interval after the punch, not half an interval later.
        drill.Punched();
        RunFor(interval - 0.1f);
        Assert.Equal(1, ticks);
        RunFor(0.2f);
        Assert.Equal(2, ticks);
    }

    // Job 5
    [Theory]
    [InlineData(typeof(Nailgun), "nail", 1f / 12f)]
    [InlineData(typeof(Railcannon), "railcannon", 0.5f)]
    [InlineData(typeof(Shotgun), "shotgun", 0.5f)]
    [InlineData(typeof(ShotgunHammer), "chainsawprojectile", 1f)]
    [InlineData(typeof(RocketLauncher), "explosion", 0.5f)]
    [InlineData(typeof(RocketLauncher), "napalm", 1f)]
    public void PlayerWeaponDamageIsCutBySourceWeapon(Type weapon, string hitter, float cut)
    {
        Select(true);
        EnemyIdentifier enemy = Filth();
        enemy.hitter = hitter;
        Spy(M<EnemyIdentifier>("DeliverDamage"), prefix: nameof(SeeMultiplier));
        enemy.DeliverDamage(enemy.gameObject, Vector3.zero, Vector3.zero, 2f, false, 0f, Weapon(weapon));
        Assert.Equal(2f * cut, seen, 5);
    }

    /// <summary>Each scoped method's body (the test's prefix) hits the victim, then throws; the scope is gone afterwards.</summary>
    [Fact]
    public void ScopedPlayerAttacksDealCutDamageAndRestoreTheScopeEvenWhenThrowing()
    {
        Select(true);
        victim = Filth();
        Spy(M<EnemyIdentifier>("DeliverDamage"), prefix: nameof(SeeMultiplier));
        var core = Add<Grenade>();
        // Each entry names an owner, the method to invoke, its arguments and the expected cut.
        // Spawned ties the spawned object to its source, a core or a railcannon.
        var scopes = new (Component owner, string method, object[] args, float cut)[]
        {
            (BoostedCoreBeamBalancePatch.Spawned(Add<RevolverBeam>(), core), "ExecuteHits", null, 0.5f),
            (WeaponSpawnBalancePatch.Spawned(Blast(1), core).GetComponent<Explosion>(), "Collide", new object[] { victim.GetComponent<Collider>() }, 0.5f),
            (Add<Cannonball>(c => c.sourceWeapon = Weapon(typeof(RocketLauncher))), "Collide", null, 0.5f),
            (Add<Coin>(), "Punchflection", null, 0.5f),
            (WeaponSpawnBalancePatch.Spawned(Add<Harpoon>().gameObject, Rail(0)).GetComponent<Harpoon>(), "Punched", null, 0.5f),
            (Add<Nail>(), "DamageEnemy", null, 1f / 12f),
            (Add<Zapper>(), "Zap", null, 1f / 12f),
            (victim, "Zap", new object[] { Rail(0).gameObject, null }, 0.5f),
            // Job 9: a marked super-rocket explosion (bonus 4 against source 2) deals 0.25.
            (RocketBonusRules.Mark(Blast(4), Add<Grenade>(g => (g.rocket, g.explosion) = (true, Blast(2))), true).GetComponent<Explosion>(),
                "Collide", new object[] { victim.GetComponent<Collider>() }, 0.25f),
        };
        foreach (var scope in scopes)
        {
            MethodInfo method = AccessTools.Method(scope.owner.GetType(), scope.method);
            Spy(method, prefix: nameof(HitVictim));
            // Reflection wraps HitVictim's InvalidOperationException in TargetInvocationException.
            Assert.Throws<TargetInvocationException>(() => method.Invoke(scope.owner, scope.args));
            Assert.True(Math.Abs(scope.cut - seen) < 1e-5f, scope.method + " dealt " + seen);
            // A plain hit after the throw must see a multiplier of 1, proving the scope was
            // restored.
            victim.DeliverDamage(victim.gameObject, Vector3.zero, Vector3.zero, 1f, false);
            Assert.True(seen == 1f, scope.method + " left its scope on");
        }
    }

    // Job 6
    [Fact]
    public void CoresAreStruckOnlyByBoostedRocketAndHammerBeamsNotPickedByCoinsNorHitByMaliciousBlasts()
    {
        Select(true);
        var core = Add<Grenade>();
        Collider coreBody = core.gameObject.AddComponent<BoxCollider>(), enemy = Filth().GetComponent<Collider>();
        Spy(M<RevolverBeam>("HitSomething"), postfix: nameof(SeeRun));
        // Plain beams and railgun beams spawned from a variation-2 railcannon skip hitting the
        // core; beams boosted from a core, rocket beams and hammer-sourced beams strike it.
        foreach ((string kind, bool strikes) in new[] { ("plain", false), ("malicious rail", false), ("boosted", true), ("rocket", true), ("hammer", true) })
        {
            var beam = Add<RevolverBeam>(b => b.isRocketBeam = kind == "rocket");
            if (kind == "malicious rail")
                WeaponSpawnBalancePatch.Spawned(beam.gameObject, Rail(2)).GetComponent<RevolverBeam>().beamType = BeamType.Railgun;
            if (kind == "boosted")
                BoostedCoreBeamBalancePatch.Spawned(beam, core);
            if (kind == "hammer")
                beam.sourceWeapon = Weapon(typeof(ShotgunHammer));
            Call(beam, "HitSomething", new PhysicsCastResult { transform = core.transform });
            Assert.True(strikes == ran, kind);
        }

        Spy(M<Coin>("ExplosiveReflectCheck"), postfix: nameof(SeeRun));
        var coin = Add<Coin>();
        // A coin's explosive reflect refuses the core, returning false without running its body,
        // but still runs against an enemy.
        Assert.False((bool)Call(coin, "ExplosiveReflectCheck", new TargetDataRef { target = new Target(core.gameObject) }));
        Assert.False(ran);
        Call(coin, "ExplosiveReflectCheck", new TargetDataRef { target = new Target(enemy.gameObject) });
        Assert.True(ran);

        Spy(M<Explosion>("Collide"), postfix: nameof(SeeRun));
        Component maliciousShot = WeaponSpawnBalancePatch.Spawned(Add<RevolverBeam>().gameObject, Rail(2)).GetComponent<RevolverBeam>();
        // A blast spawned from the variation-2 rail shot is stopped against the core's collider
        // but still collides with the enemy.
        var blast = WeaponSpawnBalancePatch.Spawned(Blast(1), maliciousShot).GetComponent<Explosion>();
        blast.Collide(coreBody);
        Assert.False(ran);
        blast.Collide(enemy);
        Assert.True(ran);
    }

    // Job 7
    [Fact]
    public void PlayerRocketsFlyAtHalfSpeedAndGainHalfTheExtraDownpull()
    {
        Select(true);
        Spy(M<Grenade>("FixedUpdate"), prefix: nameof(PullDown));
        Grenade mine = Add<Grenade>(), theirs = Add<Grenade>(g => g.enemy = true);
        foreach (Grenade rocket in new[] { mine, theirs })
        {
            (rocket.rocket, rocket.rocketSpeed) = (true, 100f);
            Set(rocket, "downpull", 2f);
        }
        Frames(1);
        // The player's rocket is seen at 50, half of 100, during FixedUpdate and reads 100 again
        // afterwards; the enemy rocket stays at 100 throughout.
        Assert.Equal((50f, 100f, 100f, 100f), (speeds[mine], speeds[theirs], mine.rocketSpeed, theirs.rocketSpeed));
        // PullDown adds 2 to both; the player's rocket ends at 3, keeping half the extra, and the
        // enemy's at 4.
        Assert.Equal((3f, 4f), (Get<float>(mine, "downpull"), Get<float>(theirs, "downpull")));
    }

    [Theory]
    [InlineData("landing")]
    [InlineData("death")]
    [InlineData("mode off")]
    public void PlayerRidesOneRocketPerAirtime(string refill)
    {
        Select(true);
        NewMovement player = Player(onGround: false);
        Spy(M<Grenade>("PlayerRideStart"), postfix: nameof(SeeRun));
        // Starts riding a fresh rocket and reports whether the ride's body ran.
        bool Ride()
        {
            Add<Grenade>(g => g.rocket = true).PlayerRideStart();
            return ran == true;
        }
        Assert.True(Ride());
        Frames(1);
        // A second rocket in the same airtime is refused until a landing, a death or one frame
        // with the mode off refills the ride.
        Assert.False(Ride());
        player.gc.onGround = refill == "landing";
        player.dead = refill == "death";
        Select(refill != "mode off");
        Frames(1);
        player.gc.onGround = player.dead = false;
        Select(true);
        Assert.True(Ride());
    }

    // Job 8
    [Fact]
    public void OilHalvesTheGroundedPlayersPlanarVelocity()
    {
        Select(true);
        NewMovement player = Player();
        Add<StainVoxelManager>();
        Spy(M<StainVoxelManager>("HasProxiesAt"), postfix: nameof(OnOil));
        Spy(M<NewMovement>("FixedUpdate"), prefix: nameof(SeeVelocity));
        // Oil halves the horizontal parts and keeps the vertical: (4, -2, 6) becomes (2, -2, 3).
        Vector3 full = new Vector3(4f, -2f, 6f), half = new Vector3(2f, -2f, 3f);
        player.rb.velocity = full;
        Frames(1);
        Assert.Equal(full, player.rb.velocity);
        oil = true;
        Frames(1);
        Assert.Equal(half, player.rb.velocity);
        Frames(1);
        // The halving does not compound: FixedUpdate starts from the full velocity and the frame
        // ends at half.
        Assert.Equal((full, half), (velocity, player.rb.velocity));
        player.jumping = true;
        Frames(2);
        // Once jumping, FixedUpdate already sees the half velocity and it stays at half.
        Assert.Equal((half, half), (velocity, player.rb.velocity));
    }

    // Job 9
    [Fact]
    public void HeadLimbAndNailFodderBonusesBecomePenalties()
    {
        Select(true);
        Spy(M<Nail>("GetFodderDamageMultiplier"), prefix: nameof(FodderTwo));
        // The fodder bonus of 2 is inverted to 0.5.
        Assert.Equal(0.5f, (float)Call(Add<Nail>(), "GetFodderDamageMultiplier"));
        EnemyIdentifier enemy = Enemy(EnemyType.Filth, Vector3.zero, typeof(Zombie), typeof(Machine), typeof(Statue));
        foreach (MethodInfo getHurt in new[] { typeof(Enemy), typeof(Zombie), typeof(Machine), typeof(Statue) }.Select(t => AccessTools.DeclaredMethod(t, "GetHurt")))
        {
            Spy(getHurt, prefix: nameof(SeeCrit));
            // A hit deals 1 + weight * critMultiplier (head 1, limb 0.5): a head 1 + 1 * -0.5 = 0.5 instead of 2,
            // a limb 1 + 0.5 * -2/3 = 1/1.5 instead of 1.5; other parts keep theirs.
            foreach ((string tag, float crit) in new[] { ("Head", -0.5f), ("Limb", -2f / 3f), ("Untagged", 1f) })
            {
                // Fills every optional parameter with its default, then sets the tagged hit
                // object, force, multiplier and crit multiplier.
                object[] args = getHurt.GetParameters().Select(p => p.DefaultValue).ToArray();
                (args[0], args[1], args[2], args[3]) = (new GameObject(tag) { tag = tag }, Vector3.zero, 1f, 1f);
                getHurt.Invoke(enemy.GetComponent(getHurt.DeclaringType), args);
                Assert.Equal(crit, seen, 5);
            }
        }
    }

    // Job 10
    [Fact]
    public void AttacksAreLockedDuringCutscenesAndV2IntrosButJumpIsNot()
    {
        Select(true);
        NewMovement player = Player();
        InputActionState[] inputs = new[] { "PrimaryFire", "SecondaryFire", "Punch", "Hook", "Jump" }
            .Select(name => new InputActionState { Action = new InputAction(name), IsPressed = true, WasPerformedThisFrame = true }).ToArray();
        Spy(M<Revolver>("Shoot"), postfix: nameof(SeeRun));
        void Expect(bool locked)
        {
            // The four attack actions must read as not pressed while locked, while Jump always
            // stays pressed; a revolver shot must run only when unlocked.
            Assert.Equal(new[] { !locked, !locked, !locked, !locked, true }, inputs.Select(i => i.IsPressed && i.WasPerformedThisFrame));
            Add<Revolver>().Shoot();
            Assert.Equal(!locked, ran);
        }
        Expect(false);
        var cutscene = Add<CutsceneSkip>();
        Expect(true);
        // A dead player is never locked, even with a cutscene present.
        player.dead = true;
        Expect(false);
        player.dead = false;
        cutscene.enabled = false;
        Expect(false);
        cutscene.enabled = true;
        // A disabled cutscene does not lock, but one waiting for input locks again after a frame.
        Set(cutscene, "waitingForInput", true);
        Frames(1);
        Expect(true);
        Spy(M<CutsceneSkip>("LateUpdate"), prefix: nameof(SkipCutscene));
        Frames(1);
        Expect(false);

        // A V2 still in its intro locks attacks until inIntro is cleared.
        var v2 = Add<V2>(v => v.inIntro = true);
        Frames(1);
        Expect(true);
        v2.inIntro = false;
        Expect(false);
    }

    // Job 11
    [Fact]
    public void ShotgunTraceLogsAttemptsAndBlastsUpToItsCapAndEachReset()
    {
        Shotgun gun = Gun(1);
        // With the mode off, 45 shots log enter and accept lines only for the first 40.
        for (int i = 0; i < 45; i++)
            gun.Shoot();
        Assert.Equal(40, Log.Count(l => l.StartsWith("Shotgun trace enter: active=False gun=" + gun.GetInstanceID() + " variant=1 frame=")));
        Assert.Equal(40, Log.Count(l => l.StartsWith("Shotgun trace accept: active=False")));
        foreach (int blast in new[] { 1, 2 })
        {
            // Each frame with three projectiles sourced from the gun logs one pellets-observed
            // line, two in all.
            for (int pellet = 0; pellet < 3; pellet++)
                Add<Projectile>(p => p.sourceWeapon = gun.gameObject);
            Frames(1);
        }
        Assert.Equal(2, Log.Count(l => l.StartsWith("Shotgun trace pellets-observed: active=False")));

        // Turning the mode on resets the trace cap and logs which patches wrap Shoot, including
        // the recovery transpiler, so the next shot is traced again.
        Select(true);
        Assert.Contains("Shotgun trace reset: mode True", Log);
        Assert.Contains(Log, l => l.StartsWith("Shotgun trace patches Shoot: ") && l.Contains("/ShotgunFireRecoveryPatch.Transpiler"));
        gun.Shoot();
        Assert.Contains(Log, l => l.StartsWith("Shotgun trace enter: active=True"));
    }
}
