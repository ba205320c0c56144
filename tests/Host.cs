using System;
using System.IO;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Loads the plug-ins once, through the chainloader as the example does, and lays out
/// the example's level for each test.</summary>
public static class Host
{
    public static readonly string LoadLog;

    static Host()
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { Program.LoadPlugins(); } finally { Console.SetOut(console); }
        LoadLog = log.ToString();
    }

    /// <summary>The example's level, with the round started and every time window closed.</summary>
    public static StartOfRound Level()
    {
        NetworkManager.Singleton = null;
        StartOfRound round = Program.BuildLevel();
        Engine.Run(3.5f);
        return round;
    }

    public static PlayerControllerB Player(Vector3 position)
    {
        var p = new GameObject("Player").AddComponent<PlayerControllerB>();
        p.transform.position = position;
        return p;
    }

    public static T Spawn<T>(Vector3 position) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.position = position;
        return go.AddComponent<T>();
    }
}
