/*
 * Holds shared constants, small data carriers and rotation helpers for special weapon attacks.
 * These include tuning values for a crescent wave, a thrown hatchet hook and a spear pin,
 * animation trigger names, a cooldown HUD entry, and the static math in WeaponOrient that turns a
 * hand rotation into a pose matched to a travel direction. The WeaponOrient helpers depend only on
 * their arguments. CrossbowReloadContext.Current is the one static field here that can change.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Splatform;
using System.Drawing;

namespace SpecialAttackPlugin
{
    internal static class BuildInfo
    {
        internal const string Timestamp = "2026-11-22 11:51:47";
    }


    // ---- small result carriers for the cooldown HUD ---------------------------------
    internal struct CooldownEntry
    {
        internal Sprite Icon;
        internal float Remaining;   // seconds remaining
        internal float Duration;    // total cooldown length, for the fill ratio
        internal string CornerLabel;// optional corner text
        internal bool Highlighted;
        internal string OverrideLabel; // full-width label override
    }

    internal enum CreatureTier
    {
        Small,
        Large,
        Boss
    }

    internal static class CrossbowReloadContext
    {
        internal enum Reason { None, MoveOrJump, Dodge }
        /// <summary>
        /// Shared across the assembly and starts at None, so a reason set here stays until
        /// something assigns another.
        /// </summary>
        internal static Reason Current = Reason.None;
    }

    internal enum WeaponGroup
    {
        None,
        BattleHammer
    }

    internal static class RepulseAnim
    {
        internal const string Trigger = "staff_shield";
    }

    internal static class NatureMendAnim
    {
        /// <summary>
        /// Same trigger string as RepulseAnim, so both effects start the same animation.
        /// </summary>
        internal const string Trigger = "staff_shield";
    }

    internal static class CrescentWaveTuning
    {
        internal const float ColorR = 0.45f;
        internal const float ColorG = 0.8f;
        internal const float ColorB = 1f;
        internal const float Range = 30f;
        internal const float Speed = 30f;
        internal const float SpawnHeight = 1.3f;
        internal const float SpawnForward = 0.5f;
        internal const float TiltAngle = 40f;
        internal const float VisualScale = 2f;
        internal const float HitWidth = 4f;
        internal const float HitSlashScale = 0.1f;
        internal const float MaxPitch = 60f;
    }

    internal static class HatchetHookTuning
    {
        internal const float ThrowSpeed = 30f;
        internal const float SpinSpeed = 2.5f;
        internal const float VisualPitch = 0f;
        internal const float VisualYaw = 0f;
        internal const float VisualRoll = 0f;
        internal const float SpeedFactor = 0.6f;
        internal const float PullRange = 3f;
    }

    internal static class SpearPinTuning
    {
        internal const float EmbedDepth = 0.7f;
    }

    internal static class WeaponOrient
    {
        /// <summary>
        /// Gives a horizontal axis perpendicular to travel: a travelDir of (0,0,1) yields (1,0,0).
        /// </summary>
        internal static Vector3 ComputeSideAxis(Vector3 travelDir)
        {
            var side = Vector3.Cross(Vector3.up, travelDir);
            // A travelDir straight up or down makes the cross product near zero, so world right is
            // used instead.
            if (side.sqrMagnitude < 0.0001f) side = Vector3.right;
            return side.normalized;
        }

        internal static Quaternion CorrectFlyingPose(
            Quaternion handWorldRot, Vector3 localNormalAxis, Vector3 sideAxis)
        {
            var currentNormal = handWorldRot * localNormalAxis;
            // Flipping the side axis keeps the correcting turn at 90 degrees or less, so the blade
            // keeps the face it already shows.
            if (Vector3.Dot(currentNormal, sideAxis) < 0f)
                sideAxis = -sideAxis;
            var extra = Quaternion.FromToRotation(currentNormal, sideAxis);
            // Multiplying on the left applies the correction in world space after the hand
            // rotation.
            return extra * handWorldRot;
        }

        /// <summary>
        /// Turns localA onto targetA, then twists about targetA so localB comes as close as it can
        /// to targetB.
        /// </summary>
        internal static Quaternion AlignAxes(
            Vector3 localA, Vector3 localB, Vector3 targetA, Vector3 targetB)
        {
            targetA = targetA.normalized;
            var rotA = Quaternion.FromToRotation(localA, targetA);
            var rotatedLocalB = rotA * localB;
            var projA = Vector3.ProjectOnPlane(rotatedLocalB, targetA);
            var projB = Vector3.ProjectOnPlane(targetB, targetA);
            // When either vector lies along targetA the twist is undefined, so only the first
            // rotation is returned.
            if (projA.sqrMagnitude < 1e-6f || projB.sqrMagnitude < 1e-6f)
                return rotA;
            var rot2 = Quaternion.FromToRotation(projA.normalized, projB.normalized);
            return rot2 * rotA;
        }

        internal static Quaternion TiltTowardEdge(
            Quaternion baseRot, Vector3 localNormalAxis, Vector3 localEdgeAxis,
            Vector3 dir, float tiltDegrees)
        {
            if (Mathf.Approximately(tiltDegrees, 0f)) return baseRot;
            var normal = baseRot * localNormalAxis;
            var edge = baseRot * localEdgeAxis;
            // The sign follows which side of the edge dir lies on, measured about the normal, so
            // tiltDegrees leans the same way for either blade orientation.
            var sign = Vector3.Dot(Vector3.Cross(edge, dir), normal) >= 0f ? 1f : -1f;
            var tiltWorld = Quaternion.AngleAxis(sign * tiltDegrees, normal);
            return tiltWorld * baseRot;
        }
    }
}
