/*
 * Fetches the Run skill's icon from the local player's Skills through a delegate bound to the
 * non-public GetSkillDef.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal static class DashIcon
    {
        private static Sprite _icon;
        private static bool _tried;

        private static readonly MethodInfo _mGetSkillDef =
            AccessTools.Method(typeof(Skills), "GetSkillDef", new Type[] { typeof(Skills.SkillType) });
        private static readonly Func<Skills, Skills.SkillType, Skills.SkillDef> _getSkillDef =
            _mGetSkillDef != null
                ? AccessTools.MethodDelegate<Func<Skills, Skills.SkillType, Skills.SkillDef>>(_mGetSkillDef)
                : null;

        internal static Sprite Get()
        {
            // Only the first call looks the icon up, so a null caused by a missing local player or
            // method stays cached for the session.
            if (_tried) return _icon;
            _tried = true;
            Skills skills = Player.m_localPlayer != null ? Player.m_localPlayer.GetSkills() : null;
            Skills.SkillDef def = skills != null && _getSkillDef != null
                ? _getSkillDef(skills, Skills.SkillType.Run)
                : null;
            _icon = def?.m_icon;
            return _icon;
        }
    }
}
