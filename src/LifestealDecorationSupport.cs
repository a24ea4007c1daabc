/*
 * Finds level decorations whose mesh is identical to the body mesh of certain statue and mannequin
 * prefabs, attaches an UltraMiseryMeshStatue to them and registers each with StatueEncounterRules.
 * Capture loads each prefab's signature mesh once, then walks every renderer under the scene's
 * roots and compares meshes through the cached SameBody. Renderers that fail to match but look
 * like statues are logged once per renderer per scene. QueueCapture defers a capture by one frame,
 * so rooms a checkpoint clones or resets are scanned once they exist. RetireHeldOrb removes a
 * loose orb node beside a lone converted Cerberus.
 */
namespace UltraMisery;

using HarmonyLib;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Adds Statue-specific mesh discovery.
/// </summary>
internal static class MeshStatueDiscovery
{
        /// <summary>
        /// Pairs a prefab's body mesh with the enemy type that matching decorations are given.
        /// </summary>
        private sealed class Signature
        {
            internal Mesh Mesh;
            internal EnemyType Type;
        }

        /// <summary>
        /// Signatures persist across scenes and only grow, so later scenes reuse meshes loaded
        /// earlier.
        /// </summary>
        private static readonly List<Signature> Signatures = [];
        /// <summary>
        /// A prefab is added here only after a successful load, so one that failed or had no mesh
        /// is tried again on the next Capture.
        /// </summary>
        private static readonly HashSet<string> Loaded = [];
        /// <summary>
        /// Keyed by ordered pair, so (a, b) and (b, a) are cached separately; a false result is
        /// cached too.
        /// </summary>
        private static readonly Dictionary<(Mesh A, Mesh B), bool> MeshMatches = [];
        /// <summary>
        /// Stops a second coroutine from being started while one is already waiting for its frame.
        /// </summary>
        private static bool captureQueued;
        /// <summary>
        /// Instance IDs already considered for the unmatched-candidate warning; they belong to the
        /// scene whose handle is in reportedScene, which starts at -1 so the first scene always
        /// clears the set.
        /// </summary>
        private static readonly HashSet<int> Reported = [];
        private static int reportedScene = -1;

        internal static bool IsCerberusBodyVariant(string meshName) => meshName is "Cerberus" or "Cerberus_Damaged" or "Cerberus_Fused";

        /// <summary>
        /// Two meshes match only when they are the same object, or when both are readable with
        /// equal vertex and submesh counts and their vertex and triangle arrays are equal element
        /// by element. An unreadable mesh therefore never matches a different mesh object. The
        /// count checks run first, so vertex and triangle arrays are read only for meshes that
        /// could still match.
        /// </summary>
        internal static bool SameBody(Mesh a, Mesh b)
        {
            if (a == b) return true;
            if (!a || !b) return false;
            var key = (a, b);
            if (MeshMatches.TryGetValue(key, out bool cached)) return cached;
            cached = a.vertexCount == b.vertexCount && a.subMeshCount == b.subMeshCount
                && a.isReadable && b.isReadable
                && a.vertices.SequenceEqual(b.vertices) && a.triangles.SequenceEqual(b.triangles);
            MeshMatches[key] = cached;
            return cached;
        }

        internal static void QueueCapture()
        {
            // Skips when the mode is off, a capture is already pending, or there is no plugin
            // instance to run the coroutine on.
            if (!UltraMiseryState.IsActive || captureQueued || !Plugin.Instance) return;
            captureQueued = true;
            Plugin.Instance.StartCoroutine(CaptureAfterCloning());
        }

        private static System.Collections.IEnumerator CaptureAfterCloning()
        {
            // Waiting one frame lets objects instantiated during the patched checkpoint call exist
            // before the scan; the flag is cleared before scanning so later checkpoints can queue
            // again.
            yield return null;
            captureQueued = false;
            Capture(SceneManager.GetActiveScene());
        }

        internal static Mesh MeshOf(Renderer renderer)
        {
            // Skinned renderers keep their mesh themselves; any other renderer is read from a
            // MeshFilter on the same object, giving null when there is none.
            if (renderer is SkinnedMeshRenderer skinned) return skinned.sharedMesh;
            var filter = renderer.GetComponent<MeshFilter>();
            return filter ? filter.sharedMesh : null;
        }

