/*
 * Turns death and weapon events into blood visuals, and shapes how player corpses and gore pieces
 * behave. Harmony hooks on shots, explosions, damage and KillPlayer record shared timestamps,
 * directions and flags in static fields. Later hooks on sounds, decals, gib spawning and body
 * Start read those values to decide whether gore may appear. Nested classes add their own parts: a
 * pooled spray of drops and mist, ragdoll reflexes and kicks from walking players, and water
 * floating for gibs and heads. The host broadcasts each corpse's main rigidbody pose over a named
 * network message, and clients ease their copies toward it.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using Unity.Collections;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Unity.Netcode;
using System.Collections.Generic;

namespace BloodVFXTweaks
{
    [BepInPlugin("com.bradano.bloodvfxtweaks", "BloodVFXTweaks_Updated", "2.4.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shared death and weapon state. The KillPlayer prefix and the weapon hooks write it; the
        /// gore, sound, spray and body-hiding code reads it. Times start at -10, so no time window
        /// is open before the first real event.
        /// </summary>
        public static bool LastDeathAllowsGore = false, WasSinking = false, LastDeathWasGunshot = false;
        public static float LastDeathTime = -10f, LastShotgunTime = -10f, LastExplosionTime = -10f;
        /// <summary>
        /// LastShotgunDir is always a unit vector, because only normalized forward vectors longer
        /// than 0.1 replace it.
        /// </summary>
        public static Vector3 LastShotgunDir = Vector3.forward, LastExplosionPos = Vector3.zero;
        /// <summary>
        /// Holds the materials of blood decals passed through TuneDecal. It is a set, so the same
        /// material enabling twice is stored once.
        /// </summary>
        public static readonly HashSet<Material> TrackedBloodMaterials = new HashSet<Material>();
        /// <summary>
        /// Matched case-insensitively as substrings of shader property names by
        /// FreezeBloodMaterial. A property is zeroed as soon as any one of these occurs in its
        /// name.
        /// </summary>
        private static readonly string[] AnimKeywords = new string[] { "speed", "scroll", "pan", "flow", "wave", "ripple", "wobble", "turbulence", "distort", "warp", "displace", "sway", "pulse", "shimmer", "anim", "freq", "rate", "time" };

        private void Awake()
        {
            Harmony harmony = new Harmony("com.bradano.bloodvfxtweaks");
            // PatchAll with a type applies only the attributed hooks declared on that class. The
            // nested classes are patched by their own calls below, and BloodFXInternalPatches is
            // patched by hand because its targets are looked up by name.
            harmony.PatchAll(typeof(Plugin));
            BloodFXInternalPatches.Apply(harmony);
            harmony.PatchAll(typeof(BloodHitEffectModule));
            harmony.PatchAll(typeof(RagdollManager));
            harmony.PatchAll(typeof(BodySyncPatch));
            // PlayOneShot and Play are overloaded, so each is resolved with an exact parameter
            // list and patched by hand. A lookup that returns null skips that patch instead of
            // failing startup.
            MethodInfo playOneShot = AccessTools.Method(typeof(AudioSource), "PlayOneShot", new Type[] { typeof(AudioClip), typeof(float) }, null);
            if (playOneShot != null) harmony.Patch(playOneShot, prefix: new HarmonyMethod(typeof(Plugin), nameof(MuteGoreSoundOneShot)));
            MethodInfo play = AccessTools.Method(typeof(AudioSource), "Play", Type.EmptyTypes);
            if (play != null) harmony.Patch(play, prefix: new HarmonyMethod(typeof(Plugin), nameof(MuteGoreSoundPlay)));
            Logger.LogInfo("BloodVFXTweaks_Updated 2.4.0 loaded!");
        }

        /// <summary>
        /// Prefix, so the time and direction are stored before the shot's damage is applied. The
        /// 0.35 s window after LastShotgunTime drives wall splatter, the spray and the
        /// gunshot-death checks.
        /// </summary>
        [HarmonyPatch(typeof(ShotgunItem), "ShootGun"), HarmonyPrefix]
        private static void OnShotgunFired(Vector3 shotgunForward)
        {
            LastShotgunTime = Time.time;
            // A near-zero forward vector is ignored and the previous direction is kept.
            if (shotgunForward.sqrMagnitude > 0.01f) LastShotgunDir = shotgunForward.normalized;
        }

        /// <summary>
        /// Hooked to round start and to ship departure. It clears the body sync and ragdoll lists,
        /// hides leftover blood decals, and rewrites the other gib plugin's settings.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "Start"), HarmonyPostfix]
        [HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
        private static void OnRoundStart()
        {
            BodySyncPatch.ClearAll();
            RagdollManager.Clear();
            // Uses the same name test as TuneDecal, minus the drip, wound and footprint terms.
            // Zero fade, zero size and deactivation together hide a decal completely.
            foreach (var d in UnityEngine.Object.FindObjectsOfType<DecalProjector>())
            {
                if (d == null) continue;
                string n = (d.gameObject.name + " " + (d.material != null ? d.material.name : "")).ToLower();
                if (n.Contains("blood") || n.Contains("splat") || n.Contains("puddle") || n.Contains("stain"))
                {
                    d.fadeFactor = 0f; d.size = Vector3.zero; d.gameObject.SetActive(false);
                }
            }
            // Looks up the other gib plugin by its GUID. If it is loaded, its config entries are
            // rewritten by key name and setting type, then saved. Any exception is swallowed so
            // round start still completes.
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue("com.y4ngz.bloodfx", out var info)) return;
                var mod = info.Instance;
                if (mod?.Config == null) return;
                foreach (var kvp in mod.Config.ToList())
                {
                    string key = kvp.Key.Key;
                    // "Gib Death Causes" becomes "Blast" and the partial gib chance becomes 0. The
                    // death, source, full and gib chances become 100, and the three velocity
                    // thresholds become 0. An entry whose setting type differs is left alone.
                    if (key == "Gib Death Causes" && kvp.Value.SettingType == typeof(string)) kvp.Value.BoxedValue = "Blast";
                    else if (key == "Gib Partial Chance" && kvp.Value.SettingType == typeof(float)) kvp.Value.BoxedValue = 0f;
                    else if ((key == "Death Chance" || key == "Source Chance" || key == "Gib Full Chance" || key == "Gib Chance") && kvp.Value.SettingType == typeof(float)) kvp.Value.BoxedValue = 100f;
                    else if ((key == "Gib Full Velocity" || key == "Gib Partial Velocity" || key == "Gib Impact Velocity") && kvp.Value.SettingType == typeof(float)) kvp.Value.BoxedValue = 0f;
                }
                mod.Config.Save();
            }
            catch { }
        }

        /// <summary>
        /// Mech explosions record their position and time. SaveDeathInfo uses them within 1.5 s and
        /// 18 units; IsAllowedBlastGore uses them within 2 s and 22 units.
        /// </summary>
        [HarmonyPatch(typeof(RadMechAI), "SetExplosion"), HarmonyPrefix]
        private static void OnMechExplosion(Vector3 explosionPosition) { LastExplosionTime = Time.time; LastExplosionPos = explosionPosition; }
        [HarmonyPatch(typeof(JetpackItem), "ExplodeJetpackClientRpc"), HarmonyPrefix]
        private static void OnJetpackExplosion(JetpackItem __instance)
        {
            // The time is recorded even when the instance is null. In that case the position stays
            // at the previous explosion's.
            LastExplosionTime = Time.time;
            if (__instance != null) LastExplosionPos = __instance.transform.position;
        }

        /// <summary>
        /// True when jetpack controls are active, a jetpack is held, or one sits in any inventory
        /// slot. A null player gives false.
        /// </summary>
        public static bool HasJetpackEquipped(PlayerControllerB p)
        {
            if (p == null) return false;
            if (p.jetpackControls || p.currentlyHeldObjectServer is JetpackItem) return true;
            if (p.ItemSlots != null) for (int i = 0; i < p.ItemSlots.Length; i++) if (p.ItemSlots[i] is JetpackItem) return true;
            return false;
        }

        /// <summary>
        /// Decides whether a death at pos may show gore. It does when an explosion happened within
        /// 2 s and 22 units, or when the spot is close to a landmine (15), jetpack (20) or mech
        /// (150). A live enemy whose type or object name contains "kiwi" or "woodpecker" within 18
        /// units also counts. Each test scans all scene objects of that type, so the cost grows
        /// with their count.
        /// </summary>
        public static bool IsAllowedBlastGore(Vector3 pos)
        {
            if (Time.time - LastExplosionTime < 2.0f && Vector3.Distance(LastExplosionPos, pos) < 22f) return true;
            foreach (var m in UnityEngine.Object.FindObjectsOfType<Landmine>()) if (m != null && Vector3.Distance(m.transform.position, pos) < 15f) return true;
            foreach (var j in UnityEngine.Object.FindObjectsOfType<JetpackItem>()) if (j != null && Vector3.Distance(j.transform.position, pos) < 20f) return true;
            foreach (var m in UnityEngine.Object.FindObjectsOfType<RadMechAI>()) if (m != null && Vector3.Distance(m.transform.position, pos) < 150f) return true;
            foreach (var e in UnityEngine.Object.FindObjectsOfType<EnemyAI>()) if (e != null && !e.isEnemyDead) {
                string n = (e.GetType().Name + " " + e.gameObject.name).ToLower();
                if ((n.Contains("kiwi") || n.Contains("woodpecker")) && Vector3.Distance(e.transform.position, pos) < 18f) return true;
            }
            return false;
        }

        /// <summary>
        /// Prepares the surface a splatter ray hit to show decals. The renderer is taken from the
        /// collider, else its parents, else its children. For each shared material, _SupportDecals
        /// is set to 1 and _DISABLE_DECALS is turned off. Render queues 2000 to 2224 move up by 225
        /// (2000 becomes 2225, 2100 becomes 2325); other queues are untouched. These are shared
        /// materials, so every renderer using them changes too.
        /// </summary>
        private static void EnableDecalsOnHit(Collider col)
        {
            if (col == null) return;
            var r = col.GetComponent<Renderer>() ?? col.GetComponentInParent<Renderer>() ?? col.GetComponentInChildren<Renderer>();
            if (r == null) return;
            foreach (var m in r.sharedMaterials)
            {
                if (m == null) continue;
                if (m.HasProperty("_SupportDecals")) m.SetFloat("_SupportDecals", 1f);
                if (m.IsKeywordEnabled("_DISABLE_DECALS")) m.DisableKeyword("_DISABLE_DECALS");
                if (m.renderQueue >= 2000 && m.renderQueue < 2225) m.renderQueue = 2225 + (m.renderQueue - 2000);
            }
        }

        /// <summary>
        /// Fans rays outward from a shot victim and stamps copies of a blood decal on the world
        /// surfaces they hit. Both SplatterOnDamage and SaveDeathInfo call it.
        /// </summary>
        public static void SpawnShotgunWallSplatter(Vector3 victimPos, Vector3 dir)
        {
            DecalProjector source = null;
            // Inactive decals are included in the template search. The first decal whose combined
            // name contains "wall" ends the search; failing that, the last one containing "blood"
            // is used. Without any template the method does nothing.
            foreach (var d in UnityEngine.Object.FindObjectsOfType<DecalProjector>(true))
            {
                if (d != null && d.material != null)
                {
                    string n = (d.gameObject.name + " " + d.material.name).ToLower();
                    if (n.Contains("wall") || n.Contains("blood")) { source = d; if (n.Contains("wall")) break; }
                }
            }
            if (source == null) return;
            // The fan is kept horizontal. A direction that is near zero once flattened is replaced
            // by a random unit vector.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = UnityEngine.Random.onUnitSphere;
            dir.Normalize();
            // When there is no StartOfRound, a mask of -1 lets the rays hit every layer.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            Vector3 origin = victimPos + Vector3.up * 1.15f;
            // Casts 12 rays from 1.15 units above the victim's feet. Each ray is turned by a
            // random pitch of ±14° and yaw of ±38°, and reaches 6.8 units. Each ray that hits a
            // non-character surface gets one decal, so a call places between 0 and 12.
            for (int i = 0; i < 12; i++)
            {
                Vector3 rayDir = Quaternion.Euler(UnityEngine.Random.Range(-14f, 14f), UnityEngine.Random.Range(-38f, 38f), 0f) * dir;
                if (Physics.Raycast(origin, rayDir, out RaycastHit hit, 6.8f, mask, QueryTriggerInteraction.Ignore))
                {
                    // Hits on players or enemies are skipped, so decals land only on level
                    // geometry.
                    if (hit.collider != null && (hit.collider.GetComponentInParent<PlayerControllerB>() != null || hit.collider.GetComponentInParent<EnemyAI>() != null)) continue;
                    EnableDecalsOnHit(hit.collider);
                    // The projector looks into the surface. A random roll around its forward axis
                    // keeps neighbouring copies from looking identical.
                    Quaternion rot = Quaternion.LookRotation(-hit.normal, Vector3.up) * Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.forward);
                    // The 0.015 offset along the normal keeps the projector just off the surface.
                    var nd = UnityEngine.Object.Instantiate(source, hit.point + hit.normal * 0.015f, rot);
                    // Enabling the copy runs the TuneDecal postfix on it through OnEnable. Fade
                    // and size are set here afterwards, so this method's values win.
                    nd.gameObject.SetActive(true);
                    nd.fadeFactor = 1f;
                    float s = UnityEngine.Random.Range(0.85f, 1.35f);
                    // Each copy is square, with a random side of 0.85 to 1.35 and a fixed depth of
                    // 0.06.
                    nd.size = new Vector3(s, s, 0.06f);
                    FreezeBloodMaterial(nd.material);
                }
            }
        }

        /// <summary>
        /// Runs after DamagePlayer and splatters only when a shotgun fired within 0.35 s or the
        /// cause is Gunshots. Zero or negative damage is ignored.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer"), HarmonyPostfix]
        private static void SplatterOnDamage(PlayerControllerB __instance, int damageNumber, CauseOfDeath causeOfDeath)
        {
            if (__instance == null || damageNumber <= 0) return;
            if (!(Time.time - LastShotgunTime < 0.35f || causeOfDeath == CauseOfDeath.Gunshots)) return;
            Vector3 p = __instance.transform.position;
            // Uses the recent shotgun's forward direction, otherwise the direction behind the
            // victim.
            Vector3 splatterDir = Time.time - LastShotgunTime < 0.35f ? LastShotgunDir : -__instance.transform.forward;
            // The loop stops at the first live nutcracker within 25 units. Its horizontal offset
            // toward the victim replaces the direction only if that offset is longer than 0.1; the
            // break ends the loop either way.
            foreach (var n in UnityEngine.Object.FindObjectsOfType<NutcrackerEnemyAI>())
            {
                if (n != null && !n.isEnemyDead && Vector3.Distance(n.transform.position, p) < 25f)
                {
                    Vector3 v = p - n.transform.position; v.y = 0f;
                    if (v.sqrMagnitude > 0.01f) splatterDir = v.normalized; break;
                }
            }
            SpawnShotgunWallSplatter(p, splatterDir);
        }

        /// <summary>
        /// Priority.First puts this prefix ahead of other KillPlayer prefixes. The ref arguments it
        /// rewrites (cause, spawnBody, velocity) are what the original method and later patches
        /// receive. It also sets the shared flags that the KillPlayer postfix, the body Start hooks
        /// and the sound prefixes read afterwards.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer"), HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void SaveDeathInfo(PlayerControllerB __instance, ref CauseOfDeath causeOfDeath, ref bool spawnBody, ref Vector3 bodyVelocity)
        {
            // Gunshot deaths keep 32% of the body velocity; for example (10, 0, 0) becomes (3.2,
            // 0, 0).
            if (causeOfDeath == CauseOfDeath.Gunshots) bodyVelocity *= 0.32f;
            Vector3 p = __instance != null ? __instance.transform.position : Vector3.zero;
            bool hasJet = HasJetpackEquipped(__instance);
            // A jetpack anywhere on the player, or an explosion within 1.5 s and 18 units, recasts
            // the cause as Blast.
            if (hasJet || (Time.time - LastExplosionTime < 1.5f && Vector3.Distance(LastExplosionPos, p) < 18f)) causeOfDeath = CauseOfDeath.Blast;
            // A Gravity death never allows gore. A Blast death always does, and BlockGibs honours
            // this for 2 s while the sound prefixes honour it for 1.5 s.
            LastDeathAllowsGore = (causeOfDeath != CauseOfDeath.Gravity) && (hasJet || causeOfDeath == CauseOfDeath.Blast || IsAllowedBlastGore(p));
            LastDeathTime = Time.time;
            // True for any cause when a shotgun fired within the last 0.35 s, not just for
            // Gunshots.
            LastDeathWasGunshot = causeOfDeath == CauseOfDeath.Gunshots || (Time.time - LastShotgunTime < 0.35f);
            if (LastDeathWasGunshot && __instance != null)
            {
                Vector3 splatterDir = Time.time - LastShotgunTime < 0.35f ? LastShotgunDir : -__instance.transform.forward;
                foreach (var n in UnityEngine.Object.FindObjectsOfType<NutcrackerEnemyAI>())
                {
                    if (n != null && !n.isEnemyDead && Vector3.Distance(n.transform.position, p) < 25f)
                    {
                        Vector3 v = p - n.transform.position; v.y = 0f;
                        if (v.sqrMagnitude > 0.01f) splatterDir = v.normalized; break;
                    }
                }
                SpawnShotgunWallSplatter(p, splatterDir);
            }
            // Counts as quicksand when the player is sinking or the sinking value is above 0.15.
            bool quicksand = __instance != null && (__instance.isSinking || __instance.sinkingValue > 0.15f);
            bool swimming = __instance != null && __instance.isUnderwater && causeOfDeath == CauseOfDeath.Drowning && !quicksand;
            bool sandworm = false;
            // Sandworms are searched only when gore is not allowed; a worm within 16 units counts.
            if (__instance != null && !LastDeathAllowsGore)
            {
                foreach (var w in UnityEngine.Object.FindObjectsOfType<SandWormAI>())
                {
                    if (w != null && Vector3.Distance(w.transform.position, p) < 16f) { sandworm = true; break; }
                }
            }
            // WasSinking stays set until the next death and is read by OnDeadBodyStart. A sinking
            // or sandworm death gets no body, while a plain drowning while swimming is forced to
            // spawn one.
            WasSinking = quicksand || sandworm;
            if (WasSinking) spawnBody = false;
            else if (swimming) spawnBody = true;
        }

        /// <summary>
        /// A case-insensitive substring test on the object's name, so a clip named "grip" counts
        /// because it contains "rip". A null object is not gore.
        /// </summary>
        private static bool IsGore(UnityEngine.Object c)
        {
            if (c == null) return false;
            string n = c.name.ToLower();
            return n.Contains("gib") || n.Contains("gore") || n.Contains("flesh") || n.Contains("burst") ||
                   n.Contains("crunch") || n.Contains("rip") || n.Contains("tear");
        }

        // The local player's object, dead or alive. A host also owns the unused slots, which are
        // neither controlled nor dead.
        private static bool IsLocalPlayer(PlayerControllerB p)
        {
            return p.IsOwner && (p.isPlayerControlled || p.isPlayerDead);
        }
        /// <summary>
        /// Returning false from a Harmony prefix skips the original call. Gore-named clips play
        /// only within 1.5 s of a death that allowed gore; other clips always play. The Play hook
        /// also lets the call through when the source is null.
        /// </summary>
        public static bool MuteGoreSoundOneShot(AudioClip clip) { return !IsGore(clip) || (Time.time - LastDeathTime < 1.5f && LastDeathAllowsGore); }
        public static bool MuteGoreSoundPlay(AudioSource __instance) { return __instance == null || !IsGore(__instance.clip) || (Time.time - LastDeathTime < 1.5f && LastDeathAllowsGore); }

        /// <summary>
        /// A body starting while WasSinking is set and its player is dead is hidden and never
        /// registered for sync. WasSinking is one global flag, so this applies to any such body,
        /// not only the latest victim's. Every other body is registered with BodySyncPatch.
        /// </summary>
        [HarmonyPatch(typeof(DeadBodyInfo), "Start"), HarmonyPostfix]
        private static void OnDeadBodyStart(DeadBodyInfo __instance)
        {
            if (__instance == null) return;
            if (WasSinking && __instance.playerScript != null && __instance.playerScript.isPlayerDead)
            {
                __instance.gameObject.SetActive(false);
                return;
            }
            BodySyncPatch.RegisterBody(__instance);
        }

        /// <summary>
        /// Runs after each player's LateUpdate and turns the spectate camera back on for the owning
        /// dead player whenever it is off.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate"), HarmonyPostfix]
        private static void FixCam(PlayerControllerB __instance)
        {
            if (__instance.IsOwner && __instance.isPlayerDead && __instance.playersManager?.spectateCamera != null && !__instance.playersManager.spectateCamera.enabled)
                __instance.playersManager.spectateCamera.enabled = true;
        }

        /// <summary>
        /// Makes a blood material static and matte. It sets smoothness to 0.3, metallic to 0, and
        /// the main texture offset to zero. It also zeroes every float, range or vector property
        /// whose name contains any AnimKeywords entry. Colour and texture properties are left
        /// unchanged. A material or shader that is null is skipped.
        /// </summary>
        public static void FreezeBloodMaterial(Material mat)
        {
            if (mat == null || mat.shader == null) return;
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.3f);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            mat.mainTextureOffset = Vector2.zero;
            Shader sh = mat.shader;
            // For example, "_ScrollSpeed" lowercases to "_scrollspeed", which contains "speed", so
            // it is set to 0. A matching vector property is set to all zeros instead.
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                string name = sh.GetPropertyName(i);
                string lower = name.ToLower();
                for (int k = 0; k < AnimKeywords.Length; k++)
                {
                    if (lower.Contains(AnimKeywords[k]))
                    {
                        var type = sh.GetPropertyType(i);
                        if (type == ShaderPropertyType.Float || type == ShaderPropertyType.Range) mat.SetFloat(name, 0f);
                        else if (type == ShaderPropertyType.Vector) mat.SetVector(name, Vector4.zero);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs each time a decal is enabled, with a wider name filter than round start. Blood
        /// decals enabled within 3 s of a level load are hidden. Later ones get full fade and are
        /// tracked and frozen, and their depth is capped at 0.25, so a size of (2, 2, 1) becomes
        /// (2, 2, 0.25).
        /// </summary>
        [HarmonyPatch(typeof(DecalProjector), "OnEnable"), HarmonyPostfix]
        private static void TuneDecal(DecalProjector __instance)
        {
            if (__instance == null) return;
            string name = (__instance.gameObject.name + " " + (__instance.material != null ? __instance.material.name : "")).ToLower();
            if (!(name.Contains("blood") || name.Contains("splat") || name.Contains("puddle") || name.Contains("stain") || name.Contains("drip") || name.Contains("wound") || name.Contains("footprint") || name.Contains("boot") || name.Contains("step"))) return;
            if (Time.timeSinceLevelLoad < 3f)
            {
                __instance.fadeFactor = 0f; __instance.size = Vector3.zero; __instance.gameObject.SetActive(false);
                return;
            }
            __instance.fadeFactor = 1f;
            if (__instance.material != null)
            {
                TrackedBloodMaterials.Add(__instance.material);
                FreezeBloodMaterial(__instance.material);
            }
            if (__instance.size.z > 0.25f) __instance.size = new Vector3(__instance.size.x, __instance.size.y, 0.25f);
        }

        /// <summary>
        /// Produces the blood spray on shot or killed players. It has two red mist particle systems
        /// cloned from game effects, plus a pool of 120 small spheres. SpawnHit emits mist and
        /// claims pool drops round-robin, and Tick moves, fades and lands the active drops once per
        /// frame on the local player's LateUpdate.
        /// </summary>
        public class BloodHitEffectModule
        {
            /// <summary>
            /// One pooled drop. Tier 0 moves fastest and falls fastest with the shortest life,
            /// while tier 2 is the slowest and longest-lived. The dark flag picks the colour
            /// palette, and landed freezes the position.
            /// </summary>
            private class Drop
            {
                public Transform tr;
                public Material mat;
                public Vector3 pos, burstDir;
                public float burstSpeed, fallSpeed, age, maxAge, baseScale, phase;
                public int tier;
                public bool dark, landed;
            }
            private static readonly List<Drop> Pool = new List<Drop>();
            private static GameObject root;
            private static ParticleSystem mistHeavy, mistLight;
            /// <summary>
            /// Index of the next pool slot, wrapping at the pool size. Once more than 120 drops are
            /// spawned, the oldest slots are reused even if still visible.
            /// </summary>
            private static int cur;

            /// <summary>
            /// Clones a loaded jetpack smoke trail, or else a steam valve's particle system.
            /// Resources.FindObjectsOfTypeAll also finds inactive objects, not just active scene
            /// ones. Returns null when neither exists. The clone is recoloured red, set not to
            /// loop, and persists across scenes. Its emission is off, so particles appear only
            /// through Emit.
            /// </summary>
            private static ParticleSystem BuildMist(string name, float alpha)
            {
                ParticleSystem sourceMist = null;
                foreach (JetpackItem j in Resources.FindObjectsOfTypeAll<JetpackItem>())
                {
                    if (j != null && j.smokeTrailParticle != null)
                    {
                        sourceMist = j.smokeTrailParticle;
                        break;
                    }
                }
                if (sourceMist == null)
                {
                    foreach (SteamValveHazard v in Resources.FindObjectsOfTypeAll<SteamValveHazard>())
                    {
                        if (v != null && v.valveSteamParticle != null)
                        {
                            sourceMist = v.valveSteamParticle;
                            break;
                        }
                    }
                }
                if (sourceMist == null) return null;

                GameObject go = UnityEngine.Object.Instantiate(sourceMist.gameObject);
                go.name = name;
                UnityEngine.Object.DontDestroyOnLoad(go);
                ParticleSystem ps = go.GetComponent<ParticleSystem>();
                var main = ps.main;
                main.loop = false; main.playOnAwake = false;
                // Start colour is random between two reds. The alpha argument sets opacity, with
                // the darker end at 80% of it.
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.72f, 0.02f, 0.02f, alpha), new Color(0.45f, 0.01f, 0.01f, alpha * 0.8f));
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.4f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.08f, 0.28f);
                main.startSize = new ParticleSystem.MinMaxCurve(1.05f, 1.45f);

                var col = ps.colorOverLifetime;
                col.enabled = true;
                Gradient g = new Gradient();
                // Opacity rises from 0 to full by 14% of each particle's lifetime and falls to 0
                // at its end, while the colour darkens.
                g.SetKeys(
                    new GradientColorKey[] { new GradientColorKey(new Color(0.68f, 0.02f, 0.02f), 0f), new GradientColorKey(new Color(0.32f, 0.01f, 0.01f), 1f) },
                    new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.14f), new GradientAlphaKey(0f, 1f) }
                );
                col.color = new ParticleSystem.MinMaxGradient(g);

                var em = ps.emission; em.enabled = false;
                var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.12f;

                var pr = go.GetComponent<ParticleSystemRenderer>();
                if (pr != null && pr.sharedMaterial != null)
                {
                    // The material is copied, so recolouring does not alter the shared material of
                    // the source effect.
                    Material mm = new Material(pr.sharedMaterial);
                    Color c = new Color(0.88f, 0.035f, 0.03f, alpha);
                    if (mm.HasProperty("_BaseColor")) mm.SetColor("_BaseColor", c);
                    if (mm.HasProperty("_UnlitColor")) mm.SetColor("_UnlitColor", c);
                    if (mm.HasProperty("_Color")) mm.SetColor("_Color", c);
                    pr.sharedMaterial = mm;
                }
                return ps;
            }

            /// <summary>
            /// A mist that is still null is rebuilt on every call, so the lookup retries until a
            /// source effect has loaded.
            /// </summary>
            private static void EnsureMist()
            {
                if (mistHeavy == null) mistHeavy = BuildMist("Bradano_BloodMistHeavy", 0.78f);
                if (mistLight == null) mistLight = BuildMist("Bradano_BloodMistLight", 0.24f);
            }

            /// <summary>
            /// The pool is built once for each lifetime of the root object. If the root is
            /// destroyed, the list is cleared and 120 new drops are made.
            /// </summary>
            private static void EnsurePool()
            {
                if (root != null) return;
                root = new GameObject("Bradano_BloodAshPool");
                UnityEngine.Object.DontDestroyOnLoad(root);
                Pool.Clear();
                for (int i = 0; i < 120; i++)
                {
                    GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    go.name = "BloodDrop_" + i;
                    // Colliders are removed so drops never block anything, and so the landing
                    // raycasts in Tick do not hit other drops.
                    UnityEngine.Object.Destroy(go.GetComponent<Collider>());
                    go.transform.SetParent(root.transform, false);
                    // A transparent HDRP unlit material with depth writing off and queue 3076.
                    // ValidateMaterial lets HDRP apply the keywords and passes for the changed
                    // surface settings.
                    Material mat = new Material(Shader.Find("HDRP/Unlit"));
                    mat.SetColor("_UnlitColor", Color.clear); mat.SetFloat("_SurfaceType", 1f);
                    mat.SetFloat("_BlendMode", 0f); mat.SetFloat("_ZWrite", 0f);
                    HDMaterial.ValidateMaterial(mat); mat.renderQueue = 3076;
                    MeshRenderer mr = go.GetComponent<MeshRenderer>();
                    mr.sharedMaterial = mat; mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
                    go.SetActive(false);
                    // Dark alternates with the index and tier cycles 0, 1, 2, so any run of
                    // consecutive slots mixes both palettes and all tiers.
                    Pool.Add(new Drop { tr = go.transform, mat = mat, dark = (i % 2 == 1), tier = i % 3 });
                }
            }

            /// <summary>
            /// A lethal hit emits 9 mist particles and 36 drops; a non-lethal hit emits 3 and 22.
            /// </summary>
            public static void SpawnHit(Vector3 hitPos, Vector3 dir, bool lethal)
            {
                EnsureMist();
                EnsurePool();
                if (dir.sqrMagnitude < 0.01f) dir = UnityEngine.Random.onUnitSphere;
                dir.Normalize();

                // Whichever mist is null is skipped, and the drops still spawn.
                ParticleSystem mist = lethal ? mistHeavy : mistLight;
                if (mist != null)
                {
                    mist.transform.position = hitPos;
                    mist.transform.rotation = Quaternion.LookRotation(dir);
                    mist.Emit(lethal ? 9 : 3);
                }

                int n = lethal ? 36 : 22;
                for (int k = 0; k < n; k++)
                {
                    Drop d = Pool[cur];
                    cur = (cur + 1) % Pool.Count;
                    // Resetting landed and age brings back a reused slot that was resting or
                    // fading.
                    d.landed = false; d.age = 0f; d.phase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    Vector2 ring = UnityEngine.Random.insideUnitCircle;
                    Vector2 side = ring.normalized * UnityEngine.Random.Range(0.35f, 1f);
                    d.pos = hitPos + UnityEngine.Random.insideUnitSphere * 0.1f;
                    // The burst is a random sideways offset of length 0.35 to 1 plus 1.15 times
                    // the hit direction, with only a slight vertical part; dir.y is ignored. For
                    // example, with dir (1, 0, 0) and side (0, 0.5), the burst is about (1.15, 0,
                    // 0.5) before normalizing.
                    Vector3 burst = new Vector3(side.x + dir.x * 1.15f, UnityEngine.Random.Range(-0.12f, 0.08f), side.y + dir.z * 1.15f);
                    d.burstDir = burst.normalized;
                    // The slot's tier picks each range. For example, tier 0 bursts at 5.5 to 8.2,
                    // falls at 0.48 to 0.68 and lives 7 to 9.5 s.
                    d.burstSpeed = d.tier == 0 ? UnityEngine.Random.Range(5.5f, 8.2f) : (d.tier == 1 ? UnityEngine.Random.Range(4.2f, 6.5f) : UnityEngine.Random.Range(3.2f, 5f));
                    d.fallSpeed = d.tier == 0 ? UnityEngine.Random.Range(0.48f, 0.68f) : (d.tier == 1 ? UnityEngine.Random.Range(0.22f, 0.34f) : UnityEngine.Random.Range(0.1f, 0.17f));
                    d.maxAge = d.tier == 0 ? UnityEngine.Random.Range(7f, 9.5f) : (d.tier == 1 ? UnityEngine.Random.Range(9f, 12f) : UnityEngine.Random.Range(11f, 14.5f));
                    d.baseScale = UnityEngine.Random.Range(0.013f, 0.021f);
                    d.tr.position = d.pos;
                    d.tr.localScale = Vector3.one * d.baseScale;
                    d.tr.gameObject.SetActive(true);
                }
            }

            /// <summary>
            /// True when any active turret in Firing mode is within 38 units.
            /// </summary>
            private static bool IsTurretShot(Vector3 pos)
            {
                foreach (var t in UnityEngine.Object.FindObjectsOfType<Turret>())
                {
                    if (t != null && t.isActiveAndEnabled && t.turretMode == TurretMode.Firing && Vector3.Distance(t.transform.position, pos) < 38f) return true;
                }
                return false;
            }

            /// <summary>
            /// Gun spray applies after a shotgun shot within 0.35 s or near a firing turret.
            /// </summary>
            private static bool IsAllowedGunOrTurret(Vector3 pos)
            {
                return Time.time - LastShotgunTime < 0.35f || IsTurretShot(pos);
            }

            /// <summary>
            /// Light spray for living players hit by a shotgun or turret, 1.15 units above the
            /// feet. The direction is the recent shotgun's forward vector, else the damage force,
            /// else behind the player.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer"), HarmonyPostfix]
            private static void SprayOnDamage(PlayerControllerB __instance, int damageNumber, Vector3 force, CauseOfDeath causeOfDeath)
            {
                if (__instance == null || __instance.isPlayerDead || damageNumber <= 0 || !IsAllowedGunOrTurret(__instance.transform.position)) return;
                Vector3 dir = (Time.time - LastShotgunTime < 0.35f) ? LastShotgunDir : (force.sqrMagnitude > 0.01f ? force.normalized : -__instance.transform.forward);
                SpawnHit(__instance.transform.position + Vector3.up * 1.15f, dir, false);
            }

            /// <summary>
            /// This postfix runs after the SaveDeathInfo prefix, so LastDeathAllowsGore already
            /// describes this death. It sprays the heavy burst for a gun or turret kill, or for any
            /// death that allows gore.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer"), HarmonyPostfix]
            private static void SprayOnKill(PlayerControllerB __instance, Vector3 bodyVelocity, CauseOfDeath causeOfDeath)
            {
                if (__instance == null || (!IsAllowedGunOrTurret(__instance.transform.position) && !LastDeathAllowsGore)) return;
                Vector3 dir = (Time.time - LastShotgunTime < 0.35f) ? LastShotgunDir : (bodyVelocity.sqrMagnitude > 0.01f ? bodyVelocity.normalized : -__instance.transform.forward);
                SpawnHit(__instance.transform.position + Vector3.up * 1.15f, dir, true);
            }

            [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate"), HarmonyPostfix]
            private static void Tick(PlayerControllerB __instance)
            {
                // Same owner guard as TickKick, so drops advance once per frame rather than once
                // per player or unused slot.
                if (__instance == null || !IsLocalPlayer(__instance) || Pool.Count == 0) return;
                // Drops keep updating while the pool exists, even when a player is not in view.
                float dt = Time.deltaTime;
                float worldTime = Time.time;
                int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
                RaycastHit hit = new RaycastHit();
                for (int i = 0; i < Pool.Count; i++)
                {
                    Drop d = Pool[i];
                    if (!d.tr.gameObject.activeSelf) continue;
                    d.age += dt;
                    // Expired drops are hidden but stay in the pool for reuse.
                    if (d.age >= d.maxAge) { d.tr.gameObject.SetActive(false); continue; }
                    float t = d.age / d.maxAge;
                    // Opacity fades in over the first 4% of a drop's life, then fades after 35%
                    // with a power of 1.6. For example, at t = 0.02 it is 0.5, and at t = 0.675 it
                    // is 0.5^1.6, about 0.33.
                    float alpha = Mathf.Clamp01(t / 0.04f) * Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(0f, (t - 0.35f) / 0.65f)), 1.6f);

                    if (!d.landed)
                    {
                        // The burst decays quickly: at 0.1 s the factor is e^-1.35, about 0.26.
                        // Gravity ramps in as the burst fades, reaching about 0.89 by 0.5 s.
                        float burstBlend = Mathf.Exp(-d.age * 13.5f);
                        float gravity = 1f - Mathf.Exp(-d.age * 4.5f);
                        Vector3 burst = d.burstDir * (d.burstSpeed * burstBlend);
                        Vector3 fall = Vector3.down * (d.fallSpeed * gravity);
                        // Side-to-side flutter grows with the gravity ramp and is larger for
                        // lighter tiers: 0.22, 0.34 or 0.44.
                        float flutter = gravity * (d.tier == 0 ? 0.22f : (d.tier == 1 ? 0.34f : 0.44f));
                        Vector3 wind = new Vector3(Mathf.Sin(worldTime * 1.65f + d.phase) * flutter + Mathf.Cos(worldTime * 0.8f + d.phase) * (flutter * 0.5f), Mathf.Sin(worldTime * 1.9f + d.phase) * (flutter * 0.14f), Mathf.Cos(worldTime * 1.45f + d.phase) * flutter);
                        Vector3 move = (burst + fall + wind) * dt;
                        Vector3 next = d.pos + move;
                        // Landing is tested only after 0.16 s, so drops leave the body first. The
                        // downward ray starts 0.04 above the drop and reaches this frame's fall
                        // plus 0.09. On a hit the drop rests 0.014 above the surface and stops
                        // moving, but keeps fading.
                        if (d.age > 0.16f && Physics.Raycast(d.pos + Vector3.up * 0.04f, Vector3.down, out hit, Mathf.Abs(move.y) + 0.09f, mask, QueryTriggerInteraction.Ignore))
                        {
                            d.pos = hit.point + Vector3.up * 0.014f;
                            d.landed = true;
                        }
                        else d.pos = next;
                    }

                    // Rim brightness starts near full and reaches zero at 83% of the life, pulsing
                    // between 75% and 100%. The light palette's top red of 1.15 goes above 1.
                    float rim = Mathf.Clamp01(1f - t * 1.2f) * (0.75f + 0.25f * Mathf.Sin(worldTime * 3.5f + d.phase));
                    Color c = d.dark ? Color.Lerp(new Color(0.24f, 0.012f, 0.012f, alpha), new Color(0.65f, 0.035f, 0.02f, alpha), rim) : Color.Lerp(new Color(0.45f, 0.02f, 0.015f, alpha), new Color(1.15f, 0.06f, 0.03f, alpha), rim);
                    d.mat.SetColor("_UnlitColor", c);
                    d.tr.position = d.pos;
                    // Size shrinks with opacity, from full at opacity 1 to half at opacity 0.
                    d.tr.localScale = Vector3.one * (d.baseScale * (0.5f + alpha * 0.5f));
                }
            }
        }

        /// <summary>
        /// Hooks into the other gib plugin's types, found by name strings at startup. Any method
        /// that cannot be found is simply not patched.
        /// </summary>
        public class BloodFXInternalPatches
        {
            public static void Apply(Harmony harmony)
            {
                MethodInfo resolve = AccessTools.Method("Y4NGZCompany.Experience.BloodFX.BloodFXGibResolver:Resolve");
                if (resolve != null) harmony.Patch(resolve, prefix: new HarmonyMethod(typeof(BloodFXInternalPatches), nameof(BlockGibs)));
                MethodInfo spawn = AccessTools.Method("Y4NGZCompany.Experience.BloodFX.BloodFXGibPieces:Spawn");
                if (spawn != null) harmony.Patch(spawn, prefix: new HarmonyMethod(typeof(BloodFXInternalPatches), nameof(KeepGibs)));
                MethodInfo headStart = AccessTools.Method("Y4NGZCompany.Experience.BloodFX.BloodFXHeadBody:Start");
                if (headStart != null) harmony.Patch(headStart, postfix: new HarmonyMethod(typeof(BloodFXInternalPatches), nameof(OnHeadStart)));
            }

            /// <summary>
            /// Lets the original resolver run only within 2 s of a death that allowed gore.
            /// Otherwise it skips the resolver and returns a default-constructed resolution object.
            /// If that type cannot be found, __result is left as it was.
            /// </summary>
            private static bool BlockGibs(ref object __result)
            {
                if (Time.time - LastDeathTime < 2.0f && LastDeathAllowsGore) return true;
                Type t = AccessTools.TypeByName("Y4NGZCompany.Experience.BloodFX.BloodFXGibResolution");
                if (t != null) __result = Activator.CreateInstance(t);
                return false;
            }

            /// <summary>
            /// Records the spawn time, which makes Nudge hold off for 1.2 s, then extends the
            /// outcome's LifetimeSeconds field if it has one.
            /// </summary>
            private static void KeepGibs(ref object outcome)
            {
                BodySyncPatch.NotifyGibsSpawned();
                var f = outcome?.GetType()?.GetField("LifetimeSeconds", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // The outcome may be a value type, in which case the field is written into the box
                // that the ref holds. 99999 s is roughly 27.8 hours.
                if (f != null) f.SetValue(outcome, 99999f);
            }

            /// <summary>
            /// Makes a spawned head piece impossible for players or enemies to pick up and
            /// registers it for floating and nudging. It removes its scan nodes and moves its whole
            /// hierarchy to layer 2, Unity's built-in Ignore Raycast layer.
            /// </summary>
            private static void OnHeadStart(Component __instance)
            {
                if (__instance == null) return;
                if (__instance is GrabbableObject head) { head.grabbable = false; head.grabbableToEnemies = false; }
                BodySyncPatch.RegisterHead(__instance);
                foreach (var s in __instance.GetComponentsInChildren<ScanNodeProperties>(true)) UnityEngine.Object.Destroy(s);
                foreach (var child in __instance.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = 2;
            }
        }

        /// <summary>
        /// Shapes player ragdolls. On body Start it stiffens joints, sets masses and drag, and
        /// gives an initial kick plus the player's last velocity. For the first 0.75 s, FixedUpdate
        /// applies a reflex pose, and during play, walking players push resting corpses aside.
        /// TickKick's per-player velocity samples feed the inherited velocity at death.
        /// </summary>
        public class RagdollManager
        {
            private static readonly List<Body> Bodies = new List<Body>();
            /// <summary>
            /// Done holds body instance ids already set up, so a repeated Start is ignored. Hist
            /// holds the latest velocity sample per player instance id. IgnoredBeePairs is not
            /// emptied by Clear.
            /// </summary>
            private static readonly HashSet<int> Done = new HashSet<int>();
            private static readonly Dictionary<int, Sample> Hist = new Dictionary<int, Sample>();
            private static readonly HashSet<int> IgnoredBeePairs = new HashSet<int>();
            /// <summary>
            /// Per-body state: the death time t0, the kick direction, the forward vector at death,
            /// the classified limbs, and the next twitch time for electrocution.
            /// </summary>
            private class Body { public DeadBodyInfo info; public Rigidbody head, torso; public List<Rigidbody> rbs = new List<Rigidbody>(), legs = new List<Rigidbody>(), arms = new List<Rigidbody>(); public Vector3 dir, bodyForward; public float t0, twitchT; public DeathReflexType reflex; }
            private enum DeathReflexType { ClutchBelly, BraceFall, Electrocution }
            private struct Sample { public Vector3 vel, pos; public float ts; }

            /// <summary>
            /// True for RedLocustBees or any enemy whose type or object name contains "bee".
            /// </summary>
            private static bool IsBeeEnemy(EnemyAI e)
            {
                if (e == null) return false;
                if (e is RedLocustBees) return true;
                string n = (e.GetType().Name + " " + e.gameObject.name).ToLower();
                return n.Contains("bee");
            }

            private static bool IsNearBees(Vector3 pos)
            {
                foreach (var e in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
                {
                    if (IsBeeEnemy(e) && Vector3.Distance(e.transform.position, pos) < 15f) return true;
                }
                return false;
            }

            /// <summary>
            /// Turns off collisions between every corpse collider and every bee collider. Each
            /// pair's two instance ids are combined into one key, and IgnoreCollision runs only the
            /// first time a key is added.
            /// </summary>
            private static void IgnoreBeesForBody(DeadBodyInfo db)
            {
                if (db == null) return;
                var bodyCols = db.GetComponentsInChildren<Collider>(true);
                foreach (var e in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
                {
                    if (!IsBeeEnemy(e)) continue;
                    var beeCols = e.GetComponentsInChildren<Collider>(true);
                    for (int i = 0; i < bodyCols.Length; i++)
                    {
                        for (int j = 0; j < beeCols.Length; j++)
                        {
                            if (bodyCols[i] == null || beeCols[j] == null) continue;
                            int key = bodyCols[i].GetInstanceID() ^ (beeCols[j].GetInstanceID() * 397);
                            if (IgnoredBeePairs.Add(key)) Physics.IgnoreCollision(bodyCols[i], beeCols[j], true);
                        }
                    }
                }
            }

            /// <summary>
            /// Clears bodies, setup ids and samples between rounds. IgnoredBeePairs is kept.
            /// </summary>
            public static void Clear()
            {
                Bodies.Clear(); Done.Clear(); Hist.Clear();
            }

            [HarmonyPatch(typeof(DeadBodyInfo), "Start"), HarmonyPostfix]
            private static void OnBodySpawn(DeadBodyInfo __instance)
            {
                if (__instance == null || !Done.Add(__instance.GetInstanceID())) return;
                IgnoreBeesForBody(__instance);
                Collider[] cols = __instance.GetComponentsInChildren<Collider>(true);
                // A body's own colliders ignore each other, so an 11-collider body sets up 55
                // pairs.
                for (int a = 0; a < cols.Length; a++)
                    for (int c = a + 1; c < cols.Length; c++) if (cols[a] != null && cols[c] != null) Physics.IgnoreCollision(cols[a], cols[c], true);
                
                foreach (var j in __instance.GetComponentsInChildren<CharacterJoint>(true))
                {
                    if (j == null) continue;
                    // Joint projection and tighter twist and swing limits keep limbs from
                    // stretching or bending far.
                    j.enableProjection = true; j.projectionDistance = 0.03f; j.projectionAngle = 14f;
                    var low = j.lowTwistLimit; low.limit = -15f; j.lowTwistLimit = low;
                    var high = j.highTwistLimit; high.limit = 22f; j.highTwistLimit = high;
                    var sw1 = j.swing1Limit; sw1.limit = 34f; j.swing1Limit = sw1;
                    var sw2 = j.swing2Limit; sw2.limit = 28f; j.swing2Limit = sw2;
                }

                Vector3 inherited = Vector3.zero;
                // Uses the dead player's last sample only if it is at most 0.45 s old, and clamps
                // it to a length of 8.5. TickKick skips dead players, so this entry is the
                // player's last sample taken while alive.
                if (__instance.playerScript != null && Hist.TryGetValue(__instance.playerScript.GetInstanceID(), out Sample s) && Time.time - s.ts <= 0.45f) inherited = Vector3.ClampMagnitude(s.vel, 8.5f);

                bool shot = __instance.causeOfDeath == CauseOfDeath.Gunshots;
                bool blast = __instance.causeOfDeath == CauseOfDeath.Blast;
                // The kick points backward from the body with a random ±0.38 sideways lean.
                Vector3 baseDir = -__instance.transform.forward + __instance.transform.right * (UnityEngine.Random.value > 0.5f ? 0.38f : -0.38f);
                Vector3 dir = baseDir.normalized;
                Vector3 kick;
                // Gunshot kicks are dir × 5.2 plus 1.6 up, blast kicks are dir × 7.5 plus 3.2 up,
                // and other deaths get dir × 1.45.
                if (shot) kick = dir * 5.2f + Vector3.up * 1.6f;
                else kick = blast ? (dir * 7.5f + Vector3.up * 3.2f) : (dir * 1.45f);

                DeathReflexType reflex;
                // Electrocution away from bees twitches. Falls, blasts, or an inherited speed
                // above 4.2 brace; for example, a player running at 5 braces. Everything else
                // clutches the belly.
                if (__instance.causeOfDeath == CauseOfDeath.Electrocution && !IsNearBees(__instance.transform.position)) reflex = DeathReflexType.Electrocution;
                else if (__instance.causeOfDeath == CauseOfDeath.Gravity || blast || inherited.magnitude > 4.2f) reflex = DeathReflexType.BraceFall;
                else reflex = DeathReflexType.ClutchBelly;

                Body b = new Body { info = __instance, dir = dir, bodyForward = __instance.transform.forward, t0 = Time.time, reflex = reflex, twitchT = Time.time + 0.25f };
                
                foreach (var rb in __instance.GetComponentsInChildren<Rigidbody>(true))
                {
                    if (rb == null) continue;
                    string n = rb.gameObject.name.ToLower();
                    // Torso parts weigh 13.5, leg parts 5.8 and the rest 3.2. Feet match no mass
                    // term, so they get 3.2.
                    rb.mass = (n.Contains("pelvis") || n.Contains("spine") || n.Contains("torso") || n.Contains("chest")) ? 13.5f : ((n.Contains("thigh") || n.Contains("leg") || n.Contains("calf") || n.Contains("shin")) ? 5.8f : 3.2f);
                    // Parts are checked in this order: head first, then torso, where pelvis or
                    // spine replaces an earlier chest. Foot parts count as legs, and arm or hand
                    // parts as arms.
                    if (n.Contains("head")) b.head = rb;
                    else if (n.Contains("spine") || n.Contains("pelvis") || n.Contains("chest")) { if (b.torso == null || n.Contains("pelvis") || n.Contains("spine")) b.torso = rb; }
                    else if (n.Contains("thigh") || n.Contains("leg") || n.Contains("foot") || n.Contains("calf") || n.Contains("shin")) b.legs.Add(rb);
                    else if (n.Contains("arm") || n.Contains("hand") || n.Contains("forearm")) b.arms.Add(rb);
                    
                    rb.drag = 1.15f; rb.angularDrag = 3.8f; rb.solverIterations = 12; rb.maxDepenetrationVelocity = 0.75f;
                    rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic; rb.interpolation = RigidbodyInterpolation.Interpolate;
                    // Head, chest and spine get 118% of the kick, lower legs and feet 55%, and
                    // other parts the full kick.
                    Vector3 extra = (n.Contains("head") || n.Contains("chest") || n.Contains("spine")) ? kick * 1.18f : ((n.Contains("foot") || n.Contains("shin") || n.Contains("calf")) ? kick * 0.55f : kick);
                    // For example, with an inherited (4, 0, 0) and a blast kick of (7.5, 3.2, 0)
                    // on the chest, velocity is (4.6, 0, 0) + (8.85, 3.776, 0). Electrocution
                    // keeps only 40% of the inherited part.
                    rb.velocity = (reflex == DeathReflexType.Electrocution ? inherited * 0.4f : inherited * 1.15f) + extra;
                    b.rbs.Add(rb);
                }
                // Bodies without rigidbodies are not tracked.
                if (b.rbs.Count > 0) Bodies.Add(b);
            }

            [HarmonyPatch(typeof(DeadBodyInfo), "FixedUpdate"), HarmonyPostfix]
            private static void OnBodyFixed(DeadBodyInfo __instance)
            {
                // Runs on each body's physics step, and does nothing while the body is held. The
                // whole list is scanned each call, so destroyed entries are pruned here.
                if (__instance == null || (__instance.grabBodyObject != null && __instance.grabBodyObject.isHeld)) return;
                for (int bi = Bodies.Count - 1; bi >= 0; bi--)
                {
                    Body b = Bodies[bi];
                    if (b.info == null) { Bodies.RemoveAt(bi); continue; }
                    if (b.info != __instance) continue;
                    float age = Time.time - b.t0;
                    if (age < 0.75f)
                    {
                        // Reflex strength falls linearly from 1 to 0 over 0.75 s; at 0.375 s it is
                        // 0.5, so the head pull is 9.
                        float impulse = 1f - (age / 0.75f);
                        float pull = impulse * 18f;
                        if (b.head != null) b.head.AddForce(b.dir * pull, ForceMode.Force);
                        foreach (var r in b.legs) if (r != null) r.AddForce(-b.dir * (pull * 0.85f), ForceMode.Force);
                        if (b.reflex == DeathReflexType.ClutchBelly && b.torso != null)
                        {
                            // Clutching pulls the arms toward a point 0.14 ahead of and 0.08 below
                            // the torso's centre of mass.
                            Vector3 guard = b.torso.worldCenterOfMass + b.bodyForward * 0.14f - Vector3.up * 0.08f;
                            foreach (var r in b.arms) if (r != null) { Vector3 d = guard - r.worldCenterOfMass; r.AddForce(d.normalized * (impulse * 28f), ForceMode.Force); }
                            b.torso.AddForce(b.bodyForward * (impulse * 14f), ForceMode.Force);
                        }
                        else if (b.reflex == DeathReflexType.BraceFall)
                        {
                            // Bracing pushes the arms forward and up, at 0.85 forward to 0.45 up
                            // before normalizing.
                            Vector3 brace = b.bodyForward * 0.85f + Vector3.up * 0.45f;
                            Vector3 braceDir = brace.normalized;
                            foreach (var r in b.arms) if (r != null) r.AddForce(braceDir * (impulse * 26f), ForceMode.Force);
                        }
                    }
                    // Between 0.35 s and 1.65 s, random arm torques fire every 0.22 s, about six
                    // times in all.
                    if (b.reflex == DeathReflexType.Electrocution && age > 0.35f && age < 1.65f && Time.time >= b.twitchT)
                    {
                        b.twitchT = Time.time + 0.22f;
                        foreach (var r in b.arms) if (r != null) r.AddTorque(UnityEngine.Random.onUnitSphere * 5.5f, ForceMode.Impulse);
                    }
                    foreach (var r in b.rbs)
                    {
                        // Any non-kinematic part faster than 12 (squared speed above 144) is
                        // scaled back to 12.
                        if (r != null && !r.isKinematic && r.velocity.sqrMagnitude > 144f) r.velocity = r.velocity.normalized * 12f;
                    }
                    // The grab object follows the torso's centre of mass, and its scan node sits
                    // 0.15 above it.
                    if (b.torso != null && __instance.grabBodyObject != null)
                    {
                        __instance.grabBodyObject.transform.position = b.torso.worldCenterOfMass;
                        var ns = __instance.grabBodyObject.GetComponentInChildren<ScanNodeProperties>(true);
                        if (ns != null) ns.transform.position = b.torso.worldCenterOfMass + Vector3.up * 0.15f;
                    }
                }
            }

            [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate"), HarmonyPostfix]
            private static void TickKick(PlayerControllerB __instance)
            {
                // Runs once per frame on the local player object. It records velocity samples for
                // every living player and lets those moving fast enough shove resting corpses.
                if (!IsLocalPlayer(__instance) || StartOfRound.Instance?.allPlayerScripts == null) return;
                // Floored so the division below never uses a zero frame time.
                float dt = Mathf.Max(Time.deltaTime, 0.001f);
                // Body list is refreshed at most every 0.8 s.
                DeadBodyInfo[] bodies = BodySyncPatch.GetCachedBodies();

                for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
                {
                    var p = StartOfRound.Instance.allPlayerScripts[i];
                    if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;

                    int key = p.GetInstanceID();
                    Vector3 currentPos = p.transform.position;
                    Vector3 currentVel = Vector3.zero;

                    // The owner's velocity comes from its CharacterController. Other players'
                    // velocity is estimated from position change, and is zero on the first frame
                    // of a player with no sample yet.
                    if (p.IsOwner && p.thisController != null)
                    {
                        currentVel = p.thisController.velocity;
                    }
                    else if (Hist.TryGetValue(key, out Sample s))
                    {
                        // For example, moving 0.1 units in 0.02 s gives 5, blended 55% toward the
                        // old sample. Estimates of 15 or more are rejected, leaving zero velocity
                        // for that frame.
                        Vector3 computedVel = (currentPos - s.pos) / dt;
                        if (computedVel.sqrMagnitude < 225f) currentVel = Vector3.Lerp(s.vel, computedVel, 0.55f);
                    }

                    Hist[key] = new Sample { vel = currentVel, pos = currentPos, ts = Time.time };

                    Vector3 flatVel = new Vector3(currentVel.x, 0f, currentVel.z);
                    // Only horizontal speeds of 1.85 or more can push bodies.
                    if (flatVel.magnitude < 1.85f || bodies == null || bodies.Length == 0) continue;

                    foreach (var db in bodies)
                    {
                        // Bodies that are attached, in the ship, held, or without parts are left
                        // alone.
                        if (db == null || db.attachedTo != null || db.isInShip || (db.grabBodyObject != null && db.grabBodyObject.isHeld) || db.bodyParts == null) continue;

                        bool hit = false;
                        for (int j = 0; j < db.bodyParts.Length; j++)
                        {
                            var brb = db.bodyParts[j];
                            if (brb == null) continue;
                            Vector3 d = brb.position - currentPos; d.y = 0f;
                            // Contact means a part is within about 0.69 horizontally (squared
                            // 0.48) and within 0.75 vertically of a point 0.4 above the player's
                            // feet.
                            if (d.sqrMagnitude < 0.48f && d.sqrMagnitude > 0.0001f && Mathf.Abs(brb.position.y - (currentPos.y + 0.4f)) < 0.75f)
                            {
                                hit = true; break;
                            }
                        }

                        if (hit)
                        {
                            for (int j = 0; j < db.bodyParts.Length; j++)
                            {
                                var brb = db.bodyParts[j];
                                if (brb == null || brb.isKinematic) continue;
                                Vector3 dir = brb.position - currentPos; dir.y = 0f;
                                Vector3 bv = new Vector3(brb.velocity.x, 0f, brb.velocity.z);
                                // Only parts moving slower than about 0.92 horizontally are
                                // pushed. Each frame adds 4.2 × dt, about 4.2 units per second for
                                // each second of contact.
                                if (dir.sqrMagnitude > 0.0001f && bv.sqrMagnitude < 0.85f)
                                {
                                    Vector3 push = dir.normalized;
                                    brb.WakeUp();
                                    brb.AddForce(push * (4.2f * dt), ForceMode.VelocityChange);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps corpses consistent across the network and floats gibs and heads in water. Bodies
        /// are keyed by player client id. The host sends each main rigidbody's pose at most every
        /// 0.12 s, and clients ease kinematic copies toward it. Water is modelled as axis-aligned
        /// boxes gathered from player underwater colliders and water quicksand triggers.
        /// </summary>
        public class BodySyncPatch
        {
            private static readonly Dictionary<int, SyncedBody> Bodies = new Dictionary<int, SyncedBody>();
            private static readonly List<WaterBox> WaterBoxes = new List<WaterBox>();
            private static readonly List<Rigidbody> Heads = new List<Rigidbody>();
            private static DeadBodyInfo[] cachedBodies = Array.Empty<DeadBodyInfo>();
            private static float nextBodyCache = 0f;
            private static float nextWaterCache = 0f;
            /// <summary>
            /// lastGib is set by NotifyGibsSpawned and blocks Nudge for 1.2 s after it.
            /// </summary>
            private static float nextSend = 0f, lastGib = -10f;
            private static Transform gibsRoot = null;
            /// <summary>
            /// reg marks that the message handler is registered. ClearAll resets it, so the handler
            /// is registered again after a round restart.
            /// </summary>
            private static bool reg = false;
            private const string MSG = "bradano.BodySync";

            public static DeadBodyInfo[] GetCachedBodies()
            {
                if (Time.time >= nextBodyCache) { nextBodyCache = Time.time + 0.8f; cachedBodies = UnityEngine.Object.FindObjectsOfType<DeadBodyInfo>(); }
                return cachedBodies;
            }

            public static bool IsBodyInWater(DeadBodyInfo db)
            {
                if (db == null || db.bodyParts == null || db.bodyParts.Length == 0) return false;
                // Tests body part 5 when there are more than five parts, otherwise the first one.
                int idx = db.bodyParts.Length > 5 ? 5 : 0;
                return FindWaterBox(db.bodyParts[idx].position, out _, out _);
            }

            public static void ClearAll()
            {
                Bodies.Clear(); WaterBoxes.Clear(); Heads.Clear(); cachedBodies = Array.Empty<DeadBodyInfo>();
                gibsRoot = null; reg = false; nextWaterCache = 0f;
            }

            public static void NotifyGibsSpawned() { lastGib = Time.time; }

            public static void RegisterHead(Component c)
            {
                if (c == null) return;
                Rigidbody rb = c.GetComponent<Rigidbody>();
                if (rb != null && !Heads.Contains(rb)) Heads.Add(rb);
            }

            public static void RegisterBody(DeadBodyInfo body)
            {
                if (body?.playerScript == null) return;
                // Zeroing the cache time makes the next GetCachedBodies call rescan, so the new
                // body is seen at once.
                nextBodyCache = 0f;
                // A later body for the same client id replaces the earlier entry.
                Bodies[(int)body.playerScript.playerClientId] = new SyncedBody
                {
                    Body = body,
                    MainRb = body.bodyParts.ElementAtOrDefault(5) ?? body.GetComponentInChildren<Rigidbody>(),
                    TargetPos = body.transform.position,
                    TargetRot = body.transform.rotation,
                    LastSentPos = Vector3.one * -999f,
                    LastSentRot = Quaternion.identity
                };
            }

            [HarmonyPatch(typeof(QuicksandTrigger), "OnTriggerStay"), HarmonyPostfix]
            private static void OnWaterTrigger(QuicksandTrigger __instance)
            {
                if (__instance == null || !__instance.isWater) return;
                Collider c = __instance.GetComponent<Collider>();
                if (c == null) return;
                Bounds b = c.bounds;
                // The surface height is the transform's y plus half the bounds height. This equals
                // the bounds top only when the transform sits at the bounds centre.
                float sy = c.transform.position.y + b.extents.y;
                for (int i = 0; i < WaterBoxes.Count; i++)
                {
                    if (WaterBoxes[i].Col == c)
                    {
                        WaterBoxes[i] = new WaterBox { Col = c, MinX = b.min.x, MaxX = b.max.x, MinZ = b.min.z, MaxZ = b.max.z, SurfaceY = sy };
                        return;
                    }
                }
                WaterBoxes.Add(new WaterBox { Col = c, MinX = b.min.x, MaxX = b.max.x, MinZ = b.min.z, MaxZ = b.max.z, SurfaceY = sy });
            }

            /// <summary>
            /// Adds any new player underwater colliders on every call. A full trigger scan,
            /// including inactive triggers, runs when the list is empty or 2.5 s have passed.
            /// </summary>
            private static void EnsureWaterBoxes()
            {
                if (StartOfRound.Instance?.allPlayerScripts != null)
                {
                    for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
                    {
                        var p = StartOfRound.Instance.allPlayerScripts[i];
                        if (p != null && p.underwaterCollider != null)
                        {
                            Collider c = p.underwaterCollider;
                            Bounds b = c.bounds;
                            float sy = c.transform.position.y + b.extents.y;
                            bool exists = false;
                            for (int j = 0; j < WaterBoxes.Count; j++) { if (WaterBoxes[j].Col == c) { exists = true; break; } }
                            if (!exists) WaterBoxes.Add(new WaterBox { Col = c, MinX = b.min.x, MaxX = b.max.x, MinZ = b.min.z, MaxZ = b.max.z, SurfaceY = sy });
                        }
                    }
                }

                if (Time.time < nextWaterCache && WaterBoxes.Count > 0) return;
                nextWaterCache = Time.time + 2.5f;
                QuicksandTrigger[] traps = UnityEngine.Object.FindObjectsOfType<QuicksandTrigger>(true);
                for (int i = 0; i < traps.Length; i++)
                {
                    QuicksandTrigger t = traps[i];
                    if (t == null || !t.isWater) continue;
                    Collider c = t.GetComponent<Collider>();
                    if (c == null) continue;
                    Bounds b = c.bounds;
                    bool exists = false;
                    for (int j = 0; j < WaterBoxes.Count; j++) { if (WaterBoxes[j].Col == c) { exists = true; break; } }
                    if (!exists) WaterBoxes.Add(new WaterBox { Col = c, MinX = b.min.x, MaxX = b.max.x, MinZ = b.min.z, MaxZ = b.max.z, SurfaceY = c.transform.position.y + b.extents.y });
                }
            }

            private struct WaterBox { public Collider Col; public float MinX, MaxX, MinZ, MaxZ, SurfaceY; }

            /// <summary>
            /// Finds water containing pos. The box is widened by 1 unit on each horizontal side,
            /// from 45 below the surface to 0.25 above it. When boxes overlap, the highest surface
            /// wins. Returns false with zero and null outputs when nothing matches.
            /// </summary>
            private static bool FindWaterBox(Vector3 pos, out float surfaceY, out Collider col)
            {
                EnsureWaterBoxes();
                surfaceY = 0f; col = null;
                bool found = false;
                for (int i = 0; i < WaterBoxes.Count; i++)
                {
                    WaterBox w = WaterBoxes[i];
                    if (pos.x >= w.MinX - 1f && pos.x <= w.MaxX + 1f && pos.z >= w.MinZ - 1f && pos.z <= w.MaxZ + 1f && pos.y <= w.SurfaceY + 0.25f && pos.y >= w.SurfaceY - 45f)
                    {
                        if (!found || w.SurfaceY > surfaceY) { surfaceY = w.SurfaceY; col = w.Col; found = true; }
                    }
                }
                return found;
            }

            /// <summary>
            /// Prefix on body FixedUpdate. A body that is held, attached or carried by an enemy has
            /// its gravity and drag restored to the ragdoll values. A body in water is marked
            /// active and as drowned, and its player's underwater collider is pointed at that
            /// water. All of this happens before the original FixedUpdate runs in the same step.
            /// </summary>
            [HarmonyPatch(typeof(DeadBodyInfo), "FixedUpdate"), HarmonyPrefix]
            private static void EnableNativeWaterFloat(DeadBodyInfo __instance)
            {
                if (__instance == null || __instance.isInShip || __instance.playerScript == null) return;
                if (__instance.attachedTo != null || (__instance.grabBodyObject != null && (__instance.grabBodyObject.isHeld || (__instance.grabBodyObject is RagdollGrabbableObject r && r.heldByEnemy))))
                {
                    if (__instance.bodyParts == null) return;
                    for (int i = 0; i < __instance.bodyParts.Length; i++)
                    {
                        Rigidbody rb = __instance.bodyParts[i];
                        if (rb != null && !rb.useGravity) { rb.useGravity = true; rb.drag = 1.15f; rb.angularDrag = 3.8f; }
                    }
                    return;
                }
                if (__instance.bodyParts == null || __instance.bodyParts.Length == 0) return;
                int idx = __instance.bodyParts.Length > 5 ? 5 : 0;
                if (FindWaterBox(__instance.bodyParts[idx].position, out _, out var col) && col != null)
                {
                    __instance.deactivated = false; __instance.wasMatchingPosition = false;
                    __instance.causeOfDeath = CauseOfDeath.Drowning;
                    __instance.playerScript.underwaterCollider = col;
                }
            }

            /// <summary>
            /// Floats a gib or head toward 0.05 below the water surface, with gravity off. For
            /// example, 0.5 below that level and at rest gives delta 0.8, an upward acceleration of
            /// 0.8 g. Delta is clamped between -0.8 and 1.35, and the 0.48 × vertical-velocity term
            /// damps bobbing. Out of water, gravity and lighter drag come back.
            /// </summary>
            private static void FloatGibRb(Rigidbody rb)
            {
                if (rb == null) return;
                if (FindWaterBox(rb.position, out float surfaceY, out _))
                {
                    rb.isKinematic = false; rb.useGravity = false;
                    rb.drag = 1.35f; rb.angularDrag = 2.2f; rb.WakeUp();
                    float delta = Mathf.Clamp(((surfaceY - 0.05f) - rb.position.y) * 1.6f, -0.8f, 1.35f);
                    float correction = delta - rb.velocity.y * 0.48f;
                    rb.AddForce(-Physics.gravity * correction, ForceMode.Acceleration);
                    return;
                }
                if (!rb.useGravity) { rb.useGravity = true; rb.drag = 0.35f; rb.angularDrag = 0.5f; }
            }

            /// <summary>
            /// Pushes a piece away from a walking player. It does nothing within 1.2 s of a gib
            /// spawn. The collider is re-enabled as solid with no excluded layers, and a kinematic
            /// body becomes dynamic. Only pieces slower than about 1.48 get a new velocity: 2.2
            /// horizontally along diff, and at least 0.85 up when gravity is on.
            /// </summary>
            private static void Nudge(Rigidbody rb, Vector3 diff)
            {
                if (rb == null || Time.time - lastGib < 1.2f) return;
                var col = rb.GetComponent<Collider>();
                if (col != null) { col.enabled = true; col.isTrigger = false; col.excludeLayers = 0; }
                if (rb.isKinematic) { rb.isKinematic = false; rb.useGravity = true; }
                rb.collisionDetectionMode = CollisionDetectionMode.Continuous; rb.WakeUp();
                if (rb.velocity.sqrMagnitude < 2.2f)
                {
                    Vector3 dir = diff.normalized;
                    float up = rb.useGravity ? Mathf.Max(rb.velocity.y, 0.85f) : 0.1f;
                    rb.velocity = new Vector3(dir.x * 2.2f, up, dir.z * 2.2f);
                }
            }

            /// <summary>
            /// Each frame, floats every active gib under the other plugin's root object, plus every
            /// registered head, and lets nearby moving players nudge them. Destroyed heads are
            /// removed from the list.
            /// </summary>
            private static void UpdateGibs()
            {
                if (StartOfRound.Instance == null) return;
                if (gibsRoot == null)
                {
                    // Finds the root object by name on each call until found. ClearAll forgets it
                    // at round start.
                    GameObject go = GameObject.Find("Y4NGZCompany_BloodFXGibs");
                    if (go != null) gibsRoot = go.transform;
                }
                var players = StartOfRound.Instance.allPlayerScripts;
                if (gibsRoot != null)
                {
                    for (int i = 0; i < gibsRoot.childCount; i++)
                    {
                        var child = gibsRoot.GetChild(i);
                        if (!child.gameObject.activeInHierarchy) continue;
                        var rb = child.GetComponent<Rigidbody>();
                        if (rb == null) continue;
                        FloatGibRb(rb);
                        for (int j = 0; j < players.Length; j++)
                        {
                            var p = players[j];
                            if (p == null || p.isPlayerDead || !p.isPlayerControlled) continue;
                            // Players moving slower than about 0.39 push nothing.
                            if (p.thisController != null && p.thisController.velocity.sqrMagnitude < 0.15f) continue;
                            Vector3 diff = rb.position - p.transform.position; diff.y = 0f;
                            // Within about 0.65 horizontally, only the first qualifying player
                            // nudges a piece in a frame.
                            if (diff.sqrMagnitude < 0.42f && diff.sqrMagnitude > 0.0001f) { Nudge(rb, diff); break; }
                        }
                    }
                }
                for (int i = Heads.Count - 1; i >= 0; i--)
                {
                    var rb = Heads[i];
                    if (rb == null) { Heads.RemoveAt(i); continue; }
                    FloatGibRb(rb);
                    for (int j = 0; j < players.Length; j++)
                    {
                        var p = players[j];
                        if (p == null || p.isPlayerDead || !p.isPlayerControlled) continue;
                        if (p.thisController != null && p.thisController.velocity.sqrMagnitude < 0.15f) continue;
                        Vector3 diff = rb.position - p.transform.position; diff.y = 0f;
                        if (diff.sqrMagnitude < 0.42f && diff.sqrMagnitude > 0.0001f) { Nudge(rb, diff); break; }
                    }
                }
            }

            /// <summary>
            /// Registers the named message handler once. It retries on each call until the
            /// messaging manager exists.
            /// </summary>
            private static void EnsureNet()
            {
                if (reg) return;
                if (NetworkManager.Singleton?.CustomMessagingManager != null)
                {
                    NetworkManager.Singleton.CustomMessagingManager.RegisterNamedMessageHandler(MSG, OnRecv);
                    reg = true;
                }
            }

            /// <summary>
            /// Each message is 32 bytes: a 4-byte id, a 12-byte position and a 16-byte rotation.
            /// The host ignores messages, and ids of unknown or destroyed bodies are dropped.
            /// </summary>
            private static void OnRecv(ulong sid, FastBufferReader r)
            {
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer) return;
                if (!r.TryBeginRead(32)) return;
                r.ReadValueSafe(out int bid);
                r.ReadValueSafe(out Vector3 pos);
                r.ReadValueSafe(out Quaternion rot);
                if (Bodies.TryGetValue(bid, out SyncedBody sb) && sb.Body != null) { sb.TargetPos = pos; sb.TargetRot = rot; sb.HasTarget = true; }
            }

            [HarmonyPatch(typeof(PlayerControllerB), "Update"), HarmonyPostfix]
            private static void UpdateSync(PlayerControllerB __instance)
            {
                // The owner guard runs gibs and sync once per frame instead of once per player or
                // unused slot in the scene.
                if (StartOfRound.Instance == null || __instance == null || !IsLocalPlayer(__instance)) return;
                UpdateGibs();
                if (Bodies.Count == 0) return;
                EnsureNet();
                // The host sends, throttled to once per 0.12 s.
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                {
                    if (Time.time < nextSend || NetworkManager.Singleton.CustomMessagingManager == null) return;
                    nextSend = Time.time + 0.12f;
                    foreach (var kvp in Bodies)
                    {
                        SyncedBody sb = kvp.Value;
                        if (sb.Body == null || sb.MainRb == null || sb.Body.attachedTo != null) continue;
                        Vector3 pos = sb.MainRb.position; Quaternion rot = sb.MainRb.rotation;
                        // Bodies that moved at most 0.03 and turned at most 3° since the last send
                        // are skipped.
                        if (Vector3.Distance(pos, sb.LastSentPos) <= 0.03f && Quaternion.Angle(rot, sb.LastSentRot) <= 3f) continue;
                        sb.LastSentPos = pos; sb.LastSentRot = rot;
                        // The Temp buffer is disposed by the using block after each send.
                        using (FastBufferWriter w = new FastBufferWriter(32, Allocator.Temp))
                        {
                            int id = kvp.Key; w.WriteValueSafe(ref id); w.WriteValueSafe(ref pos); w.WriteValueSafe(ref rot);
                            // Sent unreliably, so a lost update is simply replaced by the next
                            // one.
                            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessageToAll(MSG, w, NetworkDelivery.Unreliable);
                        }
                    }
                }
                else
                {
                    // Clients make the main rigidbody kinematic once a target has arrived, then
                    // ease it by 14 × dt of the remaining gap; at 60 fps that is about 23% per
                    // frame.
                    foreach (var kvp in Bodies)
                    {
                        SyncedBody sb = kvp.Value;
                        if (sb.Body == null || sb.MainRb == null || sb.Body.attachedTo != null || !sb.HasTarget) continue;
                        if (!sb.MainRb.isKinematic) sb.MainRb.isKinematic = true;
                        sb.MainRb.position = Vector3.Lerp(sb.MainRb.position, sb.TargetPos, Time.deltaTime * 14f);
                        sb.MainRb.rotation = Quaternion.Slerp(sb.MainRb.rotation, sb.TargetRot, Time.deltaTime * 14f);
                    }
                }
            }

            /// <summary>
            /// Per-body sync record. HasTarget turns true with the first received pose, and the
            /// last-sent fields are used only on the host.
            /// </summary>
            private class SyncedBody { public DeadBodyInfo Body; public Rigidbody MainRb; public Vector3 TargetPos, LastSentPos; public Quaternion TargetRot, LastSentRot; public bool HasTarget; }
        }
    }
}
