// The host's part and no more: loads the plug-in as the mod loader does, runs the game's
// content load, shows the select screen, spawns Jak and enemies on flat ground, presses the
// skills and ticks the world. What happens is printed by the plug-in and the stand-ins.
// Arguments name the scenarios to run (e.g. `Blaster ArcWielder`); none runs them all.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using JakSurvivor;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Button = RoR2.InputBankTest.Button;

static class Program
{
    /// <summary>
    /// Names compare case-insensitively, so `blaster` on the command line finds Blaster. The gun
    /// entries share Fire. A null primary keeps the body prefab's own primary. Scatter presses
    /// Skill2 with whatever secondary the prefab starts with, and places its enemies 4 m out
    /// instead of 12.
    /// </summary>
    static readonly Dictionary<string, Action> Scenarios = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase)
    {
        ["Select"] = Select,
        ["Face"] = Face,
        ["Jump"] = Jump,
        ["Blaster"] = () => Fire(null, Button.Skill1, hold: 0.6f),
        ["ArcWielder"] = () => Fire(JakContent.ArcWielder, Button.Skill1, hold: 1.5f, second: true),
        ["Scatter"] = () => Fire(null, Button.Skill2, hold: 0.05f, near: 4f, second: true),
        ["WaveConcussor"] = WaveConcussor,
        ["Spin"] = Spin,
        ["Roll"] = Roll,
        ["JetBoard"] = JetBoard,
        ["DarkJak"] = DarkJak,
        ["Death"] = Death,
        ["Network"] = Network,
    };

    /// <summary>
    /// The flat ground that every body stands on. It is never destroyed, so it outlives all
    /// scenarios.
    /// </summary>
    static GameObject ground;
    /// <summary>
    /// Holds Graphics.drawMeshCount as Health last read it, so each Health report counts only the
    /// meshes drawn since the report before it. Because it starts at zero, the first report counts
    /// everything drawn since start-up.
    /// </summary>
    static int drawn;
    /// <summary>
    /// Holds the x position of the last Jak. Each SpawnJak adds 200, so the first Jak stands at x
    /// 200 and the next at 400, which keeps every scenario far from the spots of earlier ones.
    /// </summary>
    static float stageX;

    /// <summary>
    /// Boot, plug-in load and content load must run in this order. Plugin.Awake subscribes the
    /// content pack provider that ContentManager.LoadContent then collects, so loading content
    /// first would leave the Jak pack out and PrintContent's Single would throw. Exit code 1 means
    /// an unknown scenario name, 2 means the player loop recorded exceptions, and 0 means neither.
    /// </summary>
    static int Main(string[] args)
    {
        RoR2Application.Boot();
        // The mod loader finds the class marked as a plug-in in the plug-in's assembly.
        BepInEx.Bootstrap.Chainloader.LoadPlugins(typeof(JakContent).Assembly);
        ContentManager.LoadContent();
        PrintContent();
        ground = StandIn.CreateGround(Vector3.zero, 5000f);
        StandIn.CreateCameraRig(null);
        foreach (var name in args.Length > 0 ? args : Scenarios.Keys.ToArray())
        {
            // An unknown name ends the run at once with exit code 1. Any scenarios named before it
            // have already run, and the exception report and PlayerLoop.Reset are skipped.
            if (!Scenarios.TryGetValue(name, out var scenario))
            {
                System.Console.WriteLine("Unknown scenario " + name + "; known: " + string.Join(", ", Scenarios.Keys));
                return 1;
            }
            System.Console.WriteLine();
            System.Console.WriteLine("=== " + name + " ===");
            scenario();
        }
        System.Console.WriteLine();
        System.Console.WriteLine("Exceptions in the player loop: " + PlayerLoop.Exceptions.Count);
        foreach (var e in PlayerLoop.Exceptions) System.Console.WriteLine("  " + e);
        // The game quits: every object is destroyed, which closes the plug-in's audio device.
        PlayerLoop.Reset();
        // The count is read after Reset, so the exit code covers whatever the list holds once the
        // teardown has run.
        return PlayerLoop.Exceptions.Count == 0 ? 0 : 2;
    }

    static void PrintContent()
    {
        // Single throws unless exactly one loaded pack carries this identifier, the same string as
        // Plugin.Guid. A missing or doubled registration therefore fails here, before any scenario
        // runs.
        var pack = ContentManager.allLoadedContentPacks.Single(p => p.identifier == "com.ror2crossover.jaksurvivor");
        System.Console.WriteLine($"Registered: {pack.bodyPrefabs.Length} body, {pack.masterPrefabs.Length} master, " +
            $"{pack.survivorDefs.Length} survivor, {pack.buffDefs.Length} buff, {pack.skillDefs.Length} skill defs in " +
            $"{pack.skillFamilies.Length} families, {pack.effectDefs.Length} effects, {pack.projectilePrefabs.Length} projectile, " +
            $"{pack.entityStateTypes.Length} entity states");
        foreach (var family in pack.skillFamilies)
            System.Console.WriteLine("  " + family.name + ": " + string.Join(", ", family.variants.Select(v =>
                Language.GetString(v.skillDef.skillNameToken) + " (" + v.skillDef.GetType().Name + ")")));
        System.Console.WriteLine("  " + Language.GetString(JakContent.Survivor.displayNameToken) + ", " +
            Language.GetString("JAK_SUBTITLE") + ": " + Language.GetString(JakContent.Survivor.descriptionToken));
        // The item display rules come from the CharacterModel under the select-screen display
        // prefab. Each key asset gets one line listing every rule's type and the child it attaches
        // to.
        foreach (var group in JakContent.Survivor.displayPrefab.GetComponentInChildren<CharacterModel>().itemDisplayRuleSet.keyAssetRuleGroups)
            System.Console.WriteLine("  item display " + group.keyAsset.name + ": " +
                string.Join(", ", group.displayRuleGroup.rules.Select(r => r.ruleType + " on " + r.childName)));
    }

    // ---- stage helpers ----

    static CharacterBody SpawnJak(SkillDef primary = null, SkillDef secondary = null, SkillDef utility = null)
    {
        stageX += 200f;
        var jak = StandIn.SpawnBody(JakContent.BodyPrefab, new Vector3(stageX, 0f, 0f), TeamIndex.Player);
        if (primary) jak.skillLocator.primary.SetBaseSkill(primary);
        if (secondary) jak.skillLocator.secondary.SetBaseSkill(secondary);
        if (utility) jak.skillLocator.utility.SetBaseSkill(utility);
        Camera.main.transform.position = jak.transform.position + new Vector3(0f, 3f, -6f);
        PlayerLoop.Run(0.3f);
        return jak;
    }

    /// <summary>
    /// The enemy is placed relative to Jak's feet in world axes: forward along +z and side along
    /// +x. SpawnEnemy(jak, 12f) therefore stands 12 m ahead on z, level with Jak's feet.
    /// </summary>
    static CharacterBody SpawnEnemy(CharacterBody jak, float forward, float side = 0f)
        => StandIn.SpawnBody(StandIn.EnemyBodyPrefab, jak.footPosition + new Vector3(side, 0f, forward), TeamIndex.Monster);

    /// <summary>
    /// Sets the aim once, from the aim origin to the target's core. Nothing re-aims later, so a
    /// target that moves is no longer aimed at.
    /// </summary>
    static void Aim(CharacterBody jak, CharacterBody target) =>
        jak.inputBank.aimDirection = (target.corePosition - jak.inputBank.aimOrigin).normalized;

    /// <summary>
    /// Gives the type name of the current state in the body's machine with this custom name (Body
    /// or Weapon here), or none when that machine holds no state.
    /// </summary>
    static string State(CharacterBody body, string machine) =>
        EntityStateMachine.FindByCustomName(body.gameObject, machine).state?.GetType().Name ?? "none";

    // What the model's animator plays on its body and override layers, and the clip the face follows.
    static string Pose(CharacterBody jak)
    {
        var model = jak.modelLocator.modelTransform;
        var animator = model.GetComponent<Animator>();
        // Gives the first clip playing on the named layer, or - when the layer plays nothing.
        string Clip(string layer) => animator.GetCurrentAnimatorClipInfo(animator.GetLayerIndex(layer)).Select(c => c.clip.name).FirstOrDefault() ?? "-";
        return $"body layer {Clip("Body")}, gesture {Clip("Gesture, Override")}, full body {Clip("FullBody, Override")}, face follows {model.GetComponent<JakFace>().CurrentClip}";
    }

    static void Hold(CharacterBody jak, Button button, float seconds)
    {
        jak.inputBank.Hold(button);
        PlayerLoop.Run(seconds);
        jak.inputBank.Release(button);
    }

    /// <summary>
    /// bodies[0] must be Jak. The mesh count, weapon mode and Daxter's place all come from its
    /// model, and every distance is measured from its feet, so it reports 0 m for itself. The tint
    /// note is added only for the other bodies, and only when a JakColorEffect sits anywhere under
    /// their model.
    /// </summary>
    static void Health(params CharacterBody[] bodies)
    {
        var model = bodies[0].modelLocator.modelTransform;
        System.Console.WriteLine($"  {Graphics.drawMeshCount - drawn} meshes drawn; weapon shown {model.GetComponent<JakVisuals>().WeaponMode}, " +
            $"Daxter on {(model.GetComponent<JakDaxter>().OnBoard ? "board" : "shoulder")}");
        drawn = Graphics.drawMeshCount;
        foreach (var body in bodies)
            System.Console.WriteLine($"  {body.name} at {Vector3.Distance(body.footPosition, bodies[0].footPosition):0.#} m: health {body.healthComponent.health:0.#}/{body.maxHealth:0.#}" +
                (body != bodies[0] && body.modelLocator.modelTransform.GetComponentInChildren<JakColorEffect>() ? ", model tinted by Jak's lightning" : ""));
    }

    /// <summary>
    /// Null and already-destroyed bodies are skipped, which is what lets Fire pass its absent
    /// second enemy. Unity defers Destroy, so one tick runs here before the next scenario spawns
    /// anything.
    /// </summary>
    static void Clear(params CharacterBody[] bodies)
    {
        foreach (var body in bodies) if (body) UnityEngine.Object.Destroy(body.gameObject);
        PlayerLoop.Tick();
    }

    // ---- scenarios ----

    static void Select()
    {
        var slot = StandIn.ShowSurvivor(JakContent.Survivor, new Vector3(-500f, 0f, 0f));
        string last = null;
        for (int frame = 0; frame < 60 * 6; frame++)
        {
            PlayerLoop.Tick();
            var display = slot.displayInstance ? slot.displayInstance.GetComponentInChildren<Animator>() : null;
            if (!display) continue;
            // When the layer plays nothing, FirstOrDefault gives a default AnimatorClipInfo whose
            // clip is null, and that prints as none.
            var clip = display.GetCurrentAnimatorClipInfo(0).FirstOrDefault().clip;
            string now = clip ? clip.name : "none";
            var light = slot.displayInstance.GetComponentInChildren<Light>();
            now += light && light.intensity > 0f ? ", with the dark light" : "";
            if (now != last) System.Console.WriteLine($"  {Time.time:0.00}s display plays {now}");
            last = now;
        }
        UnityEngine.Object.Destroy(slot.gameObject);
        PlayerLoop.Tick();
    }

    /// <summary>
    /// Runs twelve rounds of 30 ticks. Each round prints the face clip and frame, the first four
    /// blend shape weights of the first face renderer, and the left lid both now and at its most
    /// closed during the round; a peak above 0.95 counts as a blink. The jump tapped after the
    /// fourth round means rounds five to twelve show the face through a jump.
    /// </summary>
    static void Face()
    {
        var jak = SpawnJak();
        var face = jak.modelLocator.modelTransform.GetComponent<JakFace>();
        var mesh = face.renderers[0];
        for (int i = 0; i < 12; i++)
        {
            float lid = 0f;
            for (int frame = 0; frame < 30; frame++) { PlayerLoop.Tick(); lid = Mathf.Max(lid, face.Left.Lid); }
            System.Console.WriteLine($"  {face.CurrentClip} frame {face.CurrentFrame:0.0}: weights " +
                string.Join(" ", Enumerable.Range(0, 4).Select(s => mesh.GetBlendShapeWeight(s).ToString("0.0"))) +
                $", eye lid {face.Left.Lid:0.00} (most closed {lid:0.00}{(lid > 0.95f ? ", blinked" : "")})");
            if (i == 3) jak.inputBank.Tap(Button.Jump);
        }
        Clear(jak);
    }

    /// <summary>
    /// Each hold length runs 1.5 s of fixed steps, one tick each. From the first step at or past
    /// the hold time, the button is released, and again on every later step. top keeps the highest
    /// foot height reached above the start.
    /// </summary>
    static void Jump()
    {
        var jak = SpawnJak();
        foreach (var held in new[] { 0.02f, 0.15f, 0.5f })
        {
            float start = jak.footPosition.y, top = start;
            jak.inputBank.Hold(Button.Jump);
            for (float t = 0f; t < 1.5f; t += Time.fixedDeltaTime)
            {
                if (t >= held) jak.inputBank.Release(Button.Jump);
                PlayerLoop.Tick();
                top = Mathf.Max(top, jak.footPosition.y);
            }
            System.Console.WriteLine($"  jump held {held:0.00}s: height {top - start:0.00} m, grounded again {jak.characterMotor.isGrounded}; {Pose(jak)}");
        }
        // Tests the double jump with a tap, then 0.3 s into the rise a second press held for 0.2
        // s, then 60 ticks to catch the peak. first is the height at the second press, and best is
        // the highest point above the floor.
        float floor = jak.footPosition.y;
        jak.inputBank.Tap(Button.Jump);
        PlayerLoop.Run(0.3f);
        float first = jak.footPosition.y - floor;
        jak.inputBank.Hold(Button.Jump);
        PlayerLoop.Run(0.2f);
        jak.inputBank.Release(Button.Jump);
        float best = 0f;
        for (int i = 0; i < 60; i++) { PlayerLoop.Tick(); best = Mathf.Max(best, jak.footPosition.y - floor); }
        System.Console.WriteLine($"  double jump: {first:0.00} m after the first jump, top {best:0.00} m, jumps used {jak.characterMotor.jumpCount}");
        PlayerLoop.Run(1.5f);
        Clear(jak);
    }

    /// <summary>
    /// near sets the first enemy's distance ahead, 12 m by default. With second set, another enemy
    /// stands 2 m further out and 2.5 m to the side. Only the first enemy is aimed at. The state
    /// and pose print while the button is still held, then 1 s runs after release before health is
    /// read.
    /// </summary>
    static void Fire(SkillDef primary, Button button, float hold, float near = 12f, bool second = false)
    {
        var jak = SpawnJak(primary);
        var enemy = SpawnEnemy(jak, near);
        var other = second ? SpawnEnemy(jak, near + 2f, 2.5f) : null;
        Aim(jak, enemy);
        jak.inputBank.Hold(button);
        // Time is counted in fixedDeltaTime steps with one tick each, so hold sets how many ticks
        // the button stays down.
        for (float t = 0f; t < hold; t += Time.fixedDeltaTime)
        {
            PlayerLoop.Tick();
        }
        System.Console.WriteLine($"  while held: body {State(jak, "Body")}, weapon {State(jak, "Weapon")}; {Pose(jak)}");
        jak.inputBank.Release(button);
        PlayerLoop.Run(1f);
        Health(second ? new[] { jak, enemy, other } : new[] { jak, enemy });
        Clear(jak, enemy, other);
    }

    /// <summary>
    /// The near enemy stands 5 m ahead and is aimed at. The hidden one stands 6 m behind Jak, with
    /// a wall placed 3 m behind Jak between them, so the health lines show what the wave did to an
    /// enemy behind both the aim and cover. The state prints 1 s into the charge and again 0.2 s
    /// after release.
    /// </summary>
    static void WaveConcussor()
    {
        var jak = SpawnJak(secondary: JakContent.WaveConcussor);
        var near = SpawnEnemy(jak, 5f);
        var hidden = SpawnEnemy(jak, -6f);
        var wall = StandIn.CreateWall(jak.footPosition + new Vector3(0f, 1.5f, -3f), new Vector3(6f, 3f, 0.5f));
        Aim(jak, near);
        jak.inputBank.Hold(Button.Skill2);
        PlayerLoop.Run(1f);
        System.Console.WriteLine($"  charging: weapon {State(jak, "Weapon")}; {Pose(jak)}");
        jak.inputBank.Release(Button.Skill2);
        PlayerLoop.Run(0.2f);
        System.Console.WriteLine($"  released: weapon {State(jak, "Weapon")}");
        PlayerLoop.Run(2f);
        Health(jak, near, hidden);
        // The wall is not a body, so it is destroyed on its own before Clear.
        UnityEngine.Object.Destroy(wall);
        Clear(jak, near, hidden);
    }

    /// <summary>
    /// Spin goes on the secondary, with an enemy 1.5 m ahead, and the Skill1 hold presses the
    /// primary while the spin runs. The air spin's hop is measured from the foot height at the
    /// press, which comes 0.25 s after a jump, over 40 ticks.
    /// </summary>
    static void Spin()
    {
        var jak = SpawnJak(secondary: JakContent.Spin);
        var enemy = SpawnEnemy(jak, 1.5f);
        jak.inputBank.Tap(Button.Skill2);
        PlayerLoop.Tick(); PlayerLoop.Tick();
        System.Console.WriteLine($"  ground spin: body {State(jak, "Body")}");
        jak.inputBank.Hold(Button.Skill1);
        PlayerLoop.Run(1.5f);
        jak.inputBank.Release(Button.Skill1);
        System.Console.WriteLine($"  after: body {State(jak, "Body")}");
        Health(jak, enemy);
        // The spin's cooldown runs out before the air spin.
        PlayerLoop.Run(2f);
        jak.inputBank.Tap(Button.Jump);
        PlayerLoop.Run(0.25f);
        float before = jak.footPosition.y;
        jak.inputBank.Tap(Button.Skill2);
        float top = before;
        for (int i = 0; i < 40; i++) { PlayerLoop.Tick(); top = Mathf.Max(top, jak.footPosition.y); }
        System.Console.WriteLine($"  air spin: hop {top - before:0.00} m, body {State(jak, "Body")}");
        PlayerLoop.Run(2f);
        System.Console.WriteLine($"  landed: body {State(jak, "Body")}");
        Clear(jak, enemy);
    }

    /// <summary>
    /// Jak keeps moving forward while Skill3, the prefab's default utility here, is tapped. Every
    /// fifth of the 30 ticks prints the body state and the speed on the ground plane; y is dropped
    /// so the jump at tick 12 adds nothing. Move input is cleared only after 1.5 s more.
    /// </summary>
    static void Roll()
    {
        var jak = SpawnJak();
        jak.inputBank.moveVector = Vector3.forward;
        jak.inputBank.Tap(Button.Skill3);
        for (int i = 0; i < 30; i++)
        {
            PlayerLoop.Tick();
            if (i % 5 == 0) System.Console.WriteLine($"  {State(jak, "Body")} speed {new Vector3(jak.characterMotor.velocity.x, 0f, jak.characterMotor.velocity.z).magnitude:0.0}");
            if (i == 12) jak.inputBank.Tap(Button.Jump);
        }
        PlayerLoop.Run(1.5f);
        jak.inputBank.moveVector = Vector3.zero;
        System.Console.WriteLine($"  after: body {State(jak, "Body")}");
        Clear(jak);
    }

    /// <summary>
    /// The board goes on the utility slot. The ride runs 1 s, then a board jump is measured over 60
    /// ticks, then Skill3 is tapped again to get off. The cooldown prints both while riding and
    /// after getting off, so the two values can be compared.
    /// </summary>
    static void JetBoard()
    {
        var jak = SpawnJak(utility: JakContent.JetBoard);
        jak.inputBank.moveVector = Vector3.forward;
        jak.inputBank.Tap(Button.Skill3);
        PlayerLoop.Run(1f);
        System.Console.WriteLine($"  mounted: body {State(jak, "Body")}, sprinting {jak.isSprinting}, speed {jak.characterMotor.velocity.magnitude:0.0}, cooldown {jak.skillLocator.utility.cooldownRemaining:0.0}");
        Health(jak);
        float floor = jak.footPosition.y, top = floor;
        jak.inputBank.Tap(Button.Jump);
        for (int i = 0; i < 60; i++) { PlayerLoop.Tick(); top = Mathf.Max(top, jak.footPosition.y); }
        System.Console.WriteLine($"  board jump: {top - floor:0.00} m");
        jak.inputBank.Tap(Button.Skill3);
        PlayerLoop.Run(1f);
        jak.inputBank.moveVector = Vector3.zero;
        System.Console.WriteLine($"  dismounted: body {State(jak, "Body")}, cooldown {jak.skillLocator.utility.cooldownRemaining:0.0}");
        Clear(jak);
    }

    /// <summary>
    /// Skill4 transforms Jak, and while dark the same buttons press the swapped skills, so the
    /// later Skill4 hold charges the replaced special. Run time after the tap adds up to 1.5 + 3 ×
    /// 0.8 + 0.3 + 2.2 + 0.8 + 2 + 6 = 15.2 s before the last line, past the 10 seconds the
    /// description gives the form.
    /// </summary>
    static void DarkJak()
    {
        var jak = SpawnJak();
        var enemy = SpawnEnemy(jak, 2f);
        var far = SpawnEnemy(jak, 9f, 1f);
        Aim(jak, enemy);
        jak.inputBank.Tap(Button.Skill4);
        PlayerLoop.Run(1.5f);
        var skills = jak.skillLocator;
        System.Console.WriteLine($"  dark: buff {jak.HasBuff(JakContent.DarkBuff)}, skills {skills.primary.skillDef.skillName}/{skills.secondary.skillDef.skillName}/{skills.special.skillDef.skillName}");
        // Three taps 0.8 s apart walk the claw combo, with each pose read 0.2 s after its tap.
        for (int step = 0; step < 3; step++)
        {
            jak.inputBank.Tap(Button.Skill1);
            PlayerLoop.Run(0.2f);
            System.Console.WriteLine($"  claw step {step + 1}: {Pose(jak)}");
            PlayerLoop.Run(0.6f);
        }
        Health(jak, enemy, far);
        jak.inputBank.Tap(Button.Skill2);
        PlayerLoop.Run(0.3f);
        System.Console.WriteLine($"  bomb: {Pose(jak)}");
        PlayerLoop.Run(2.2f);
        System.Console.WriteLine($"  bomb: secondary stock {skills.secondary.stock}");
        Health(jak, enemy, far);
        var target = SpawnEnemy(jak, 12f);
        Aim(jak, target);
        jak.inputBank.Hold(Button.Skill4);
        PlayerLoop.Run(0.8f);
        jak.inputBank.Release(Button.Skill4);
        PlayerLoop.Run(2f);
        Health(jak, target);
        PlayerLoop.Run(6f);
        System.Console.WriteLine($"  after the buff: buff {jak.HasBuff(JakContent.DarkBuff)}, skills {skills.primary.skillDef.skillName}/{skills.secondary.skillDef.skillName}/{skills.special.skillDef.skillName}");
        Clear(jak, enemy, far, target);
    }

    /// <summary>
    /// Jak rides the board for 0.5 s, then takes 1,000,000 damage at his core with no attacker set.
    /// The following lines show what the Body machine holds after a death while riding.
    /// </summary>
    static void Death()
    {
        var jak = SpawnJak(utility: JakContent.JetBoard);
        jak.inputBank.Tap(Button.Skill3);
        PlayerLoop.Run(0.5f);
        jak.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f, position = jak.corePosition });
        PlayerLoop.Run(0.5f);
        System.Console.WriteLine($"  alive {jak.healthComponent.alive}, body {State(jak, "Body")}");
        PlayerLoop.Run(2f);
        Clear(jak);
    }

    /// <summary>
    /// Both Jaks have their own Body machine, and the second only plays the peer that receives the
    /// state. The live state is written out, then a fresh instance of its type is made with its
    /// parameterless constructor, given the second body's machine as outer, read from those bytes
    /// and written again. Matching bytes mean the state's write and read agree.
    /// </summary>
    static void Network()
    {
        var jak = SpawnJak(secondary: JakContent.Spin);
        var remote = SpawnJak(secondary: JakContent.Spin);
        jak.inputBank.Tap(Button.Skill2);
        PlayerLoop.Run(0.2f);
        var state = State(jak, "Body");
        var writer = new NetworkWriter();
        machineOf(jak).state.OnSerialize(writer);
        // The remote peer's machine makes the state, reads it, then enters it.
        var copy = (EntityState)Activator.CreateInstance(machineOf(jak).state.GetType());
        copy.outer = machineOf(remote);
        copy.OnDeserialize(new NetworkReader(writer.ToArray()));
        var again = new NetworkWriter();
        copy.OnSerialize(again);
        System.Console.WriteLine($"  {state} written in {writer.ToArray().Length} bytes; read back at age {copy.fixedAge:0.000} s " +
            $"(written at {machineOf(jak).state.fixedAge:0.000} s), writes {(again.ToArray().SequenceEqual(writer.ToArray()) ? "the same" : "different")} bytes");
        Clear(jak, remote);
    }

    /// <summary>
    /// Does the same lookup as State but returns the Body machine itself, for Network, which needs
    /// the state object rather than its name.
    /// </summary>
    static EntityStateMachine machineOf(CharacterBody body) => EntityStateMachine.FindByCustomName(body.gameObject, "Body");
}
