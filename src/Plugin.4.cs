/*
 * Adds two combat features to a Harmony-patched game plugin: a ground shockwave for two-handed
 * sledge-type weapons, and arrows that stick in targets and can be recovered. The shockwave path
 * runs from TryInterceptSA or from QueueTrigger followed by ExecuteIfQueued, through a shared
 * per-character cooldown, into TriggerNow. TriggerNow attaches an AftershockController that
 * releases one or more damage waves over time through ApplyWave. Arrow hits come in through the
 * Projectile.OnHit postfix. A hit counts toward an ArrowEmbedTracker on the struck character,
 * which rolls for arrow drops once, in the prefix that runs before that character's OnDeath; a
 * miss rolls straight away for a dropped arrow at the hit point.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;


namespace SpecialAttackPlugin
{
    internal static class AdrenalineOnHit
    {
        /// <summary>
        /// Adds adrenaline to the attacker only when the pair is in combat, meaning they are
        /// enemies or the target's AI can be aggravated. The base amount is scaled by the target's
        /// multiplier, so a multiplier of 0 grants nothing.
        /// </summary>
        internal static void Grant(string techniqueName, Character attacker, Character target, float baseAmount)
        {
            if (!Plugin.AdrenalineOnHitEnable.Value) return;
            if (attacker == null || target == null || baseAmount <= 0f) return;
            bool isCombat = BaseAI.IsEnemy(attacker, target) || (target.GetBaseAI() != null && target.GetBaseAI().IsAggravatable());
            if (!isCombat) return;

            float amount = baseAmount * target.m_enemyAdrenalineMultiplier;
            if (amount <= 0f) return;

            attacker.AddAdrenaline(amount);
        }
    }

    /// <summary>
    /// Tracks a per-character cooldown for the shockwave, measured in network time when ZNet exists
    /// and in local time otherwise.
    /// </summary>
    internal static class AftershockCooldown
    {
        private sealed class State
        {
            public double ReadyAt;
            public float Duration;
            public Sprite Icon;
        }

        /// <summary>
        /// Keyed weakly by Character, so an entry lives only as long as its character does. A
        /// character with no entry counts as never on cooldown.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, State> _states = new ConditionalWeakTable<Character, State>();

        internal static bool IsOnCooldown(Character c)
        {
            if (!_states.TryGetValue(c, out var s)) return false;
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            return now < s.ReadyAt;
        }

        /// <summary>
        /// Starts a cooldown and returns true if none is running. Returns false, changing nothing,
        /// while the current one is still active. A cooldown of 0 or less always succeeds and
        /// records no state, so CollectEntry then reports nothing.
        /// </summary>
        internal static bool TryConsume(Character c, float cooldown, Sprite icon = null)
        {
            if (cooldown <= 0f) return true;
            var s = _states.GetValue(c, _ => new State());
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            if (now < s.ReadyAt) return false;
            s.ReadyAt = now + cooldown;
            s.Duration = cooldown;
            s.Icon = icon;
            return true;
        }

        /// <summary>
        /// Reports the remaining time, full duration and icon for display. It returns false when no
        /// entry exists or the time has run out.
        /// </summary>
        internal static bool CollectEntry(Character c, out CooldownEntry entry)
        {
            entry = default;
            if (!_states.TryGetValue(c, out var s)) return false;
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            float remain = (float)Math.Max(0.0, s.ReadyAt - now);
            if (remain <= 0f) return false;
            entry = new CooldownEntry { Icon = s.Icon, Remaining = remain, Duration = s.Duration };
            return true;
        }
    }

    internal static class AftershockFilter
    {
        /// <summary>
        /// Accepts only two-handed weapons, then takes the first match among: a secondary attack
        /// animation containing "sledge" or "slam", an item name containing "sledge", or a drop
        /// prefab name beginning with "SledgeGold".
        /// </summary>
        internal static bool Matches(ItemDrop.ItemData weapon)
        {
            if (weapon?.m_shared == null) return false;
            var shared = weapon.m_shared;
            if (shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon) return false;

            string secAnim = shared.m_secondaryAttack?.m_attackAnimation ?? "";
            if (secAnim.IndexOf("sledge", StringComparison.OrdinalIgnoreCase) >= 0 ||
                secAnim.IndexOf("slam", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            string n = shared.m_name ?? "";
            if (n.IndexOf("sledge", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            string prefab = weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : "";
            return prefab.StartsWith("SledgeGold", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the weapon has no secondary attack animation at all. This separates the
        /// immediate trigger path from the queued one.
        /// </summary>
        internal static bool HasNoSecondaryAnim(ItemDrop.ItemData weapon)
        {
            return string.IsNullOrEmpty(weapon?.m_shared?.m_secondaryAttack?.m_attackAnimation);
        }
    }

    internal static class AftershockSystem
    {
        /// <summary>
        /// Shared by every wave. Overlaps beyond 64 colliders in one query are not seen, and the
        /// set removes objects reached through more than one collider.
        /// </summary>
        private static readonly Collider[] _hitBuf = new Collider[64];
        private static readonly HashSet<GameObject> _hitSet = new HashSet<GameObject>();

        private static int _maskChars;
        private static int _maskTerrain;

        /// <summary>
        /// Layer masks are built on first use and cached. A value of 0 means not yet computed.
        /// </summary>
        private static int GetMaskChars()
        {
            if (_maskChars != 0) return _maskChars;
            _maskChars = LayerMask.GetMask("character", "character_net", "character_ghost",
                                            "hitbox", "character_noenv", "vehicle", "piece",
                                            "piece_nonsolid", "Default");
            return _maskChars;
        }

        private static int GetMaskTerrain()
        {
            if (_maskTerrain != 0) return _maskTerrain;
            _maskTerrain = LayerMask.GetMask("terrain");
            return _maskTerrain;
        }

        /// <summary>
        /// Tried in order. The first prefab found in the scene is the one spawned.
        /// </summary>
        private static readonly string[] _waveVfxNames = new[] {
            "vfx_sledge_iron_hit",
            "sledge_aoe",
            "fx_goblinbrute_groundslam"
        };

        /// <summary>
        /// Names of particle-system objects left active in the spawned effect. Every other particle
        /// system in it is switched off.
        /// </summary>
        private static readonly HashSet<string> _allowedVfxNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "Cloud",
            "vfx_troll_rock_destroyed",
            "waves"
        };

        /// <summary>
        /// Used for matching weapons that have no secondary animation. Every gate is checked before
        /// anything is spent. The cooldown is consumed before stamina and eitr are taken, so a
        /// blocked cooldown costs nothing. Returns true only when the shockwave has actually
        /// started.
        /// </summary>
        internal static bool TryInterceptSA(Humanoid humanoid)
        {
            if (!Plugin.AsEnable.Value) return false;
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (!AftershockFilter.Matches(weapon)) return false;
            if (!AftershockFilter.HasNoSecondaryAnim(weapon)) return false;

            Character c = humanoid as Character;
            if (!c.IsOwner()) return false;

            Player player = humanoid as Player;
            if (player == null) return false;

            // When a special key is configured, the special input must be active. With
            // KeyCode.None this gate is skipped.
            if (Plugin.SpecialKey.Value != KeyCode.None && !SpecialInput.Active) return false;
            if (Plugin.AsMinSkillLevel.Value > 0f &&
                player.GetSkillLevel(Skills.SkillType.Clubs) < Plugin.AsMinSkillLevel.Value) return false;
            if (AftershockCooldown.IsOnCooldown(c)) return false;
            if (SkillLimitSystem.ShouldBlock(c, "Aftershock")) return false;

            Attack sec = weapon.m_shared?.m_secondaryAttack;
            float stam = sec?.m_attackStamina ?? 0f;
            if (stam > 0f && !c.HaveStamina(stam)) return false;
            float eitr = sec?.m_attackEitr ?? 0f;
            if (eitr > 0f && !c.HaveEitr(eitr)) return false;

            // The first item icon, if any, is stored with the cooldown for display.
            Sprite icon = weapon.m_shared?.m_icons?.Length > 0 ? weapon.m_shared.m_icons[0] : null;
            if (!AftershockCooldown.TryConsume(c, Plugin.AsCooldown.Value, icon)) return false;

            if (stam > 0f) player.UseStamina(stam);
            if (eitr > 0f) player.UseEitr(eitr);

            // No Attack is passed here, so later hits use default stagger and grant no adrenaline.
            TriggerNow(player, weapon, null, c.transform.forward);
            return true;
        }

        /// <summary>
        /// Used for matching weapons that do have a secondary animation. It records one pending
        /// trigger instead of firing. There is a single slot, so a later call overwrites an earlier
        /// one that was never executed. Stamina and eitr are not checked or spent here.
        /// </summary>
        internal static void QueueTrigger(Humanoid humanoid, Attack attack)
        {
            if (!Plugin.AsEnable.Value) return;
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (!AftershockFilter.Matches(weapon)) return;
            if (AftershockFilter.HasNoSecondaryAnim(weapon)) return;

            Character c = humanoid as Character;
            if (!c.IsOwner()) return;

            Player player = humanoid as Player;
            if (player == null) return;
            if (Plugin.AsMinSkillLevel.Value > 0f &&
                player.GetSkillLevel(Skills.SkillType.Clubs) < Plugin.AsMinSkillLevel.Value) return;
            if (AftershockCooldown.IsOnCooldown(c)) return;
            if (SkillLimitSystem.ShouldBlock(c, "Aftershock")) return;

            _pending = true;
            _pendingPlayer = player;
            _pendingWeapon = weapon;
            _pendingAttack = attack;
            _pendingForward = c.transform.forward;
        }

        /// <summary>
        /// Fires the pending shockwave only for the humanoid that queued it, clearing the flag
        /// first. If the cooldown cannot be consumed, the pending trigger is simply dropped.
        /// </summary>
        internal static void ExecuteIfQueued(Humanoid humanoid)
        {
            if (!_pending) return;
            if (humanoid != _pendingPlayer) return;
            _pending = false;

            Character c = _pendingPlayer;
            if (!AftershockCooldown.TryConsume(c, Plugin.AsCooldown.Value,
                    _pendingWeapon.m_shared?.m_icons?.Length > 0 ? _pendingWeapon.m_shared.m_icons[0] : null))
                return;

            TriggerNow(_pendingPlayer, _pendingWeapon, _pendingAttack, _pendingForward);
        }

        private static bool _pending;
        private static Player _pendingPlayer;
        private static ItemDrop.ItemData _pendingWeapon;
        private static Attack _pendingAttack;
        private static Vector3 _pendingForward;
        private static bool _vfxWarningLogged;

        /// <summary>
        /// Raises the wave count in steps, with each later threshold overriding the earlier ones.
        /// Example with thresholds 20/40/60/80: skill 45 passes 20 and 40 but not 60, giving 3
        /// waves. If Level5 were set below Level3, any skill at or above it would give 5.
        /// </summary>
        internal static int ComputeWaveCount(float skillLevel)
        {
            int waves = 1;
            if (skillLevel >= Plugin.AsShockLevel2.Value) waves = 2;
            if (skillLevel >= Plugin.AsShockLevel3.Value) waves = 3;
            if (skillLevel >= Plugin.AsShockLevel4.Value) waves = 4;
            if (skillLevel >= Plugin.AsShockLevel5.Value) waves = 5;
            return waves;
        }

        /// <summary>
        /// Pushes the impact point forward by the configured offset, then snaps it to terrain
        /// height plus 0.3. A zero-length forward falls back to world forward.
        /// </summary>
        internal static Vector3 ComputeOrigin(Vector3 startPosition, Vector3 forward)
        {
            Vector3 dir = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
            Vector3 origin = startPosition + dir * Plugin.AsImpactOffset.Value;
            origin.y = GetGroundY(origin, startPosition.y) + 0.3f;
            return origin;
        }

        /// <summary>
        /// Each trigger adds a new controller component, so several shockwaves on one player can
        /// run at the same time.
        /// </summary>
        private static void TriggerNow(Player player, ItemDrop.ItemData weapon, Attack attack, Vector3 forward)
        {
            SaVfx.PlayAdrenaline1(player.transform.position);

            GameObject controllerObj = player.gameObject;
            AftershockController ctrl = controllerObj.AddComponent<AftershockController>();
            ctrl.Initialize(player, weapon, attack, forward);
        }

        /// <summary>
        /// Plays one wave centred on origin. Size and damage are interpolated from first to last
        /// over waves 1 to 5. Example: wave 3 gives t = 0.5, so with scale 1 to 2 the radius
        /// multiplier is 1.5. Waves beyond the fifth stay at the last values because t is clamped.
        /// </summary>
        internal static void ApplyWave(Player player, ItemDrop.ItemData weapon, Attack attack,
                                       int waveIndex, Vector3 origin, Vector3 facingDir)
        {
            Character self = player as Character;
            if (self == null || self.IsDead()) return;

            int waveNumber = waveIndex + 1;
            float t = Mathf.Clamp01((waveNumber - 1) / 4f);
            float waveScale  = Mathf.Lerp(Plugin.AsScaleFirst.Value,   Plugin.AsScaleLast.Value,   t);
            float waveDamage = Mathf.Lerp(Plugin.AsDamageFirst.Value,  Plugin.AsDamageLast.Value,  t);

            float radius     = Plugin.AsRadius.Value   * waveScale;
            // Rolled once per wave and shared by every target hit in it.
            float skillFactor = self.GetRandomSkillFactor(Skills.SkillType.Clubs);

            Quaternion rot = facingDir.sqrMagnitude > 0.001f
                ? Quaternion.LookRotation(facingDir)
                : Quaternion.identity;

            SpawnWaveVFX(weapon, attack, origin, rot, waveScale);

            // Cleared per wave, so the same object can be hit again by the next wave.
            _hitSet.Clear();
            int count = Physics.OverlapSphereNonAlloc(origin, radius, _hitBuf,
                                                      GetMaskChars(), QueryTriggerInteraction.UseGlobal);
            for (int i = 0; i < count; i++)
            {
                Collider col = _hitBuf[i];
                if (col == null) continue;
                GameObject hit = Projectile.FindHitObject(col);
                if (hit == null || !_hitSet.Add(hit)) continue;

                Character target = hit.GetComponentInParent<Character>();
                if (target != null)
                {
                    // Players, including the caster, are never damaged. Dead, non-enemy, dodging
                    // or debug-flying characters are skipped as well.
                    if (target.IsPlayer() || target == self) continue;
                    if (target.IsDead()) continue;
                    if (!BaseAI.IsEnemy(self, target)) continue;
                    if (target.InDodge() || target.IsDebugFlying()) continue;
                    ApplyHit(self, target, weapon, attack, origin, waveDamage, skillFactor);
                    continue;
                }

                // Objects without a Character can still take damage as destructibles such as
                // pieces or rocks. The Character check keeps characters from getting a second hit
                // on this path.
                IDestructible destr = hit.GetComponentInParent<IDestructible>();
                if (destr == null || (destr as Character) != null) continue;
                ApplyDestructibleHit(self, destr, weapon, origin, waveDamage, skillFactor);
            }
        }

        /// <summary>
        /// Spawns the first available named prefab, scaled and stripped down to visuals. If none
        /// exists, it uses the attack's trigger effect. With neither, it logs a single warning for
        /// the whole session.
        /// </summary>
        private static void SpawnWaveVFX(ItemDrop.ItemData weapon, Attack attack, Vector3 origin,
                                         Quaternion rotation, float scale)
        {
            if (ZNetScene.instance != null)
            {
                foreach (string vfxName in _waveVfxNames)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(vfxName);
                    if (prefab == null) { continue; }

                    GameObject instance = UnityEngine.Object.Instantiate(prefab, origin, rotation);
                    instance.transform.localScale = Vector3.one * scale;
                    ScaleParticleSystems(instance, scale);

                    // Removes any Aoe components from the copy so the effect itself cannot hit
                    // things; damage comes only from ApplyWave.
                    foreach (Aoe aoe in instance.GetComponentsInChildren<Aoe>(true))
                        UnityEngine.Object.Destroy(aoe);
                    ApplyVfxToggles(instance);
                    return;
                }
            }
            if (attack?.m_triggerEffect?.m_effectPrefabs?.Length > 0)
            {
                attack.m_triggerEffect.Create(origin, rotation, null, scale);
            }
            else if (!_vfxWarningLogged)
            {
                _vfxWarningLogged = true;
                Plugin.Log.LogWarning($"[AS VFX] NO VFX");
            }
        }

        /// <summary>
        /// Deactivates particle-system objects not on the allowed list. A deactivated parent also
        /// hides its children, even allowed ones.
        /// </summary>
        private static void ApplyVfxToggles(GameObject obj)
        {
            foreach (ParticleSystem ps in obj.GetComponentsInChildren<ParticleSystem>(true))
                ps.gameObject.SetActive(_allowedVfxNames.Contains(ps.gameObject.name));
        }

        /// <summary>
        /// Skipped at scale 1. Otherwise it scales particle size, start speed, emitter shape, trail
        /// width and stretched-billboard lengths, so the effect grows with the wave radius instead
        /// of only its transform.
        /// </summary>
        private static void ScaleParticleSystems(GameObject obj, float scale)
        {
            if (Mathf.Approximately(scale, 1f)) return;

            foreach (ParticleSystem ps in obj.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                if (main.startSize3D)
                {
                    main.startSizeX = ScaleCurve(main.startSizeX, scale);
                    main.startSizeY = ScaleCurve(main.startSizeY, scale);
                    main.startSizeZ = ScaleCurve(main.startSizeZ, scale);
                }
                else
                {
                    main.startSize = ScaleCurve(main.startSize, scale);
                }

                main.startSpeed = ScaleCurve(main.startSpeed, scale);

                ParticleSystem.ShapeModule shape = ps.shape;
                if (shape.enabled)
                {
                    shape.radius *= scale;
                    shape.scale   *= scale;
                    shape.position *= scale;
                }

                ParticleSystem.TrailModule trails = ps.trails;
                if (trails.enabled)
                    trails.widthOverTrail = ScaleCurve(trails.widthOverTrail, scale);

                ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
                if (renderer != null)
                {
                    renderer.lengthScale   *= scale;
                    renderer.velocityScale *= scale;
                }
            }
        }

        /// <summary>
        /// MinMaxCurve is a struct, so the scaled copy must be returned and assigned back by the
        /// caller. Curve modes scale through the multiplier, leaving the curve shape unchanged.
        /// </summary>
        private static ParticleSystem.MinMaxCurve ScaleCurve(ParticleSystem.MinMaxCurve curve, float scale)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    curve.constant *= scale;
                    break;
                case ParticleSystemCurveMode.TwoConstants:
                    curve.constantMin *= scale;
                    curve.constantMax *= scale;
                    break;
                case ParticleSystemCurveMode.Curve:
                case ParticleSystemCurveMode.TwoCurves:
                    curve.curveMultiplier *= scale;
                    break;
            }
            return curve;
        }

        /// <summary>
        /// Casts down from 10 units above the point for 25 units, so it finds terrain up to 15
        /// units below the point. Otherwise it returns the given fallback height.
        /// </summary>
        private static float GetGroundY(Vector3 pos, float fallback)
        {
            Vector3 from = new Vector3(pos.x, pos.y + 10f, pos.z);
            if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, 25f,
                                GetMaskTerrain(), QueryTriggerInteraction.Ignore))
                return hit.point.y;
            return fallback;
        }

        /// <summary>
        /// Damage is the weapon's damage times the wave multiplier times the skill roll. Example:
        /// 100 blunt, wave 0.5, skill 0.8 gives 40. The hit cannot be blocked or dodged and raises
        /// no skill. Its direction is flattened to the horizontal.
        /// </summary>
        private static void ApplyHit(Character attacker, Character target, ItemDrop.ItemData weapon,
                                     Attack attack, Vector3 origin, float dmgScale, float skillFactor)
        {
            HitData.DamageTypes dmg = weapon.GetDamage();
            dmg.Modify(dmgScale * skillFactor);

            HitData hit = new HitData();
            hit.m_damage = dmg;
            hit.m_skill = Skills.SkillType.Clubs;
            hit.m_pushForce = weapon.m_shared.m_attackForce;
            hit.m_staggerMultiplier = attack?.m_staggerMultiplier ?? 1f;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_skillRaiseAmount = 0f;
            hit.m_point = target.GetCenterPoint();
            Vector3 dir = target.GetCenterPoint() - origin;
            dir.y = 0f;
            hit.m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : attacker.transform.forward;
            hit.SetAttacker(attacker);
            target.Damage(hit);

            // When attack is null, as on the immediate path, the base is 0 and Grant returns
            // early.
            AdrenalineOnHit.Grant("Aftershock", attacker, target, attack?.m_attackAdrenaline ?? 0f);
        }

        /// <summary>
        /// Same damage formula as ApplyHit, but with no push force. The hit point is the object's
        /// transform, or origin when it is not a Component.
        /// </summary>
        private static void ApplyDestructibleHit(Character attacker, IDestructible target, ItemDrop.ItemData weapon,
                                                 Vector3 origin, float dmgScale, float skillFactor)
        {
            HitData.DamageTypes dmg = weapon.GetDamage();
            dmg.Modify(dmgScale * skillFactor);

            HitData hit = new HitData();
            hit.m_damage = dmg;
            hit.m_skill = Skills.SkillType.Clubs;
            hit.m_pushForce = 0f;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_skillRaiseAmount = 0f;
            Component c = target as Component;
            hit.m_point = c != null ? c.transform.position : origin;
            Vector3 dir = hit.m_point - origin;
            dir.y = 0f;
            hit.m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : attacker.transform.forward;
            hit.SetAttacker(attacker);
            target.Damage(hit);
        }
    }

    /// <summary>
    /// Runs one shockwave on the player's object. The origin and direction are fixed at Initialize,
    /// so every wave lands at the same spot even if the player moves. The component removes itself
    /// when finished or when the player dies.
    /// </summary>
    internal sealed class AftershockController : MonoBehaviour
    {
        private Player _player;
        private ItemDrop.ItemData _weapon;
        private Attack _attack;
        private Vector3 _forwardDir;
        private Vector3 _origin;
        private int _nextWave;
        private float _nextWaveTime;
        private int _totalWaves;

        internal void Initialize(Player player, ItemDrop.ItemData weapon, Attack attack, Vector3 attackForward)
        {
            _player = player;
            _weapon = weapon;
            _attack = attack;
            _forwardDir = attackForward.sqrMagnitude > 0.001f ? attackForward.normalized : Vector3.forward;
            Character c = player as Character;
            _origin = AftershockSystem.ComputeOrigin(c.transform.position, _forwardDir);
            float skill = SkillLevelResolver.GetLevel(player, weapon, Skills.SkillType.Clubs);
            _totalWaves = AftershockSystem.ComputeWaveCount(skill);
            _nextWave = 0;
            // Set to the current time so the first wave fires on the first Update.
            _nextWaveTime = Time.time;
            enabled = true;
        }

        private void Update()
        {
            if (_player == null || _player.IsDead())
            {
                Destroy(this);
                return;
            }

            // With a positive interval, at most one wave fires per frame. With an interval of 0,
            // every remaining wave fires in the same frame.
            while (_nextWave < _totalWaves && Time.time >= _nextWaveTime)
            {
                AftershockSystem.ApplyWave(_player, _weapon, _attack, _nextWave, _origin, _forwardDir);
                _nextWave++;
                float interval = Mathf.Max(0f, Plugin.AsShockInterval.Value);
                _nextWaveTime += interval;
                if (interval > 0f) break;
            }

            if (_nextWave >= _totalWaves) Destroy(this);
        }
    }

    /// <summary>
    /// Lives on a struck character. It keeps the embedded arrow visuals and counts, per player, the
    /// arrows that hit, so those arrows can be rolled for on death.
    /// </summary>
    internal sealed class ArrowEmbedTracker : MonoBehaviour
    {
        private Character _ch;
        private bool _recovered;
        private readonly List<GameObject> _visuals = new List<GameObject>();
        private readonly Dictionary<Player, int> _hitCounts = new Dictionary<Player, int>();
        private readonly Dictionary<Player, ItemDrop.ItemData> _hitAmmoSample = new Dictionary<Player, ItemDrop.ItemData>();

        private void Awake() => _ch = GetComponent<Character>();

        /// <summary>
        /// Keeps the visuals in a first-in, first-out list capped at ArEmbedMax, with a minimum of
        /// 1. The oldest visuals are destroyed first.
        /// </summary>
        internal void AddVisual(GameObject go)
        {
            if (go == null) return;
            _visuals.Add(go);
            int max = Mathf.Max(1, Plugin.ArEmbedMax.Value);
            while (_visuals.Count > max)
            {
                GameObject oldest = _visuals[0];
                _visuals.RemoveAt(0);
                if (oldest != null) Destroy(oldest);
            }
        }

        /// <summary>
        /// Counts a hit and remembers the last non-null ammo as the item to drop for that player.
        /// </summary>
        internal void RegisterHit(Player player, ItemDrop.ItemData ammo)
        {
            if (player == null) return;
            _hitCounts.TryGetValue(player, out int cur);
            _hitCounts[player] = cur + 1;
            if (ammo != null) _hitAmmoSample[player] = ammo;
        }

        /// <summary>
        /// Runs at most once. For each player, every recorded hit rolls separately, with a chance
        /// set by bow skill. Example: skill 50 with 20% at level 0 and 60% at level 100 gives 40%.
        /// A player with no ammo sample gets no drops, because SpawnArrowItem rejects null.
        /// </summary>
        internal void TryRecover()
        {
            if (_recovered) return;
            _recovered = true;
            Vector3 pos = transform.position;
            foreach (var kv in _hitCounts)
            {
                Player p = kv.Key;
                int n = kv.Value;
                if (p == null || n <= 0) continue;
                float skill = p.GetSkillLevel(Skills.SkillType.Bows);
                float t = Mathf.Clamp01(skill / 100f);
                float pct = Mathf.Lerp(Plugin.ArRecoverChancePercentLv0.Value,
                                       Plugin.ArRecoverChancePercentLv100.Value, t);
                float chance = Mathf.Clamp01(pct / 100f);
                _hitAmmoSample.TryGetValue(p, out ItemDrop.ItemData sampleAmmo);
                for (int i = 0; i < n; i++)
                    if (UnityEngine.Random.value <= chance)
                        ArrowEmbedSystem.SpawnArrowItem(sampleAmmo, pos);
            }
        }

        /// <summary>
        /// Embedded visuals are separate objects, so they are destroyed along with the tracker.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var go in _visuals)
                if (go != null) Destroy(go);
            _visuals.Clear();
        }
    }

    internal static class ArrowEmbedSystem
    {
        /// <summary>
        /// Only handles hits by weapons that pass HuntersVolleyFilter, fired by a Player, and not
        /// in water. A character hit is recorded on its tracker. Anything else counts as a miss and
        /// rolls straight away for a dropped arrow.
        /// </summary>
        internal static void OnProjectileHit(Projectile proj, Collider collider, Vector3 hitPoint, bool water)
        {
            if (water || proj == null || collider == null) return;
            ItemDrop.ItemData weapon = ProjectileAccess.GetWeapon(proj);
            if (!HuntersVolleyFilter.Matches(weapon)) return;
            Player player = ProjectileAccess.GetOwner(proj) as Player;
            if (player == null) return;
            ItemDrop.ItemData ammo = ProjectileAccess.GetAmmo(proj);

            GameObject hitObj = Projectile.FindHitObject(collider);
            Character target = hitObj != null ? hitObj.GetComponentInParent<Character>() : null;

            if (target != null)
            {
                ArrowEmbedTracker tracker = target.gameObject.GetComponent<ArrowEmbedTracker>();
                if (tracker == null) tracker = target.gameObject.AddComponent<ArrowEmbedTracker>();
                tracker.RegisterHit(player, ammo);

                if (Plugin.ArEmbedEnable.Value)
                {
                    GameObject visual = CreateArrowVisual(proj, hitPoint, target);
                    if (visual != null) tracker.AddVisual(visual);
                }
            }
            else
            {
                float skill = player.GetSkillLevel(Skills.SkillType.Bows);
                float t = Mathf.Clamp01(skill / 100f);
                float pct = Mathf.Lerp(Plugin.ArMissRecoverChancePercentLv0.Value,
                                       Plugin.ArMissRecoverChancePercentLv100.Value, t);
                // Same interpolation as the on-death roll, but using the miss chance settings.
                bool recovered = UnityEngine.Random.value <= Mathf.Clamp01(pct / 100f);
                if (recovered)
                {
                    // On success the projectile is removed, through ZNetScene when available, and
                    // replaced by a single dropped arrow at the hit point.
                    if (proj != null && proj.gameObject != null)
                    {
                        if (ZNetScene.instance != null)
                            ZNetScene.instance.Destroy(proj.gameObject);
                        else
                            UnityEngine.Object.Destroy(proj.gameObject);
                    }
                    SpawnArrowItem(ammo, hitPoint);
                }
            }
        }

        /// <summary>
        /// Spawns one arrow of the given quality, 0.1 above pos with a random yaw. Returns false
        /// when there is no ammo prefab or scene, the prefab or ItemDrop is missing, or spawning
        /// throws.
        /// </summary>
        internal static bool SpawnArrowItem(ItemDrop.ItemData ammo, Vector3 pos)
        {
            if (ammo?.m_dropPrefab == null || ZNetScene.instance == null) return false;
            try
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(ammo.m_dropPrefab.name);
                if (prefab == null) return false;
                GameObject spawned = UnityEngine.Object.Instantiate(prefab,
                    pos + Vector3.up * 0.1f,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                ItemDrop drop = spawned.GetComponent<ItemDrop>();
                if (drop == null) return false;
                drop.m_itemData.m_stack = 1;
                drop.m_itemData.m_quality = ammo.m_quality;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[AR] 화살 드롭 실패: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Copies the projectile's visible child, pushes it into the target along the flight
        /// direction by the embed depth, and disables its colliders so the copy cannot collide. The
        /// copy is then attached to the target at the hit point.
        /// </summary>
        private static GameObject CreateArrowVisual(Projectile proj, Vector3 hitPoint, Character target)
        {
            GameObject projGo = proj.gameObject;
            GameObject src = GetVisualChild(projGo);
            if (src == null) return null;

            Vector3 fwd = proj.transform.forward.sqrMagnitude > 0.01f
                ? proj.transform.forward.normalized : Vector3.forward;
            Vector3 spawnPos = hitPoint + fwd * Mathf.Max(0f, Plugin.ArEmbedDepth.Value);
            GameObject arrow = UnityEngine.Object.Instantiate(src, spawnPos, proj.transform.rotation);

            foreach (Collider col in arrow.GetComponentsInChildren<Collider>(true))
                col.enabled = false;

            WeaponBoneAttach.Attach(arrow, target, hitPoint, target.transform);
            return arrow;
        }

        /// <summary>
        /// Prefers the first direct child whose subtree has a renderer. Otherwise it takes the
        /// object of any renderer found, which can be the root itself.
        /// </summary>
        private static GameObject GetVisualChild(GameObject prefab)
        {
            foreach (Transform child in prefab.transform)
                if (child.GetComponentInChildren<Renderer>(true) != null)
                    return child.gameObject;
            Renderer r = prefab.GetComponentInChildren<Renderer>(true);
            return r != null ? r.gameObject : null;
        }
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class Patch_ProjectileOnHit_ArrowEmbed
    {
        /// <summary>
        /// Runs after the game's own hit handling for every projectile.
        /// </summary>
        private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water)
        {
            ArrowEmbedSystem.OnProjectileHit(__instance, collider, hitPoint, water);
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class Patch_CharacterOnDeath_ArrowEmbed
    {
        /// <summary>
        /// Runs before OnDeath so the tracker can roll for arrow drops while the character still
        /// exists.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            ArrowEmbedTracker tracker = __instance.GetComponent<ArrowEmbedTracker>();
            tracker?.TryRecover();
        }
    }
}
