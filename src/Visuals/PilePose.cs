/*
 * Value types for placing pile copies: a position with a scale factor, and a full pose that also
 * adds a rotation.
 */
using UnityEngine;

namespace VanillaBarrelPlus.Visuals;

/// <summary>
/// Even, generator-local placement ratios for the eligible barrel fill.
/// </summary>
internal struct PileFit
{
    internal Vector3 Position;
    internal float ScaleFactor;
}

/// <summary>
/// Stable placement and rotation for one reusable eligible-item pile visual.
/// </summary>
internal struct PilePose
{
    internal Vector3 Position;
    internal Quaternion Rotation;
    /// <summary>
    /// Multiplied by the layout scale when a copy is built.
    /// </summary>
    internal float ScaleFactor;
}