        private static void Load(string name, EnemyType type)
        {
            if (Loaded.Contains(name)) return;
            try
            {
                var prefab = AssetHelper.LoadPrefab("Assets/Prefabs/Levels/Decorations/" + name + ".prefab");
                if (!prefab) return;
                Renderer body = null;
                Mesh mesh = null;
                // Picks the renderer with the most vertices, inactive children included, as the
                // body; with meshes of 200, 1500 and 1500 vertices the first 1500 wins, since only
                // a strictly larger count replaces it.
                foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    var candidate = MeshOf(renderer);
                    if (!candidate) continue;
                    if (!mesh || candidate.vertexCount > mesh.vertexCount) { body = renderer; mesh = candidate; }
                }
                if (!body || !mesh) return;
                Signatures.Add(new Signature { Mesh = mesh, Type = type });
                if (type == EnemyType.Cerberus)
                {
                    // Other Cerberus body meshes in the prefab are matched as well.
                    foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                    {
                        var extra = MeshOf(renderer);
                        // Extra signatures are limited to meshes named as Cerberus body variants
                        // and exclude the body mesh already added.
                        if (extra && extra != mesh && IsCerberusBodyVariant(extra.name))
                            Signatures.Add(new Signature { Mesh = extra, Type = type });
                    }
                }
                Loaded.Add(name);
                Plugin.Log.LogInfo($@"Statue signature loaded: {name}, body mesh {mesh.name}.");
            }
            catch (Exception ex)
            {
                // The name is not marked loaded, so this prefab is retried on the next Capture.
                Plugin.Log.LogWarning($@"Statue signature {name} unavailable: {ex.Message}");
            }
        }

        /// <summary>
        /// Accepts an exact name, a name with "(Clone)" appended, or a numbered duplicate such as
        /// "Sphere_8 (2)".
        /// </summary>
        internal static bool SameNodeName(string actual, string expected) => actual == expected ||
            actual == expected + "(Clone)" || actual.StartsWith(expected + " (", StringComparison.Ordinal);

        internal static bool IsHeldOrbNode(string name) => name == "Sphere_8";

        /// <summary>
        /// Acts only for a Cerberus statue that has a parent and is the only statue among its
        /// siblings. It then removes each sibling named as the orb node that has a Renderer, is not
        /// under an EnemyIdentifier and holds no Projectile. Deactivating first hides the orb
        /// immediately, since Destroy takes effect only at the end of the frame.
        /// </summary>
        internal static void RetireHeldOrb(MonoBehaviour decoration)
        {
            // Keep a converted Cerberus's held gold orb out.
            var mine = decoration as UltraMiseryMeshStatue;
            if (!mine || mine.Type != EnemyType.Cerberus || !mine.transform.parent) return;
            var parent = mine.transform.parent;
            foreach (Transform sibling in parent)
                if (sibling != mine.transform && sibling.GetComponent<UltraMiseryMeshStatue>()) return;
            foreach (Transform child in parent)
            {
                if (!IsHeldOrbNode(child.name) || child == mine.transform
                    || child.GetComponentInParent<EnemyIdentifier>(true)
                    || child.GetComponentInChildren<Projectile>(true)
                    || !child.GetComponent<Renderer>()) continue;
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
                Plugin.Log.LogInfo($@"Removed converted Cerberus held orb: scene={parent.gameObject.scene.name}, statue={parent.name}, orb={child.name}.");
            }
        }

        internal static void Capture(Scene scene)
        {
            // No scan for custom levels, for a scene that is invalid or not loaded, or while a
            // SandboxNavmesh singleton exists.
            if (!UltraMiseryState.IsActive || SceneHelper.IsPlayingCustom || !scene.IsValid()
                || !scene.isLoaded || MonoSingleton<SandboxNavmesh>.Instance) return;
            if (reportedScene != scene.handle) { Reported.Clear(); reportedScene = scene.handle; }

            // Eight prefabs in all; each Load returns at once after its first success.
            Load("StatuePower", EnemyType.Power);
            Load("StatuePowerOutside", EnemyType.Power);
            Load("Statue", EnemyType.Cerberus);
            Load("StatueOutside", EnemyType.Cerberus);
            Load("MannequinPoser", EnemyType.Mannequin);
            Load("MannequinLight", EnemyType.Mannequin);
            Load("StatueFerryman", EnemyType.Ferryman);
            Load("StatueFerrymanOutside", EnemyType.Ferryman);

            foreach (var root in scene.GetRootGameObjects())
            {
                foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers under an EnemyIdentifier belong to live enemies, and those under
                    // StatueFake or MannequinPoses are skipped as well, so only plain decoration
                    // is converted.
                    if (renderer is ParticleSystemRenderer || renderer.GetComponentInParent<EnemyIdentifier>(true)) continue;
                    var mesh = MeshOf(renderer);
                    if (!mesh || renderer.GetComponentInParent<StatueFake>(true) || renderer.GetComponentInParent<MannequinPoses>(true)) continue;
                    bool matched = false;
                    // The first signature whose mesh matches decides the type; the loop breaks
                    // after it.
                    foreach (var signature in Signatures)
                    {
                        if (!SameBody(signature.Mesh, mesh)) continue;
                        var target = renderer.transform;
                        if (signature.Type == EnemyType.Cerberus && target.parent)
                        {
                            // When several children hold Cerberus body meshes,
                            // patch the parent owning them all.
                            int siblings = 0;
                            foreach (Transform sibling in target.parent)
                            {
                                var siblingRenderer = sibling.GetComponent<Renderer>();
                                if (siblingRenderer && Signatures.Any(s => s.Type == EnemyType.Cerberus
                                    && SameBody(s.Mesh, MeshOf(siblingRenderer)))) siblings++;
                            }
                            // Example: a parent whose two children both hold Cerberus body meshes
                            // counts 2, so the statue goes on the parent; a lone matching child
                            // counts 1 and keeps it on itself.
                            if (siblings > 1) target = target.parent;
                        }
                        // A statue found on a later capture is reused; Body and BodyMesh take the
                        // latest matched renderer, while Variants gains each renderer only once.
                        var mine = target.GetComponent<UltraMiseryMeshStatue>();
                        if (!mine) { mine = target.gameObject.AddComponent<UltraMiseryMeshStatue>();
                            Plugin.Log.LogInfo($@"Recognized decorative {signature.Type} body: scene={scene.name}, object={target.name}, mesh={mesh.name}."); }
                        mine.Type = signature.Type; mine.Body = renderer; mine.BodyMesh = mesh;
                        if (!mine.Variants.Contains(renderer)) mine.Variants = mine.Variants.Concat([renderer]).ToArray();
                        StatueEncounterRules.Register(mine);
                        matched = true; break;
                    }
                    // Reported.Add returns false for a renderer already seen, so the check below
                    // runs at most once per renderer in a scene.
                    if (!matched && Reported.Add(renderer.GetInstanceID()))
                    {
                        string path = renderer.name;
                        // Builds the full hierarchy path, for example Room/Statue/Body, by walking
                        // parents up to the root.
                        for (var parent = renderer.transform.parent; parent; parent = parent.parent) path = parent.name + "/" + path;
                        string label = (path + " " + mesh.name).ToLowerInvariant();
                        // Only likely near-misses are logged: the path or mesh name mentions a
                        // statue, Cerberus or mannequin, or the vertex count equals a signature's.
                        if (label.Contains("statue") || label.Contains("cerber") || label.Contains("mannequin")
                            || Signatures.Any(s => s.Mesh.vertexCount == mesh.vertexCount))
                            Plugin.Log.LogWarning($@"Unmatched statue candidate: scene={scene.name}, path={path}, mesh={mesh.name}, vertices={mesh.vertexCount}, readable={mesh.isReadable}, staticBatch={renderer.isPartOfStaticBatch}. No body match; left unchanged.");
                    }
                }
            }
        }
}

// Checkpoints clone or reset their rooms, so statues are scanned again afterwards.
[HarmonyPatch]
internal static class CheckpointStatueDiscoveryPatch
{
        /// <summary>
        /// Patches both Start and ResetRoom on CheckPoint, whatever their visibility.
        /// </summary>
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var name in new[] { "Start", "ResetRoom" })
                yield return typeof(CheckPoint).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        }

        /// <summary>
        /// Only queues the scan; it runs one frame later.
        /// </summary>
        static void Postfix() => MeshStatueDiscovery.QueueCapture();
}
