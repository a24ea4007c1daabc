// Stand-in for the game's own classes (Assembly-CSharp): the ULTRAKILL.Enemy namespace (targets and target data).
using System.Collections.Generic;
using UnityEngine;

namespace ULTRAKILL.Enemy
{
    public interface ITarget
    {
        int Id { get; }
        TargetType Type { get; }
        EnemyIdentifier EID { get; }
        GameObject GameObject { get; }
        Rigidbody Rigidbody { get; }
        Transform Transform { get; }
        Vector3 Position { get; }
        Vector3 HeadPosition { get; }
        bool isEnemy => Type == TargetType.Enemy;
        bool isPlayer => Type == TargetType.Player;
        void UpdateCachedTransformData();
        void SetData(ref TargetData data);
    }

    public struct TargetData
    {
        public ITarget target;
        public TargetHandle handle;
        public Vector3 position;
        public Vector3 realPosition;
        public Vector3 headPosition;
        public Vector3 realHeadPosition;
        public Quaternion rotation;
        public Vector3 velocity;
    }

    public class TargetDataRef
    {
        public ITarget target;
        public Vector3 position;
        public Matrix4x4 portalMatrix;

        public bool IsObstructed(Vector3 origin, LayerMask mask, bool useRealPosition) => default;
    }

    public class TargetHandle
    {
        public ITarget target;
        public List<PortalTraversalV2> portals = new List<PortalTraversalV2>();
    }

    public static class TargetDataExtensions
    {
        public static TargetData ToData(this TargetDataRef data) => default;
    }
}
