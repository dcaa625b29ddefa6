/*
 * Runs the Quad Slash combo for matching swords. TryInterceptSA checks the setting, weapon,
 * ownership, input, skill level, cooldown and resources. It then consumes the cooldown and
 * attaches a QuadSlashController, which re-fires the attack through StartAttack once per allowed
 * hit. ExecuteIfQueued passes each started attack back to that controller, which counts hits down
 * and is destroyed after the last one. While the controller is active, Harmony patches re-apply
 * its per-hit animation speed after CharacterAnimEvent changes it, force HaveQueuedChain during a
 * chained fire, and scale local damage by hit index; QuadSlashVfx swaps the weapon trail material
 * until cleanup.
 */
using System;
using System.Collections;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    // Quad Slash cooldown state
    // QuadSlashController는 Player 위에 UI 없이 AddComponent되므로 별도 쿨다운 저장 필요
    internal static class QuadSlashCooldown
    {
        /// <summary>
        /// Per-character cooldown record: ReadyAt is an absolute time in seconds, while Duration
        /// and Icon are kept only so CollectEntry can report progress.
        /// </summary>
        private sealed class State
        {
            public double ReadyAt;
            public float  Duration;
            public Sprite Icon;
        }
        /// <summary>
        /// A ConditionalWeakTable keeps no Character alive, so a record disappears with its
        /// character and needs no explicit removal.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, State> _states = new();

        /// <summary>
        /// A character with no record has never consumed a cooldown and is reported as ready.
        /// </summary>
        internal static bool IsOnCooldown(Character c)
        {
            if (!_states.TryGetValue(c, out var s)) return false;
            // Uses network time when ZNet exists and falls back to local Unity time, so all three
            // methods read the same clock within a session.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            return now < s.ReadyAt;
        }

        /// <summary>
        /// Starts the cooldown and returns true, or returns false if it is still running; for
        /// example, a cooldown of 8 at time 100 sets ReadyAt to 108, and a call at 105 fails.
        /// </summary>
        internal static bool TryConsume(Character c, float cooldown, Sprite icon = null)
        {
            // A zero or negative cooldown always succeeds and creates no record, so IsOnCooldown
            // stays false for that character.
            if (cooldown <= 0f) return true;
            var state = _states.GetValue(c, _ => new State());
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            if (now < state.ReadyAt) return false;
            state.ReadyAt  = now + cooldown;
            state.Duration = cooldown;
            state.Icon     = icon;
            return true;
        }

        /// <summary>
        /// Reports a running cooldown for display; for example, ReadyAt 108 at time 105 gives
        /// Remaining 3 out of the stored Duration.
        /// </summary>
        internal static bool CollectEntry(Character c, out CooldownEntry entry)
        {
            entry = default;
            if (!_states.TryGetValue(c, out var s)) return false;
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            float rem = (float)System.Math.Max(0, s.ReadyAt - now);
            // An expired record is treated like a missing one, so no finished entries reach the
            // caller.
            if (rem <= 0f) return false;
            entry = new CooldownEntry { Icon = s.Icon, Remaining = rem, Duration = s.Duration };
            return true;
        }
    }

    // Quad Slash 대상 무기 판별
    internal static class QuadSlashFilter
    {
        /// <summary>
        /// Matches on the drop prefab's name, not on the skill or item type: it accepts exact
        /// names, name prefixes, or any name containing "claymore", all ignoring case.
        /// </summary>
        internal static bool Matches(ItemDrop.ItemData weapon)
        {
            // Items without shared data or a drop prefab never qualify.
            if (weapon?.m_shared == null || weapon.m_dropPrefab == null) return false;
            string name = weapon.m_dropPrefab.name;
            return name.Equals("THSwordKrom",           StringComparison.OrdinalIgnoreCase)
                || name.IndexOf("claymore",  StringComparison.OrdinalIgnoreCase) >= 0
                || name.StartsWith("THSwordGold",  StringComparison.OrdinalIgnoreCase)
                || name.Equals("THSwordWood",               StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("THSwordSlayer", StringComparison.OrdinalIgnoreCase);
        }
    }

    // Quad Slash — Dvergr trail 머티리얼 적용
    internal static class QuadSlashVfx
    {
        /// <summary>
        /// Cached trail material from the BattleaxeDvergr_TW prefab; _searched makes the lookup run
        /// only once, and a null result is cached as well.
        /// </summary>
        private static Material _trailMat;
        private static bool     _searched;
        /// <summary>
        /// Uses the first of three possible private field names that exists; if none exists, both
        /// GetDvergrMat and Apply fall back to each trail's Renderer.
        /// </summary>
        private static readonly System.Reflection.FieldInfo _trailMatField =
            AccessTools.Field(typeof(MeleeWeaponTrail), "m_trailMaterial")
            ?? AccessTools.Field(typeof(MeleeWeaponTrail), "m_material")
            ?? AccessTools.Field(typeof(MeleeWeaponTrail), "_material");

        private static readonly System.Reflection.FieldInfo _rightItemField =
            AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");

        internal static Material GetDvergrMat()
        {
            // _searched is set before the prefab lookup, so a failed first search is not repeated
            // and later calls return null.
            if (_searched) return _trailMat;
            _searched = true;
            var prefab = ZNetScene.instance?.GetPrefab("BattleaxeDvergr_TW");
            if (prefab == null) { Plugin.Log.LogWarning("[QS-VFX] BattleaxeDvergr_TW 프리팹 없음"); return null; }
            // Includes inactive children and takes the first material found, preferring the
            // trail's material field over its renderer.
            foreach (var mwt in prefab.GetComponentsInChildren<MeleeWeaponTrail>(true))
            {
                if (_trailMatField != null && _trailMatField.GetValue(mwt) is Material m && m != null)
                { _trailMat = m; return _trailMat; }
                var r = mwt.GetComponent<Renderer>() ?? mwt.GetComponentInChildren<Renderer>(true);
                if (r?.sharedMaterial != null) { _trailMat = r.sharedMaterial; return _trailMat; }
            }
            Plugin.Log.LogWarning("[QS-VFX] Dvergr trail 머티리얼 접근 실패 — VFX 생략");
            return null;
        }

        /// <summary>
        /// Swaps the equipped right-hand model's trail material and returns two parallel arrays of
        /// the same length: saved holds each original material, and renderers holds the Renderer
        /// that was changed, or null where the material field was written instead.
        /// </summary>
        internal static void Apply(Humanoid humanoid, out Material[] saved, out Renderer[] renderers)
        {
            saved = null; renderers = null;
            var dvMat = GetDvergrMat();
            // With no source material, or no VisEquipment or right-hand model, both outputs stay
            // null and Restore does nothing.
            if (dvMat == null) return;
            var visEq = humanoid.GetComponent<VisEquipment>();
            if (visEq == null) return;
            if (_rightItemField?.GetValue(visEq) is not GameObject weaponModel || weaponModel == null) return;
            var mwts = weaponModel.GetComponentsInChildren<MeleeWeaponTrail>(true);
            if (mwts.Length == 0) { Plugin.Log.LogWarning("[QS-VFX] 무기 모델에 MeleeWeaponTrail 없음"); return; }
            var origMats  = new System.Collections.Generic.List<Material>();
            var origNodes = new System.Collections.Generic.List<Renderer>();
            var origTrails = new System.Collections.Generic.List<MeleeWeaponTrail>();
            foreach (var mwt in mwts)
            {
                if (_trailMatField != null && _trailMatField.GetValue(mwt) is Material orig && orig != null)
                {
                    _trailMatField.SetValue(mwt, dvMat);
                    // A null renderer slot marks a change made through the reflected field.
                    origMats.Add(orig); origNodes.Add(null); origTrails.Add(mwt);
                }
                else
                {
                    var r = mwt.GetComponent<Renderer>();
                    // A trail with no usable field value and no Renderer is skipped and adds no
                    // entry, which keeps the two lists aligned.
                    if (r == null) continue;
                    origMats.Add(r.sharedMaterial); origNodes.Add(r); origTrails.Add(null);
                    r.sharedMaterial = dvMat;
                }
            }
            saved = origMats.ToArray(); renderers = origNodes.ToArray();
            _fieldTrails.Add(saved, origTrails.ToArray());
        }

        /// <summary>
        /// Writes back entries that have a renderer to that renderer, and entries changed through
        /// the reflected field to the trail recorded for them by Apply.
        /// </summary>
        internal static void Restore(Material[] saved, Renderer[] renderers)
        {
            if (saved == null || renderers == null) return;
            _fieldTrails.TryGetValue(saved, out var trails);
            _fieldTrails.Remove(saved);
            int len = Math.Min(saved.Length, renderers.Length);
            for (int i = 0; i < len; i++)
                if (renderers[i] != null) renderers[i].sharedMaterial = saved[i];
                else if (trails != null && i < trails.Length && trails[i] != null) _trailMatField?.SetValue(trails[i], saved[i]);
        }

        // Trails changed through the reflected field, parallel to the saved array from Apply.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Material[], MeleeWeaponTrail[]> _fieldTrails = new();
    }

    // Quad Slash 스킬
    // 스태미나: SecondaryAttack 기본값 그대로 유지 (우리 강화 표현은 "무기 공격 강화" → 일반 콤보와 동일 자원 소비)
    internal static class QuadSlashSystem
    {
        // AttackStart Prefix에서 호출 — return true: 원본 중단(Finish로 대체)
        internal static bool TryInterceptSA(Humanoid humanoid)
        {
            // Every false return leaves the original attack to run normally; the cooldown is
            // consumed only after all checks below have passed.
            if (!Plugin.QsEnable.Value) return false;
            var weapon = humanoid.GetCurrentWeapon();
            if (!QuadSlashFilter.Matches(weapon)) return false;
            var character = (Character)humanoid;
            // Only the owning client runs the combo, and only a Player can, because skill level
            // and the hit count require one.
            if (!character.IsOwner()) return false;
            var player = humanoid as Player;
            if (player == null) return false;
            // SpecialKey가 설정되어 있으면 입력 활성 시에만 발동. None이면 bypass.
            if (Plugin.SpecialKey.Value != KeyCode.None && !SpecialInput.Active) return false;
            // A minimum level of 0 or below turns this gate off.
            if (Plugin.QsMinSkillLevel.Value > 0f && player.GetSkillLevel(Skills.SkillType.Swords) < Plugin.QsMinSkillLevel.Value) return false;
            if (QuadSlashCooldown.IsOnCooldown(character) || SkillLimitSystem.ShouldBlock(character, "QuadSlash")) return false;

            // 스태미나/에이트르 체크 (SA 비용 기준). 비용 0이면 skip.
            var secAttack = weapon.m_shared?.m_secondaryAttack;
            float qsStamina = secAttack?.m_attackStamina ?? 0f;
            // Stamina and eitr are only checked here, not deducted; a cost of 0 skips its check.
            if (qsStamina > 0f && !character.HaveStamina(qsStamina)) return false;
            float qsEitr = secAttack?.m_attackEitr ?? 0f;
            if (qsEitr > 0f && !character.HaveEitr(qsEitr)) return false;

            // The weapon's first icon is stored with the cooldown for display; a weapon without
            // icons stores null.
            Sprite icon = weapon.m_shared?.m_icons?.Length > 0 ? weapon.m_shared.m_icons[0] : null;
            // TryConsume re-checks the cooldown, so this also fails if the cooldown is somehow
            // still running after the check above.
            if (!QuadSlashCooldown.TryConsume(character, Plugin.QsCooldown.Value, icon)) return false;

            SaVfx.PlayAdrenaline1(player.transform.position);
            // The controller receives the hit count derived from skill level; returning true then
            // tells the caller to skip the original attack.
            QuadSlashController.Begin(humanoid, weapon, ComputeAllowedHits(player, weapon));
            return true;
        }

        /// <summary>
        /// Checks thresholds from the highest down; for example, with settings 20, 40 and 70 for
        /// two, three and four hits, level 50 gives 3 and level 10 gives 1.
        /// </summary>
        private static int ComputeAllowedHits(Player player, ItemDrop.ItemData weapon)
        {
            float level = SkillLevelResolver.GetLevel(player, weapon, Skills.SkillType.Swords);
            if (level >= Plugin.QsHitLevel4.Value) return 4;
            if (level >= Plugin.QsHitLevel3.Value) return 3;
            if (level >= Plugin.QsHitLevel2.Value) return 2;
            return 1;
        }

        // StartAttack 호출 — QuadSlashController가 활성 중이면 OnAttackTriggered
        internal static void ExecuteIfQueued(Humanoid humanoid)
        {
            // Does nothing when no combo is running, so ordinary attacks pass through unchanged.
            var ctrl = humanoid.GetComponent<QuadSlashController>();
            if (ctrl != null && ctrl.IsActive) ctrl.OnAttackTriggered();
        }
    }

    // Quad Slash 애니메이션 컨트롤러 MonoBehaviour
    // AttackStart prefix에서 Begin()으로 생성되며, OnAttackTriggered() → Finish()로 파괴된다
    internal sealed class QuadSlashController : MonoBehaviour
    {
        /// <summary>
        /// Combo state for one humanoid; _hitsLeft counts down and _currentHit counts up on each
        /// started attack, and IsActive ends when _hitsLeft reaches zero.
        /// </summary>
        private Humanoid _humanoid;
        private ItemDrop.ItemData _weapon;
        private Animator _animator;
        private CharacterAnimEvent _animEvent;
        private float _savedAnimSpeed;
        private int _hitsLeft;
        private int _currentHit; // 0-indexed current hit in combo
        /// <summary>
        /// Raised only while FireNextPA calls StartAttack in a chain window; the HaveQueuedChain
        /// patch reads it.
        /// </summary>
        internal bool IsFiringNext;
        private Material[] _savedTrailMats;
        private Renderer[] _trailRenderers;

        internal bool IsActive => _hitsLeft > 0;
        internal int CurrentHit => _currentHit;

        /// <summary>
        /// Reuses a controller already on the object: its coroutines are stopped and its speed and
        /// trail are restored before Setup, so saved values are not overwritten by combo values.
        /// </summary>
        internal static QuadSlashController Begin(Humanoid humanoid, ItemDrop.ItemData weapon, int maxHits)
        {
            var go = humanoid.gameObject;
            var existing = go.GetComponent<QuadSlashController>();
            if (existing != null) { existing.StopAllCoroutines(); existing.ForceCleanup(); }
            var ctrl = existing ?? go.AddComponent<QuadSlashController>();
            ctrl.Setup(humanoid, weapon, maxHits);
            return ctrl;
        }

        private void Setup(Humanoid humanoid, ItemDrop.ItemData weapon, int maxHits)
        {
            _humanoid = humanoid;
            _weapon = weapon;
            // The hit count is clamped to 1–4; for example, 0 becomes 1 and 6 becomes 4.
            _hitsLeft = Mathf.Clamp(maxHits, 1, 4);
            _currentHit = 0;

            var zsa = humanoid.GetComponentInChildren<ZSyncAnimation>();
            // Prefers the Animator held privately by ZSyncAnimation and uses the first child
            // Animator only when that field or component is missing.
            _animator = _fZsyncAnimator != null && zsa != null
                ? _fZsyncAnimator.GetValue(zsa) as Animator
                : humanoid.GetComponentInChildren<Animator>();
            _animEvent = humanoid.GetComponentInChildren<CharacterAnimEvent>();

            if (_animator != null)
            {
                // The original speed is saved before the first hit's speed is applied, so
                // RestoreAnimSpeed can return to it.
                _savedAnimSpeed = _animator.speed;
                _animator.speed = GetSpeed(0);
            }

            // The trail swap outputs are kept on the controller until ForceCleanup gives them back
            // to Restore.
            QuadSlashVfx.Apply(humanoid, out _savedTrailMats, out _trailRenderers);

            // 이미 InAttack() 안에 있음 → StartAttack 가드에 걸리므로 1프레임 대기
            StartCoroutine(FireFirstPA());
        }

        /// <summary>
        /// Maps a hit index to its configured speed; every index of 3 or more uses the fourth
        /// speed.
        /// </summary>
        private float GetSpeed(int hit) => hit switch
        {
            0 => Plugin.QsAnimSpeed1.Value,
            1 => Plugin.QsAnimSpeed2.Value,
            2 => Plugin.QsAnimSpeed3.Value,
            _ => Plugin.QsAnimSpeed4.Value,
        };

        /// <summary>
        /// Fires the first combo swing one frame after Setup, unless the controller was emptied or
        /// its humanoid lost in between.
        /// </summary>
        private IEnumerator FireFirstPA()
        {
            yield return null; // SA animation 정리 후
            if (_humanoid != null && _hitsLeft > 0 && !((Character)_humanoid).StartAttack(null, false))
                Finish();
        }

        // StartAttack 내부에서 호출됨
        internal void OnAttackTriggered()
        {
            // Each started attack consumes one hit. For example, with 3 allowed hits the counters
            // go 3/0 → 2/1 → 1/2 → 0/3, and the third call ends the combo.
            if (_hitsLeft <= 0) return;
            _hitsLeft--;
            _currentHit++;

            if (_hitsLeft > 0)
            {
                // 다음 베기 애니메이션 속도: 구간별 슬라이더 적용
                float nextSpeed = GetSpeed(_currentHit);
                // The next swing's speed is set before it starts; Update then keeps re-applying it
                // every frame.
                if (_animator != null) _animator.speed = nextSpeed;
                StartCoroutine(FireNextPA());
            }
            else
            {
                Finish();
            }
        }

        /// <summary>
        /// Waits up to 2 seconds for the current swing to end or open its chain window and then
        /// starts exactly one more; after a timeout, death or a failed start the combo ends.
        /// </summary>
        private IEnumerator FireNextPA()
        {
            var ch = (Character)_humanoid;

            // 현재 PA가 InAttack인 동안 대기 → 끝나면 즉시 다음 PA 발사 (최대 2초)
            float timeout = Time.time + 2f;
            bool started = false;
            while (ch != null && !ch.IsDead() && Time.time < timeout)
            {
                if (!ch.InAttack())
                {
                    // The swing already ended, so a plain StartAttack can start the next one.
                    if (_humanoid != null && _hitsLeft > 0) started = ch.StartAttack(null, false);
                    break;
                }
                // chain 창이 열리면 즉시 다음 PA 발사
                // IsFiringNext=true 동안 HaveQueuedChain 패치가 true 반환
                bool canChain = _animEvent != null
                             && _fAnimChain != null
                             && (bool)_fAnimChain.GetValue(_animEvent);
                // The chain flag is read by reflection; without the field or CharacterAnimEvent,
                // only the swing-ended path can continue the combo.
                if (canChain && _humanoid != null && _hitsLeft > 0)
                {
                    // IsFiringNext is set only for the duration of this call, so the
                    // HaveQueuedChain override cannot apply to any other attack.
                    IsFiringNext = true;
                    started = ch.StartAttack(null, false);
                    IsFiringNext = false;
                    break;
                }
                yield return null;
            }
            if (!started) Finish();
        }

        // timeSinceLastAttack을 0으로 강제
        internal void InjectAnimOverride(Attack attack, ref float timeSinceLastAttack)
        {
            // Writes zero into the caller's variable whatever the attack.
            timeSinceLastAttack = 0f;
        }

        // 애니메이션 트리거 강제
        //   Hit 0/2: baseAnim + min(1, chainLevels-1)
        //   Hit 1: baseAnim + 0
        //   Hit 3: BattleaxeDvergr_TW의 마지막 트리거 (chainLevels-1 인덱스)
        internal void OverrideAnimTrigger(Attack attack)
        {
            // Reads the attack's base animation, chain length and current level by reflection; a
            // missing field gives 0 for the numbers and the public m_attackAnimation for the name.
            if (_animator == null) return;
            string baseAnim = _fAnimBase != null ? (string)_fAnimBase.GetValue(attack) : attack.m_attackAnimation;
            int chainLevels = _fChainLevels != null ? (int)_fChainLevels.GetValue(attack) : 0;
            int curLevel = _fCurrentLevel != null ? (int)_fCurrentLevel.GetValue(attack) : 0;
            if (string.IsNullOrEmpty(baseAnim)) return;

            // 현재 attack이 가진 트리거 (currLevel 기반 자연 트리거)
            string currTrigger = chainLevels > 1 ? baseAnim + curLevel : baseAnim;

            string overrideTrigger;
            // When _currentHit is 3, the BattleaxeDvergr_TW trigger is used even for single-level
            // attacks; if that prefab gives none, the fallback is this weapon's last chain
            // trigger.
            if (_currentHit == 3)
            {
                // 마지막 베기: BattleaxeDvergr_TW의 chainLevels-1 인덱스 트리거 사용
                overrideTrigger = GetBattleaxeLastTrigger();
                if (overrideTrigger == null)
                    overrideTrigger = baseAnim + (chainLevels > 1 ? (chainLevels - 1).ToString() : "");
            }
            else
            {
                // Hits 0–2 are reordered by chain index, which needs at least two levels;
                // otherwise the natural trigger is left as is.
                if (chainLevels <= 1)
                {
                    Plugin.Log.LogWarning($"[QS-Anim] chainLevels={chainLevels} ≤ 1, 애니메이션 순서 제어 불가 (베기 {_currentHit + 1})");
                    return;
                }
                int hit = _currentHit;
                // For example, with base name "x" and 3 levels, hits 0 and 2 use "x1" and hit 1
                // uses "x0".
                int idx = hit switch
                {
                    0 => Mathf.Min(1, chainLevels - 1), // AA2
                    1 => 0,                              // AA1
                    2 => Mathf.Min(1, chainLevels - 1), // AA2
                    _ => chainLevels - 1,                // 마지막
                };
                overrideTrigger = baseAnim + idx;
            }
            // When the forced trigger matches the natural one, nothing is touched.
            if (currTrigger == overrideTrigger) return;
            // Resetting the natural trigger first keeps the animator from also firing it next to
            // the forced one.
            _animator.ResetTrigger(currTrigger);
            _animator.SetTrigger(overrideTrigger);
        }

        // BattleaxeDvergr_TW의 마지막 트리거 (chainLevels-1 인덱스) 캐시
        private static string _cachedBattleaxeTrigger;
        /// <summary>
        /// _battleaxeTriggerSearched is set only after the prefab is found, so calls made before
        /// the scene has the prefab try again, and once found the result is cached, null included.
        /// </summary>
        private static bool _battleaxeTriggerSearched;
        private static string GetBattleaxeLastTrigger()
        {
            if (_battleaxeTriggerSearched) return _cachedBattleaxeTrigger;
            var prefab = ZNetScene.instance?.GetPrefab("BattleaxeDvergr_TW");
            if (prefab == null) return null;
            _battleaxeTriggerSearched = true;
            var item = prefab?.GetComponent<ItemDrop>();
            var attack = item?.m_itemData?.m_shared?.m_attack;
            if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation))
            {
                Plugin.Log.LogWarning("[QS-Anim] BattleaxeDvergr_TW m_attack 미발견 — 배틀액스 AA4 스킵");
                return null;
            }
            int chainLevels = _fChainLevels != null ? (int)_fChainLevels.GetValue(attack) : 0;
            string baseAnim = _fAnimBase != null ? (string)_fAnimBase.GetValue(attack) : attack.m_attackAnimation;
            // Same naming rule as OverrideAnimTrigger: base name plus last chain index, or the
            // base name alone for single-level attacks.
            _cachedBattleaxeTrigger = chainLevels > 1 ? baseAnim + (chainLevels - 1) : baseAnim;
            return _cachedBattleaxeTrigger;
        }

        internal void RestoreAnimOverride() { }

        // 활성 중에는 매 프레임 현재 베기의 애니메이션 속도 적용
        private void Update()
        {
            // Runs every frame while hits remain, overriding any speed set elsewhere between hits.
            if (!IsActive || _animator == null) return;
            _animator.speed = GetSpeed(_currentHit);
        }

        /// <summary>
        /// Cleanup runs before Destroy, and OnDestroy runs it again; because the trail arrays are
        /// nulled, the second pass restores no materials twice.
        /// </summary>
        private void Finish()
        {
            ForceCleanup();
            Destroy(this);
        }

        private void OnDestroy() => ForceCleanup();

        internal void ForceCleanup()
        {
            // IsFiringNext is cleared so a controller that is being reused can't leave
            // HaveQueuedChain forced.
            IsFiringNext = false;
            RestoreAnimSpeed();
            RestoreAnimOverride();
            QuadSlashVfx.Restore(_savedTrailMats, _trailRenderers);
            _savedTrailMats = null; _trailRenderers = null;
        }

        internal void RestoreAnimSpeed()
        {
            // A saved speed of 0 or below means Setup had no animator to read from, so the speed
            // is left alone.
            if (_animator != null && _savedAnimSpeed > 0f)
                _animator.speed = _savedAnimSpeed;
        }

        internal float GetCurrentSpeed() => GetSpeed(_currentHit);

        private static readonly System.Reflection.FieldInfo _fChainLevels = AccessTools.Field(typeof(Attack), "m_attackChainLevels");
        private static readonly System.Reflection.FieldInfo _fCurrentLevel = AccessTools.Field(typeof(Attack), "m_currentAttackCainLevel");
        private static readonly System.Reflection.FieldInfo _fAnimBase = AccessTools.Field(typeof(Attack), "m_attackAnimation");
        private static readonly System.Reflection.FieldInfo _fZsyncAnimator = AccessTools.Field(typeof(ZSyncAnimation), "m_animator");
        private static readonly System.Reflection.FieldInfo _fAnimChain = AccessTools.Field(typeof(CharacterAnimEvent), "m_chain");
    }

    // CharacterAnimEvent가 m_animator.speed를 덮어씀 — Harmony Postfix로 즉시 보정
    internal static class QuadSlash_CharAnimHelper
    {
        /// <summary>
        /// Reads the Animator that CharacterAnimEvent itself writes speed to, which may differ from
        /// the controller's own Animator reference.
        /// </summary>
        internal static readonly System.Reflection.FieldInfo FAnimator =
            AccessTools.Field(typeof(CharacterAnimEvent), "m_animator");

        /// <summary>
        /// Re-applies the combo speed after CharacterAnimEvent changes it, but only for the local
        /// player's own event component and only while its controller is active.
        /// </summary>
        internal static void RestoreSpeed(CharacterAnimEvent instance)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            if (instance.GetComponentInParent<Character>() != player) return;

            var ctrl = player.GetComponent<QuadSlashController>();
            if (ctrl == null || !ctrl.IsActive) return;

            var anim = FAnimator?.GetValue(instance) as Animator;
            if (anim != null) anim.speed = ctrl.GetCurrentSpeed();
        }
    }

    /// <summary>
    /// Runs after each fixed update of CharacterAnimEvent so the combo speed replaces whatever
    /// speed that update wrote.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
    internal static class QuadSlash_Patch_CharAnimFixedUpdate
    {
        private static void Postfix(CharacterAnimEvent __instance)
            => QuadSlash_CharAnimHelper.RestoreSpeed(__instance);
    }

    /// <summary>
    /// Same correction after the Speed method runs.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
    internal static class QuadSlash_Patch_CharAnimSpeed
    {
        private static void Postfix(CharacterAnimEvent __instance)
            => QuadSlash_CharAnimHelper.RestoreSpeed(__instance);
    }

    // IsFiringNext 동안 HaveQueuedChain 강제 true
    [HarmonyPatch(typeof(Player), "HaveQueuedChain")]
    internal static class QuadSlash_Patch_HaveQueuedChain
    {
        /// <summary>
        /// Only turns a false result into true, and only during a chained fire by an active
        /// controller; a true result is never changed.
        /// </summary>
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (__result) return;
            var ctrl = __instance.GetComponent<QuadSlashController>();
            if (ctrl != null && ctrl.IsActive && ctrl.IsFiringNext)
                __result = true;
        }
    }

    // QS hit 별 데미지 multiplier
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class QuadSlash_Patch_Damage
    {
        /// <summary>
        /// Scales damage only for hits whose attacker is the local player and only while that
        /// player's combo is active; the multiplier is picked by the controller's CurrentHit, with
        /// index 3 or more using the fourth setting.
        /// </summary>
        private static void Prefix(Character __instance, ref HitData hit)
        {
            if (Player.m_localPlayer == null) return;
            if (hit.m_attacker != Player.m_localPlayer.GetZDOID()) return;
            var ctrl = Player.m_localPlayer.GetComponent<QuadSlashController>();
            if (ctrl == null || !ctrl.IsActive) return;
            // 1.0이면 변경 없음
            float mult = ctrl.CurrentHit switch
            {
                0 => Plugin.QsDamage1.Value,
                1 => Plugin.QsDamage2.Value,
                2 => Plugin.QsDamage3.Value,
                _ => Plugin.QsDamage4.Value,
            };
            if (!Mathf.Approximately(mult, 1f))
                hit.m_damage.Modify(mult);
        }
    }

}
