// Stand-in for the second gore plug-in that the plug-in looks up by GUID and type names. On a
// player's death it asks its gib resolver whether to gib, from its config, then spawns gib pieces
// under "Y4NGZCompany_BloodFXGibs" and a grabbable head, each gone after the outcome's lifetime.
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace Y4NGZCompany.Experience.BloodFX
{
    [BepInPlugin("com.y4ngz.bloodfx", "BloodFX", "1.0.0")]
    public class BloodFXPlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<string> DeathCauses;
        internal static ConfigEntry<float> GibChance, FullChance, PartialChance, FullVelocity, PartialVelocity;

        private void Awake()
        {
            DeathCauses = Config.Bind("Gibs", "Gib Death Causes", "Blast, Gunshots", "Causes of death that may gib, comma separated");
            GibChance = Config.Bind("Gibs", "Gib Chance", 50f);
            FullChance = Config.Bind("Gibs", "Gib Full Chance", 50f);
            PartialChance = Config.Bind("Gibs", "Gib Partial Chance", 50f);
            FullVelocity = Config.Bind("Gibs", "Gib Full Velocity", 14f);
            PartialVelocity = Config.Bind("Gibs", "Gib Partial Velocity", 7f);
            Config.Bind("Gibs", "Gib Impact Velocity", 20f);
            Config.Bind("Blood", "Death Chance", 100f);
            Config.Bind("Blood", "Source Chance", 100f);
            new Harmony("com.y4ngz.bloodfx").Patch(AccessTools.Method(typeof(PlayerControllerB), "KillPlayer"), postfix: new HarmonyMethod(typeof(BloodFXPlugin), nameof(OnKillPlayer)));
        }

        private static void OnKillPlayer(PlayerControllerB __instance, Vector3 bodyVelocity, CauseOfDeath causeOfDeath)
        {
            BloodFXGibResolution outcome = BloodFXGibResolver.Resolve(bodyVelocity, causeOfDeath);
            if (outcome != null && outcome.Pieces > 0) BloodFXGibPieces.Spawn(__instance.transform.position + Vector3.up, outcome);
        }
    }

    /// <summary>A default resolution spawns no gibs.</summary>
    public class BloodFXGibResolution
    {
        public int Pieces;
        public float LifetimeSeconds = 20f;
    }

    public static class BloodFXGibResolver
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static BloodFXGibResolution Resolve(Vector3 bodyVelocity, CauseOfDeath causeOfDeath)
        {
            var outcome = new BloodFXGibResolution();
            bool listed = BloodFXPlugin.DeathCauses.Value.Split(',').Any(c => c.Trim() == causeOfDeath.ToString());
            if (!listed || !Roll(BloodFXPlugin.GibChance.Value)) return outcome;
            float speed = bodyVelocity.magnitude;
            if (speed >= BloodFXPlugin.FullVelocity.Value && Roll(BloodFXPlugin.FullChance.Value)) outcome.Pieces = 8;
            else if (speed >= BloodFXPlugin.PartialVelocity.Value && Roll(BloodFXPlugin.PartialChance.Value)) outcome.Pieces = 3;
            return outcome;
        }

        private static bool Roll(float percent) => Random.Range(0f, 100f) < percent;
    }

    public static class BloodFXGibPieces
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Spawn(Vector3 position, BloodFXGibResolution outcome)
        {
            GameObject root = GameObject.Find("Y4NGZCompany_BloodFXGibs") ?? new GameObject("Y4NGZCompany_BloodFXGibs");
            for (int i = 0; i < outcome.Pieces; i++)
            {
                GameObject piece = Piece("GibPiece", position + Random.insideUnitSphere * 0.3f, outcome.LifetimeSeconds);
                piece.transform.SetParent(root.transform);
                piece.GetComponent<Rigidbody>().velocity = Random.onUnitSphere * 4f + Vector3.up * 2f;
            }
            GameObject head = Piece("GibHead", position + Vector3.up * 0.6f, outcome.LifetimeSeconds);
            var scan = new GameObject("ScanNode");
            scan.transform.SetParent(head.transform);
            scan.AddComponent<ScanNodeProperties>();
            head.AddComponent<BloodFXHeadBody>();
        }

        private static GameObject Piece(string name, Vector3 position, float lifetime)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = name;
            go.transform.position = position;
            go.transform.localScale = Vector3.one * 0.2f;
            go.AddComponent<Rigidbody>();
            go.AddComponent<BloodFXLifetime>().endTime = Time.time + lifetime;
            return go;
        }
    }

    public class BloodFXLifetime : MonoBehaviour
    {
        public float endTime;
        private void Update() { if (Time.time >= endTime) Destroy(gameObject); }
    }

    public class BloodFXHeadBody : GrabbableObject
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() { grabbable = true; grabbableToEnemies = true; }
    }
}
