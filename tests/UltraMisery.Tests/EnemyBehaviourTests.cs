/*
 * Tests each enemy change the mode makes. Each test builds enemies with Script or Enemy, turns the
 * mode on with Select, steps frames, and checks fields, animator values and the order of watched
 * calls. Watch installs Record as a postfix on named methods, appending to the shared Calls list.
 * Harmony's __runOriginal shows whether a prefix skipped the body, and since postfixes run on
 * return, a method called inside another is listed before it. NativeSpeed replaces the game's
 * speed result and SeeSpeed observes the speed modifier; both are used as prefixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ULTRAKILL.Enemy;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using Xunit;

namespace UltraMisery.Tests;

/// <summary>Each enemy's changed behaviour while the mode is on, run through the started plug-in.</summary>
public sealed class EnemyBehaviourTests : PluginTest
{
    /// <summary>The watched methods in call order, "skipped" where the plug-in skipped the body.</summary>
    private static readonly List<string> Calls = new List<string>();

    /// <summary>
    /// xUnit creates a new instance for every test, so clearing the static list here gives each
    /// test an empty one.
    /// </summary>
    public EnemyBehaviourTests(PluginFixture fixture) : base(fixture) => Calls.Clear();

    /// <summary>
    /// Harmony passes the patched method as __originalMethod, and passes false in __runOriginal
    /// when a prefix skipped the body.
    /// </summary>
    private static void Record(MethodBase __originalMethod, bool __runOriginal) =>
        Calls.Add(__originalMethod.Name + (__runOriginal ? "" : " skipped"));

    private void Watch(Type type, params string[] methods)
    {
        foreach (string method in methods)
            Spy(AccessTools.Method(type, method), postfix: nameof(Record));
    }

    /// <summary>Stands in for the game's own GetSpeed result: speed 10, acceleration 8.</summary>
    private static bool NativeSpeed(ref EnemyMovementData __result)
    {
        __result = new EnemyMovementData { speed = 10f, acceleration = 8f };
        // Returning false skips the game's body; the tests then expect the result the plug-in
        // hands back to carry acceleration 200 in place of this 8.
        return false;
    }

    /// <summary>Sees the speed modifier inside the call; a Dodge then fails.</summary>
    private static void SeeSpeed(EnemyIdentifier ___eid, MethodBase __originalMethod)
    {
        // Invariant formatting keeps a decimal point, so the expected text is "0.5" under any
        // system culture.
        Calls.Add(FormattableString.Invariant($"{___eid.totalSpeedModifier}"));
        // Throwing here checks that the modifier is put back to 1 even when the call fails.
        if (__originalMethod.Name == "Dodge")
            throw new InvalidOperationException("dodge failed");
    }

    /// <summary>The enemy's script with the references the game's Awake would give it; a walker stands on the ground.</summary>
    private static T Script<T>(EnemyType type, Vector3 position, params Type[] more) where T : Component
    {
        // T and an Animator are always added; the extra types add parts such as a Rigidbody or
        // NavMeshAgent.
        EnemyIdentifier eid = Enemy(type, position, new[] { typeof(T), typeof(Animator) }.Concat(more).ToArray());
        T script = eid.GetComponent<T>();
        // A field is set only if T declares it and the component exists, so scripts lacking, say,
        // an nma field are left untouched.
        foreach ((string field, Type component) in new[] { ("eid", typeof(EnemyIdentifier)), ("anim", typeof(Animator)),
            ("mach", typeof(Enemy)), ("rb", typeof(Rigidbody)), ("nma", typeof(NavMeshAgent)) })
            if (AccessTools.Field(typeof(T), field) != null && eid.GetComponent(component))
                Set(script, field, eid.GetComponent(component));
        // An enemy with an agent gets a grounded GroundCheckEnemy as its Enemy component's gc;
        // this step expects an Enemy component to be present.
        if (eid.GetComponent<NavMeshAgent>())
            (eid.GetComponent<Enemy>().gc = eid.gameObject.AddComponent<GroundCheckEnemy>()).onGround = true;
        return script;
    }

    private static EnemyTarget TargetOn(EnemyIdentifier enemy) => new EnemyTarget(enemy) { isEnemy = true, isValid = true };

    /// <summary>The living player as a target; with AI combat off the mode clears enemy targets every frame.</summary>
    private static EnemyTarget PlayerTarget()
    {
        // The sentry test later sets this instance's dead flag to make the target die.
        NewMovement.Instance = new GameObject("Player").AddComponent<NewMovement>();
        return EnemyTarget.TrackPlayer();
    }

    [Fact]
    public void GabrielStartsInPhaseTwoAndSkipsTheJuggle()
    {
        Select(true);
        var gabriel = Script<GabrielBase>(EnemyType.Gabriel, Vector3.zero, typeof(GabrielVoice));
        var voice = gabriel.GetComponent<GabrielVoice>();
        gabriel.attackCooldown = 3f;
        gabriel.onSecondPhaseStart = new UnityEvent<string>();
        int phaseEvents = 0;
        gabriel.onSecondPhaseStart.AddListener(_ => phaseEvents++);
        Watch(typeof(GabrielVoice), "Taunt", "PhaseChange");
        Watch(typeof(GabrielBase), "EnrageNow", "JuggleStart");
        // One frame after selection, Gabriel and his voice must both be in phase two, with attack
        // cooldown 0 and a burst of 1.
        Frames();
        Assert.Equal((true, true, 0f, 1), (gabriel.secondPhase, voice.secondPhase, gabriel.attackCooldown, gabriel.burstLength));

        // UpdateCooldowns from 2 must drop straight to 0, clear readyTaunt and reset the voice's
        // priority from 3 to 0.
        gabriel.attackCooldown = 2f;
        gabriel.readyTaunt = true;
        Set(voice, "priority", 3);
        Call(gabriel, "UpdateCooldowns");
        Assert.Equal((0f, false, 0), (gabriel.attackCooldown, gabriel.readyTaunt, Get<int>(voice, "priority")));

        // JuggleStart's body is skipped, yet juggled and inAction still end up false, and
        // onSecondPhaseStart has fired exactly once.
        gabriel.juggled = gabriel.inAction = true;
        gabriel.JuggleStart();
        Assert.Equal(new[] { "Taunt", "PhaseChange", "EnrageNow", "JuggleStart skipped" }, Calls);
        Assert.Equal((1, false, false), (phaseEvents, gabriel.juggled, gabriel.inAction));
    }

    /// <summary>
    /// Difficulty 5 gives a burst of 5; difficulty 0 is raised to the minimum of 1.
    /// </summary>
    [Theory]
    [InlineData(5, 5)]
    [InlineData(0, 1)]
    public void GabrielBurstLengthIsTheDifficultyAndAtLeastOne(int difficulty, int burst)
    {
        Select(true);
        var gabriel = Script<GabrielBase>(EnemyType.Gabriel, Vector3.zero);
        gabriel.secondPhase = true;
        gabriel.difficulty = difficulty;
        gabriel.JuggleStart();
        Assert.Equal(burst, gabriel.burstLength);
    }

    [Fact]
    public void GeryonIsInPhaseTwoFromStartAndNeverOverheats()
    {
        Select(true);
        // The reference enrage effect carries an EnrageEffect, which the aura checked below must
        // also carry, activated.
        var references = new GameObject("References").AddComponent<DefaultReferenceManager>();
        DefaultReferenceManager.Instance = references;
        references.enrageEffect = new GameObject("Enrage Effect");
        references.enrageEffect.AddComponent<EnrageEffect>();
        var geryon = Script<Geryon>(EnemyType.Filth, new Vector3(5, 0, 0), typeof(BossHealthBar));
        var eid = geryon.GetComponent<EnemyIdentifier>();
        eid.health = 100f;
        geryon.GetComponent<BossHealthBar>().secondaryBar = true;
        geryon.onPhaseChange = new UnityEvent<string>();
        int phaseChanges = 0;
        geryon.onPhaseChange.AddListener(_ => phaseChanges++);
        Frames();

        // After one frame Geryon is never at max heat and has no secondary bar. It is already in
        // phase two with animator speed 1.25, and wears an aura scaled 10 and parented to it.
        var aura = Get<GameObject>(geryon, "currentEnrageEffect");
        Assert.Equal((false, false, true, 1.25f), ((bool)Call(geryon, "IsInMaxHeat"), geryon.GetComponent<BossHealthBar>().secondaryBar,
            Get<bool>(geryon, "secondPhase"), geryon.GetComponent<Animator>().speed));
        Assert.Equal(("UltraMisery Geryon Permanent Enrage", 10f, true, geryon.transform), (aura.name, aura.transform.localScale.x,
            aura.GetComponent<EnrageEffect>().activated, aura.transform.parent));

        // Of 100 health, 50 fires no phase change, while 49 fires onPhaseChange exactly once.
        eid.health = 50f;
        Frames(2);
        Assert.Equal(0, phaseChanges);
        eid.health = 49f;
        Frames(3);
        Assert.Equal(1, phaseChanges);
    }

    [Fact]
    public void HideousMassStartsInItsFinalPhase()
    {
        Select(true);
        var scout = Script<Mass>(EnemyType.HideousMass, Vector3.zero);
        // The scout is in battle mode; the idle mass is not.
        Set(scout, "battleMode", true);
        var idle = Script<Mass>(EnemyType.HideousMass, new Vector3(10, 0, 0));
        Watch(typeof(Mass), "ToScout", "ChooseAction");
        Frames();
        // One frame in, exactly one ToScout has run and the idle mass's animator has Crazy set.
        Assert.Equal(new[] { "ToScout" }, Calls);
        Assert.True(idle.GetComponent<Animator>().GetBool("Crazy"));

        // ChooseAction is skipped for the scout while inAction, and for the idle mass until
        // crazyMode is true, after which it runs.
        Set(scout, "inAction", true);
        scout.ChooseAction();
        idle.ChooseAction();
        idle.crazyMode = true;
        idle.ChooseAction();
        Assert.Equal(new[] { "ToScout", "ChooseAction skipped", "ChooseAction skipped", "ChooseAction" }, Calls);
    }

    [Fact]
    public void InsurrectionistIsKnockedDownOnlyWhenDeadAndNeverKnockedBack()
    {
        Select(true);
        var sisyphus = Script<Sisyphus>(EnemyType.Sisyphus, Vector3.zero);
        var filth = Enemy(EnemyType.Filth, new Vector3(5, 0, 0));
        Watch(typeof(Sisyphus), "Knockdown");
        Watch(typeof(Enemy), "KnockBack");
        // Knockdown is skipped while Sisyphus lives and runs once its Enemy health is 0; KnockBack
        // is skipped for Sisyphus but runs for a Filth.
        Call(sisyphus, "Knockdown");
        sisyphus.GetComponent<Enemy>().health = 0f;
        Call(sisyphus, "Knockdown");
        sisyphus.GetComponent<Enemy>().KnockBack(Vector3.up);
        filth.GetComponent<Enemy>().KnockBack(Vector3.up);
        Assert.Equal(new[] { "Knockdown skipped", "Knockdown", "KnockBack skipped", "KnockBack" }, Calls);
    }

    [Fact]
    public void SwordsmachineIsNeverDownedRecoversFastAndCancelsAThrowAtNothing()
    {
        Select(true);
        var machine = Script<SwordsMachine>(EnemyType.Swordsmachine, Vector3.zero);
        var anim = machine.GetComponent<Animator>();
        Watch(typeof(SwordsMachine), "Knockdown", "Down", "SetSpeed", "KnockdownEnd", "DamageStop", "CoolSword", "StopAction", "HeatSwordThrow");
        // Knockdown and Down are skipped outright.
        machine.Knockdown();
        Call(machine, "Down");
        // During a phase change, SetSpeed sets the recovery multiplier to 30 and the animator
        // speed to 25.
        Set(machine, "inPhaseChange", true);
        machine.SetSpeed();
        Assert.Equal((30f, 25f), (anim.GetFloat("RecoverySpeedMultiplier"), anim.speed));

        Set(machine, "inPhaseChange", false);
        // KnockdownEnd must raise the multiplier from 1 back to 30.
        anim.SetFloat("RecoverySpeedMultiplier", 1f);
        Call(machine, "KnockdownEnd");
        Assert.Equal(30f, anim.GetFloat("RecoverySpeedMultiplier"));

        // With no target set, the throw is cancelled. DamageStop, CoolSword and StopAction are
        // listed after KnockdownEnd and before "HeatSwordThrow skipped", so they ran inside this
        // call, which also sets AnimationCancel.
        Call(machine, "HeatSwordThrow");
        Assert.Equal(new[] { "Knockdown skipped", "Down skipped", "SetSpeed", "SetSpeed", "KnockdownEnd",
            "DamageStop", "CoolSword", "StopAction", "HeatSwordThrow skipped" }, Calls);
        Assert.True(anim.GetBool("AnimationCancel"));
    }

    [Fact]
    public void MinotaurAcceleratesHardAndNeverGlides()
    {
        Select(true);
        var minotaur = Script<Minotaur>(EnemyType.Minotaur, Vector3.zero, typeof(Rigidbody), typeof(NavMeshAgent));
        // With the game's result stubbed at acceleration 8, the returned data must carry 200.
        Spy(AccessTools.Method(typeof(Minotaur), "GetSpeed"), prefix: nameof(NativeSpeed));
        Assert.Equal(200f, ((EnemyMovementData)Call(minotaur, "GetSpeed")).acceleration);

        var rb = minotaur.GetComponent<Rigidbody>();
        var nma = minotaur.GetComponent<NavMeshAgent>();
        Set(minotaur, "moveForward", true);
        Set(minotaur, "moveBreakSpeed", 2f);
        Set(minotaur, "moveSpeed", 5f);
        // One frame with moveForward set zeroes moveSpeed and the horizontal velocity but keeps
        // the falling y of -2.
        rb.velocity = new Vector3(3, -2, 4);
        Frames();
        Assert.Equal((0f, new Vector3(0, -2, 0)), (Get<float>(minotaur, "moveSpeed"), rb.velocity));

        Set(minotaur, "moveForward", false);
        // Each of these stops must zero the rigidbody's horizontal velocity and the agent's whole
        // velocity.
        foreach (string stop in new[] { "StopMoving", "StopAction", "HammerSwingStop", "RamBonk" })
        {
            rb.velocity = new Vector3(3, -2, 4);
            nma.velocity = Vector3.one;
            Call(minotaur, stop);
            Assert.Equal((new Vector3(0, -2, 0), Vector3.zero), (rb.velocity, nma.velocity));
        }
    }

    [Fact]
    public void StreetcleanerKeepsChasingOnTheAgentsVelocity()
    {
        Select(true);
        var cleaner = Script<Streetcleaner>(EnemyType.Streetcleaner, Vector3.zero, typeof(Rigidbody), typeof(NavMeshAgent));
        Spy(AccessTools.Method(typeof(Streetcleaner), "GetSpeed"), prefix: nameof(NativeSpeed));
        Assert.Equal(200f, ((EnemyMovementData)Call(cleaner, "GetSpeed")).acceleration);

        // With a kinematic body and a stopped agent chasing the player, two frames later the agent
        // runs again along +x at its full speed.
        cleaner.GetComponent<Rigidbody>().isKinematic = true;
        var nma = cleaner.GetComponent<NavMeshAgent>();
        cleaner.eid.target = PlayerTarget();
        nma.stoppingDistance = 1f;
        nma.isStopped = true;
        nma.SetDestination(new Vector3(10, 0, 0));
        Frames(2);
        Assert.False(nma.isStopped);
        Assert.Equal(new Vector3(nma.speed, 0, 0), nma.velocity);

        // A destination 1.04 along x must leave the agent's velocity at zero.
        nma.SetDestination(new Vector3(1.04f, 0, 0));
        Frames();
        Assert.Equal(Vector3.zero, nma.velocity);
        Assert.Equal(Vector3.up, cleaner.VisionSourcePosition);
    }

    [Fact]
    public void GuttermanTurnsFasterOnlyWhileTheModeIsOn()
    {
        Select(true);
        var agent = Script<Gutterman>(EnemyType.Gutterman, Vector3.zero, typeof(NavMeshAgent)).GetComponent<NavMeshAgent>();
        Frames(2);
        // Angular speed is 180 while the mode is on, 120 a frame after it goes off, and 180 again
        // once it returns.
        Assert.Equal(180f, agent.angularSpeed);
        Select(false);
        Frames();
        Assert.Equal(120f, agent.angularSpeed);
        Select(true);
        Frames(3);
        Assert.Equal(180f, agent.angularSpeed);
        // Disabling the component restores 120 at once, with no frame in between.
        agent.GetComponent<UltraMiseryGuttermanTurnRate>().enabled = false;
        Assert.Equal(120f, agent.angularSpeed);
    }

    [Fact]
    public void DronesMoveAtHalfSpeedAndDropStaleTargets()
    {
        Select(true);
        var drone = Script<Drone>(EnemyType.Drone, Vector3.zero);
        var eid = drone.GetComponent<EnemyIdentifier>();
        foreach (string method in new[] { "FixedUpdate", "Dodge" })
            Spy(AccessTools.Method(typeof(Drone), method), prefix: nameof(SeeSpeed));
        // Outside the calls the modifier reads 1, while SeeSpeed sees 0.5 inside FixedUpdate and
        // Dodge; the failed Dodge still leaves 1 behind.
        Frames();
        Assert.Equal(1f, eid.totalSpeedModifier);
        // Call invokes by reflection, so Dodge's exception arrives wrapped in a
        // TargetInvocationException.
        Assert.IsType<InvalidOperationException>(Assert.Throws<TargetInvocationException>(() => Call(drone, "Dodge", Vector3.right)).InnerException);
        Assert.Equal(new[] { "0.5", "0.5" }, Calls);
        Assert.Equal(1f, eid.totalSpeedModifier);

        var foe = Enemy(EnemyType.Filth, new Vector3(5, 0, 0));
        eid.target = TargetOn(foe);
        // Cache fills both target fields; Dropped is true only when both are cleared.
        void Cache()
        {
            Set(drone, "droneTargetHandle", new TargetHandle { target = new Body(foe) });
            Set(drone, "lastDimensionalTarget", Vector3.one);
        }
        bool Dropped() => Get<TargetHandle>(drone, "droneTargetHandle") == null && Get<Vector3>(drone, "lastDimensionalTarget") == Vector3.zero;

        // A live cached foe survives a frame, while a dead one is dropped by the next frame.
        Cache();
        Frames();
        Assert.False(Dropped());
        foe.dead = true;
        Frames();
        Assert.True(Dropped());

        // An inactive foe is dropped by SightCheck, and switching eid.target to another enemy is
        // dropped by Shoot.
        foe.dead = false;
        Cache();
        foe.gameObject.SetActive(false);
        Call(drone, "SightCheck");
        Assert.True(Dropped());

        foe.gameObject.SetActive(true);
        Cache();
        eid.target = TargetOn(Enemy(EnemyType.Filth, new Vector3(-5, 0, 0)));
        Call(drone, "Shoot");
        Assert.True(Dropped());
    }

    [Fact]
    public void VirtueIsEnragedOnceOnStartAndOnEnable()
    {
        Select(true);
        var virtue = Script<Drone>(EnemyType.Virtue, Vector3.zero);
        var crashing = Script<Drone>(EnemyType.Virtue, new Vector3(5, 0, 0));
        // The crashing virtue must not be enraged.
        crashing.crashing = true;
        Watch(typeof(Drone), "Enrage");
        Spy(AccessTools.Method(typeof(EnemyIdentifier), "UpdateBuffs", Type.EmptyTypes), postfix: nameof(Record));
        Frames(2);
        // Enrage runs once, followed by the argument-less UpdateBuffs overload.
        Assert.Equal(new[] { "Enrage", "UpdateBuffs" }, Calls);
        Assert.False(crashing.isEnraged);

        // A pending Enrage invoke is cancelled on re-enable, and an already enraged virtue is not
        // enraged again, so the count stays 2.
        virtue.Invoke("Enrage", 5f);
        virtue.gameObject.SetActive(false);
        virtue.gameObject.SetActive(true);
        Assert.False(virtue.IsInvoking("Enrage"));
        Assert.Equal(2, Calls.Count);
        // Once isEnraged is cleared, re-enabling enrages it again.
        virtue.isEnraged = false;
        virtue.gameObject.SetActive(false);
        virtue.gameObject.SetActive(true);
        Assert.Equal(new[] { "Enrage", "UpdateBuffs", "Enrage", "UpdateBuffs" }, Calls);
    }

    [Fact]
    public void PanopticonMustDieAndItsPrisonCannotBreakOut()
    {
        Select(true);
        var prison = Script<FleshPrison>(EnemyType.FleshPanopticon, Vector3.zero);
        prison.altVersion = true;
        // onFirstHeal would activate an object named Sisyphus; the mode must swap in an event that
        // activates nothing.
        var breakout = prison.onFirstHeal = new UltrakillEvent { toActivateObjects = new[] { new GameObject("Sisyphus") } };
        var wave = new GameObject("Wave").AddComponent<ActivateNextWaveHP>();
        wave.target = prison.GetComponent<EnemyIdentifier>();
        // The wave's Update is skipped while its target lives and runs once the target is dead.
        Watch(typeof(ActivateNextWaveHP), "Update");
        Frames();
        Assert.True(prison.onFirstHeal != breakout && prison.onFirstHeal.toActivateObjects == null);
        Assert.Contains("Disabled Flesh Panopticon's early Sisyphus breakout; full defeat is required.", Log);
        Assert.Equal(new[] { "Update skipped" }, Calls);
        wave.target.dead = true;
        Frames();
        Assert.Equal("Update", Calls.Last());
    }

    [Fact]
    public void CerberiInAWaveWakeTogether()
    {
        Select(true);
        var wave = new GameObject("Wave").AddComponent<ActivateNextWave>();
        // Members sit under the wave, carry a StatueBoss, are excluded from kills and start active
        // or inactive.
        EnemyIdentifier Member(EnemyType type, bool active)
        {
            EnemyIdentifier eid = Enemy(type, Vector3.zero, typeof(StatueBoss));
            eid.transform.SetParent(wave.transform);
            eid.dontCountAsKills = true;
            eid.gameObject.SetActive(active);
            return eid;
        }
        var first = Member(EnemyType.Cerberus, true);
        var second = Member(EnemyType.Cerberus, false);
        var other = Member(EnemyType.Filth, false);
        Watch(typeof(ActivateNextWave), "CountEnemies");
        // After three frames the second Cerberus is active and both Cerberi count as kills again,
        // while the Filth stays inactive; CountEnemies runs once.
        Frames(3);
        Assert.Equal((true, false, false, false), (second.gameObject.activeSelf, first.dontCountAsKills, second.dontCountAsKills, other.gameObject.activeSelf));
        Assert.Equal(new[] { "CountEnemies" }, Calls);
    }

    [Fact]
    public void MirrorReaperAlternatesFasterBarrages()
    {
        Select(true);
        var reaper = Script<MirrorReaper>(EnemyType.MirrorReaper, Vector3.zero);
        var eid = reaper.GetComponent<EnemyIdentifier>();
        var anim = reaper.GetComponent<Animator>();
        // From barrage speed 1 and cooldown 4, the first pick runs a barrage instead, doubling the
        // speed to 2, setting the cooldown to 2 and counting one attack.
        anim.SetFloat("ProjectileBarrageSpeed", 1f);
        Set(reaper, "cooldown", 4f);
        eid.target = TargetOn(Enemy(EnemyType.Filth, new Vector3(5, 0, 0)));
        Watch(typeof(MirrorReaper), "PickRangedAttack", "ProjectileBarrage");
        Call(reaper, "PickRangedAttack");
        Assert.Equal((2f, 2f, 1f), (anim.GetFloat("ProjectileBarrageSpeed"), Get<float>(reaper, "cooldown"), Get<float>(reaper, "attacksSinceModeChange")));

        // Turns alternate, so the second pick runs natively. A pick with no target also runs
        // natively without using a turn, since the fourth pick still gets a barrage and doubles
        // the speed to 4.
        Call(reaper, "PickRangedAttack");
        EnemyTarget target = eid.target;
        eid.target = null;
        Call(reaper, "PickRangedAttack");
        eid.target = target;
        Call(reaper, "PickRangedAttack");
        Assert.Equal(new[] { "ProjectileBarrage", "PickRangedAttack skipped", "PickRangedAttack", "PickRangedAttack",
            "ProjectileBarrage", "PickRangedAttack skipped" }, Calls);
        Assert.Equal(4f, anim.GetFloat("ProjectileBarrageSpeed"));
    }

    [Fact]
    public void ReaperBarrageTurnsAlternatePerReaper()
    {
        var first = new GameObject("Reaper").AddComponent<MirrorReaper>();
        var second = new GameObject("Reaper").AddComponent<MirrorReaper>();
        // Each reaper keeps its own turn: the first yields true, false, true, and a second starts
        // at true.
        Assert.Equal(new[] { true, false, true, true }, new[] { first, first, first, second }.Select(ReaperBarrageRules.TakeBarrage));
    }

    [Fact]
    public void MaliciousFaceIsEnragedAtStartAndStaysSo()
    {
        Select(true);
        var calm = Script<MaliciousFace>(EnemyType.MaliciousFace, Vector3.zero);
        var raging = Script<MaliciousFace>(EnemyType.MaliciousFace, new Vector3(5, 0, 0));
        // One face starts calm and one already enraged.
        raging.isEnraged = true;
        Watch(typeof(MaliciousFace), "Enrage", "UnEnrage");
        Frames();
        // Both carry the native and direct enrage flags. Enrage is recorded once in all, and
        // UnEnrage is skipped for both, so both stay enraged.
        Assert.All(new[] { calm, raging }.Select(face => face.GetComponent<UltraMiseryForcedEnrage>())
            .SelectMany(flags => new[] { flags.NativeEnrageApplied, flags.DirectEnrageApplied }), Assert.True);
        raging.UnEnrage();
        calm.UnEnrage();
        Assert.Equal(new[] { "Enrage", "UnEnrage skipped", "UnEnrage skipped" }, Calls);
        Assert.True(calm.isEnraged && raging.isEnraged);
    }

    [Fact]
    public void SentryKeepsFiringAtALivingTargetOnly()
    {
        Select(true);
        var sentry = Script<Turret>(EnemyType.Turret, Vector3.zero);
        sentry.GetComponent<EnemyIdentifier>().target = PlayerTarget();
        Watch(typeof(Turret), "Interrupt", "CancelAim", "Shoot", "PreReAim", "ReAim", "StartWindup");
        // Interrupt is skipped, so Shoot leaves the sentry in action and aiming, and PreReAim
        // follows between 0.2 and 0.3 s.
        sentry.Interrupt();
        sentry.Shoot();
        Assert.True(Get<bool>(sentry, "inAction") && sentry.GetComponent<Animator>().GetBool("Aiming"));
        RunFor(0.2f);
        Assert.Equal(new[] { "Interrupt skipped", "Shoot" }, Calls);
        RunFor(0.1f);
        Assert.Equal("PreReAim", Calls.Last());

        // Once the player is dead, every aim step calls CancelAim and skips its own body, and no
        // PreReAim stays scheduled.
        NewMovement.Instance.dead = true;
        Calls.Clear();
        foreach (string aim in new[] { "Shoot", "PreReAim", "ReAim", "StartWindup" })
            Call(sentry, aim);
        Assert.Equal(new[] { "CancelAim", "Shoot skipped", "CancelAim", "PreReAim skipped",
            "CancelAim", "ReAim skipped", "CancelAim", "StartWindup skipped" }, Calls);
        Assert.False(sentry.IsInvoking("PreReAim"));
    }

    [Fact]
    public void HuskAndMannequinAttacksCannotStall()
    {
        Select(true);
        var thrower = Script<ZombieProjectiles>(EnemyType.Stray, Vector3.zero);
        // A swinging thrower, a melee attacker in action at animator speed 0.5, and a mannequin in
        // a melee action.
        thrower.swinging = true;
        var slowMelee = Script<ZombieMelee>(EnemyType.Filth, new Vector3(5, 0, 0));
        Set(slowMelee, "inAction", true);
        slowMelee.GetComponent<Animator>().speed = 0.5f;
        var mannequin = Script<Mannequin>(EnemyType.Mannequin, new Vector3(-5, 0, 0));
        mannequin.inAction = true;
        mannequin.mostRecentAction = "Melee Attack";
        Watch(typeof(ZombieProjectiles), "CancelAttack");
        Watch(typeof(ZombieMelee), "CancelAttack");
        Watch(typeof(Mannequin), "CancelActions");

        // Nothing is cancelled by 7 s; by 8.1 s one CancelAttack and the mannequin's CancelActions
        // have run, and a log line names the action.
        RunFor(7f);
        Assert.Empty(Calls);
        RunFor(1.1f);
        Assert.Equal(new[] { "CancelAttack", "CancelActions" }, Calls);
        Assert.Contains(Log, line => line.StartsWith("Recovered stalled Mannequin") && line.Contains("action=Melee Attack"));
        // The third call comes between 15.9 and 16.1 s in total, which matches the half-speed
        // melee attack whose age grows at half the rate.
        thrower.swinging = false;
        mannequin.inAction = false;
        RunFor(7.8f);
        Assert.Equal(2, Calls.Count);
        RunFor(0.2f);
        Assert.Equal(3, Calls.Count);
    }

    [Fact]
    public void AttackAgeCountsAnimatorTime()
    {
        Select(true);
        var anim = new GameObject("Husk").AddComponent<Animator>();
        Frames(); // one frame's deltaTime per call
        // Calls Expired on the same animator until it reports true or the limit is reached, and
        // returns the number of calls.
        int Tries(float speed, int limit)
        {
            anim.speed = speed;
            int count = 1;
            while (count < limit && !AttackRecoveryRules.Expired(anim, true, anim))
                count++;
            return count;
        }
        // At speed 0.5 about 16 s of frames are needed, 8 s of animator time; at speed 0 the age
        // never grows, so all 3000 tries are used.
        Assert.InRange(Tries(0.5f, 5000) * Time.deltaTime, 15.9f, 16.1f);
        Assert.Equal(3000, Tries(0f, 3000));
        Tries(1f, 400);
        // A call with false resets the age, so afterwards 200 calls at speed 1 do not expire it.
        AttackRecoveryRules.Expired(anim, false, anim);
        Assert.Equal(200, Tries(1f, 200));
    }

    /// <summary>
    /// Arguments are age, stall time, finished, in transition, supported, and the expected result.
    /// Age 8 with 3 s stalled recovers even unfinished, and a finished attack needs no stall. Age
    /// 7.9 or a 2.9 s stall is too little, and a transition or an unsupported state blocks
    /// recovery.
    /// </summary>
    [Theory]
    [InlineData(8f, 3f, false, false, true, true)]
    [InlineData(8f, 0f, true, false, true, true)]
    [InlineData(7.9f, 5f, true, false, true, false)]
    [InlineData(8f, 2.9f, false, false, true, false)]
    [InlineData(9f, 5f, true, true, true, false)]
    [InlineData(9f, 5f, true, false, false, false)]
    public void MannequinRecoversOnlyAnOldFinishedOrFrozenAttack(float age, float stalled, bool finished, bool transition, bool supported, bool recovers) =>
        Assert.Equal(recovers, MannequinRecoveryRules.ShouldRecover(age, stalled, finished, transition, supported));

    /// <summary>An enemy as the drone's cached target.</summary>
    private sealed class Body(EnemyIdentifier eid) : ITarget
    {
        public EnemyIdentifier EID => eid;
        public GameObject GameObject => eid.gameObject;
        public Transform Transform => eid.transform;
        /// <summary>
        /// Only EID, GameObject and Transform come from the enemy; the other members return fixed
        /// values.
        /// </summary>
        public int Id => 0;
        public TargetType Type => TargetType.Enemy;
        public Rigidbody Rigidbody => null;
        public Vector3 Position => default;
        public Vector3 HeadPosition => default;
        public void UpdateCachedTransformData() { }
        public void SetData(ref TargetData data) { }
    }
}
