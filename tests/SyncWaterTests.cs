/*
 * Tests the body sync messages between a host and a client, and how bodies and gibs behave in
 * water. Two NetworkManager peers share one process, and whichever is set as
 * NetworkManager.Singleton decides which side the plugin acts as. Named messages carry a body id,
 * a position and a rotation. Water is built from QuicksandTrigger objects with a trigger box, and
 * Plugin.BodySyncPatch.IsBodyInWater is read directly to see when a body counts as inside it.
 */
using System.Collections.Generic;
using BloodVFXTweaks;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class SyncWaterTests
{
    /// <summary>
    /// Name of the custom message that carries body positions.
    /// </summary>
    private const string Message = "bradano.BodySync";

    private static NetworkManager Peer(bool server)
    {
        var manager = Host.Spawn<NetworkManager>(Vector3.zero);
        manager.IsServer = server;
        return manager;
    }

    /// <summary>
    /// An int and a Vector3 take 16 bytes and a Quaternion 16 more, so the default 32 fits all
    /// three. Any size below 32 leaves the rotation out and builds a short message.
    /// </summary>
    private static FastBufferWriter Sync(int id, Vector3 pos, int size = 32)
    {
        var w = new FastBufferWriter(size, Allocator.Temp);
        Quaternion rot = Quaternion.identity;
        w.WriteValueSafe(ref id); w.WriteValueSafe(ref pos);
        if (size >= 32) w.WriteValueSafe(ref rot);
        return w;
    }

    /// <summary>A water trigger whose box is 4 m high, so its surface is 2 m above its centre.</summary>
    private static QuicksandTrigger Water(Vector3 at, float width)
    {
        var trigger = Host.Spawn<QuicksandTrigger>(at);
        trigger.isWater = true;
        var box = trigger.gameObject.AddComponent<BoxCollider>();
        // The width sets both horizontal sides of the box.
        box.isTrigger = true; box.size = new Vector3(width, 4f, width);
        return trigger;
    }

    [Fact]
    public void The_host_sends_moved_bodies_at_most_every_0_12_s()
    {
        StartOfRound round = Host.Level();
        NetworkManager host = Peer(true), client = Peer(false);
        // Making the host the singleton lets the plugin send as the server.
        NetworkManager.Singleton = host;
        var received = new List<(int id, Vector3 pos)>();
        client.CustomMessagingManager.RegisterNamedMessageHandler(Message, (sender, r) =>
        {
            // Each message must hold 32 bytes: id, position and rotation.
            Assert.True(r.TryBeginRead(32));
            r.ReadValueSafe(out int id); r.ReadValueSafe(out Vector3 pos); r.ReadValueSafe(out Quaternion rot);
            received.Add((id, pos));
        });
        round.allPlayerScripts[1].KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        Rigidbody main = round.allPlayerScripts[1].deadBody.bodyParts[5];
        Engine.Step();
        // The first message goes out on the first step, with id 1 and the position of
        // bodyParts[5].
        Assert.Equal((1, main.position), received[0]);
        // An unmoved body is not sent again, even after 0.3 s.
        Engine.Run(0.3f);
        Assert.Single(received);
        main.position += new Vector3(0.1f, 0f, 0f);
        // After a 0.1 m move a second message arrives within 0.14 s, which fits a 0.12 s interval.
        Engine.Run(0.14f);
        Assert.Equal(2, received.Count);
        Assert.Equal(main.position, received[1].pos);
    }

    [Fact]
    public void A_clients_body_follows_the_hosts_messages()
    {
        StartOfRound round = Host.Level();
        NetworkManager host = Peer(true), client = Peer(false);
        NetworkManager.Singleton = host;
        round.allPlayerScripts[1].KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        Rigidbody main = round.allPlayerScripts[1].deadBody.bodyParts[5];
        Engine.Step();
        Vector3 start = main.position, target = start + new Vector3(0f, 0f, 1f);
        // This message is sent by the client peer, not the host. Once the client is the singleton,
        // the body stays non-kinematic and unmoved.
        client.CustomMessagingManager.SendNamedMessageToAll(Message, Sync(1, target));
        NetworkManager.Singleton = client;
        Engine.Step();
        Assert.False(main.isKinematic);
        Assert.Equal(start, main.position);

        // After ShipLeave, player 0's body starts out non-kinematic until a full message arrives.
        round.ShipLeave();
        round.allPlayerScripts[0].KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        Rigidbody other = round.allPlayerScripts[0].deadBody.bodyParts[5];
        Engine.Step();
        Assert.False(other.isKinematic);
        // A 16-byte message without a rotation changes nothing.
        host.CustomMessagingManager.SendNamedMessageToAll(Message, Sync(0, target, 16));
        Engine.Step();
        Assert.False(other.isKinematic);
        host.CustomMessagingManager.SendNamedMessageToAll(Message, Sync(0, target));
        Vector3 from = other.position;
        Engine.Step();
        Assert.True(other.isKinematic);
        // A full message makes the body kinematic and moves it 28% of the remaining way to the
        // target each step. After 1 s it must be within 0.01 m.
        Assert.Equal(Vector3.Lerp(from, target, 0.28f), other.position);
        Engine.Run(1f);
        Assert.True(Vector3.Distance(other.position, target) < 0.01f);
    }

    [Fact]
    public void Bodies_in_water_are_set_up_to_float()
    {
        Host.Level();
        BoxCollider box = Water(new Vector3(100f, 0f, 0f), 10f).GetComponent<BoxCollider>();
        PlayerControllerB swimmer = Host.Player(new Vector3(100f, 0f, 0f)), held = Host.Player(new Vector3(102f, 0f, 0f));
        swimmer.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        held.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        DeadBodyInfo body = swimmer.deadBody;
        // Both flags are set true so the test can see the water set-up clear them again.
        body.deactivated = true; body.wasMatchingPosition = true;
        held.deadBody.grabBodyObject.isHeld = true;
        // Gravity is turned off on the held body so the test can see it turned back on.
        foreach (var p in held.deadBody.bodyParts) p.useGravity = false;
        Engine.Step();
        // A body in water is reactivated, stops matching position and is marked Drowning. The
        // player's underwaterCollider is set to this box.
        Assert.Equal((false, false, CauseOfDeath.Drowning), (body.deactivated, body.wasMatchingPosition, body.causeOfDeath));
        Assert.Same(box, swimmer.underwaterCollider);
        // Held or not, parts in water get gravity back with drag 1.15 and angular drag 3.8.
        Assert.All(held.deadBody.bodyParts, p => Assert.Equal((true, 1.15f, 3.8f), (p.useGravity, p.drag, p.angularDrag)));
        Assert.True(Plugin.BodySyncPatch.IsBodyInWater(body));
        // The 10 m box spans x 95 to 105. At 105.5 the body still counts as in water, but at 106.5
        // it does not, so the check reaches past the side by between 0.5 and 1.5 m.
        body.transform.position += new Vector3(5.5f, 0f, 0f);
        Assert.True(Plugin.BodySyncPatch.IsBodyInWater(body));
        body.transform.position += new Vector3(1f, 0f, 0f);
        Assert.False(Plugin.BodySyncPatch.IsBodyInWater(body));
    }

    [Fact]
    public void A_trigger_stay_makes_its_water_known_at_once()
    {
        Host.Level();
        PlayerControllerB swimmer = Host.Player(new Vector3(100f, 0f, 0f));
        swimmer.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        Engine.Step();
        Water(new Vector3(-100f, 0f, 0f), 10f);
        // A water trigger far away is unknown to the check, and so is one just placed at the body.
        Assert.False(Plugin.BodySyncPatch.IsBodyInWater(swimmer.deadBody));
        QuicksandTrigger water = Water(new Vector3(100f, 0f, 0f), 10f);
        Assert.False(Plugin.BodySyncPatch.IsBodyInWater(swimmer.deadBody));
        // OnTriggerStay, even with a null collider, registers this water, so the next check sees
        // the body inside it.
        water.OnTriggerStay(null);
        Assert.True(Plugin.BodySyncPatch.IsBodyInWater(swimmer.deadBody));
    }

    [Fact]
    public void Gibs_float_in_water_and_moving_players_nudge_them()
    {
        StartOfRound round = Host.Level();
        // The box centred at x -6 is 4 m wide and high, so its surface is at y 2 and pieces placed
        // at y 1 are under it.
        Water(new Vector3(-6f, 0f, 0f), 4f);
        round.allPlayerScripts[1].KillPlayer(Vector3.zero, true, CauseOfDeath.Blast);
        Engine.Step();
        var pieces = new List<Rigidbody>(GameObject.Find("Y4NGZCompany_BloodFXGibs").GetComponentsInChildren<Rigidbody>());
        pieces.Add(GameObject.Find("GibHead").GetComponent<Rigidbody>());
        foreach (var p in pieces) { p.position = new Vector3(-6f, 1f, 0f); p.velocity = Vector3.zero; }
        Engine.Step();
        Assert.All(pieces, p => Assert.False(p.useGravity));
        // In water, gravity is turned off and one step adds an upward 1.35 times gravity. With
        // gravity of -9.81 that is 9.81 × 1.35 × 0.02 ≈ 0.265 m/s.
        Assert.All(pieces, p => Assert.Equal(-Physics.gravity.y * 1.35f * 0.02f, p.velocity.y, 4));

        Rigidbody piece = pieces[0];
        piece.position = new Vector3(30f, 0.2f, 0f); piece.velocity = Vector3.zero;
        PlayerControllerB walker = round.allPlayerScripts[0];
        // The walker stands 0.4 m behind the piece, moving toward it at 2 m/s.
        walker.transform.position = new Vector3(29.6f, 0f, 0f);
        walker.thisController.velocity = new Vector3(2f, 0f, 0f);
        Engine.Step();
        // Out of water the piece gets gravity and land drag back, and on this first step it gets
        // no nudge.
        Assert.Equal((true, 0.35f, 0.5f), (piece.useGravity, piece.drag, piece.angularDrag));
        Assert.Equal(Vector3.zero, piece.velocity);
        Engine.Run(1.2f);
        // After 1.2 s the piece must move at exactly (2.2, 0.85, 0), nudged forward and upward.
        Assert.Equal(new Vector3(2.2f, 0.85f, 0f), piece.velocity);
    }
}
