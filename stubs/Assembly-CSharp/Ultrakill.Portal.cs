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
        public TargetData CalculateData(TargetHandle handle) => default;
    }
}
