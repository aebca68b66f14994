/*
 * Registers the Jak survivor with the game when the mod loader starts the plug-in. Awake keeps the
 * plug-in's log source for the rest of the mod, creates a persistent JakAudio object, adds every
 * display string under its token, and hooks a JakContent provider into ContentManager's collection
 * event. No content is built here: the pack is made later, when the game raises
 * collectContentPackProviders and loads packs, so Awake has to run before that load. The tokens
 * are the keys that the definitions look up through Language, as the example host does for skill
 * names and the subtitle.
 */
using BepInEx;
using BepInEx.Logging;
using R2API;
using RoR2.ContentManagement;
using UnityEngine;

namespace JakSurvivor;

/// <summary>
/// A hard dependency by default, so the loader refuses to start this plug-in unless R2API, which
/// supplies LanguageAPI, is already loaded.
/// </summary>
[BepInDependency(R2API.R2API.PluginGUID)]
[BepInPlugin(Guid, "Jak Survivor", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>The same identifier as JakContent.identifier.</summary>
    public const string Guid = "com.ror2crossover.jaksurvivor";
    internal static ManualLogSource Log { get; private set; }

    private void Awake()
    {
        // Log stays null until Awake runs, so any use of Plugin.Log before the loader starts the
        // plug-in finds null.
        Log = Logger;
        // JakAudio.LoadClips makes the mixer only when an instance exists, so the component is
        // added here, before the content loads, on an object that lives for the whole run.
        GameObject audio = new GameObject("JakAudio");
        // DontDestroyOnLoad keeps the audio object, and with it the JakAudio component, alive
        // across scene loads.
        DontDestroyOnLoad(audio);
        audio.AddComponent<JakAudio>();
        AddTokens();
        // Each time the event is raised, a new JakContent is handed to the add callback.
        ContentManager.collectContentPackProviders += add => add(new JakContent());
        Log.LogInfo("Jak survivor registered as a content pack provider.");
    }

    /// <summary>
    /// The percentages, counts and durations in these strings are display text only. Changing a
    /// skill's numbers elsewhere does not update them, so they must be edited by hand to match.
    /// </summary>
    private static void AddTokens()
    {
        LanguageAPI.Add("JAK_NAME", "Jak");
        LanguageAPI.Add("JAK_SUBTITLE", "Eco Warrior");
        LanguageAPI.Add("JAK_DESCRIPTION", "Jak fights with his Morph Gun and, for a while, as Dark Jak.\n\n< ! > Hold jump to jump higher, and jump again in the air.\n\n< ! > Dodge Roll into a jump for a long roll leap.\n\n< ! > Dark Jak swaps your primary, secondary and special for Dark Claws, Dark Bomb and Dark Blast.");
        LanguageAPI.Add("JAK_OUTRO", "..and so he left, with Daxter still on his shoulder.");
        LanguageAPI.Add("JAK_FAILURE", "..and so he vanished, a hero with no world left to save.");
        LanguageAPI.Add("JAK_PASSIVE_DESCRIPTION", "The longer you hold jump, the higher you jump. Jump again in the air for a <style=cIsUtility>double jump</style>. A jump just after walking off a ledge still counts as a ground jump.");
        LanguageAPI.Add("JAK_BLASTER_NAME", "Blaster");
        LanguageAPI.Add("JAK_BLASTER_DESCRIPTION", "Fire a bullet from the Morph Gun for <style=cIsDamage>240% damage</style>.");
        LanguageAPI.Add("JAK_ARCWIELDER_NAME", "Arc Wielder");
        LanguageAPI.Add("JAK_ARCWIELDER_DESCRIPTION", "Hold to lock an arc of lightning onto an enemy in front of you, pulsing <style=cIsDamage>160% damage</style> that chains on to further enemies, each taking <style=cIsDamage>75%</style> of the one before.");
        LanguageAPI.Add("JAK_SCATTER_NAME", "Scatter Gun");
        LanguageAPI.Add("JAK_SCATTER_DESCRIPTION", "Fire a fan of nine pellets. Each enemy in the fan is hit once for <style=cIsDamage>667% damage</style>, or <style=cIsDamage>1000%</style> up close. Holds 2 charges.");
        LanguageAPI.Add("JAK_WAVECONCUSSOR_NAME", "Wave Concussor");
        LanguageAPI.Add("JAK_WAVECONCUSSOR_DESCRIPTION", "Hold to charge, release to send out a growing wave that <style=cIsDamage>damages</style> every enemy it reaches. Longer charges hit harder. Holds 2 charges.");
        LanguageAPI.Add("JAK_SPIN_NAME", "Spin Kick");
        LanguageAPI.Add("JAK_SPIN_DESCRIPTION", "Spin, <style=cIsDamage>striking</style> enemies around you and hopping in the air. With a gun out, fire a volley along the spin.");
        LanguageAPI.Add("JAK_ROLL_NAME", "Dodge Roll");
        LanguageAPI.Add("JAK_ROLL_DESCRIPTION", "<style=cIsUtility>Roll</style> in the direction you are moving. Jump late in the roll to turn it into a long <style=cIsUtility>roll leap</style>.");
        LanguageAPI.Add("JAK_BOARD_NAME", "Jet-Board");
        LanguageAPI.Add("JAK_BOARD_DESCRIPTION", "Ride the Jet-Board at <style=cIsUtility>sprint speed</style> for up to 4 seconds, following the ground, with board jumps. After the first second, press a skill to dismount. The cooldown starts when the ride ends.");
        LanguageAPI.Add("JAK_DARK_NAME", "Dark Jak");
        LanguageAPI.Add("JAK_DARK_DESCRIPTION", "Transform into <style=cIsDamage>Dark Jak</style> for <style=cIsUtility>10 seconds</style>, replacing your primary, secondary and special with Dark Claws, Dark Bomb and Dark Blast.");
        LanguageAPI.Add("JAK_CLAW_NAME", "Dark Claws");
        LanguageAPI.Add("JAK_CLAW_DESCRIPTION", "Slash with dark claws in a three-hit combo; the third hit is a <style=cIsDamage>finisher</style> that knocks enemies back harder.");
        LanguageAPI.Add("JAK_BOMB_NAME", "Dark Bomb");
        LanguageAPI.Add("JAK_BOMB_DESCRIPTION", "Leap and slam down, exploding on landing for <style=cIsDamage>800% damage</style> to enemies within 14m and <style=cIsDamage>stunning</style> them. Shares charges with your secondary.");
        LanguageAPI.Add("JAK_DARKBLAST_NAME", "Dark Blast");
        LanguageAPI.Add("JAK_DARKBLAST_DESCRIPTION", "Hold to charge, release to throw a dark blast that hugs the floor and grows as it travels, hitting each enemy once for <style=cIsDamage>800% damage</style>.");
    }
}
