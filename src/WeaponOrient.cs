using UnityEngine;

namespace SpecialAttackPlugin
{
    // Pure-math helpers for weapon orientation.
    //
    //  CorrectFlyingPose      — sideAxis-flip + FromToRotation for flying-throw axis align
    //  ComputeSideAxis        — perpendicular axis from travel direction
    //  AlignAxes              — two-axis alignment
    //  TiltTowardEdge         — tilt around the broad-surface normal toward a direction
    internal static class WeaponOrient
    {
        /// <summary>
        /// Returns a unit vector perpendicular to travelDir and world up, so a throw along +Z
        /// yields roughly +X.
        /// </summary>
        internal static Vector3 ComputeSideAxis(Vector3 travelDir)
        {
            // Cross of world up × travel; falls back to world right when travel is vertical.
            Vector3 sideAxis = Vector3.Cross(Vector3.up, travelDir);
            // A vertical or zero travel direction makes the cross product vanish; world right
            // keeps the result non-zero.
            if (sideAxis.sqrMagnitude < 0.0001f) sideAxis = Vector3.right;
            return sideAxis.normalized;
        }

        // Aligns the visual's local normal axis with sideAxis, flipping sideAxis
        // first when it points away from the current world normal so that
        // FromToRotation takes the shorter path.
        internal static Quaternion CorrectFlyingPose(Quaternion handWorldRot, Vector3 localNormalAxis, Vector3 sideAxis)
        {
            Vector3 r1World = handWorldRot * localNormalAxis;
            // With the sign flipped, r1World and sideAxis differ by at most 90 degrees, so a
            // flipped side axis never forces a half-turn.
            if (Vector3.Dot(r1World, sideAxis) < 0f) sideAxis = -sideAxis;
            Quaternion delta = Quaternion.FromToRotation(r1World, sideAxis);
            // Delta is applied in world space, so it premultiplies the hand rotation.
            return delta * handWorldRot;
        }

        // Two-axis alignment: rotate so localA matches targetA, then twist around
        // targetA so the projection of localB matches the projection of targetB.
        // If either projection is degenerate, only the first rotation is returned.
        internal static Quaternion AlignAxes(Vector3 localA, Vector3 localB, Vector3 targetA, Vector3 targetB)
        {
            // Only targetA is normalized; FromToRotation and the later projections use it as a
            // plane normal.
            targetA = targetA.normalized;
            Quaternion delta   = Quaternion.FromToRotation(localA, targetA);
            Vector3    deltaB  = delta * localB;
            Vector3    pBDelta = Vector3.ProjectOnPlane(deltaB, targetA);
            Vector3    pBTarg  = Vector3.ProjectOnPlane(targetB, targetA);
            // A projection shorter than about 0.001 means localB or targetB lies along targetA, so
            // no twist direction exists.
            if (pBDelta.sqrMagnitude < 1e-6f || pBTarg.sqrMagnitude < 1e-6f) return delta;
            Quaternion twistStep = Quaternion.FromToRotation(pBDelta.normalized, pBTarg.normalized);
            // The twist runs after delta, so it keeps localA on targetA.
            return twistStep * delta;
        }

        // Tilts baseRot by ±tiltDegrees around the world-rotated localNormalAxis.
        // The sign comes from cross(edgeWorld, dir) · normalWorld so the tilt
        // follows `dir`. A zero tilt returns baseRot unchanged.
        internal static Quaternion TiltTowardEdge(Quaternion baseRot, Vector3 localNormalAxis, Vector3 localEdgeAxis, Vector3 dir, float tiltDegrees)
        {
            // Skipping a near-zero tilt avoids building an identity rotation.
            if (Mathf.Approximately(tiltDegrees, 0f)) return baseRot;
            Vector3 normalWorld = baseRot * localNormalAxis;
            Vector3 edgeWorld   = baseRot * localEdgeAxis;
            // An exactly zero dot product counts as positive, so the tilt is never left without a
            // direction.
            float sign = Vector3.Dot(Vector3.Cross(edgeWorld, dir), normalWorld) >= 0f ? 1f : -1f;
            Quaternion tilt = Quaternion.AngleAxis(sign * tiltDegrees, normalWorld);
            return tilt * baseRot;
        }
    }
}
