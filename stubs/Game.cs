// Stand-in for the host game's classes that the plug-in names: the fields it reads and the methods
// it patches, with the parameter names its patches bind to. DamagePlayer lowers health and kills at
// zero; KillPlayer marks the player dead and, when spawnBody is still true, spawns a ragdoll body
// of named rigidbody parts moving with bodyVelocity. The other game methods do nothing here.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// This stub has six causes of death, while the game's enum has more and orders them differently,
/// so the same name maps to another number here; matching causes by name is unaffected.
/// </summary>
public enum CauseOfDeath { Unknown, Gravity, Blast, Gunshots, Drowning, Electrocution }
public enum TurretMode { Detection, Charging, Firing, Berserk }

public class GrabbableObject : NetworkBehaviour
{
    public bool grabbable = true, grabbableToEnemies = true, isHeld;
}
public class RagdollGrabbableObject : GrabbableObject { public bool heldByEnemy; }
public class ScanNodeProperties : MonoBehaviour { }

public class ShotgunItem : GrabbableObject
{
    /// <summary>
    /// Firing does nothing in this stub, unlike the game, where the shot damages players and
    /// enemies in its path.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward) { }
}

public class JetpackItem : GrabbableObject
{
    public ParticleSystem smokeTrailParticle;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExplodeJetpackClientRpc() { }
}

public class Landmine : NetworkBehaviour { }
public class SteamValveHazard : NetworkBehaviour { public ParticleSystem valveSteamParticle; }
public class Turret : NetworkBehaviour { public TurretMode turretMode; }

public class EnemyAI : NetworkBehaviour { public bool isEnemyDead; }
public class RadMechAI : EnemyAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetExplosion(Vector3 explosionPosition, Vector3 forwardRotation) { }
}
public class SandWormAI : EnemyAI { }
public class NutcrackerEnemyAI : EnemyAI { }
public class RedLocustBees : EnemyAI { }

public class QuicksandTrigger : MonoBehaviour
{
    public bool isWater;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerStay(Collider other) { }
}

public class DeadBodyInfo : MonoBehaviour
{
    public GameNetcodeStuff.PlayerControllerB playerScript;
    public CauseOfDeath causeOfDeath;
    public Rigidbody[] bodyParts;
    public GrabbableObject grabBodyObject;
    public Transform attachedTo;
    public bool isInShip, deactivated, wasMatchingPosition;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate() { }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public GameNetcodeStuff.PlayerControllerB[] allPlayerScripts;
    public int collidersAndRoomMaskAndDefault = -1;
    public Camera spectateCamera;
    private void Awake() { Instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave() { }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        // Ragdoll parts, index 5 being the torso, with their offsets from the player's feet.
        private static readonly string[] PartNames = { "head", "arm.L", "arm.R", "hand.L", "hand.R", "spine", "pelvis", "thigh.L", "thigh.R", "shin.L", "shin.R", "foot.L", "foot.R" };
        private static readonly float[] PartOffsets = { 0f, 1.6f, -0.3f, 1.3f, 0.3f, 1.3f, -0.35f, 0.95f, 0.35f, 0.95f, 0f, 1.25f, 0f, 0.95f, -0.12f, 0.65f, 0.12f, 0.65f, -0.12f, 0.3f, 0.12f, 0.3f, -0.12f, 0.05f, 0.12f, 0.05f };

        public bool isPlayerDead, isPlayerControlled = true, isSinking, isUnderwater, jetpackControls;
        public float sinkingValue;
        public int health = 100;
        public ulong playerClientId;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public StartOfRound playersManager;
        public CharacterController thisController;
        public Collider underwaterCollider;
        public DeadBodyInfo deadBody;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, Vector3 force = default)
        {
            // This stub applies damage whether or not this client owns the player, unlike the
            // game, which ignores damage to a player it does not own.
            if (isPlayerDead) return;
            health -= damageNumber;
            if (health <= 0) KillPlayer(force, true, causeOfDeath);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            if (isPlayerDead) return;
            isPlayerDead = true; isPlayerControlled = false; health = 0;
            if (!spawnBody) return;
            // This stub builds the ragdoll from plain objects on this client only, unlike the
            // game, which instantiates a ragdoll prefab and tells the other clients of the death.
            var root = new GameObject("PlayerRagdoll");
            root.transform.position = transform.position; root.transform.rotation = transform.rotation;
            var parts = new Rigidbody[PartNames.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                var part = new GameObject(PartNames[i]);
                part.transform.position = transform.position + transform.rotation * new Vector3(PartOffsets[2 * i], PartOffsets[2 * i + 1], 0f);
                part.transform.SetParent(root.transform);
                part.AddComponent<SphereCollider>().radius = 0.1f;
                parts[i] = part.AddComponent<Rigidbody>();
                parts[i].velocity = bodyVelocity;
            }
            for (int i = 0; i < parts.Length; i++) parts[i].gameObject.AddComponent<CharacterJoint>().connectedBody = parts[i == 5 ? 6 : 5];
            var grab = new GameObject("RagdollGrabbableObject");
            grab.transform.SetParent(root.transform);
            var scan = new GameObject("ScanNode");
            scan.transform.SetParent(grab.transform);
            scan.AddComponent<ScanNodeProperties>();
            deadBody = root.AddComponent<DeadBodyInfo>();
            deadBody.playerScript = this; deadBody.causeOfDeath = causeOfDeath; deadBody.bodyParts = parts;
            deadBody.grabBodyObject = grab.AddComponent<RagdollGrabbableObject>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate() { }
    }
}
