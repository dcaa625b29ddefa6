/*
 * Saves a stuck hatchet's restore data on the monster's ZDO and rebuilds it when the monster's
 * object is created again. Save writes the weapon prefab name, quality, slow flag, the visual's
 * parent bone and its local pose. Clear blanks only the weapon name. A Harmony postfix on
 * Character.Awake calls Restore for non-players while HhEnable is on. Restore looks the prefab up
 * in ObjectDB, rebuilds the visual under the saved bone, and attaches a new HatchetHookEffect.
 */
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// Keeps a stuck hatchet across a reload of the area: Save writes on the monster's ZDO what a
    /// restore needs (weapon prefab and quality, the bone the visual hangs on and its local pose,
    /// whether the slow applies); when the monster's object is created again, Restore puts the
    /// visual and the HatchetHookEffect back. Clear removes the record after a pull or a drop.
    /// </summary>
    internal static class HatchetHookPersistence
    {
        /// <summary>
        /// KeyWeapon also marks whether a record exists: an empty or missing value means there is
        /// nothing to restore.
        /// </summary>
        private const string KeyWeapon = "SA_HH_Weapon";
        private const string KeyQuality = "SA_HH_Quality";
        private const string KeyBone = "SA_HH_Bone";
        private const string KeyPos = "SA_HH_Pos";
        private const string KeyRot = "SA_HH_Rot";
        private const string KeyScale = "SA_HH_Scale";
        private const string KeySlow = "SA_HH_Slow";

        /// <summary>
        /// Returns null when the character is null, has no ZNetView, or the view is not valid, and
        /// each caller then does nothing.
        /// </summary>
        private static ZDO GetZdo(Character c)
        {
            var nview = c != null ? c.GetComponent<ZNetView>() : null;
            return nview != null && nview.IsValid() ? nview.GetZDO() : null;
        }

        /// <summary>
        /// Does nothing without a ZDO or without a drop prefab on the weapon, because Restore can
        /// only rebuild the weapon from that prefab's name.
        /// </summary>
        internal static void Save(Character target, ItemDrop.ItemData weapon, GameObject visual, Player source, bool applySlow)
        {
            ZDO zdo = GetZdo(target);
            if (zdo == null || weapon?.m_dropPrefab == null) return;
            // StripClone is applied to the stored name because Restore looks it up with
            // ObjectDB.GetItemPrefab.
            zdo.Set(KeyWeapon, SummonBurstNaming.StripClone(weapon.m_dropPrefab.name));
            zdo.Set(KeyQuality, weapon.m_quality);
            zdo.Set(KeySlow, applySlow);
            Transform t = visual != null ? visual.transform : null;
            // A bone name is stored only when the visual hangs on a transform other than the
            // monster's root. An empty string means the root.
            zdo.Set(KeyBone, t != null && t.parent != null && t.parent != target.transform ? t.parent.name : "");
            zdo.Set(KeyPos, t != null ? t.localPosition : Vector3.zero);
            zdo.Set(KeyRot, t != null ? t.localRotation : Quaternion.identity);
            zdo.Set(KeyScale, t != null ? t.localScale : Vector3.one);
        }

        /// <summary>
        /// False for a None id, when ZDOMan has no instance, or when the manager no longer knows
        /// the id.
        /// </summary>
        internal static bool ZdoStillExists(ZDOID zdoid) =>
            !zdoid.IsNone() && ZDOMan.instance != null && ZDOMan.instance.GetZDO(zdoid) != null;

        /// <summary>
        /// Only the weapon key is blanked; the other keys stay, but Restore stops at the empty
        /// weapon name.
        /// </summary>
        internal static void Clear(Character target) => GetZdo(target)?.Set(KeyWeapon, "");

        internal static void Restore(Character target)
        {
            ZDO zdo = GetZdo(target);
            string prefabName = zdo?.GetString(KeyWeapon, "");
            // Skips dead monsters and monsters that already carry a HatchetHookEffect, so a second
            // Restore adds no second hatchet.
            if (string.IsNullOrEmpty(prefabName) || target.IsDead() || target.GetComponent<HatchetHookEffect>() != null) return;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Plugin.Log.LogWarning("[HH] 리로드 복원 실패 — 무기 프리팹 없음: " + prefabName);
                return;
            }
            ItemDrop.ItemData weapon = drop.m_itemData.Clone();
            weapon.m_dropPrefab = prefab;
            // Quality falls back to 1 when the key is absent.
            weapon.m_quality = zdo.GetInt(KeyQuality, 1);
            string bone = zdo.GetString(KeyBone, "");
            // The saved bone is searched at any depth below the root; if no transform has that
            // name, the visual goes on the root.
            Transform parent = string.IsNullOrEmpty(bone) ? target.transform : FindDeep(target.transform, bone) ?? target.transform;
            GameObject visual = HatchetHookSystem.CreateRestoredVisual(weapon, parent,
                zdo.GetVec3(KeyPos, Vector3.zero), zdo.GetQuaternion(KeyRot, Quaternion.identity), zdo.GetVec3(KeyScale, Vector3.one));
            // The slow flag defaults to true, and the rebuilt effect gets ZDOID.None as its
            // thrower id.
            target.gameObject.AddComponent<HatchetHookEffect>().Initialize(target, weapon, visual, zdo.GetBool(KeySlow, true), ZDOID.None);
        }

        /// <summary>
        /// Depth-first search that goes into each child before its next sibling and returns the
        /// first match. The root itself is not compared.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            foreach (Transform child in root)
            {
                if (child.name == name) return child;
                Transform found = FindDeep(child, name);
                if (found != null) return found;
            }
            return null;
        }
    }

    /// <summary>A monster's object coming back after a reload gets its stuck hatchet back.</summary>
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class Patch_Character_Awake_HatchetHookRestore
    {
        private static void Postfix(Character __instance)
        {
            // Players are skipped, so only monsters get a hatchet back.
            if (Plugin.HhEnable.Value && !__instance.IsPlayer()) HatchetHookPersistence.Restore(__instance);
        }
    }
}
