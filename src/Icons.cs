/*
 * Hands out the survivor's sprites through properties that each cache one Sprite in a field of
 * their own. Every read goes through Load, which asks JakAssets.Get for the named sprite only when
 * the cached field tests false, so repeated reads reuse one reference.
 */
using UnityEngine;

namespace JakSurvivor;

/// <summary>
/// The survivor's sprites. Each loads from the bundle on first use, which JakContent makes only
/// after JakAssets.EndLoad; one destroyed with its bundle is loaded again.
/// </summary>
static class Icons
{
    private static Sprite portrait, darkBuff, blaster, scatter, arcWielder, waveConcussor, roll, board, dark, claws, bomb, darkBlast, spin, passive;
    public static Sprite Portrait => Load(ref portrait, "texJakPortrait");
    public static Sprite DarkBuff => Load(ref darkBuff, "texJakDarkBuffIcon");
    public static Sprite Blaster => Load(ref blaster, "texJakBlasterIcon");
    public static Sprite Scatter => Load(ref scatter, "texJakScatterIcon");
    public static Sprite ArcWielder => Load(ref arcWielder, "texJakArcWielderIcon");
    public static Sprite WaveConcussor => Load(ref waveConcussor, "texJakWaveConcussorIcon");
    public static Sprite Roll => Load(ref roll, "texJakRollIcon");
    public static Sprite Board => Load(ref board, "texJakBoardIcon");
    public static Sprite Dark => Load(ref dark, "texJakDarkIcon");
    public static Sprite Claws => Load(ref claws, "texJakClawsIcon");
    public static Sprite Bomb => Load(ref bomb, "texJakBombIcon");
    public static Sprite DarkBlast => Load(ref darkBlast, "texJakDarkBlastIcon");
    public static Sprite Spin => Load(ref spin, "texJakSpinIcon");
    public static Sprite Passive => Load(ref passive, "texJakPassiveIcon");

    /// <summary>
    /// Unity's bool test on a Sprite is false both for null and for a destroyed object, and that is
    /// what triggers the reload. If Get returns null, the next read simply asks again.
    /// </summary>
    private static Sprite Load(ref Sprite sprite, string name) { if (!sprite) sprite = JakAssets.Get<Sprite>(name); return sprite; }
}
