/*
 * Adds two combat effects and the data they rely on. A concussion stun stores a per-character end
 * time, blocks movement and attack starts through Harmony patches, and slows any stagger animation
 * so it lasts until the stun ends. Creatures are sorted into Boss, Large or Small tiers from the
 * game's boss flag and two configured prefab-name lists, and the prefab list can be exported once
 * to a tab-separated file. A crescent wave shot from a bastard-sword-style two-handed sword works
 * in two steps: it is queued after validation, then fired, with a per-character cooldown,
 * camera-based aiming and an optional chain of repeat shots run by a coroutine component.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// Stun state lives in a weak table keyed by Character, so entries do not keep dead objects
    /// alive. The _tracked list exists because that table cannot be enumerated, and Tick needs to
    /// walk it. Speed changes and their restoration only happen when Tick runs.
    /// </summary>
    internal static class ConcussionBlowStun
    {
        private static Animator GetAnimator(Character c) => f_animator.GetValue(c) as Animator;
        /// <summary>
        /// Bosses and a non-positive configured duration are ignored. A repeat hit resets
        /// StunnedUntil to now plus the full duration instead of adding to it, and it sets
        /// NeedsRecalc so Tick re-slows the animation toward the new end time. isNew is read before
        /// GetValue creates the entry, so each character is added to _tracked only once while its
        /// state exists.
        /// </summary>
        internal static void Apply(Character target)
        {
            if (target == null) return;
            if (CreatureClassification.Classify(target) == CreatureTier.Boss) return;

            float dur = Plugin.CbStunDuration.Value;
            if (dur <= 0f) return;

            double now = Now();
            bool isNew = !_states.TryGetValue(target, out var _);
            var state = _states.GetValue(target, _ => new State());
            state.StunnedUntil = now + dur;
            state.NeedsRecalc = true;
            if (isNew) _tracked.Add(new WeakReference(target));
        }

        /// <summary>
        /// Checks each animator layer in order and returns the first state tagged "stagger". On
        /// each layer it checks the current state first, then the state it is transitioning into,
        /// so a stagger that is only starting to blend in is found too. When nothing matches, layer
        /// is -1 and info is default.
        /// </summary>
        private static bool TryFindStaggerState(Animator animator, out int layer, out AnimatorStateInfo info, out bool isNext)
        {
            int layerCount = animator.layerCount;
            for (int i = 0; i < layerCount; i++)
            {
                AnimatorStateInfo cur = animator.GetCurrentAnimatorStateInfo(i);
                if (cur.IsTag("stagger"))
                {
                    layer = i; info = cur; isNext = false;
                    return true;
                }
                if (animator.IsInTransition(i))
                {
                    AnimatorStateInfo next = animator.GetNextAnimatorStateInfo(i);
                    if (next.IsTag("stagger"))
                    {
                        layer = i; info = next; isNext = true;
                        return true;
                    }
                }
            }
            layer = -1;
            info = default(AnimatorStateInfo);
            isNext = false;
            return false;
        }
        /// <summary>
        /// Dead characters never count as stunned, even before Tick has removed their entry.
        /// </summary>
        internal static bool IsStunned(Character target)
        {
            if (target == null || target.IsDead())
                return false;

            if (!_states.TryGetValue(target, out var state))
                return false;

            return Now() < state.StunnedUntil;
        }

        /// <summary>
        /// Prefers the networked ZNet clock when one exists, so stun end times compare against the
        /// same clock used to set them. Without ZNet it falls back to Unity's local time.
        /// </summary>
        private static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

        private static readonly ConditionalWeakTable<Character, State> _states = new ConditionalWeakTable<Character, State>();
        private static readonly List<WeakReference> _tracked = new List<WeakReference>();
        /// <summary>
        /// Character's animator is read by reflection from a non-public field; GetAnimator returns
        /// null if the field holds no Animator.
        /// </summary>
        private static readonly FieldInfo f_animator = AccessTools.Field(typeof(Character), "m_animator");

        private sealed class State
        {
            public double StunnedUntil;
            public bool SpeedAdjusted;
            /// <summary>
            /// Set by Apply and cleared once Tick has fitted the animator speed to the current stun
            /// end time.
            /// </summary>
            public bool NeedsRecalc;
            /// <summary>
            /// Animator speed captured before the first slowdown, used to undo it. It is captured
            /// only while SpeedAdjusted is false, so a recalculation never records an already
            /// slowed speed.
            /// </summary>
            public float OriginalSpeed = 1f;
        }

        /// <summary>
        /// Walks _tracked backwards so RemoveAt does not skip entries. Entries whose character was
        /// collected, destroyed or has no state are dropped. Expired or dead entries restore the
        /// saved speed and are removed from both collections.
        /// </summary>
        internal static void Tick()
        {
            for (int i = _tracked.Count - 1; i >= 0; i--)
            {
                if (!(_tracked[i].Target is Character c) || c == null) { _tracked.RemoveAt(i); continue; }
                if (!_states.TryGetValue(c, out var s)) { _tracked.RemoveAt(i); continue; }

                double now = Now();
                bool expired = now >= s.StunnedUntil;
                bool dead = c.IsDead();

                if (expired || dead)
                {
                    if (s.SpeedAdjusted)
                    {
                        var animDead = GetAnimator(c);
                        if (animDead != null) animDead.speed = s.OriginalSpeed;
                    }
                    _states.Remove(c);
                    _tracked.RemoveAt(i);
                    continue;
                }

                var anim = GetAnimator(c);
                // With no animator the entry is kept and retried on the next Tick until the stun
                // expires.
                if (anim == null) continue;

                bool found = TryFindStaggerState(anim, out _, out AnimatorStateInfo stInfo, out _);
                if (found)
                {
                    if (s.NeedsRecalc)
                    {
                        float clipLen = stInfo.length;
                        // normalizedTime grows past 1 on looping clips, so only its fractional
                        // part gives the position in the current loop.
                        float current = stInfo.normalizedTime % 1f;
                        if (current < 0f) current = 0f;
                        float remainingClipSec = Mathf.Max(0f, clipLen * (1f - current));
                        float desiredDuration = Mathf.Max(0.01f, (float)(s.StunnedUntil - now));

                        if (!s.SpeedAdjusted)
                        {
                            s.OriginalSpeed = anim.speed;
                            s.SpeedAdjusted = true;
                        }

                        // Slows the clip so its remaining part fills the remaining stun, never
                        // speeding it up. Example: a 2 s clip at normalized 0.5 has 1 s left; with
                        // 4 s of stun left the speed becomes 1/4 = 0.25. A 0.1 s remainder against
                        // 4 s would give 0.025, which clamps to 0.05.
                        float desiredSpeed = Mathf.Clamp(remainingClipSec / desiredDuration, 0.05f, 1f);
                        anim.speed = desiredSpeed;
                        s.NeedsRecalc = false;
                    }
                }
                else if (s.SpeedAdjusted)
                {
                    anim.speed = s.OriginalSpeed;
                    s.SpeedAdjusted = false;
                }
            }
        }
    }

    /// <summary>
    /// Public entry point that lets other code query the stun without reaching the internal class.
    /// </summary>
    public static class ConcussionBlowApi
    {
        public static bool IsStunned(Character target) => ConcussionBlowStun.IsStunned(target);
    }

    [HarmonyPatch(typeof(Character), "CanMove")]
    internal static class Patch_CharacterCanMove_ConcussionStun
    {
        /// <summary>
        /// Only ever turns a true result into false, so whatever else stopped movement still
        /// applies.
        /// </summary>
        private static void Postfix(Character __instance, ref bool __result)
        {
            if (__result && ConcussionBlowStun.IsStunned(__instance))
                __result = false;
        }
    }

    [HarmonyPatch(typeof(Character), "StartAttack")]
    internal static class Patch_CharacterStartAttack_ConcussionStun
    {
        /// <summary>
        /// Returning false skips the game's StartAttack entirely and reports that no attack
        /// started.
        /// </summary>
        private static bool Prefix(Character __instance, ref bool __result)
        {
            if (ConcussionBlowStun.IsStunned(__instance))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    internal static class CreatureClassification
    {
        private static bool _exported;

        /// <summary>
        /// Casting to Component first keeps Unity's destroyed-object null check. Returns an empty
        /// string when there is no object, and Classify treats an empty name as Small.
        /// </summary>
        internal static string GetPrefabName(Character c)
        {
            Component comp = c;
            GameObject go = comp != null ? comp.gameObject : null;
            return go != null ? StripClone(go.name) : string.Empty;
        }

        private static string StripClone(string name)
            => name.EndsWith("(Clone)", StringComparison.Ordinal)
                ? name.Substring(0, name.Length - "(Clone)".Length)
                : name;

        /// <summary>
        /// Splits on commas, trims each part and drops empty ones, matching case-insensitively.
        /// Example: " Troll , ,lox" gives {Troll, lox}, which also matches "Lox".
        /// </summary>
        private static HashSet<string> ParseCsv(string csv)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(csv)) return set;
            foreach (var part in csv.Split(','))
            {
                string t = part.Trim();
                if (t.Length > 0) set.Add(t);
            }
            return set;
        }

        /// <summary>
        /// The game's boss flag wins first. After that the extra-boss list is checked before the
        /// large list, so a name in both lists is Boss. The config strings are parsed again on
        /// every call, so edits apply at once.
        /// </summary>
        internal static CreatureTier Classify(Character c)
        {
            if (c == null) return CreatureTier.Small;
            if (c.IsBoss()) return CreatureTier.Boss;

            string prefab = GetPrefabName(c);
            if (prefab.Length > 0)
            {
                if (ParseCsv(Plugin.CbExtraBosses.Value).Contains(prefab))  return CreatureTier.Boss;
                if (ParseCsv(Plugin.CbLargeMonsters.Value).Contains(prefab)) return CreatureTier.Large;
            }
            return CreatureTier.Small;
        }

        /// <summary>
        /// Boss, like Small, falls to the default branch and returns the small level.
        /// </summary>
        internal static float GetRequiredLevel(Character c)
        {
            switch (Classify(c))
            {
                case CreatureTier.Large: return Plugin.CbLargeLevel.Value;
                default:                 return Plugin.CbSmallLevel.Value;
            }
        }

        /// <summary>
        /// Runs at most once per session and only when enabled and a ZNetScene exists. _exported is
        /// set before writing, so a failed write is logged and not retried.
        /// </summary>
        internal static void ExportIfNeeded()
        {
            if (_exported || !Plugin.CbExportCreatureList.Value) return;
            if (ZNetScene.instance == null) return;
            _exported = true;

            try
            {
                string path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "SpecialAttack_CreatureList.txt");
                var lines = new List<string>
                {
                    "PrefabName\tDisplayName\tIsBoss\tMaxHealth\tMass\tHeight\tVanilla\tTier"
                };

                // Lists every registered prefab that has a Character component, one tab-separated
                // row per prefab, under the header above.
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    if (go == null) continue;
                    var ch = go.GetComponent<Character>();
                    if (ch == null) continue;

                    string prefab = StripClone(go.name);
                    string disp   = ch.m_name;
                    bool   boss   = ch.m_boss;
                    float  hp     = ch.m_health;

                    var rb = go.GetComponent<Rigidbody>();
                    float mass = rb != null ? rb.mass : 0f;

                    // Height is the scaled shape size of the first collider found, since a prefab
                    // that is not spawned has empty bounds. It reads 0 when there is no collider.
                    var col = go.GetComponentInChildren<Collider>();
                    // For a sphere of radius 0.5 under a lossy y scale of 2, this gives 0.5 × 2 ×
                    // 2 = 2. Other collider types use world bounds.
                    float height = col is CapsuleCollider cap ? cap.height * cap.transform.lossyScale.y
                                 : col is BoxCollider box ? box.size.y * box.transform.lossyScale.y
                                 : col is SphereCollider sph ? sph.radius * 2f * sph.transform.lossyScale.y
                                 : col != null ? col.bounds.size.y : 0f;

                    // The Vanilla column shows one of two labels depending on whether the prefab
                    // name is in VanillaCreaturePrefabs. Tier reflects the current config lists.
                    bool vanilla = VanillaCreaturePrefabs.Contains(prefab);
                    var tier = Classify(ch);

                    lines.Add(
                        $"{prefab}\t{disp}\t{boss}\t{hp:F0}\t{mass:F1}\t{height:F2}\t" +
                        $"{(vanilla ? "바닐라" : "모드")}\t{tier}");
                }

                System.IO.File.WriteAllLines(path, lines);
                Plugin.Log.LogInfo("[ConcussionBlow] 크리처 목록 저장: " + path);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[ConcussionBlow] 크리처 목록 저장 실패: " + ex.Message);
            }
        }

        /// <summary>
        /// Case-insensitive set of prefab names, used only for the export's Vanilla column.
        /// </summary>
        private static readonly HashSet<string> VanillaCreaturePrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Abomination","Asksvin","Asksvin_hatchling","Bat","Bjorn","Blob","BlobElite","BlobFrost","BlobLava","BlobTar",
            "Boar","Boar_piggy","BogWitchKvastur","BogWitch_Camp","Bonemass","BonemawSerpent",
            "Charred_Archer","Charred_Archer_Fader","Charred_Mage","Charred_Melee","Charred_Melee_Dyrnwyn",
            "Charred_Melee_Fader","Charred_Twitcher","Charred_Twitcher_Summoned",
            "Chicken","Deathsquito","Deer","Dragon","Draugr","Draugr_Elite","Draugr_Ranged",
            "Dverger","DvergerAshlands","DvergerMage","DvergerMageFire","DvergerMageIce","DvergerMageSupport",
            "Eikthyr","Fader","FallenValkyrie","Fenring","Fenring_Cultist",
            "Fenring_Cultist_Hildir","Fenring_Cultist_Hildir_nochest",
            "Ghost","Gjall","Goblin","GoblinArcher","GoblinBrute","GoblinBruteBros","GoblinBruteBros_nochest",
            "GoblinBrute_Hildir","GoblinKing","GoblinShaman","GoblinShaman_Hildir","GoblinShaman_Hildir_nochest",
            "Goblin_Gem","Greydwarf","Greydwarf_Elite","Greydwarf_Shaman","Greyling",
            "Hare","Hatchling","Hen","Hive",
            "Leech","Leech_cave","Lox","Lox_Calf",
            "Morgen","Morgen_NonSleeping",
            "Neck",
            "Seeker","SeekerBrood","SeekerBrute","SeekerQueen",
            "Serpent",
            "Skeleton","Skeleton_Friendly","Skeleton_Hildir","Skeleton_Hildir_nochest","Skeleton_NoArcher","Skeleton_Poison",
            "StoneGolem",
            "Surtling",
            "TentaRoot","TheHive",
            "Tick","Troll","Troll_Summoned","Ulv","Unbjorn","Volture",
            "Wolf","Wolf_cub",
            "Wraith",
            "gd_king"
        };
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class Patch_ZNetSceneAwake_CreatureExport
    {
        /// <summary>
        /// Postfix runs after the scene has registered its prefabs, which the export needs.
        /// </summary>
        private static void Postfix() => CreatureClassification.ExportIfNeeded();
    }

    /// <summary>
    /// Per-character cooldown held in a weak table, timed on the ZNet clock when available and on
    /// Unity time otherwise.
    /// </summary>
    internal static class CrescentWaveCooldown
    {
        private static readonly ConditionalWeakTable<Character, State> _states = new ConditionalWeakTable<Character, State>();

        private sealed class State
        {
            public double  ReadyAt;
            public float   Duration;
            public Sprite  Icon;
        }

        /// <summary>
        /// A character with no entry has never used the ability and is ready.
        /// </summary>
        internal static bool IsOnCooldown(Character c)
        {
            if (!_states.TryGetValue(c, out var s)) return false;
            double now = (ZNet.instance != null) ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            return now < s.ReadyAt;
        }

        /// <summary>
        /// A zero or negative cooldown always succeeds and records nothing. Otherwise it fails
        /// while ReadyAt is in the future, and on success starts a new window. Example: cooldown 8
        /// at time 100 sets ReadyAt to 108, so a call at 105 returns false.
        /// </summary>
        internal static bool TryConsume(Character c, float cooldown, Sprite icon = null)
        {
            if (cooldown <= 0f) return true;
            var st  = _states.GetValue(c, _ => new State());
            double now = (ZNet.instance != null) ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            if (now < st.ReadyAt) return false;
            st.ReadyAt  = now + cooldown;
            st.Duration = cooldown;
            st.Icon     = icon;
            return true;
        }

        /// <summary>
        /// Fills an entry with the icon, seconds left and full duration only while time remains.
        /// Expired or unknown characters return false with a default entry.
        /// </summary>
        internal static bool CollectEntry(Character c, out CooldownEntry entry)
        {
            entry = default;
            if (!_states.TryGetValue(c, out var s)) return false;
            double now = (ZNet.instance != null) ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            float remaining = (float)Math.Max(0.0, s.ReadyAt - now);
            if (remaining <= 0f) return false;
            entry = new CooldownEntry { Icon = s.Icon, Remaining = remaining, Duration = s.Duration };
            return true;
        }
    }

    internal static class CrescentWaveFilter
    {
        /// <summary>
        /// Requires sword skill, the two-handed item type and a drop prefab whose name contains
        /// "bastard" in any case. A weapon without a drop prefab never matches.
        /// </summary>
        internal static bool Matches(ItemDrop.ItemData weapon)
        {
            if (weapon?.m_shared == null) return false;
            var s = weapon.m_shared;
            if (s.m_skillType != Skills.SkillType.Swords) return false;
            if (s.m_itemType  != ItemDrop.ItemData.ItemType.TwoHandedWeapon) return false;

            string prefabName = weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : "";
            return prefabName.IndexOf("bastard", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// A single static slot holds one pending trigger, so a newer QueueTrigger overwrites an older
    /// one that has not yet executed.
    /// </summary>
    internal static class CrescentWaveSystem
    {
        private static bool            _pending;
        private static Player          _pendingPlayer;
        private static ItemDrop.ItemData _pendingWeapon;

        /// <summary>
        /// Only the owning Player can queue. A minimum skill of 0 disables the skill check. The
        /// cooldown is only checked here; it is consumed in ExecuteIfQueued.
        /// </summary>
        internal static void QueueTrigger(Humanoid humanoid)
        {
            if (!Plugin.CwEnable.Value) return;
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (!CrescentWaveFilter.Matches(weapon)) return;
            var ch = (Character)humanoid;
            if (!ch.IsOwner()) return;
            if (!(humanoid is Player player)) return;
            if (Plugin.CwMinSkillLevel.Value > 0f
                && player.GetSkillLevel(Skills.SkillType.Swords) < Plugin.CwMinSkillLevel.Value)
                return;
            if (CrescentWaveCooldown.IsOnCooldown(ch)) return;
            if (SkillLimitSystem.ShouldBlock(ch, "CrescentWave")) return;

            _pending       = true;
            _pendingPlayer = player;
            _pendingWeapon = weapon;
        }

        /// <summary>
        /// Runs only for the same humanoid that queued. The pending flag is cleared before the
        /// remaining checks, so a missing trail material or a cooldown still running discards the
        /// trigger. The cooldown is consumed only after a material is found.
        /// </summary>
        internal static void ExecuteIfQueued(Humanoid humanoid)
        {
            if (!_pending) return;
            if (humanoid != _pendingPlayer) return;
            _pending = false;

            var trail = CrescentWaveVisual.GetTrailMaterialOrWarn(_pendingPlayer, _pendingWeapon);
            if (trail == null) return;

            var ch     = (Character)_pendingPlayer;
            Sprite icon = _pendingWeapon.m_shared?.m_icons?.Length > 0
                ? _pendingWeapon.m_shared.m_icons[0]
                : null;
            if (!CrescentWaveCooldown.TryConsume(ch, Plugin.CwCooldown.Value, icon)) return;

            Fire(_pendingPlayer, _pendingWeapon, trail);
        }

        /// <summary>
        /// Body forward is flattened to the ground plane. If that leaves almost nothing, world
        /// forward is used. The shot starts 1.3 m up and 0.5 m ahead.
        /// </summary>
        private static void Fire(Player player, ItemDrop.ItemData weapon, Material material)
        {
            var ch   = (Character)player;
            Vector3 forward = ch.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
            forward.Normalize();
            Vector3 origin = ch.transform.position + Vector3.up * 1.3f + forward * 0.5f;

            Vector3 projectileDir = CrescentWaveAim.ComputeAimDirection(origin, forward);

            float     skill   = ch.GetRandomSkillFactor(Skills.SkillType.Swords);
            HitData.DamageTypes damage = weapon.GetDamage();
            damage.Modify(skill);

            // All damage types are summed after skill scaling and turned into pure slash. Example:
            // 60 slash plus 20 pierce at factor 0.9 gives 72; with multiplier 1.5 that is 108
            // slash. A negative multiplier counts as 0.
            float total = damage.GetTotalDamage() * Mathf.Max(0f, Plugin.CwDamageMult.Value);
            damage.m_damage   = 0f;
            damage.m_blunt    = 0f;
            damage.m_pierce   = 0f;
            damage.m_chop     = 0f;
            damage.m_pickaxe  = 0f;
            damage.m_fire     = 0f;
            damage.m_frost    = 0f;
            damage.m_lightning= 0f;
            damage.m_poison   = 0f;
            damage.m_spirit   = 0f;
            damage.m_slash    = total;

            float pushForce = weapon.m_shared?.m_attackForce ?? 0f;

            SpawnProjectile(ch, origin, projectileDir, damage, pushForce, weapon, material);

            float level = SkillLevelResolver.GetLevel(player, weapon, Skills.SkillType.Swords);
            int   extra = ResolveShotCountForLevel(level);
            // The first shot has already been spawned. A chain controller is only added when the
            // resolved count is greater than one, and any running chain on the player is cancelled
            // first.
            if (extra <= 1) return;

            var host = player.gameObject;
            var old  = host.GetComponent<CrescentWaveController>();
            if (old != null) old.CancelRemaining("이전체인재시작");
            var ctrl = host.AddComponent<CrescentWaveController>();
            ctrl.Begin(player, origin, projectileDir, damage, pushForce, weapon, material,
                       level, extra, Mathf.Max(0f, Plugin.CwChainInterval.Value));
        }

        /// <summary>
        /// Thresholds are checked in order and the last one met wins. Example: with Lv1=20 and
        /// Lv2=40 and Lv3 above 45, level 45 gives CwCount2. The count includes the first shot.
        /// Levels below Lv1 give 1.
        /// </summary>
        private static int ResolveShotCountForLevel(float level)
        {
            int count = 1;
            if (level >= Plugin.CwLv1.Value) count = Plugin.CwCount1.Value;
            if (level >= Plugin.CwLv2.Value) count = Plugin.CwCount2.Value;
            if (level >= Plugin.CwLv3.Value) count = Plugin.CwCount3.Value;
            if (level >= Plugin.CwLv4.Value) count = Plugin.CwCount4.Value;
            return count;
        }

        /// <summary>
        /// Builds a bare GameObject facing direction. The projectile component carries the hit
        /// data, and the visual is attached using the same material.
        /// </summary>
        internal static void SpawnProjectile(
            Character ch, Vector3 origin, Vector3 direction,
            HitData.DamageTypes dmg, float pushForce,
            ItemDrop.ItemData weapon, Material material)
        {
            GameObject go = new GameObject("CrescentWave");
            go.transform.position = origin;
            go.transform.rotation = Quaternion.LookRotation(direction);
            var proj = go.AddComponent<CrescentWaveProjectile>();
            proj.Initialize(ch, dmg, direction, pushForce, weapon, material);
            CrescentWaveVisual.Attach(go, material);
        }
    }

    /// <summary>
    /// Fires the remaining chain shots, all from the origin and direction captured at the first
    /// shot, then destroys itself.
    /// </summary>
    internal sealed class CrescentWaveController : MonoBehaviour
    {
        private static readonly MethodInfo _mIsTeleporting = AccessTools.Method(typeof(Character), "IsTeleporting");
        /// <summary>
        /// Null when the method cannot be found. In that case the teleport check in CanContinue is
        /// skipped and only the position-jump check remains.
        /// </summary>
        private static readonly Func<Character, bool> _isTeleporting = _mIsTeleporting != null
            ? AccessTools.MethodDelegate<Func<Character, bool>>(_mIsTeleporting)
            : null;

        private Player        _player;
        private Vector3       _origin;
        private Vector3       _direction;
        private HitData.DamageTypes _damage;
        private float         _pushForce;
        private ItemDrop.ItemData _weapon;
        private Material      _material;
        private float         _level;
        private int           _targetCount;
        private int           _firedCount;
        private float         _interval;
        private Vector3       _lastCheckPos;
        private Coroutine     _routine;

        internal void Begin(Player player, Vector3 origin, Vector3 direction,
            HitData.DamageTypes damage, float pushForce, ItemDrop.ItemData weapon,
            Material material, float level, int targetCount, float interval)
        {
            _player      = player;
            _origin      = origin;
            _direction   = direction;
            _damage      = damage;
            _pushForce   = pushForce;
            _weapon      = weapon;
            _material    = material;
            _level       = level;
            _targetCount = targetCount;
            // Starts at 1 because Fire has already spawned the first shot.
            _firedCount  = 1;
            _interval    = interval;
            _lastCheckPos = player.transform.position;
            _routine     = StartCoroutine(RunChain());
        }

        /// <summary>
        /// Waits the interval before each extra shot, or one frame when the interval is 0. The
        /// checks run after the wait, so they see the player's state at the moment the shot would
        /// fire.
        /// </summary>
        private System.Collections.IEnumerator RunChain()
        {
            string stopReason = "완료";
            while (_firedCount < _targetCount)
            {
                if (_interval > 0f) yield return new WaitForSeconds(_interval);
                else                yield return null;

                if (!CanContinue(ref stopReason)) { break; }

                CrescentWaveSystem.SpawnProjectile(
                    _player, _origin, _direction, _damage, _pushForce, _weapon, _material);
                _firedCount++;
            }
            if (this != null) Destroy(this);
        }

        /// <summary>
        /// Stops the chain on a missing or dead player, a stagger, a weapon that no longer matches,
        /// or a teleport. stopReason records which check failed.
        /// </summary>
        private bool CanContinue(ref string stopReason)
        {
            if (_player == null) { stopReason = "플레이어없음"; return false; }

            var ch = (Character)_player;
            if (ch == null || ch.IsDead())    { stopReason = "사망";    return false; }
            if (ch.IsStaggering())             { stopReason = "스태거";  return false; }
            if (!CrescentWaveFilter.Matches(_player.GetCurrentWeapon())) { stopReason = "무기교체"; return false; }
            if (_isTeleporting != null && _isTeleporting(ch)) { stopReason = "순간이동"; return false; }

            Vector3 cur = _player.transform.position;
            // More than 3 m of movement since the last check (9 is 3 squared) is treated as a
            // teleport.
            if ((cur - _lastCheckPos).sqrMagnitude > 9f) { stopReason = "순간이동(위치이상)"; return false; }
            _lastCheckPos = cur;
            return true;
        }

        /// <summary>
        /// Stops the coroutine first so no further shot spawns before Unity destroys the component.
        /// </summary>
        internal void CancelRemaining(string reason)
        {
            if (_routine != null) { StopCoroutine(_routine); _routine = null; }
            if (this != null) Destroy(this);
        }

        private void OnDestroy()
        {
            // Covers destruction from elsewhere, such as the host object being destroyed, so the
            // coroutine does not keep running.
            if (_routine != null) StopCoroutine(_routine);
        }
    }
    internal static class CrescentWaveAim
    {
        /// <summary>
        /// 0 means the mask has not been built yet. It is built on first use and then cached.
        /// </summary>
        private static int _aimMask;

        private static int GetAimMask()
        {
            if (_aimMask == 0)
                _aimMask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
                    "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            return _aimMask;
        }

        /// <summary>
        /// Raycasts up to 30 m from the camera, ignoring triggers. If nothing is hit, a point 30 m
        /// along the view is used. When that point is behind the body or closer than 3 m to the
        /// origin, the raw camera direction is used instead. The result is then limited to 60°
        /// above or below horizontal.
        /// </summary>
        internal static Vector3 ComputeAimDirection(Vector3 origin, Vector3 bodyForward)
        {
            GameCamera cam = GameCamera.instance;
            if (cam == null) return bodyForward;

            Vector3 camOrigin = cam.transform.position;
            Vector3 camDir    = cam.transform.forward;
            float   maxDist   = Mathf.Max(1f, 30f);

            Vector3 camTarget = Physics.Raycast(camOrigin, camDir, out RaycastHit hit, maxDist,
                                                GetAimMask(), QueryTriggerInteraction.Ignore)
                ? hit.point : camOrigin + camDir * maxDist;

            Vector3 toTarget = camTarget - origin;
            Vector3 desired  = (Vector3.Dot(toTarget, bodyForward) <= 0f || toTarget.magnitude < 3f)
                ? camDir : toTarget.normalized;

            desired = ClampPitch(desired, 60f);
            return desired.sqrMagnitude > 0.0001f ? desired.normalized : bodyForward;
        }

        /// <summary>
        /// Rebuilds the direction from its heading and a clamped pitch. Example: (0, 2, 0.5) has a
        /// pitch of about 76°, which clamps to 60° and gives (0, 0.866, 0.5). A straight-up
        /// direction has no heading and falls back to world forward.
        /// </summary>
        private static Vector3 ClampPitch(Vector3 dir, float maxPitchDegrees)
        {
            Vector3 planarDir = new Vector3(dir.x, 0f, dir.z);
            if (planarDir.sqrMagnitude < 0.0001f) planarDir = Vector3.forward;
            planarDir.Normalize();
            float pitch    = Mathf.Atan2(dir.y, new Vector3(dir.x, 0f, dir.z).magnitude) * Mathf.Rad2Deg;
            float clamped  = Mathf.Clamp(pitch, -maxPitchDegrees, maxPitchDegrees);
            float rad      = clamped * Mathf.Deg2Rad;
            return planarDir * Mathf.Cos(rad) + Vector3.up * Mathf.Sin(rad);
        }
    }
}
