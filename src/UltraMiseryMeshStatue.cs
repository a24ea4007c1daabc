/*
 * Marks an object as a statue of an enemy type and registers it with StatueEncounterRules on each
 * enable.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltraMisery;

internal sealed class UltraMiseryMeshStatue : MonoBehaviour
{
    public EnemyType Type;
    public Renderer Body;
    public Renderer[] Variants = [];
    public Mesh BodyMesh;
    /// <summary>
    /// The body counts only while it still shows BodyMesh, and any enabled active variant counts
    /// alone.
    /// </summary>
    internal bool HasBody => Body && Body.enabled && Body.gameObject.activeInHierarchy &&
        MeshStatueDiscovery.MeshOf(Body) == BodyMesh ||
        Variants.Any(r => r && r.enabled && r.gameObject.activeInHierarchy);

    private void OnEnable() => StatueEncounterRules.Register(this);
}
