/*
 * Data-only component holding a progress position, a stalled duration and a launched flag.
 */
using UnityEngine;
using UnityEngine.AI;
namespace UltraMisery;
internal sealed class UltraMiseryHomingOrbReplacement : MonoBehaviour
{
    internal Vector3 ProgressPosition;
    internal float StalledFor;
    internal bool Launched;
}
