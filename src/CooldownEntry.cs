/*
 * Defines a plain value record for one cooldown: icon, remaining time, full duration and label
 * text.
 */
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal struct CooldownEntry
    {
        internal Sprite Icon;
        internal float Remaining;
        internal float Duration;
        internal string CornerLabel;
        internal bool Highlighted;
        internal string OverrideLabel;
    }
}
