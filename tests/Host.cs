// The host's part for the tests: the plug-in is loaded once, as the example loads it, and each
// test spawns its own bodies on flat ground far from the others.
using System.Collections.Generic;
using System.Linq;
using JakSurvivor;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using Xunit;
using Button = RoR2.InputBankTest.Button;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Static state is shared by every test, which is why parallel test runs are turned off.
/// </summary>
static class Host
{
    static bool loaded;
    /// <summary>
    /// Each new Jak is placed 200 units further along x than the last.
    /// </summary>
    static float stageX;
    /// <summary>
    /// Bodies from the current test; the next Host.Jak destroys them.
    /// </summary>
    public static readonly List<CharacterBody> Spawned = new List<CharacterBody>();

    public static ContentPack Load()
    {
        // Boot, plug-in load and content load run only on the first call; later calls only look up
        // the pack.
        if (!loaded)
        {
            loaded = true;
            RoR2Application.Boot();
            BepInEx.Bootstrap.Chainloader.LoadPlugins(typeof(JakContent).Assembly);
            ContentManager.LoadContent();
            StandIn.CreateGround(Vector3.zero, 20000f);
            StandIn.CreateCameraRig(null);
        }
        // Throws unless exactly one loaded pack has the plug-in's identifier.
        return ContentManager.allLoadedContentPacks.Single(p => p.identifier == "com.ror2crossover.jaksurvivor");
    }

    public static CharacterBody Jak(SkillDef primary = null, SkillDef secondary = null, SkillDef utility = null)
    {
        Load();
        // Unity defers Destroy to the end of the frame, so one tick runs before the next body
        // spawns, and exceptions left from the last test are cleared.
        foreach (var body in Spawned) if (body) Object.Destroy(body.gameObject);
        Spawned.Clear();
        PlayerLoop.Tick();
        PlayerLoop.Exceptions.Clear();
        stageX += 200f;
        var jak = StandIn.SpawnBody(JakContent.BodyPrefab, new Vector3(stageX, 0f, 0f), TeamIndex.Player);
        Spawned.Add(jak);
        jak.baseCrit = 0f; // no crit rolls, so the damage a test reads is the same every run
        jak.RecalculateStats();
        // Skill overrides are applied after spawning, and a null argument keeps the body's
        // default.
        if (primary) jak.skillLocator.primary.SetBaseSkill(primary);
        if (secondary) jak.skillLocator.secondary.SetBaseSkill(secondary);
        if (utility) jak.skillLocator.utility.SetBaseSkill(utility);
        // Audio placement reads the main camera, so the camera is moved to sit 3 above and 6
        // behind each new Jak.
        Camera.main.transform.position = jak.transform.position + new Vector3(0f, 3f, -6f);
        // 0.3 s lets the body settle before the caller acts.
        PlayerLoop.Run(0.3f);
        return jak;
    }

    public static CharacterBody Enemy(CharacterBody jak, float forward, float side = 0f)
    {
        // Offsets are from Jak's feet, forward along +z and side along +x; the monster team makes
        // the enemy hostile to Jak.
        var enemy = StandIn.SpawnBody(StandIn.EnemyBodyPrefab, jak.footPosition + new Vector3(side, 0f, forward), TeamIndex.Monster);
        Spawned.Add(enemy);
        return enemy;
    }

    public static void Aim(CharacterBody jak, CharacterBody target) =>
        jak.inputBank.aimDirection = (target.corePosition - jak.inputBank.aimOrigin).normalized;

    /// <summary>
    /// Presses the button, runs the given seconds, then releases it.
    /// </summary>
    public static void Hold(CharacterBody jak, Button button, float seconds)
    {
        jak.inputBank.Hold(button);
        PlayerLoop.Run(seconds);
        jak.inputBank.Release(button);
    }

    public static EntityStates.EntityState State(CharacterBody body, string machine) =>
        EntityStateMachine.FindByCustomName(body.gameObject, machine).state;

    /// <summary>
    /// Damage taken so far: max health minus current health.
    /// </summary>
    public static float Lost(CharacterBody body) => body.maxHealth - body.healthComponent.health;
}
