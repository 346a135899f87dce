using UnityEngine;

namespace VanillaBarrelPlus.Visuals
{
    internal struct PileFit
    {
        internal Vector3 Position;
        internal float ScaleFactor;
    }

    internal struct PilePose
    {
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal float ScaleFactor;
    }
}
