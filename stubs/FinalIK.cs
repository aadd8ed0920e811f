// Stand-in for Final IK (RootMotion.FinalIK): the components, solvers and weights that WeaponManager
// sets. No solving: the art and its skeleton are missing.
using UnityEngine;

namespace RootMotion.FinalIK
{
    public partial class IKEffector { public float positionWeight; public Transform target; }
    public partial class IKSolverFullBodyBiped
    {
        public float IKPositionWeight;
        public IKEffector leftHandEffector = new IKEffector(), rightHandEffector = new IKEffector();
    }
    public partial class IKSolverAim { public Transform transform; }
    public partial class FullBodyBipedIK : Behaviour { public IKSolverFullBodyBiped solver = new IKSolverFullBodyBiped(); }
    public partial class AimIK : Behaviour { public IKSolverAim solver = new IKSolverAim(); }
    public partial class AimController : Behaviour { public float weight; }
}
