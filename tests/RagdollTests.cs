/*
 * Checks the ragdoll set-up, per-step forces and pushes that the plugin applies to dead bodies.
 * Body kills a player, marks the body held or not and steps once. Part finds a rigidbody by bone
 * name. AssertKick checks a kick by its vertical part, its horizontal length and its direction
 * toward negative z.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

public class RagdollTests
{
    // A held body is left alone by FixedUpdate, so the set-up's velocities can be read.
    private static DeadBodyInfo Body(PlayerControllerB player, CauseOfDeath cause, bool held = false)
    {
        player.KillPlayer(Vector3.zero, true, cause);
        player.deadBody.grabBodyObject.isHeld = held;
        // The step lets the body's start-up run before any part is read.
        Engine.Step();
        return player.deadBody;
    }

    private static Rigidbody Part(DeadBodyInfo body, string name) => body.bodyParts.Single(p => p.name == name);

    private static void AssertKick(Vector3 velocity, float back, float up)
    {
        // Compared after rounding to three decimal places, as is the horizontal length below.
        Assert.Equal(up, velocity.y, 3);
        Assert.Equal(back, new Vector3(velocity.x, 0f, velocity.z).magnitude, 3);
        Assert.True(velocity.z < 0f);
    }

    [Fact]
    public void A_starting_body_is_set_up_and_kicked()
    {
        StartOfRound round = Host.Level();
        var bees = Host.Spawn<RedLocustBees>(new Vector3(50f, 0f, 0f)).gameObject.AddComponent<SphereCollider>();
        DeadBodyInfo body = Body(round.allPlayerScripts[1], CauseOfDeath.Gunshots, true);
        Collider[] cols = body.GetComponentsInChildren<Collider>(true);
        // Every collider in the body must ignore every other one, and also the sphere collider
        // added to the bees.
        Assert.All(cols, a => Assert.All(cols.Where(b => b != a), b => Assert.True(Physics.GetIgnoreCollision(a, b))));
        Assert.All(cols, a => Assert.True(Physics.GetIgnoreCollision(a, bees)));
        var joint = Part(body, "shin.L").GetComponent<CharacterJoint>();
        Assert.True(joint.enableProjection);
        // The shin joint gets projection with a distance of 0.03 m and an angle of 14, plus these
        // twist and swing limits in degrees.
        Assert.Equal((0.03f, 14f, -15f, 22f, 34f, 28f), (joint.projectionDistance, joint.projectionAngle, joint.lowTwistLimit.limit, joint.highTwistLimit.limit, joint.swing1Limit.limit, joint.swing2Limit.limit));
        Assert.Equal((13.5f, 5.8f, 3.2f), (Part(body, "spine").mass, Part(body, "thigh.L").mass, Part(body, "arm.L").mass));
        AssertKick(Part(body, "arm.L").velocity, 5.2f, 1.6f);
        // The head kick is the body kick scaled by 1.18: 5.2 × 1.18 ≈ 6.136 back and 1.6 × 1.18 ≈
        // 1.888 up.
        AssertKick(Part(body, "head").velocity, 5.2f * 1.18f, 1.6f * 1.18f);
        // A Blast kick is stronger than a gunshot kick: 7.5 back and 3.2 up.
        AssertKick(Part(Body(Host.Player(new Vector3(20f, 0f, 0f)), CauseOfDeath.Blast, true), "arm.R").velocity, 7.5f, 3.2f);

        PlayerControllerB runner = round.allPlayerScripts[0];
        // The runner's motion is set and a step run before the kill, so the body can inherit it.
        runner.thisController.velocity = new Vector3(6f, 0f, 0f);
        Engine.Step();
        Rigidbody arm = Part(Body(runner, CauseOfDeath.Unknown, true), "arm.L");
        // The arm ends exactly 1.45 from (6.9, 0, 0). That point is the run speed of 6 scaled by
        // 1.15, plus a kick of length 1.45.
        Assert.Equal(1.45f, (arm.velocity - new Vector3(6.9f, 0f, 0f)).magnitude, 3);
    }

    [Fact]
    public void Electrocuted_bodies_twitch_their_arms_except_near_bees()
    {
        Host.Level();
        DeadBodyInfo zapped = Body(Host.Player(new Vector3(20f, 0f, 0f)), CauseOfDeath.Electrocution);
        Host.Spawn<RedLocustBees>(new Vector3(-20f, 0f, 0f));
        DeadBodyInfo stung = Body(Host.Player(new Vector3(-20f, 0f, 5f)), CauseOfDeath.Electrocution);
        // At 0.2 s the arm has not yet twitched, but by 0.7 s it has, so the twitch starts
        // somewhere between those times.
        Engine.Run(0.2f);
        Assert.Equal(Vector3.zero, Part(zapped, "arm.L").angularVelocity);
        Engine.Run(0.5f);
        Assert.NotEqual(Vector3.zero, Part(zapped, "arm.L").angularVelocity);
        Engine.Run(1f);
        // The stung body, 5 m from the bees, still shows no arm motion at 1.7 s.
        Assert.Equal(Vector3.zero, Part(stung, "arm.L").angularVelocity);
    }

    [Fact]
    public void Reflexes_pull_the_parts_each_fixed_update_and_speed_is_capped()
    {
        Host.Level();
        DeadBodyInfo body = Body(Host.Player(new Vector3(20f, 0f, 0f)), CauseOfDeath.Unknown);
        // Zeroing every part first means the velocities read after the step come only from this
        // one step.
        foreach (var p in body.bodyParts) p.velocity = Vector3.zero;
        Rigidbody head = Part(body, "head"), shin = Part(body, "shin.L"), hand = Part(body, "hand.L"), torso = Part(body, "pelvis");
        head.velocity = new Vector3(30f, 0f, 0f);
        Engine.Step();
        // A head speed of 30 is cut to 12 and turned toward negative z, while the shin is pulled
        // toward positive z.
        Assert.Equal(12f, head.velocity.magnitude, 3);
        Assert.True(head.velocity.z < 0f);
        Assert.True(shin.velocity.z > 0f);
        // The guard point lies 0.14 m forward of and 0.08 m below the pelvis centre of mass, and
        // the hand must move toward it.
        Vector3 guard = torso.worldCenterOfMass + Vector3.forward * 0.14f - Vector3.up * 0.08f;
        Assert.True(Vector3.Dot(hand.velocity, guard - hand.worldCenterOfMass) > 0f);
        // The grab object is moved onto the pelvis centre of mass, with its scan node 0.15 m
        // above.
        Assert.Equal(torso.worldCenterOfMass, body.grabBodyObject.transform.position);
        Assert.Equal(torso.worldCenterOfMass + Vector3.up * 0.15f, body.grabBodyObject.GetComponentInChildren<ScanNodeProperties>().transform.position);

        body.grabBodyObject.isHeld = true;
        head.velocity = new Vector3(30f, 0f, 0f);
        Engine.Step();
        // Once the body is held, the same 30 m/s is left untouched, so the cap applies only to
        // bodies that are not held.
        Assert.Equal(30f, head.velocity.magnitude);
    }

    [Fact]
    public void Moving_players_push_bodies_lying_in_their_way()
    {
        StartOfRound round = Host.Level();
        DeadBodyInfo body = Body(round.allPlayerScripts[1], CauseOfDeath.Unknown);
        // One second lets the body settle before the walker is placed 0.4 m to its side and 0.2 m
        // along z.
        Engine.Run(1f);
        PlayerControllerB walker = round.allPlayerScripts[0];
        walker.transform.position = round.allPlayerScripts[1].transform.position + new Vector3(0.4f, 0f, 0.2f);
        Rigidbody shin = Part(body, "shin.R");

        // Neither 1.5 m/s outside the ship nor 3 m/s inside it may push the body.
        foreach (var (speed, inShip) in new[] { (1.5f, false), (3f, true) })
        {
            foreach (var p in body.bodyParts) p.velocity = Vector3.zero;
            walker.thisController.velocity = new Vector3(speed, 0f, 0f);
            body.isInShip = inShip;
            Engine.Step();
            Assert.Equal(Vector3.zero, shin.velocity);
        }
        // The walker keeps the 3 m/s from the last loop pass, and out of the ship that speed does
        // push.
        body.isInShip = false;
        Engine.Step();
        Vector3 away = shin.position - walker.transform.position;
        // The push adds 4.2 × 0.02 = 0.084 m/s, to four decimals, along the flat direction from
        // the walker to the shin.
        Assert.Equal(4.2f * 0.02f, Vector3.Dot(shin.velocity, new Vector3(away.x, 0f, away.z).normalized), 4);
    }
}
