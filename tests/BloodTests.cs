/*
 * Drives a hosted level through xUnit to check the blood effects of player damage: splatter decals
 * copied from a source projector onto a wall, hiding of blood decals at ship leave and early in a
 * level, tuning of later blood decals, and mist particles with falling drops. Each test starts
 * from Host.Level, then fires a shotgun, spawns enemies or advances time with Engine.Run before
 * damaging a player. Copies counts splatter results, and Decal builds projectors whose values the
 * tests then inspect.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

public class BloodTests
{
    /// <summary>
    /// Instantiated objects carry the (Clone) suffix, so this counts only splatter copies and
    /// leaves out the source projector and any projector built with Decal.
    /// </summary>
    private static DecalProjector[] Copies() => Object.FindObjectsOfType<DecalProjector>().Where(d => d.gameObject.name.EndsWith("(Clone)")).ToArray();

    /// <summary>
    /// Built inactive and activated last, so activation finds the material, size (2, 2, 1) and
    /// fadeFactor 0.5 already set; the tests then check which of these values the code changes.
    /// </summary>
    private static DecalProjector Decal(string name, Material material)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        var d = go.AddComponent<DecalProjector>();
        d.material = material; d.size = new Vector3(2f, 2f, 1f); d.fadeFactor = 0.5f;
        go.SetActive(true);
        return d;
    }

    [Fact]
    public void Shotgun_damage_splatters_decals_on_the_wall_behind_the_victim()
    {
        StartOfRound round = Host.Level();
        PlayerControllerB victim = round.allPlayerScripts[1];
        Host.Spawn<ShotgunItem>(Vector3.zero).ShootGun(Vector3.zero, Vector3.forward);
        victim.DamagePlayer(10, CauseOfDeath.Unknown, Vector3.zero);
        DecalProjector[] copies = Copies();
        // Each copy should sit at z = 3 - 0.015 = 2.985, just short of z 3 along the shot; the
        // next test expects the same 2.985.
        Assert.Equal(12, copies.Length);
        foreach (var d in copies)
        {
            Assert.True(d.gameObject.activeSelf);
            Assert.Equal(3f - 0.015f, d.transform.position.z, 3);
            Assert.Equal(Vector3.forward, d.transform.forward);
            Assert.Equal(1f, d.fadeFactor);
            Assert.InRange(d.size.x, 0.85f, 1.35f);
            Assert.Equal(0.06f, d.size.z);
        }
        Material wall = GameObject.Find("Wall").GetComponent<Renderer>().sharedMaterial;
        // The stub's ValidateMaterial does nothing, so these three values on the wall's shared
        // material, including the queue moved from the stub's 2000 to 2225, can come only from
        // direct sets on the material.
        Assert.Equal(1f, wall.GetFloat("_SupportDecals"));
        Assert.False(wall.IsKeywordEnabled("_DISABLE_DECALS"));
        Assert.Equal(2225, wall.renderQueue);
    }

    [Fact]
    public void Splatter_needs_a_source_skips_creatures_and_turns_away_from_a_nutcracker()
    {
        StartOfRound round = Host.Level();
        PlayerControllerB victim = round.allPlayerScripts[1];
        var source = Object.FindObjectsOfType<DecalProjector>(true).Single();
        source.gameObject.name = "Signpost";
        source.material.name = "Paint";
        // A Paint material gives no copies; later steps keep the Signpost name, switch the
        // material to WallBlood, and do get copies.
        victim.DamagePlayer(10, CauseOfDeath.Gunshots, Vector3.zero);
        Assert.Empty(Copies());

        source.material.name = "WallBlood";
        Host.Spawn<ShotgunItem>(Vector3.zero).ShootGun(Vector3.zero, Vector3.forward);
        // Half-size (10, 5, 0.25) around (-6, 1, 1.5) gives a box over x -16 to 4, y -4 to 6 and z
        // 1.25 to 1.75, standing between the shot origin and the splatter plane near z 3.
        var enemy = Host.Spawn<EnemyAI>(new Vector3(-6f, 1f, 1.5f)).gameObject.AddComponent<BoxCollider>();
        enemy.size = new Vector3(20f, 10f, 0.5f);
        victim.DamagePlayer(10, CauseOfDeath.Gunshots, Vector3.zero);
        Assert.Empty(Copies());
        Object.Destroy(enemy.gameObject);

        // Shot away from the wall, but a Nutcracker behind the victim turns the rays onto it.
        Host.Spawn<NutcrackerEnemyAI>(new Vector3(-6f, 0f, -5f));
        Host.Spawn<ShotgunItem>(Vector3.zero).ShootGun(Vector3.zero, -Vector3.forward);
        victim.DamagePlayer(10, CauseOfDeath.Unknown, Vector3.zero);
        Assert.Equal(12, Copies().Length);
        Assert.All(Copies(), d => Assert.Equal(2.985f, d.transform.position.z, 3));

        Engine.Run(1f);
        foreach (var d in Copies()) Object.Destroy(d.gameObject);
        // A 180 degree yaw turns the victim's forward from +z to -z before the kill, and the kill
        // still yields twelve copies.
        victim.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        victim.KillPlayer(Vector3.zero, true, CauseOfDeath.Gunshots);
        Assert.Equal(12, Copies().Length);
    }

    [Fact]
    public void Round_start_and_ship_leave_hide_leftover_blood_decals()
    {
        StartOfRound round = Host.Level();
        var shader = new Shader("HDRP/Decal");
        DecalProjector puddle = Decal("Decal", new Material(shader) { name = "PuddleMat" }), sign = Decal("Signpost", new Material(shader));
        round.ShipLeave();
        Assert.False(puddle.gameObject.activeSelf);
        Assert.Equal(0f, puddle.fadeFactor);
        Assert.Equal(Vector3.zero, puddle.size);
        Assert.True(sign.gameObject.activeSelf);
        Assert.Equal(new Vector3(2f, 2f, 1f), sign.size);
    }

    [Fact]
    public void Blood_decals_are_hidden_early_in_a_level_then_tuned_and_frozen()
    {
        Host.Level();
        Program.BuildLevel();
        Engine.Run(1f);
        var shader = new Shader("HDRP/Decal", ("_ScrollSpeed", ShaderPropertyType.Float), ("_WaveVector", ShaderPropertyType.Vector),
            ("_BaseColor", ShaderPropertyType.Color), ("_Smoothness", ShaderPropertyType.Range), ("_Metallic", ShaderPropertyType.Float));
        DecalProjector early = Decal("BloodStain", new Material(shader));
        Assert.False(early.gameObject.activeSelf);
        Assert.Equal(Vector3.zero, early.size);

        Engine.Run(2.5f);
        var mat = new Material(shader) { mainTextureOffset = new Vector2(0.3f, 0.1f) };
        mat.SetFloat("_ScrollSpeed", 2f); mat.SetVector("_WaveVector", new Vector4(1f, 1f, 1f, 1f));
        mat.SetColor("_BaseColor", new Color(0.5f, 0f, 0f)); mat.SetFloat("_Smoothness", 0.9f); mat.SetFloat("_Metallic", 1f);
        DecalProjector sign = Decal("Signpost", new Material(mat)), late = Decal("BloodStain", mat);
        Assert.True(late.gameObject.activeSelf);
        Assert.Equal(1f, late.fadeFactor);
        Assert.Equal(new Vector3(2f, 2f, 0.25f), late.size);
        Assert.Equal(0f, mat.GetFloat("_ScrollSpeed"));
        Assert.Equal(0f, mat.GetVector("_WaveVector").x);
        Assert.Equal(0.5f, mat.GetColor("_BaseColor").r);
        Assert.Equal(0.3f, mat.GetFloat("_Smoothness"));
        Assert.Equal(0f, mat.GetFloat("_Metallic"));
        Assert.Equal(0f, mat.mainTextureOffset.x);
        Assert.Equal(0.5f, sign.fadeFactor);
        Assert.Equal(2f, sign.material.GetFloat("_ScrollSpeed"));
    }

    [Fact]
    public void Gun_damage_sprays_mist_and_drops_that_fall_land_fade_and_end()
    {
        StartOfRound round = Host.Level();
        Engine.Run(15f);
        PlayerControllerB victim = round.allPlayerScripts[1];
        Host.Spawn<ShotgunItem>(Vector3.zero).ShootGun(Vector3.zero, Vector3.forward);
        victim.DamagePlayer(10, CauseOfDeath.Unknown, Vector3.zero);
        ParticleSystem light = GameObject.Find("Bradano_BloodMistLight").GetComponent<ParticleSystem>();
        ParticleSystem heavy = GameObject.Find("Bradano_BloodMistHeavy").GetComponent<ParticleSystem>();
        // Subtracting 3 turns the later checks into offsets: lightBefore + 3 means no light mist
        // is added after this point, and lightBefore + 6 means three more from the turret hit.
        int lightBefore = light.particleCount - 3, heavyBefore = heavy.particleCount;
        Assert.Equal(22, Program.Drops().Length);
        // The band 1.04 to 1.26 is 1.15 ± 0.11, matching the 1.15 chest offset used further down.
        Assert.All(Program.Drops(), d => Assert.InRange(d.transform.position.y, 1.04f, 1.26f));
        Assert.False(light.main.loop);
        Assert.False(light.emission.enabled);

        victim.DamagePlayer(100, CauseOfDeath.Gunshots, Vector3.zero);
        // The 100-damage gunshot adds 9 heavy mist particles and 36 drops on top of the 22 still
        // alive.
        Assert.Equal(heavyBefore + 9, heavy.particleCount);
        Assert.Equal(22 + 36, Program.Drops().Length);
        Vector3 chest = victim.transform.position + Vector3.up * 1.15f;
        float spread = Program.Drops().Average(d => Vector3.Distance(d.transform.position, chest));
        float scale = Program.Drops().Max(d => d.transform.localScale.x);
        // Timeline after the big hit: by 0.3 s the mean distance from the chest has grown by more
        // than 0.2; by 6.3 s some drop rests at y 0.014 and the largest scale has shrunk; by 14.6
        // s all drops are gone.
        Engine.Run(0.3f);
        Assert.True(Program.Drops().Average(d => Vector3.Distance(d.transform.position, chest)) > spread + 0.2f);
        Engine.Run(6f);
        Assert.Contains(Program.Drops(), d => Mathf.Abs(d.transform.position.y - 0.014f) < 1e-4f);
        Assert.True(Program.Drops().Max(d => d.transform.localScale.x) < scale);
        Engine.Run(8.3f);
        Assert.Empty(Program.Drops());
        Assert.Equal(lightBefore + 3, light.particleCount);

        PlayerControllerB hurt = round.allPlayerScripts[0];
        hurt.DamagePlayer(10, CauseOfDeath.Unknown, Vector3.zero);
        Assert.Empty(Program.Drops());
        // Damage without a firing turret left no drops; a Turret in firing mode 30 units along x
        // makes a similar 10-damage hit spray 22 drops and three light particles.
        Host.Spawn<Turret>(new Vector3(30f, 0f, 0f)).turretMode = TurretMode.Firing;
        hurt.DamagePlayer(10, CauseOfDeath.Unknown, Vector3.forward);
        Assert.Equal(22, Program.Drops().Length);
        Assert.Equal(lightBefore + 6, light.particleCount);
    }
}
