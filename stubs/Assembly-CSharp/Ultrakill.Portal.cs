// Stand-in for the game's own classes (Assembly-CSharp): the ULTRAKILL.Portal namespace.
using System.Threading;
using ULTRAKILL.Enemy;

namespace ULTRAKILL.Portal
{
    public class PortalManagerV2 : MonoSingleton<PortalManagerV2>
    {
        public TargetTracker TargetTracker = new TargetTracker();
    }

    public class TargetTracker
    {
        public void RegisterTarget(ITarget target, CancellationToken token) { }

        // The data of the handle's target, where it stands now (no portals are traversed here).
        public TargetData CalculateData(TargetHandle handle)
        {
            ITarget target = handle?.target;
            if (target == null) return default;
            return new TargetData
            {
                target = target, handle = handle,
                position = target.Position, realPosition = target.Position,
                headPosition = target.HeadPosition, realHeadPosition = target.HeadPosition,
            };
        }
    }
}
