/*
 * Checks how the plugin steers a separate gib plugin. That plugin's config is reached through the
 * BepInEx chainloader by plugin id, and spawned gibs are found by the name of their root object.
 * Round start, reached here through ShipLeave, forces that config. Blast deaths keep their gibs
 * and head, and deaths that allow no gore skip gib resolution.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

public class GibTests
{
    private static ConfigFile GibConfig => Chainloader.PluginInfos["com.y4ngz.bloodfx"].Instance.Config;
    /// <summary>
    /// Finds a config entry by key alone, ignoring its section. Single throws if the key is missing
    /// or appears in two sections.
    /// </summary>
    private static ConfigEntryBase Entry(string key) => GibConfig.Single(e => e.Key.Key == key).Value;
    /// <summary>
    /// Returns null instead of throwing when no gib root exists, which the last test relies on.
    /// </summary>
    private static Transform Gibs() => GameObject.Find("Y4NGZCompany_BloodFXGibs")?.transform;

    [Fact]
    public void Round_start_rewrites_the_gib_plugins_config_to_blasts_only_and_saves_it()
    {
        StartOfRound round = Host.Level();
        // Non-default values plus a deleted file show that ShipLeave both overwrites the entries
        // and writes the file again.
        Entry("Gib Chance").BoxedValue = 5f;
        Entry("Gib Death Causes").BoxedValue = "Gravity";
        File.Delete(GibConfig.ConfigFilePath);
        round.ShipLeave();
        Assert.Equal("Blast", Entry("Gib Death Causes").BoxedValue);
        Assert.Equal(0f, Entry("Gib Partial Chance").BoxedValue);
        foreach (string key in new[] { "Death Chance", "Source Chance", "Gib Full Chance", "Gib Chance" }) Assert.Equal(100f, Entry(key).BoxedValue);
        foreach (string key in new[] { "Gib Full Velocity", "Gib Partial Velocity", "Gib Impact Velocity" }) Assert.Equal(0f, Entry(key).BoxedValue);
        string saved = File.ReadAllText(GibConfig.ConfigFilePath);
        Assert.Contains("Gib Death Causes = Blast", saved);
        Assert.Contains("Gib Chance = 100", saved);
    }

    [Fact]
    public void Blast_gibs_are_kept_and_the_head_can_not_be_grabbed_or_scanned()
    {
        StartOfRound round = Host.Level();
        round.allPlayerScripts[1].KillPlayer(Vector3.zero, true, CauseOfDeath.Blast);
        Engine.Step();
        // A Blast death must leave eight gib pieces under the root and exactly one head object.
        Assert.Equal(8, Gibs().childCount);
        var head = Object.FindObjectsOfType<GrabbableObject>().Single(g => g.GetType().Name == "BloodFXHeadBody");
        Assert.False(head.grabbable);
        Assert.False(head.grabbableToEnemies);
        Assert.Empty(head.GetComponentsInChildren<ScanNodeProperties>(true));
        // Every transform under the head, inactive ones included, must sit on layer 2.
        Assert.All(head.GetComponentsInChildren<Transform>(true), t => Assert.Equal(2, t.gameObject.layer));
        // After 25 s the pieces and the head must all still exist, so they are kept rather than
        // cleaned up.
        Engine.Run(25f);
        Assert.Equal(8, Gibs().childCount);
        Assert.True(head);
    }

    [Fact]
    public void The_resolver_is_skipped_for_a_death_that_allows_no_gore()
    {
        StartOfRound round = Host.Level();
        // Even with the gib plugin set to accept Gravity, a Gravity death produces no gib root and
        // no head.
        Entry("Gib Death Causes").BoxedValue = "Gravity";
        round.allPlayerScripts[1].KillPlayer(Vector3.zero, true, CauseOfDeath.Gravity);
        Engine.Step();
        Assert.Null(Gibs());
        Assert.DoesNotContain(Object.FindObjectsOfType<GrabbableObject>(), g => g.GetType().Name == "BloodFXHeadBody");
    }
}
