using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// The activation effect every special attack plays at the caster when it fires: the game's
    /// adrenaline effect, stripped of anything that could deal damage or spawn. PlayTinted plays the
    /// same effect recoloured (on the instance only).
    /// </summary>
    internal static class SaVfx
    {
        private const string Adrenaline1Prefab = "fx_Adrenaline1";

        internal static void PlayAdrenaline1(Vector3 position) => Spawn(position);

        internal static void PlayTinted(Vector3 position, Color color)
        {
            GameObject go = Spawn(position);
            if (go != null) PurifyingWardVfxSafety.Tint(go, color);
        }

        private static GameObject Spawn(Vector3 position)
        {
            GameObject prefab = PurifyingWardVfxSafety.Resolve(Adrenaline1Prefab);
            if (prefab == null) return null;
            GameObject go = Object.Instantiate(prefab, position, Quaternion.identity);
            PurifyingWardVfxSafety.StripJudgmentComponents(go);
            return go;
        }
    }
}
