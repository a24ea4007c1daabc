/*
 * Tests for the mode's enemy rules. Each test builds enemies and game scripts in the test host and
 * hangs Harmony spies on the game methods the mode patches. It then turns the mode on with
 * Select(true), calls those methods by reflection, and checks whether their bodies ran and what
 * state they left behind. The static lists and counters are filled by the spy methods and emptied
 * in the constructor. Runs clears the run counters around each single call. The last tests call
 * the rule helpers directly, without spies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ULTRAKILL.Enemy;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Body = Enemy;

namespace UltraMisery.Tests;

/// <summary>Buffs and rage, clean deaths, immunities, awareness, orbs, rockets and mines.</summary>
public sealed class EnemyRulesTests : PluginTest
{
    /// <summary>
    /// Filled by SeeBuff: one entry per buff method entered, as the enemy and the method name, so a
    /// test can count distinct buffs per enemy.
    /// </summary>
    private static readonly List<(EnemyIdentifier, string)> buffs = new();
    /// <summary>
    /// Time.time of every SetDestination call, so the route test can check when enemies were sent
    /// to approach.
    /// </summary>
    private static readonly List<float> routed = new();
    /// <summary>
    /// The flag passed to each WickedEffect call; empty means the screen static was never switched
    /// on or off.
    /// </summary>
    private static readonly List<bool> wicked = new();
    /// <summary>
    /// Counted by SeeRun from Harmony's __runOriginal, which is false when a prefix skipped the
    /// method body.
    /// </summary>
    private static int ranOriginal, skipped;
    /// <summary>
    /// Return value of the last call made through Runs; a skipped body can still hand back a result
    /// set by a prefix.
    /// </summary>
    private static object returned;
    /// <summary>
    /// The maxFallSpeed field as the spy prefix sees it on entry to UpdateFalling.
    /// </summary>
    private static float seenMaxFallSpeed;

    /// <summary>
    /// Harmony patch methods are static, so the recorders are static too. xUnit builds a new
    /// instance for each test, which makes this constructor the per-test reset.
    /// </summary>
    public EnemyRulesTests(PluginFixture fixture) : base(fixture)
    {
        buffs.Clear();
        routed.Clear();
        wicked.Clear();
        ranOriginal = skipped = 0;
    }

    /// <summary>
    /// Harmony fills __instance and __originalMethod by parameter name.
    /// </summary>
    private static void SeeBuff(EnemyIdentifier __instance, MethodBase __originalMethod) => buffs.Add((__instance, __originalMethod.Name));
    /// <summary>
    /// Attached as a postfix; Harmony passes whether the original body ran.
    /// </summary>
    private static void SeeRun(bool __runOriginal) { if (__runOriginal) ranOriginal++; else skipped++; }
    /// <summary>
    /// The triple underscore makes Harmony inject the private field maxFallSpeed.
    /// </summary>
    private static void SeeMaxFallSpeed(float ___maxFallSpeed) => seenMaxFallSpeed = ___maxFallSpeed;
    /// <summary>
    /// The parameter name has to match the patched WickedEffect parameter, because Harmony binds
    /// arguments by name.
    /// </summary>
    private static void SeeWicked(bool on) => wicked.Add(on);
    private static void SeeRoute() => routed.Add(Time.time);
    // The game's parts the plain stand-ins leave out: a target that passes the game's check, and
    // a wall on the sight line to it.
    private static void ValidTarget(ref bool __result) => __result = true;
    private static void BehindWall(ref bool __result) => __result = true;

    /// <summary>
    /// Resolves the game method by name and type through AccessTools, then hands the spy names to
    /// the fixture's Spy.
    /// </summary>
    private void SpyOn(Type type, string method, string prefix = null, string postfix = null) => Spy(AccessTools.Method(type, method), prefix, postfix);

    /// <summary>
    /// Puts the SeeRun postfix on each named method, so Runs can tell whether a call ran or was
    /// skipped.
    /// </summary>
    private void Watch(Type type, params string[] methods)
    {
        foreach (string method in methods)
            SpyOn(type, method, postfix: nameof(SeeRun));
    }

    /// <summary>Calls a watched game method as the game would and tells whether its body ran.</summary>
    private static bool Runs(object instance, string method, params object[] args)
    {
        // Cleared first so that the counters describe only this call.
        ranOriginal = skipped = 0;
        // Reflection reaches private game methods. The lookup uses the runtime type, so an
        // interface-typed instance still finds the concrete method.
        returned = AccessTools.Method(instance.GetType(), method).Invoke(instance, args);
        // Exactly one watched body must have been entered or skipped; a method that was never
        // watched leaves the sum at 0 and fails here.
        Assert.Equal(1, ranOriginal + skipped);
        return ranOriginal == 1;
    }

    /// <summary>
    /// Makes an enemy of the given type carrying the extra components plus T, and returns its T.
    /// </summary>
    private static T Script<T>(EnemyType type, params Type[] more) where T : Component =>
        Enemy(type, Vector3.zero, more.Append(typeof(T)).ToArray()).GetComponent<T>();

    private static EnemyIdentifier Id(Component script) => script.GetComponent<EnemyIdentifier>();

    /// <summary>
    /// The forced rage effect is found by child name. A missing child gives null, which Unity's
    /// bool conversion turns into false.
    /// </summary>
    private static Transform RageEffect(EnemyIdentifier enemy) => enemy.transform.Find("UltraMisery Authentic Rage Effect");

    /// <summary>
    /// The target is a valid player transform at (0, 1, 10). From an enemy at the origin the aim is
    /// (0, 1, 10).normalized, as the orb test checks.
    /// </summary>
    private static EnemyIdentifier Hunting(EnemyType type, params Type[] scripts)
    {
        EnemyIdentifier enemy = Enemy(type, Vector3.zero, scripts);
        var player = new GameObject("Player").transform;
        player.position = new Vector3(0f, 1f, 10f);
        enemy.target = new EnemyTarget(player) { isPlayer = true, isValid = true };
        return enemy;
    }

    [Fact]
    public void EnemiesAreBuffedAndEnragedOneFrameAfterStart()
    {
        // The sweep reaches an enemy that started before the mode.
        EnemyIdentifier early = Enemy(EnemyType.Filth, Vector3.zero);
        // This frame lets the early enemy start before the mode is selected, so the sweep has to
        // find it rather than a start hook.
        Frames(1);
        // Inactive enrage-effect prefab, registered with the reference manager so the forced rage
        // can spawn it. The clip lets the test check whether its sound plays.
        var prefab = new GameObject("Rage", typeof(EnrageEffect), typeof(AudioSource));
        prefab.GetComponent<AudioSource>().clip = new AudioClip();
        prefab.SetActive(false);
        new GameObject("References").AddComponent<DefaultReferenceManager>().enrageEffect = prefab;
        foreach (string buff in new[] { "Sandify", "SpeedBuff", "HealthBuff", "DamageBuff" })
            SpyOn(typeof(EnemyIdentifier), buff, prefix: nameof(SeeBuff));
        // Two enemies under one parent, then two in one wave under different parents.
        Transform group = new GameObject("Group").transform, wave = new GameObject("Wave", typeof(ActivateNextWave)).transform;
        Transform[] parents = { group, group, new GameObject("Left").transform, new GameObject("Right").transform };
        parents[2].SetParent(wave);
        parents[3].SetParent(wave);
        // One Filth per parent, all at the origin.
        EnemyIdentifier[] enemies = parents.Select(parent => Enemy(EnemyType.Filth, Vector3.zero)).ToArray();
        for (int i = 0; i < 4; i++)
            enemies[i].transform.SetParent(parents[i]);
        // A puppet and a dead enemy, which must get neither buffs nor forced rage.
        EnemyIdentifier puppet = Enemy(EnemyType.Filth, Vector3.zero), dead = Enemy(EnemyType.Filth, Vector3.zero);
        puppet.puppet = dead.dead = true;
        Select(true);

        // Nothing is buffed on the selection frame itself.
        Frames(1);
        Assert.Empty(buffs);
        Frames(1);
        // After the next frame, each of the four grouped enemies and the early one has all four
        // distinct buffs.
        Assert.All(enemies.Append(early), e => Assert.Equal(4, buffs.Where(b => b.Item1 == e).Select(b => b.Item2).Distinct().Count()));
        // Only those five were buffed, so the puppet and the dead enemy were passed over.
        Assert.Equal(5, buffs.Select(b => b.Item1).Distinct().Count());
        Assert.True(RageEffect(enemies[0]).GetComponent<EnrageEffect>().activated);
        // The rage sound plays once per group: the first of the shared-parent pair and the first
        // of the wave pair, giving true, false, true, false.
        Assert.Equal(new[] { true, false, true, false }, enemies.Select(e => RageEffect(e).GetComponent<AudioSource>().isPlaying));
        Assert.False(puppet.GetComponent<UltraMiseryForcedEnrage>() || dead.GetComponent<UltraMiseryForcedEnrage>());
        enemies[0].UpdateModifiers();
        // With all buffs applied, UpdateModifiers yields speed and damage modifiers of 1.01.
        Assert.Equal((1.01f, 1.01f), (enemies[0].totalSpeedModifier, enemies[0].totalDamageModifier));
        // A death followed by one frame removes that enemy's rage effect.
        enemies[0].dead = true;
        enemies[0].ProcessDeath();
        Frames(1);
        Assert.False(RageEffect(enemies[0]));
        // Turning the mode off stops the sweep and the forced flags.
        Select(false);
        // Spawned after the mode is off, so the sweep must not mark it over the next second.
        EnemyIdentifier late = Enemy(EnemyType.Filth, Vector3.zero);
        RunFor(1f);
        Assert.False(OptionsManager.forceSand || late.GetComponent<UltraMiseryApplied>());
    }

    [Theory]
    [InlineData(typeof(SwordsMachine), "Enrage")]
    [InlineData(typeof(Power), "EnrageNow")]
    [InlineData(typeof(GabrielBase), "EnrageNow")]
    [InlineData(typeof(Mass), "Enrage")]
    [InlineData(typeof(MinosPrime), "Enrage")]
    [InlineData(typeof(SisyphusPrime), "Enrage")]
    public void NativeRageRunsOnceAndStays(Type script, string enrage)
    {
        // Watches the native enrage method and, for IEnrage scripts, UnEnrage too.
        Watch(script, enrage);
        if (typeof(IEnrage).IsAssignableFrom(script))
            Watch(script, "UnEnrage");
        EnemyIdentifier enemy = Enemy(EnemyType.Filth, Vector3.zero, script);
        Select(true);

        // Over 1.5 s the forced rage uses the script's own enrage exactly once; ranOriginal
        // accumulates through RunFor.
        RunFor(1.5f);
        Assert.Equal(1, ranOriginal);
        // Later enrage calls are skipped, and UnEnrage is skipped as well, so the rage cannot be
        // undone.
        Assert.False(Runs(enemy.GetComponent(script), enrage));
        if (enemy.GetComponent(script) is IEnrage rage)
            Assert.False(Runs(rage, "UnEnrage"));
    }

    [Fact]
    public void DeathsAreClean()
    {
        // Death side effects watched across six enemy scripts, each called below through Runs.
        Watch(typeof(Mindflayer), "DeathExplosion");
        Watch(typeof(Gutterman), "Explode", "ShieldBreak");
        Watch(typeof(Streetcleaner), "HandleCanisterHit", "CanisterExplosion");
        Watch(typeof(MaliciousFace), "BreakCorpse", "UnEnrage");
        Watch(typeof(Drone), "UnEnrage", "Explode");
        Watch(typeof(Deathcatcher), "EnemyDeath");
        var flayer = Script<Mindflayer>(EnemyType.Mindflayer);
        var drill = new GameObject("Screwdriver").AddComponent<Harpoon>();
        // The drill is attached to the Mindflayer; the end of the test expects both to be
        // destroyed.
        Id(flayer).drillers.Add(drill);
        var guts = Script<Gutterman>(EnemyType.Gutterman, typeof(Renderer));
        var cleaner = Script<Streetcleaner>(EnemyType.Streetcleaner);
        var face = Script<MaliciousFace>(EnemyType.MaliciousFace);
        Drone virtue = Script<Drone>(EnemyType.Virtue), providence = Script<Drone>(EnemyType.Providence);
        // Both drones get a death spawn; after selection the lists must be empty.
        virtue.spawnOnDeath = providence.spawnOnDeath = new[] { new UnityEngine.AddressableAssets.AssetReference("drop") };
        var catcher = Script<Deathcatcher>(EnemyType.Deathcatcher);
        // The mode is expected to clear this, so no idols come back.
        catcher.canRespawnIdols = true;
        Select(true);
        // Two frames let the delayed sweep reach every enemy.
        Frames(2);

        // The Mindflayer's death explosion, the Gutterman's shield break and the Streetcleaner's
        // canister hit are all skipped.
        Assert.False(Runs(flayer, "DeathExplosion") || Runs(guts, "ShieldBreak") || Runs(cleaner, "HandleCanisterHit"));
        cleaner.canisterHit = true;
        // The canister explosion is skipped and canisterHit is cleared, so it cannot go off later.
        Assert.False(Runs(cleaner, "CanisterExplosion") || cleaner.canisterHit);
        guts.dead = Id(guts).dead = true;
        // The Gutterman's Death must hide its renderer and collider.
        AccessTools.Method(typeof(Gutterman), "Death").Invoke(guts, null);
        Assert.False(guts.GetComponent<Renderer>().enabled || guts.GetComponent<Collider>().enabled);
        Id(guts).ProcessDeath();
        // Explode is skipped, yet exploded reads true, as if the explosion had already happened.
        Assert.False(Runs(guts, "Explode") || !guts.exploded);
        // Forced rage enraged the Malicious Face and the Virtue, and neither can leave that state.
        Assert.True(face.isEnraged && virtue.isEnraged);
        Assert.False(Runs(face, "UnEnrage") || Runs(virtue, "UnEnrage"));
        Id(face).dead = true;
        // BreakCorpse is skipped while spiderCorpseBroken is set.
        Assert.False(Runs(face, "BreakCorpse") || !Traverse.Create(face).Field<bool>("spiderCorpseBroken").Value);
        Assert.Empty(virtue.spawnOnDeath.Concat(providence.spawnOnDeath));
        // A crashing dead Virtue: during Death exactly one of its watched bodies (UnEnrage or
        // Explode) runs, and its collider ends up off.
        virtue.crashing = Id(virtue).dead = true;
        ranOriginal = 0;
        AccessTools.Method(typeof(Drone), "Death").Invoke(virtue, null);
        Assert.True(ranOriginal == 1 && !virtue.GetComponent<Collider>().enabled);
        // The Deathcatcher can no longer respawn idols; its EnemyDeath is skipped for an Idol but
        // still runs for a Filth.
        Assert.False(catcher.canRespawnIdols || Runs(catcher, "EnemyDeath", Enemy(EnemyType.Idol, Vector3.one)));
        Assert.True(Runs(catcher, "EnemyDeath", Enemy(EnemyType.Filth, Vector3.one)));
        // One frame later the Mindflayer, drill, Gutterman and face objects are destroyed.
        Frames(1);
        Assert.False(flayer || drill || guts || face);
    }

    [Fact]
    public void NoFallOrPlainEnvironmentalDamage()
    {
        // Watches fall splatting and environmental zone damage, and samples maxFallSpeed on entry
        // to UpdateFalling.
        Watch(typeof(Body), "ShouldSplat");
        Watch(typeof(HurtZone), "DamageEnemy");
        SpyOn(typeof(Body), "UpdateFalling", prefix: nameof(SeeMaxFallSpeed));
        var body = Enemy(EnemyType.Filth, Vector3.zero).GetComponent<Body>();
        Set(body, "maxFallSpeed", 50f);
        var acid = new GameObject("Acid").AddComponent<HurtZone>();
        Select(true);

        // Splat deaths are skipped.
        Assert.False(Runs(body, "ShouldSplat"));
        AccessTools.Method(typeof(Body), "UpdateFalling").Invoke(body, null);
        // Inside UpdateFalling the field reads negative infinity, and afterwards it is back at 50,
        // so the cap is lifted only during the call.
        Assert.Equal((float.NegativeInfinity, 50f), (seenMaxFallSpeed, Traverse.Create(body).Field<float>("maxFallSpeed").Value));
        // A plain environmental zone reports a hit but deals none; a weapon's zone still hurts.
        Assert.True(!Runs(acid, "DamageEnemy", Id(body)) && (bool)returned);
        // A source weapon makes the zone a weapon hazard, so its damage goes through.
        acid.sourceWeapon = new GameObject("Weapon");
        Assert.True(Runs(acid, "DamageEnemy", Id(body)));
    }

    [Fact]
    public void NoOilFireOrFireDamage()
    {
        // Watches every route by which oil and fire reach an enemy: flammables, burning, stains
        // and fire-typed damage.
        Watch(typeof(EnemyIdentifier), "AddFlammable", "StartBurning", "Burn", "DeliverDamage");
        Watch(typeof(Flammable), "Burn", "Pulse");
        Watch(typeof(GasolineStain), "AttachTo");
        Watch(typeof(Body), "GetHurt");
        EnemyIdentifier enemy = Enemy(EnemyType.Filth, Vector3.zero);
        // One plain part and one hitbox under the enemy; the hitbox is then linked to a second
        // enemy.
        Flammable own = new GameObject("Limb").AddComponent<Flammable>(), linked = new GameObject("Hitbox").AddComponent<Flammable>();
        own.transform.SetParent(enemy.transform);
        linked.transform.SetParent(enemy.transform);
        // A part linked to another enemy belongs to that enemy.
        EnemyIdentifier other = linked.gameObject.AddComponent<EnemyIdentifierIdentifier>().eid = Enemy(EnemyType.Stray, Vector3.one);
        // Owner follows the EnemyIdentifierIdentifier link first and otherwise the parent enemy.
        Assert.Equal((enemy, other), (FireImmunityRules.Owner(own), FireImmunityRules.Owner(linked)));
        var stain = new GameObject("Stain").AddComponent<GasolineStain>();
        Select(true);

        // Sets the gasoline flag and sets both parts burning, so the test can see which ones get
        // cleared.
        enemy.beenGasolined = own.burning = linked.burning = true;
        foreach (string method in new[] { "AddFlammable", "StartBurning", "Burn" })
            Assert.False(Runs(enemy, method));
        // Only the enemy's own part is put out, the part owned by the other enemy keeps burning,
        // and the gasoline flag is cleared.
        Assert.True(!own.burning && linked.burning && !enemy.beenGasolined);
        Assert.False(Runs(own, "Burn") || Runs(own, "Pulse") || Runs(stain, "AttachTo", enemy.GetComponent<Collider>()));
        // Damage tagged "fire" is dropped in both DeliverDamage and the body's GetHurt.
        enemy.hitter = "fire";
        Assert.False(Runs(enemy, "DeliverDamage", enemy.gameObject, Vector3.zero, Vector3.zero, 1f, false, 0f, null, false, false)
            || Runs(enemy.GetComponent<Body>(), "GetHurt", enemy.gameObject, Vector3.zero, 1f, 0f, Vector3.zero, null, false));
        Frames(1);
        // The gasoline stain is destroyed within a frame.
        Assert.False(stain);
    }

    [Fact]
    public void HazardsAndPunchBlastsSpareEnemies()
    {
        Watch(typeof(DeathZone), "GotHit");
        Watch(typeof(HurtZone), "DamageEnemy");
        Watch(typeof(Explosion), "Collide");
        EnemyIdentifier enemy = Enemy(EnemyType.Filth, Vector3.zero);
        // Collider of the enemy and of a separate player object, so each hazard is tried against
        // both.
        Collider hit = enemy.GetComponent<Collider>(), player = new GameObject("Player").AddComponent<BoxCollider>();
        var kill = new GameObject("Kill Trigger").AddComponent<DeathZone>();
        var fall = new GameObject("Fall Effect");
        var guts = Script<Gutterman>(EnemyType.Gutterman);
        // The Gutterman's falling kill trigger and fall effect are registered so the mode can
        // treat them as hazards.
        Set(guts, "fallingKillTrigger", kill.gameObject);
        Set(guts, "fallEffect", fall);
        var trap = new GameObject("Trap").AddComponent<DeathZone>();
        // The CHANDELIER death type marks this DeathZone as a chandelier trap.
        trap.deathType = "CHANDELIER";
        Select(true);
        Frames(1);

        // Each loop pass tries a zone and a blast first with no parent and then under a hazard: an
        // object named Chandelier, or the Gutterman's fall effect.
        foreach (Transform hazard in new[] { new GameObject("Chandelier").transform, fall.transform })
        {
            var zone = new GameObject("Zone").AddComponent<HurtZone>();
            zone.damageType = EnviroDamageType.Outsourced;
            var blast = new GameObject("Blast").AddComponent<Explosion>();
            // Without a hazard parent, both hit the enemy as usual.
            Assert.True(Runs(zone, "DamageEnemy", enemy) && Runs(blast, "Collide", hit));
            zone.transform.SetParent(hazard);
            blast.transform.SetParent(hazard);
            // Under the hazard, both spare the enemy, while the blast still reaches the player.
            Assert.False(Runs(zone, "DamageEnemy", enemy) || Runs(blast, "Collide", hit));
            Assert.True(Runs(blast, "Collide", player));
        }
        // The Gutterman kill trigger and the chandelier trap skip enemies but still run for the
        // player.
        foreach (DeathZone zone in new[] { kill, trap })
            Assert.True(!Runs(zone, "GotHit", hit) && Runs(zone, "GotHit", player));
        // The force direction marks this blast as a punch. It hits an ordinary enemy but skips
        // Idols and Deathcatchers.
        var punch = new GameObject("Knuckleblast").AddComponent<Explosion>();
        punch.playerProjectileForceDirection = Vector3.forward;
        Assert.True(Runs(punch, "Collide", hit));
        Assert.False(Runs(punch, "Collide", Script<Idol>(EnemyType.Idol).GetComponent<Collider>())
            || Runs(punch, "Collide", Script<Deathcatcher>(EnemyType.Deathcatcher).GetComponent<Collider>()));
    }

    [Fact]
    public void EnemyDistortionFieldsCauseNoStatic()
    {
        // Records the flag of every WickedEffect call.
        SpyOn(typeof(PostProcessV2_Handler), "WickedEffect", prefix: nameof(SeeWicked));
        var controller = new GameObject("Distortion").AddComponent<ScreenDistortionController>();
        Set(controller, "pp", controller.gameObject.AddComponent<PostProcessV2_Handler>());
        // The first distortion field sits under a Wicked enemy.
        controller.fields.Add(new GameObject("Field").AddComponent<ScreenDistortionField>());
        controller.fields[0].transform.SetParent(Enemy(EnemyType.Wicked, Vector3.zero).transform);
        Select(true);

        // Enemy-owned fields never turn the static on.
        Frames(2);
        Assert.Empty(wicked);
        // A field with no enemy parent produces exactly one call, with true.
        controller.fields.Add(new GameObject("Field").AddComponent<ScreenDistortionField>());
        Frames(1);
        Assert.Equal(new[] { true }, wicked);
    }

    /// <summary>
    /// Minimal player ITarget over a GameObject with a fixed Id of 1. Its head is one unit above
    /// its position.
    /// </summary>
    private sealed class Target(GameObject body) : ITarget
    {
        public int Id => 1;
        public TargetType Type => TargetType.Player;
        public EnemyIdentifier EID => null;
        public GameObject GameObject => body;
        public Rigidbody Rigidbody => null;
        public Transform Transform => body.transform;
        public Vector3 Position => body.transform.position;
        public Vector3 HeadPosition => Position + Vector3.up;
        public void UpdateCachedTransformData() { }
        public void SetData(ref TargetData data) { }
    }

    [Fact]
    public void EnemiesSeeThroughWalls()
    {
        // The Turret's own obstruction check is watched for the final assertions.
        Watch(typeof(Turret), "IsTargetObstructed");
        var sentry = Hunting(EnemyType.Turret, typeof(Turret)).GetComponent<Turret>();
        // Every target passes the game's check and every sight line is blocked, so any sighting
        // has to come from the mode.
        SpyOn(typeof(EnemyScript), "CheckTarget", postfix: nameof(ValidTarget));
        SpyOn(typeof(TargetDataRef), "IsObstructed", postfix: nameof(BehindWall));
        // Records the time of each SetDestination call.
        SpyOn(typeof(Body), "SetDestination", prefix: nameof(SeeRoute));
        var drone = Hunting(EnemyType.Drone, typeof(NavMeshAgent), typeof(Drone)).GetComponent<Drone>();
        Set(drone, "eid", Id(drone));
        // This predicate is false while the drone exists, so a true result comes from the mode's
        // wrapper.
        VisionQuery.TargetPredicate original = data => !drone;
        var query = new VisionQuery("DroneSight", original);
        // A query named Patrol keeps the predicate it was given, while DroneSight is checked below
        // as wrapped.
        Assert.Same(original, new VisionQuery("Patrol", original).predicate);
        // Candidate pointing at the drone's player object; shot is the argument array for the
        // drone's ObstructionCheck.
        var candidate = new TargetDataRef { target = new Target(Id(drone).target.trackedTransform.gameObject) };
        var shot = new object[] { new TargetData { handle = new TargetHandle { target = candidate.target } } };
        Select(true);
        // An enemy candidate is seen through the wall only while it lives.
        EnemyIdentifier foe = Enemy(EnemyType.Filth, Vector3.one);
        // An enemy candidate, backed by UltraMiserySupportTarget, is seen while it is alive and
        // not once it is dead.
        var enemyCandidate = new TargetDataRef { target = foe.gameObject.AddComponent<UltraMiserySupportTarget>() };
        Assert.True(query.predicate(enemyCandidate));
        foe.dead = true;
        Assert.False(query.predicate(enemyCandidate));

        // Steps frame by frame for 16 s, checking sight and ObstructionCheck together. Within 0.05
        // s of the 3, 6, 12 and 15 s edges nothing is asserted.
        float start = Time.time;
        for (float t = 0f; t < 16f; t = Time.time - start)
        {
            // For example, at t = 1 both are true, at t = 4 both are false, at t = 10 both are
            // true again, and at t = 15.5 both are false.
            bool sees = query.predicate(candidate), clear = (bool)AccessTools.Method(typeof(Drone), "ObstructionCheck").Invoke(drone, shot);
            // Seen for 3 s, approached until 6 s, then 6 s of cooldown and a fresh 3 s.
            if (!new[] { 3f, 6f, 12f, 15f }.Any(edge => Math.Abs(t - edge) < 0.05f))
                Assert.True((t < 3f || t >= 6f && t < 15f) == sees && sees == clear, $"at {t}: sees {sees}, clear {clear}");
            Frames(1);
        }
        // Routes were requested only between about 3 and 6 s and after about 15 s.
        Assert.NotEmpty(routed);
        Assert.All(routed.Select(at => at - start), t => Assert.True(t > 2.95f && t < 6.05f || t > 14.95f, "routed at " + t));
        // The Turret check is skipped while its target is valid and runs once the target is
        // invalid.
        Assert.False(Runs(sentry, "IsTargetObstructed"));
        Id(sentry).target.isValid = false;
        Assert.True(Runs(sentry, "IsTargetObstructed"));
    }

    private static Projectile Orb(string name, Transform parent = null)
    {
        // Kinematic orb carrying the replacement marker. A predictive homing multiplier of 1 lets
        // the test see it set to zero.
        var orb = new GameObject(name, typeof(UltraMiseryHomingOrbReplacement), typeof(Rigidbody), typeof(Projectile));
        orb.transform.SetParent(parent);
        orb.GetComponent<Rigidbody>().isKinematic = true;
        var projectile = orb.GetComponent<Projectile>();
        projectile.predictiveHomingMultiplier = 1f;
        // What the game's Awake and launch set.
        Set(projectile, "rb", orb.GetComponent<Rigidbody>());
        Set(projectile, "active", true);
        return projectile;
    }

    [Fact]
    public void HomingOrbsKeepMoving()
    {
        EnemyIdentifier stray = Hunting(EnemyType.Stray, typeof(ZombieProjectiles));
        var thrower = stray.GetComponent<ZombieProjectiles>();
        // The split orb sits under a ProjectileSpread that is itself under the thrown orb.
        Projectile thrown = Orb("Thrown"), split = Orb("Split", new GameObject("Spread", typeof(ProjectileSpread)).transform);
        split.transform.parent.SetParent(thrown.transform);
        Set(thrower, "eid", stray);
        Set(thrower, "shootPos", stray.transform);
        Set(thrower, "currentProjectile", thrown.gameObject);
        var target = new EnemyTarget(stray.transform);
        // A separate spread that has its own target, which the mode must leave alone.
        Projectile spread = Orb("Spread Orb", new GameObject("Spread", typeof(ProjectileSpread)).transform);
        spread.GetComponentInParent<ProjectileSpread>().target = target;
        Select(true);

        thrower.ThrowProjectile();
        // After the throw, the thrown orb and its split child both take the stray's target, with
        // predictive homing off.
        Assert.All(new[] { thrown, split }, orb => Assert.True(orb.target == stray.target && orb.predictiveHomingMultiplier == 0f));
        // Aimed from the origin straight at the player at (0, 1, 10).
        Assert.Equal(new Vector3(0f, 1f, 10f).normalized, thrown.transform.forward);
        Frames(1);
        Assert.Same(target, spread.target);
        // One frame later the orb is non-kinematic, with speed and maxSpeed both 10.
        Assert.False(thrown.GetComponent<Rigidbody>().isKinematic);
        Assert.Equal((10f, 10f), (thrown.speed, thrown.maxSpeed));
        // Still present at 1.9 s and gone by 2.1 s, with a log line naming the stall.
        RunFor(1.9f);
        Assert.True(thrown);
        RunFor(0.2f);
        Assert.False(thrown);
        Assert.Contains(Log, line => line.StartsWith("Homing orb motion: removed launched orb stalled for 2 seconds; object=Thrown"));
    }

    [Fact]
    public void StrayAimsAHeldTargetAtThePlayersHeadOrTheEnemysBody()
    {
        new GameObject("Portals").AddComponent<ULTRAKILL.Portal.PortalManagerV2>();
        var thrower = Enemy(EnemyType.Stray, Vector3.zero, typeof(ZombieProjectiles)).GetComponent<ZombieProjectiles>();
        Set(thrower, "eid", Id(thrower));
        Set(thrower, "shootPos", thrower.transform);
        var player = new GameObject("Player");
        player.transform.position = new Vector3(0f, 0f, 10f);
        EnemyIdentifier foe = Enemy(EnemyType.Filth, new Vector3(10f, 0f, 0f));
        SetCheats(true);
        Select(true);

        // The player stands at (0, 0, 10) and is aimed at its head, (0, 1, 10). The enemy target
        // is aimed at its body position, (10, 0, 0).
        foreach ((ITarget target, Vector3 aim) in new (ITarget, Vector3)[] { (new Target(player), new Vector3(0f, 1f, 10f)),
            (foe.gameObject.AddComponent<UltraMiserySupportTarget>(), foe.transform.position) })
        {
            Projectile thrown = Orb("Thrown");
            Set(thrower, "currentProjectile", thrown.gameObject);
            Set(thrower, "targetHandle", new TargetHandle { target = target });
            thrower.ThrowProjectile();
            // Unity's Vector3 == compares approximately, so rounding in the aim passes.
            Assert.True(aim.normalized == thrown.transform.forward, $"aimed {thrown.transform.forward}");
        }
    }

    [Theory]
    [InlineData(EnemyType.Guttertank, null, true, true)]
    [InlineData(EnemyType.Guttertank, null, false, true)]
    [InlineData(EnemyType.Filth, "CentaurRocketLauncher (2)", true, true)]
    [InlineData(EnemyType.Gutterman, null, true, false)]
    public void ProtectedRocketsCannotBeFrozenOrRidden(EnemyType type, string launcher, bool origin, bool protectedRocket)
    {
        // PlayerRideStart is watched to see whether riding is allowed.
        Watch(typeof(Grenade), "PlayerRideStart");
        new GameObject("Player").AddComponent<NewMovement>();
        // Guttertank rockets are protected both by originEnemy and by parenting. A Filth under a
        // CentaurRocketLauncher-named parent is protected too. A Gutterman rocket is not.
        EnemyIdentifier owner = Enemy(type, Vector3.zero);
        if (launcher != null)
            owner.transform.SetParent(new GameObject(launcher).transform);
        var rocket = new GameObject("Rocket").AddComponent<Grenade>();
        // The rocket starts frozen; selecting the mode unfreezes protected rockets and leaves the
        // rest as they are.
        rocket.rocket = rocket.frozen = true;
        if (origin)
            rocket.originEnemy = owner;
        else
            rocket.transform.SetParent(owner.transform);
        Select(true);

        Assert.Equal(!protectedRocket, rocket.frozen);
        Assert.Equal(!protectedRocket, Runs(rocket, "PlayerRideStart"));
    }

    [Theory]
    [InlineData(EnemyType.Turret, true, true)]
    [InlineData(EnemyType.Ferryman, false, true)]
    [InlineData(EnemyType.Filth, true, false)]
    public void SentryAndFerrymanMinesCannotBeParried(EnemyType type, bool origin, bool blocked)
    {
        // Watches the mine's own Parry and the punch's projectile parry.
        Watch(typeof(Landmine), "Parry");
        Watch(typeof(Punch), "TryParryProjectile");
        // A Turret mine found through originEnemy and a Ferryman mine found through parenting are
        // blocked; a Filth mine is not.
        EnemyIdentifier owner = Enemy(type, Vector3.zero);
        var mine = new GameObject("Landmine").AddComponent<Landmine>();
        var zone = new GameObject("Parry Zone");
        Set(mine, "parryZone", zone);
        if (origin)
            mine.originEnemy = owner;
        else
            mine.transform.SetParent(owner.transform);
        Select(true);

        Assert.Equal(!blocked, Runs(mine, "Parry"));
        // On activation a blocked mine keeps its parry zone inactive.
        mine.Activate();
        Assert.Equal(!blocked, zone.activeSelf);
        // For a blocked mine the punch parry is skipped and returns false; otherwise it runs or
        // returns true.
        Assert.Equal(!blocked, Runs(new GameObject("Arm").AddComponent<Punch>(), "TryParryProjectile", mine.transform) || (bool)returned);
    }

    [Fact]
    public void AttackAndApproachRules()
    {
        // A start of -1 never times out. From 10, 12.9 has not timed out and 13 has, so the limit
        // is 3 s.
        Assert.False(ObstructedAttackRules.Timeout(-1f, 100f) || ObstructedAttackRules.Timeout(10f, 12.9f));
        Assert.True(ObstructedAttackRules.Timeout(10f, 13f));
        // Without the mode an enemy hunting the player still cannot attack through this rule.
        Assert.False(EnemyAwarenessRules.CanAttack(Hunting(EnemyType.Filth)));
        Select(true);
        Assert.True(EnemyAwarenessRules.CanAttack(Hunting(EnemyType.Filth)));
        // Each spoiler makes one enemy unable to attack: an invalid target, a disabled identifier
        // or death.
        foreach (Action<EnemyIdentifier> spoil in new Action<EnemyIdentifier>[] { e => e.target.isValid = false, e => e.enabled = false, e => e.dead = true })
        {
            EnemyIdentifier enemy = Hunting(EnemyType.Filth);
            spoil(enemy);
            // For such an enemy a false ground read stays false and a true one stays true, so
            // AttackGround turns a grounded value to true only for an enemy that can attack.
            Assert.False(EnemyAwarenessRules.CanAttack(enemy) || EnemyAwarenessRules.AttackGround(false, enemy));
            Assert.True(EnemyAwarenessRules.AttackGround(true, enemy));
        }
    }

    [Fact]
    public void ChandelierLabelAndMineOwnerRules()
    {
        // A label counts when it contains CHANDELIER; null, empty and unrelated labels do not.
        Assert.True(ChandelierRules.IsChandelierLabel("Big CHANDELIER (3)"));
        Assert.False(ChandelierRules.IsChandelierLabel(null) || ChandelierRules.IsChandelierLabel("") || ChandelierRules.IsChandelierLabel("Lamp"));
        // Blocked needs the first flag set and a Turret or Ferryman owner; the single-argument
        // null call is not blocked.
        Assert.True(EnemyMineRules.Blocked(true, EnemyType.Turret) && EnemyMineRules.Blocked(true, EnemyType.Ferryman));
        Assert.False(EnemyMineRules.Blocked(false, EnemyType.Turret) || EnemyMineRules.Blocked(true, EnemyType.Guttertank) || EnemyMineRules.Blocked(null));
    }
}
