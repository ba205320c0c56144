/*
 * Exercises the plugin's death handling from the outside. Each test builds a level through Host,
 * kills players with KillPlayer and then checks the dead body, the static flags on Plugin or audio
 * sources. Engine.Step and Engine.Run advance the simulation between a kill and its checks. Runs
 * of 1.6 s or 2 s keep kills apart, so one death's timed effects are not carried into the next
 * check.
 */
using BloodVFXTweaks;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

public class DeathTests
{
    /// <summary>
    /// Builds a source with a named clip, or with no clip when clip is null, so muting can be
    /// checked against both a clip name and a missing clip.
    /// </summary>
    private static AudioSource Source(string clip)
    {
        var s = new GameObject("Source").AddComponent<AudioSource>();
        if (clip != null) s.clip = new AudioClip { name = clip };
        return s;
    }

    [Fact]
    public void Gore_sounds_play_only_within_1_5_s_of_a_gore_death()
    {
        StartOfRound round = Host.Level();
        // Before any gore death, the gore-named clip and the one-shot must stay silent. An
        // ordinary footstep clip and a source with no clip still play.
        AudioSource splat = Source("Gib_Splat"), oneShot = Source(null), step = Source("footstep"), empty = Source(null);
        splat.Play(); oneShot.PlayOneShot(new AudioClip { name = "flesh_tear" }, 1f); step.Play(); empty.Play();
        Assert.False(splat.isPlaying); Assert.False(oneShot.isPlaying);
        Assert.True(step.isPlaying); Assert.True(empty.isPlaying);

        // A Blast death of another player opens the gore window, after which the same two sounds
        // are allowed.
        round.allPlayerScripts[1].KillPlayer(Vector3.zero, true, CauseOfDeath.Blast);
        splat.Play(); oneShot.PlayOneShot(new AudioClip { name = "flesh_tear" }, 1f);
        Assert.True(splat.isPlaying); Assert.True(oneShot.isPlaying);

        // After 1.6 s the 1.5 s window has closed. The lower-case name also shows that the clip
        // match ignores case.
        Engine.Run(1.6f);
        AudioSource late = Source("gib_splat");
        late.Play();
        Assert.False(late.isPlaying);
    }

    [Fact]
    public void Gunshots_jetpacks_and_nearby_explosions_decide_the_cause()
    {
        Host.Level();
        PlayerControllerB shot = Host.Player(new Vector3(100f, 0f, 0f));
        Host.Spawn<ShotgunItem>(Vector3.zero).ShootGun(Vector3.zero, Vector3.forward);
        // The gun was fired at the origin, 100 m from the victim, yet the death still counts as a
        // gunshot. For a force of (0, 0, 10), bodyParts[5] is expected to carry (0, 0, 3.2).
        shot.KillPlayer(new Vector3(0f, 0f, 10f), true, CauseOfDeath.Gunshots);
        Assert.True(Plugin.LastDeathWasGunshot);
        Assert.Equal(new Vector3(0f, 0f, 3.2f), shot.deadBody.bodyParts[5].velocity);
        Assert.Equal(CauseOfDeath.Gunshots, shot.deadBody.causeOfDeath);

        Engine.Run(2f);
        PlayerControllerB wearer = Host.Player(new Vector3(200f, 0f, 0f));
        // A jetpack in an item slot turns an Unknown death into Blast, even though the jetpack
        // itself lies 300 m away.
        wearer.ItemSlots[2] = Host.Spawn<JetpackItem>(new Vector3(500f, 0f, 0f));
        wearer.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        Assert.Equal(CauseOfDeath.Blast, wearer.deadBody.causeOfDeath);
        Assert.True(Plugin.LastDeathAllowsGore);
        Assert.False(Plugin.LastDeathWasGunshot);

        Engine.Run(2f);
        PlayerControllerB near = Host.Player(new Vector3(-300f, 0f, 0f));
        RadMechAI mech = Host.Spawn<RadMechAI>(new Vector3(-450f, 0f, 0f));
        // The mech explosion is 10 m from the player, which is close enough to relabel the Unknown
        // death as Blast.
        mech.SetExplosion(new Vector3(-310f, 0f, 0f), Vector3.forward);
        near.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        Assert.Equal(CauseOfDeath.Blast, near.deadBody.causeOfDeath);
        Object.Destroy(mech);

        Engine.Run(2f);
        PlayerControllerB far = Host.Player(new Vector3(-600f, 0f, 0f));
        // A jetpack exploding 25 m away is too far, so the cause stays Unknown and gore is not
        // allowed.
        Host.Spawn<JetpackItem>(new Vector3(-625f, 0f, 0f)).ExplodeJetpackClientRpc();
        far.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        Assert.Equal(CauseOfDeath.Unknown, far.deadBody.causeOfDeath);
        Assert.False(Plugin.LastDeathAllowsGore);
    }

    [Fact]
    public void Falls_never_allow_gore_even_beside_a_landmine()
    {
        Host.Level();
        Host.Spawn<Landmine>(new Vector3(101f, 0f, 0f));
        // With a landmine 1 m away an Unknown death allows gore, while a Gravity death at almost
        // the same spot does not.
        Host.Player(new Vector3(100f, 0f, 0f)).KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        Assert.True(Plugin.LastDeathAllowsGore);
        Host.Player(new Vector3(100f, 0f, 1f)).KillPlayer(Vector3.zero, true, CauseOfDeath.Gravity);
        Assert.False(Plugin.LastDeathAllowsGore);
    }

    [Fact]
    public void Sinking_and_sandworm_deaths_leave_no_body_and_drowning_keeps_one()
    {
        Host.Level();
        PlayerControllerB sinking = Host.Player(new Vector3(100f, 0f, 0f)), sunk = Host.Player(new Vector3(110f, 0f, 0f));
        // Either isSinking or a nonzero sinkingValue is enough to leave no body.
        sinking.isSinking = true; sunk.sinkingValue = 0.2f;
        sinking.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        sunk.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        Assert.True(sinking.isPlayerDead);
        Assert.Null(sinking.deadBody); Assert.Null(sunk.deadBody);

        // A body that appears later for an already-sunk player must be deactivated on its first
        // step.
        var late = Host.Spawn<DeadBodyInfo>(new Vector3(100f, 0f, 0f));
        late.playerScript = sinking;
        Engine.Step();
        Assert.False(late.gameObject.activeSelf);

        PlayerControllerB eaten = Host.Player(new Vector3(-100f, 0f, 0f));
        // A sandworm 10 m away also means the death leaves no body.
        Host.Spawn<SandWormAI>(new Vector3(-110f, 0f, 0f));
        eaten.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        Assert.Null(eaten.deadBody);

        PlayerControllerB swimmer = Host.Player(new Vector3(0f, 0f, -100f));
        // Drowning underwater is kept apart from sinking: the body exists and stays active after a
        // step.
        swimmer.isUnderwater = true;
        swimmer.KillPlayer(Vector3.zero, true, CauseOfDeath.Drowning);
        Assert.NotNull(swimmer.deadBody);
        Engine.Step();
        Assert.True(swimmer.deadBody.gameObject.activeSelf);
    }

    [Fact]
    public void A_dead_local_players_spectate_camera_is_switched_back_on()
    {
        StartOfRound round = Host.Level();
        // The spectate camera starts disabled. One step after player 0 dies it must be enabled.
        Assert.False(round.spectateCamera.enabled);
        round.allPlayerScripts[0].KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        Engine.Step();
        Assert.True(round.spectateCamera.enabled);
    }
}
