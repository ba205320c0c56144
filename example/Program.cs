// The start: does the host's part and no more. It lays out a small scene, hands the plug-in
// assemblies to the chainloader, starts a round, plays a shotgun death in front of a wall through
// the frame loop and prints what the plug-in did.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Y4NGZCompany.Experience.BloodFX;

public static class Program
{
    public static void LoadPlugins() => Chainloader.LoadPlugins(typeof(BloodVFXTweaks.Plugin).Assembly, typeof(BloodFXPlugin).Assembly);

    /// <summary>A new level: a round with players 0 (the local owner) and 1 at the origin, two more
    /// slots that no one has joined and the host owns, a floor, a wall 3 m ahead of player 1, an
    /// inactive blood decal and an inactive jetpack prefab.</summary>
    public static StartOfRound BuildLevel(int players = 2, int slots = 4)
    {
        Engine.LoadLevel();
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.spectateCamera = new GameObject("SpectateCamera").AddComponent<Camera>();
        round.spectateCamera.enabled = false;
        round.allPlayerScripts = new PlayerControllerB[slots];
        for (int i = 0; i < slots; i++)
        {
            var p = new GameObject("Player" + i).AddComponent<PlayerControllerB>();
            p.playerClientId = (ulong)i; p.IsOwner = i == 0 || i >= players; p.isPlayerControlled = i < players; p.playersManager = round;
            p.thisController = p.gameObject.AddComponent<CharacterController>();
            p.transform.position = new Vector3(-6f * i, 0f, 0f);
            round.allPlayerScripts[i] = p;
        }
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
        Box("Wall", new Vector3(-6f, 2f, 3.25f), new Vector3(20f, 4f, 0.5f));
        var decal = new GameObject("BloodDecal");
        decal.SetActive(false);
        decal.AddComponent<DecalProjector>().material = new Material(new Shader("HDRP/Decal", ("_BaseColor", ShaderPropertyType.Color))) { name = "BloodSplat" };
        var jetpack = new GameObject("JetpackPrefab");
        jetpack.SetActive(false);
        var smoke = new GameObject("SmokeTrail");
        smoke.transform.SetParent(jetpack.transform);
        jetpack.AddComponent<JetpackItem>().smokeTrailParticle = smoke.AddComponent<ParticleSystem>();
        smoke.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(new Shader("HDRP/Unlit", ("_UnlitColor", ShaderPropertyType.Color)));
        return round;
    }

    public static GameObject Box(string name, Vector3 position, Vector3 scale)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.position = position; go.transform.localScale = scale;
        var lit = new Material(new Shader("HDRP/Lit", ("_SupportDecals", ShaderPropertyType.Float), ("_BaseColor", ShaderPropertyType.Color)));
        lit.EnableKeyword("_DISABLE_DECALS");
        go.GetComponent<Renderer>().sharedMaterial = lit;
        return go;
    }

    /// <summary>The blood drops now in the air or lying where they landed.</summary>
    public static GameObject[] Drops() => GameObject.Find("Bradano_BloodAshPool")?.GetComponentsInChildren<MeshRenderer>().Select(r => r.gameObject).ToArray() ?? new GameObject[0];

    public static void Main()
    {
        LoadPlugins();
        StartOfRound round = BuildLevel();
        Engine.Run(3.5f);
        PlayerControllerB victim = round.allPlayerScripts[1];
        var gun = round.allPlayerScripts[0].gameObject.AddComponent<ShotgunItem>();
        Console.WriteLine("A shotgun is fired at player 1, who stands 3 m in front of a wall.");
        gun.ShootGun(victim.transform.position + Vector3.up, Vector3.forward);
        victim.DamagePlayer(100, CauseOfDeath.Gunshots, new Vector3(0f, 2f, 12f));
        int decals = UnityEngine.Object.FindObjectsOfType<DecalProjector>().Count(d => d.gameObject.name.EndsWith("(Clone)"));
        Console.WriteLine($"Blood decals splattered on the wall: {decals}");
        Engine.Step();
        DeadBodyInfo body = victim.deadBody;
        Console.WriteLine($"Body: cause {body.causeOfDeath}, spine kicked back at {body.bodyParts[5].velocity}, mass {body.bodyParts[5].mass}");
        Console.WriteLine($"Blood mist particles: {UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Sum(p => p.particleCount)}");
        Console.WriteLine($"Blood drops in the air: {Drops().Length}");
        Engine.Run(2f);
        Console.WriteLine($"Drops landed or still falling 2 s later: {Drops().Length}");
        Console.WriteLine($"Gib pieces (gibs are for blasts only): {GameObject.Find("Y4NGZCompany_BloodFXGibs")?.transform.childCount ?? 0}");
    }
}
