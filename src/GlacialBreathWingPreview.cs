/*
 * Runs only for the locally owned character and keeps at most one preview object per character.
 * The preview is removed as soon as any condition fails, including when the breath becomes active.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 빙결 브레스 비활성 중, 조건에 맞는 무기를 들고 있으면 날개 미리보기(GlacialBreathWings)를 표시/갱신.
    /// 조건이 맞지 않으면 미리보기를 제거.
    /// </summary>
    internal static class GlacialBreathWingPreview
    {
        /// <summary>
        /// A weak table is keyed by character so that a stored preview does not keep a removed
        /// character alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, GameObject> _active
            = new System.Runtime.CompilerServices.ConditionalWeakTable<Character, GameObject>();

        internal static void Update(Player player)
        {
            Character ch = player;
            if (!ch.IsOwner()) return;

            bool wantPreview = Plugin.GbWingPreview.Value
                && !GlacialBreathController.IsActive(ch)
                && GlacialBreathFilter.Matches(player.GetCurrentWeapon());

            // The check below uses Unity's null comparison, so a preview already destroyed
            // elsewhere also counts as absent.
            _active.TryGetValue(ch, out GameObject existing);

            if (!wantPreview)
            {
                if (existing != null)
                {
                    UnityEngine.Object.Destroy(existing);
                    _active.Remove(ch);
                }
                return;
            }

            if (existing == null)
            {
                GameObject go = GlacialBreathWings.TryCreate(player);
                // When TryCreate returns null, nothing is stored, so the next call tries again.
                if (go != null) _active.Add(ch, go);
            }
            else
            {
                GlacialBreathWings.UpdateBodyRelativeRotation(existing, player.transform);
            }
        }
    }
}
