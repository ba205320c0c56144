/*
 * Verifies the Harmony patches the plugin applies on load, and the log line it writes. Each tuple
 * names a target type and method, an optional parameter list that picks one overload, the patch
 * method name and whether it must be a prefix. The loop requires exactly one matching prefix or
 * postfix owned by the plugin's Harmony id. Three targets belong to the gib plugin and are looked
 * up by full type name at run time.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

public class LoadTests
{
    /// <summary>
    /// Harmony id whose patches are counted. Patches from other owners on the same methods are
    /// ignored.
    /// </summary>
    private const string Owner = "com.bradano.bloodvfxtweaks";

    [Fact]
    public void Awake_patches_every_target_and_logs()
    {
        Assert.Contains("[Info   :BloodVFXTweaks_Updated] BloodVFXTweaks_Updated 2.4.0 loaded!", Host.LoadLog);
        (Type type, string method, Type[] args, string patch, bool prefix)[] expected =
        {
            (typeof(StartOfRound), "Start", null, "OnRoundStart", false),
            (typeof(StartOfRound), "ShipLeave", null, "OnRoundStart", false),
            (typeof(PlayerControllerB), "KillPlayer", null, "SaveDeathInfo", true),
            (typeof(PlayerControllerB), "KillPlayer", null, "SprayOnKill", false),
            (typeof(PlayerControllerB), "DamagePlayer", null, "SplatterOnDamage", false),
            (typeof(PlayerControllerB), "DamagePlayer", null, "SprayOnDamage", false),
            (typeof(PlayerControllerB), "LateUpdate", null, "FixCam", false),
            (typeof(PlayerControllerB), "LateUpdate", null, "Tick", false),
            (typeof(PlayerControllerB), "LateUpdate", null, "TickKick", false),
            (typeof(PlayerControllerB), "Update", null, "UpdateSync", false),
            (typeof(ShotgunItem), "ShootGun", null, "OnShotgunFired", true),
            (typeof(RadMechAI), "SetExplosion", null, "OnMechExplosion", true),
            (typeof(JetpackItem), "ExplodeJetpackClientRpc", null, "OnJetpackExplosion", true),
            (typeof(DeadBodyInfo), "Start", null, "OnDeadBodyStart", false),
            (typeof(DeadBodyInfo), "Start", null, "OnBodySpawn", false),
            (typeof(DeadBodyInfo), "FixedUpdate", null, "OnBodyFixed", false),
            (typeof(DeadBodyInfo), "FixedUpdate", null, "EnableNativeWaterFloat", true),
            (typeof(QuicksandTrigger), "OnTriggerStay", null, "OnWaterTrigger", false),
            (typeof(DecalProjector), "OnEnable", null, "TuneDecal", false),
            (typeof(AudioSource), "PlayOneShot", new[] { typeof(AudioClip), typeof(float) }, "MuteGoreSoundOneShot", true),
            (typeof(AudioSource), "Play", Type.EmptyTypes, "MuteGoreSoundPlay", true),
            (AccessTools.TypeByName("Y4NGZCompany.Experience.BloodFX.BloodFXGibResolver"), "Resolve", null, "BlockGibs", true),
            (AccessTools.TypeByName("Y4NGZCompany.Experience.BloodFX.BloodFXGibPieces"), "Spawn", null, "KeepGibs", true),
            (AccessTools.TypeByName("Y4NGZCompany.Experience.BloodFX.BloodFXHeadBody"), "Start", null, "OnHeadStart", false),
        };
        foreach (var e in expected)
        {
            // A null args array lets AccessTools match by name alone. AudioSource needs explicit
            // parameter types, and Type.EmptyTypes selects the parameterless Play.
            var info = Harmony.GetPatchInfo(AccessTools.Method(e.type, e.method, e.args));
            // Filtering by both owner and patch name lets one target carry several patches, such
            // as the three LateUpdate postfixes, each counted on its own.
            var mine = (e.prefix ? info.Prefixes : info.Postfixes).Where(p => p.owner == Owner && p.PatchMethod.Name == e.patch);
            Assert.True(mine.Count() == 1, $"{e.type.Name}.{e.method} has {mine.Count()} {e.patch}");
        }
        // The plugin must own exactly one KillPlayer prefix, and it must run at Priority.First,
        // ahead of other prefixes on that method.
        var killPrefix = Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), "KillPlayer")).Prefixes.Single(p => p.owner == Owner);
        Assert.Equal(Priority.First, killPrefix.priority);
    }
}
