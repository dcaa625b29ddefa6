/*
 * Keeps minimap pins for weapons the local player threw. One kind marks a dropped item by its ZDO,
 * and the other follows an enemy with the weapon embedded in it. The register methods add an Entry
 * with the target ZDOID, prefab name and pin, but only for the local player's own throws at or
 * above a required skill level. Tick reloads entries from the player's m_customData after a player
 * change, drops pins whose ZDO vanished or whose target lost "hh_embedded", and moves tracking
 * pins every half second.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 미니맵 무기 핀 관리.
    ///
    /// (1) 드롭 무기 핀  — 대상 ZDO 가 사라지면 핀도 제거.
    /// (2) 추적 적 핀    — 대상 위치를 따라가며, 대상 ZDO 소멸 또는 박힘 상태 해제 시 제거.
    /// </summary>
    internal static class WeaponMapMarker
    {
        /// <summary>
        /// Each record holds one pin. IsTracking tells a dropped item from a followed enemy.
        /// PrefabName is what gets saved, so the icon can be rebuilt from ObjectDB after loading.
        /// </summary>
        private sealed class Entry
        {
            internal bool IsTracking;
            internal ZDOID Target;        // 드롭 또는 추적 적
            internal string PrefabName;   // 드롭 아이콘용 프리팹
            internal Minimap.PinData Pin;
        }

        /// <summary>
        /// Every method here shares this list, and it is mirrored into player custom data. After
        /// each save, list index i matches the wmm_i_ keys.
        /// </summary>
        private static readonly List<Entry> _entries = new List<Entry>();

        /// <summary>
        /// Tick compares against this to notice a different local player, which clears all pins and
        /// forces a reload.
        /// </summary>
        private static Player _lastPlayer;
        private static bool _loaded;
        private static float _nextTrackTick;
        private const float IconScale = 0.7f;
        private const string CountKey = "wmm_count";

        #region API

        internal static void RegisterDropped(ZDOID itemZdoid,
                                             ItemDrop.ItemData weapon,
                                             ZDOID throwerZdoid,
                                             Skills.SkillType skillType,
                                             float requiredLevel)
        {
            // Ids of None, a weapon without a drop prefab, someone else's throw, or a skill level
            // below requiredLevel add nothing.
            if (itemZdoid == ZDOID.None || weapon?.m_dropPrefab == null) return;

            Player local = Player.m_localPlayer;
            if (local == null || throwerZdoid == ZDOID.None || local.GetZDOID() != throwerZdoid) return;

            if (SkillLevelResolver.GetLevel(local, weapon, skillType) < requiredLevel) return;

            // The pin starts at the item's ZDO position, or at Vector3.zero when ZDOMan has no
            // such ZDO. Drop pins are never moved after this.
            var pin = CreatePin(ResolvePosition(itemZdoid), weapon);
            _entries.Add(new Entry { IsTracking = false, Target = itemZdoid, PrefabName = weapon.m_dropPrefab.name, Pin = pin });
            SaveToPlayerData(local);
        }

        internal static void RegisterTracking(Character target,
                                              ItemDrop.ItemData weapon,
                                              ZDOID throwerZdoid,
                                              Skills.SkillType skillType,
                                              float requiredLevel)
        {
            if (target == null || weapon?.m_dropPrefab == null) return;

            Player local = Player.m_localPlayer;
            if (local == null || throwerZdoid == ZDOID.None || local.GetZDOID() != throwerZdoid) return;

            if (SkillLevelResolver.GetLevel(local, weapon, skillType) < requiredLevel) return;

            ZDOID targetZdoid = target.GetZDOID();
            if (targetZdoid == ZDOID.None) return;
            // Only one tracking entry is allowed per target, so a second weapon in the same enemy
            // adds no pin. Drop entries have no such duplicate check.
            if (_entries.Exists(e => e.IsTracking && e.Target == targetZdoid)) return;

            var pin = CreatePin(target.transform.position, weapon);
            _entries.Add(new Entry { IsTracking = true, Target = targetZdoid, PrefabName = weapon.m_dropPrefab.name, Pin = pin });
            SaveToPlayerData(local);
        }

        internal static void RemoveTracking(ZDOID targetZdoid)
        {
            RemoveByTarget(targetZdoid, isTracking: true);
        }

        #endregion

        #region Tick

        internal static void Tick(Player localPlayer)
        {
            // On a player change, pins are removed and the list emptied before anything else, so
            // the previous player's entries are neither kept nor saved for the new one.
            if (localPlayer != _lastPlayer) { RemoveAllPinsOnly(); _entries.Clear(); _lastPlayer = localPlayer; _loaded = false; }
            if (localPlayer == null) return;

            // Loading waits for a non-null player and runs once. It runs again only after the next
            // player change.
            if (!_loaded) { LoadFromPlayerData(localPlayer); _loaded = true; }
            if (Minimap.instance == null) return;

            // Tracking updates are throttled to every 0.5 seconds. Drop pins have their ZDO
            // checked on every call.
            bool move = Time.time >= _nextTrackTick;
            if (move) _nextTrackTick = Time.time + 0.5f;

            // Iterating backwards lets RemovePinAt delete the current index without skipping the
            // next entry.
            for (int n = _entries.Count - 1; n >= 0; n--)
            {
                var e = _entries[n];
                if (e.Pin?.m_uiElement != null) e.Pin.m_uiElement.localScale = Vector3.one * IconScale;

                if (!e.IsTracking)
                {
                    if (!ZdoExists(e.Target))
                    {
                        RemovePinAt(n);
                        SaveToPlayerData(localPlayer);
                    }
                    continue;
                }

                if (!move) continue;

                ZDO tz = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(e.Target) : null;
                if (tz == null)
                {
                    // A tracked target whose ZDO disappears is logged as a warning with prefab and
                    // target before its pin is removed.
                    Plugin.Log.LogWarning("WeaponMapMarker: 추적 대상이 드롭 전환 없이 소멸 — 무기 소실 가능성, " +
                                          $"무기={e.PrefabName} 대상={e.Target}");
                    RemovePinAt(n);
                    SaveToPlayerData(localPlayer);
                    continue;
                }

                // GetBool defaults to false, so a target with the flag cleared or never set loses
                // its tracking pin.
                if (!tz.GetBool("hh_embedded", false))
                {
                    RemovePinAt(n);
                    SaveToPlayerData(localPlayer);
                    continue;
                }

                // Pins only move here: tracking pins follow the target's ZDO position at the
                // throttled rate.
                if (e.Pin != null)
                    e.Pin.m_pos = tz.GetPosition();
            }
        }

        #endregion

        #region Internals

        /// <summary>
        /// Removes every entry that matches both target and kind. It saves once, and only if
        /// something was removed.
        /// </summary>
        private static void RemoveByTarget(ZDOID target, bool isTracking)
        {
            bool changed = false;
            for (int n = _entries.Count - 1; n >= 0; n--)
            {
                var e = _entries[n];
                if (e.Target != target || e.IsTracking != isTracking) continue;
                RemovePinAt(n);
                changed = true;
            }
            if (changed) SaveToPlayerData(Player.m_localPlayer);
        }

        private static void RemovePinAt(int index)
        {
            var e = _entries[index];
            if (e.Pin != null && Minimap.instance != null)
                Minimap.instance.RemovePin(e.Pin);
            _entries.RemoveAt(index);
        }

        /// <summary>
        /// When a minimap exists, only the pins are removed and the caller clears the list. When
        /// there is no minimap, the list is cleared right here.
        /// </summary>
        private static void RemoveAllPinsOnly()
        {
            if (Minimap.instance == null)
            {
                _entries.Clear();
                return;
            }

            foreach (var e in _entries)
                if (e.Pin != null) Minimap.instance.RemovePin(e.Pin);
        }

        private static bool ZdoExists(ZDOID id)
        {
            return id != ZDOID.None && ZDOMan.instance?.GetZDO(id) != null;
        }

        private static Vector3 ResolvePosition(ZDOID id)
        {
            ZDO zd = ZDOMan.instance?.GetZDO(id);
            // A missing ZDO resolves to the world origin instead of failing.
            return zd != null ? zd.GetPosition() : Vector3.zero;
        }

        private static Minimap.PinData CreatePin(Vector3 pos, ItemDrop.ItemData weapon)
        {
            if (Minimap.instance == null) return null;
            string label = weapon?.m_shared?.m_name ?? "weapon";
            // Pins are added as Icon3, labelled with the weapon's name or "weapon". The icon is
            // replaced by the weapon's first item icon when it has one.
            var pin = Minimap.instance.AddPin(pos, Minimap.PinType.Icon3, label, false, false);
            if (pin == null) return null;

            var icons = weapon?.m_shared?.m_icons;
            if (icons != null && icons.Length > 0)
                pin.m_icon = icons[0];
            return pin;
        }

        private static ItemDrop.ItemData ResolveWeaponForIcon(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName) || ObjectDB.instance == null) return null;
            var srcPrefab = ObjectDB.instance.GetItemPrefab(prefabName);
            var itemDrop = srcPrefab != null ? srcPrefab.GetComponent<ItemDrop>() : null;
            return itemDrop != null ? itemDrop.m_itemData : null;
        }

        /// <summary>
        /// Rebuilds entries from wmm_count and the wmm_i_ keys. A missing or unparsable count loads
        /// nothing. Entries with a bad or vanished target ZDO or an unknown prefab are skipped.
        /// Example: count 3 where entry 1's target is gone gives two entries, and the final save
        /// renumbers them as wmm_0 and wmm_1.
        /// </summary>
        private static void LoadFromPlayerData(Player player)
        {
            if (player?.m_customData == null) return;

            if (!player.m_customData.TryGetValue(CountKey, out string countStr) ||
                !int.TryParse(countStr, out int count)) return;

            for (int i = 0; i < count; i++)
            {
                if (!player.m_customData.TryGetValue($"wmm_{i}_target", out string tgtStr)) continue;

                ZDOID target = ParseZdoid(tgtStr);
                if (target == ZDOID.None || !ZdoExists(target)) continue;

                // Only the exact string "1" marks a tracking entry; anything else loads as a drop
                // pin.
                bool track = player.m_customData.TryGetValue($"wmm_{i}_track", out string tr) && tr == "1";
                string prefab = player.m_customData.TryGetValue($"wmm_{i}_prefab", out string p) ? p : "";

                var wpn = ResolveWeaponForIcon(prefab);
                if (wpn == null) continue;

                var pin = CreatePin(ResolvePosition(target), wpn);
                _entries.Add(new Entry { IsTracking = track, Target = target, PrefabName = prefab, Pin = pin });
            }

            SaveToPlayerData(player);
        }

        /// <summary>
        /// Rewrites the whole block on every call. All keys starting with "wmm_" are deleted first,
        /// including stale ones from a longer list. Then the count and three keys per entry are
        /// written. Keys are collected before removal because a dictionary cannot be changed while
        /// its keys are being enumerated.
        /// </summary>
        private static void SaveToPlayerData(Player player)
        {
            if (player?.m_customData == null) return;

            var keysToRemove = new System.Collections.Generic.List<string>();
            foreach (var k in player.m_customData.Keys)
                if (k.StartsWith("wmm_")) keysToRemove.Add(k);
            foreach (var k in keysToRemove) player.m_customData.Remove(k);

            player.m_customData[CountKey] = _entries.Count.ToString();

            for (int i = 0; i < _entries.Count; i++)
            {
                var e = _entries[i];
                player.m_customData[$"wmm_{i}_track"]  = e.IsTracking ? "1" : "0";
                player.m_customData[$"wmm_{i}_target"] = e.Target.ToString();
                player.m_customData[$"wmm_{i}_prefab"] = e.PrefabName ?? "";
            }
        }

        /// <summary>
        /// Reads the form user:id, a long and a uint separated by one colon. Any string that does
        /// not split into exactly two numeric parts gives ZDOID.None.
        /// </summary>
        private static ZDOID ParseZdoid(string s)
        {
            if (string.IsNullOrEmpty(s)) return ZDOID.None;
            var parts = s.Split(':');
            if (parts.Length != 2) return ZDOID.None;
            if (!long.TryParse(parts[0], out long user)) return ZDOID.None;
            if (!uint.TryParse(parts[1], out uint id))   return ZDOID.None;
            return new ZDOID(user, id);
        }

        #endregion
    }
}
