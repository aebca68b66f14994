/*
 * Checks that the content load registers exactly the body, master, survivor and buff exposed by
 * JakContent, together with the expected counts of skill defs, family variants, effects,
 * projectiles and entity states, and the localized name.
 */
using System.Linq;
using JakSurvivor;
using Xunit;

public class LoadTests
{
    [Fact]
    public void ContentLoadRegistersWhatJakContentBuilds()
    {
        var pack = Host.Load();
        Assert.Equal(new[] { JakContent.BodyPrefab }, pack.bodyPrefabs.ToArray());
        Assert.Equal(new[] { JakContent.MasterPrefab }, pack.masterPrefabs.ToArray());
        Assert.Equal(new[] { JakContent.Survivor }, pack.survivorDefs.ToArray());
        Assert.Equal(new[] { JakContent.DarkBuff }, pack.buffDefs.ToArray());
        Assert.Equal(11, pack.skillDefs.Length);
        Assert.Equal(new[] { 2, 3, 2, 1 }, pack.skillFamilies.Select(f => f.variants.Length));
        Assert.Equal(19, pack.effectDefs.Length);
        Assert.Single(pack.projectilePrefabs);
        Assert.Equal(16, pack.entityStateTypes.Length);
        Assert.Equal("Jak", RoR2.Language.GetString("JAK_NAME"));
    }
}
