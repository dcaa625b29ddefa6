using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 창(스피어) — 창 던지기에 상태이상 부착.
    ///  1. 공격 시작 시 QueueTrigger가 "이번 발사"를 pending으로 표시 → Projectile.Setup에서 태그.
    ///  2. 첫 OnHit에서 태그를 소비해 1회만 트리거한다(몬스터 명중 시 창 비주얼 부착 + SpearPinEffect).
    ///  3. 이미 부착된 대상이면 창을 지면에 드롭하고 맵 마커로 회수할 수 있게 한다.
    ///  4. 뽑기(E): 범위 안 가장 가까운 부착 대상에서 창을 끌어온다.
    /// </summary>
    internal static class SpearPinSystem
    {
        /// <summary>
        /// Weak keys, so a tag never keeps a destroyed projectile alive. An entry means the next
        /// OnHit of that projectile fires the pin exactly once.
        /// </summary>
        private static readonly ConditionalWeakTable<Projectile, FireState> _tagged
            = new ConditionalWeakTable<Projectile, FireState>();
        private sealed class FireState
        {
            internal Player SourcePlayer;
            internal ItemDrop.ItemData Weapon;
        }

        /// <summary>
        /// Only one shot can be pending at a time, across all players. A later QueueTrigger
        /// overwrites the earlier one.
        /// </summary>
        private static Player _pendingPlayer;
        private static float _pendingSetAt;
        /// <summary>
        /// A Setup that arrives more than 3 s after the attack start counts as unrelated and clears
        /// the pending mark.
        /// </summary>
        private const float PendingWindowSeconds = 3.0f;

        // 명중 실패(벽/지면) 시 드롭되는 창을 맵 마커로 등록하기 위한 추적 정보.
        private static ItemDrop.ItemData _missWatchWeapon; // 명중 실패 추적 중인 창
        /// <summary>
        /// Only one miss is watched at a time. Arming again replaces the earlier weapon and
        /// thrower.
        /// </summary>
        private static ZDOID _missWatchThrower;            // 명중 실패 마커의 소유자(투척자)

        // 창 비주얼을 명중 지점에서 비행 방향으로 밀어 넣는 거리.
        private const float LodgeOffset = 0.7f;

        internal static bool TryGetTag(Projectile projectile, out Player player, out ItemDrop.ItemData weapon)
        {
            player = null;
            weapon = null;
            if (!_tagged.TryGetValue(projectile, out var state)) return false;
            player = state.SourcePlayer;
            weapon = state.Weapon;
            return true;
        }

        /// <summary>명중 실패(벽) 대비 드롭 감시 등록 — DropItem 패치가 드롭된 창과 매칭한다.</summary>
        internal static void ArmMissDropWatch(ItemDrop.ItemData weapon, ZDOID thrower)
        {
            _missWatchWeapon = weapon;
            _missWatchThrower = thrower;
        }

        /// <summary>
        /// 감시 중인 창이 드롭되면 드롭 인스턴스의 ZDOID로 맵 마커를 등록한다(1회 소비).
        /// </summary>
        internal static void TryRegisterMissDrop(ItemDrop.ItemData item, ItemDrop dropped)
        {
            // Matching is by reference, so only the exact thrown ItemData instance consumes the
            // watch. The watch is cleared before the null check, so a failed drop does not leave
            // it armed.
            if (_missWatchWeapon == null || !ReferenceEquals(item, _missWatchWeapon)) return;
            _missWatchWeapon = null;
            var thrower = _missWatchThrower;
            _missWatchThrower = ZDOID.None;
            if (dropped == null) return;
            var nv = dropped.GetComponent<ZNetView>();
            // A missing or invalid ZNetView still registers the marker, with ZDOID.None as its id.
            var dropId = nv != null && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None;
            WeaponMapMarker.RegisterDropped(dropId, item, thrower, Skills.SkillType.Spears, Plugin.SpDropMarkerLevel.Value);
        }

        /// <summary>
        /// 공격 시작 시 호출 — 조건을 통과하면 이번 발사를 pending으로 표시한다.
        /// </summary>
        internal static void QueueTrigger(Humanoid humanoid)
        {
            if (!Plugin.SpEnable.Value) return;

            var weapon = humanoid.GetCurrentWeapon();
            if (!SpearPinFilter.Matches(weapon)) return;

            var owner = (Character)humanoid;
            // Only the owning instance queues, so other copies of the same attack never tag.
            if (!owner.IsOwner()) return;

            var player = humanoid as Player;
            if (player == null) return;

            // 최소 스킬 레벨 미만이면 발동 자체를 차단
            if (Plugin.SpMinSkillLevel.Value > 0f
                && player.GetSkillLevel(Skills.SkillType.Spears) < Plugin.SpMinSkillLevel.Value)
                return;

            // 쿨다운 중이거나 스킬 제한에 걸리면 발동 차단(쿨다운 소비 안 함)
            if (SpearPinCooldown.CollectEntry(owner, out _)
                || SkillLimitSystem.ShouldBlock(owner, "SpearPin"))
                return;

            // Reaching here means no cooldown remains. CollectEntry only reads it; the cooldown is
            // spent later, when a projectile is actually tagged.
            _pendingPlayer = player;
            _pendingSetAt = Time.time;
        }

        /// <summary>
        /// Projectile.Setup 직후 호출 — pending 상태인 플레이어의 창 투사체에 태그를 붙인다.
        /// </summary>
        internal static void TryTagFiredProjectile(Projectile projectile, Character owner, ItemDrop.ItemData item)
        {
            if (projectile == null) return;

            var player = owner as Player;
            if (player is null) return;
            // Projectiles from another player, or fired with nothing pending, are ignored.
            if (_pendingPlayer == null || !ReferenceEquals(_pendingPlayer, player)) return;

            // A stale pending mark is dropped lazily here rather than by a timer.
            if (Time.time - _pendingSetAt > PendingWindowSeconds)
            {
                _pendingPlayer = null;
                return;
            }

            // 창이 아닌 투사체에는 태그하지 않음.
            if (item == null || !SpearPinFilter.Matches(item)) return;

            // Cleared before the cooldown check, so a refused TryConsume also ends this shot. One
            // attack yields at most one tag.
            _pendingPlayer = null;

            // 쿨다운은 실제 태그가 붙는 순간에만 소비한다(스킬 발동 성공 기준).
            var tagOwner = (Character)player;
            var tagIcon = item.m_shared?.m_icons?.Length > 0 ? item.m_shared.m_icons[0] : null;
            if (!SpearPinCooldown.TryConsume(tagOwner, Plugin.SpCooldown.Value, tagIcon)) return;

            // 혹시 남아 있으면 떼어내고 재부착
            _tagged.Remove(projectile);
            // ConditionalWeakTable.Add throws for a key already present, hence the Remove just
            // above.
            _tagged.Add(projectile, new FireState { SourcePlayer = player, Weapon = item });
            SaVfx.PlayAdrenaline1(player.transform.position);
        }

        /// <summary>
        /// 명중 시 호출. 태그가 있는 경우에만 동작하며, 태그를 즉시 제거해 1회만 트리거한다.
        /// 물 또는 캐릭터가 아닌 대상 명중은 제외한다.
        /// </summary>
        internal static void TryTriggerOnHit(Projectile projectile, Vector3 hitPoint, bool water, Character hitCharacter)
        {
            if (projectile == null) return;
            if (!_tagged.TryGetValue(projectile, out var state)) return;

            // 태그 제거를 먼저 수행 (중복 호출 시 재트리거 방지)
            _tagged.Remove(projectile);

            // The tag is already gone, so a water hit or a hit on a non-character ends the pin for
            // this throw.
            if (water || hitCharacter == null) return;

            var player = state.SourcePlayer;
            var weapon = state.Weapon;
            if (player == null || weapon == null) return;

            if (hitCharacter.GetComponent<SpearPinEffect>() != null)
            {
                // 이미 부착된 대상 — 창을 지면에 드롭하고 맵 마커로 회수 가능하게 한다.
                var dropId = ImpactBurstSystem.DropWeaponItem(weapon, hitPoint);
                WeaponMapMarker.RegisterDropped(dropId, weapon, ((Character)player).GetZDOID(), Skills.SkillType.Spears, Plugin.SpDropMarkerLevel.Value);
                return;
            }

            // 보스는 최소 스킬 레벨 이상일 때만 효과 허용
            bool bossAllowed = !hitCharacter.IsBoss() || !(SkillLevelResolver.GetLevel(player, weapon, Skills.SkillType.Spears) < Plugin.SpBossMinSkillLevel.Value);
            // LastImpactDir was written by the OnHit prefix just before this call, for the same
            // projectile.
            var copy = CreateSpearVisual(weapon, hitPoint, hitCharacter, SpearPin_Patch_ProjectileOnHit_Prefix.LastImpactDir);

            var effect = hitCharacter.gameObject.AddComponent<SpearPinEffect>();
            effect.Initialize(hitCharacter, Plugin.SpPinDuration.Value, Plugin.SpSpeedFactor.Value, copy, weapon,
                Plugin.SpPullRestoreTime.Value, bossAllowed, ((Character)player).GetZDOID());
        }

        // 몸에 박힌 창 비주얼 복제 — 드롭 프리팹에서 Renderer를 가진 자식만 복제하고 충돌체는 끈 뒤 대상에 부착한다.
        private static GameObject CreateSpearVisual(ItemDrop.ItemData weapon, Vector3 hitPoint, Character hitCharacter, Vector3 impactDir)
        {
            if (weapon?.m_dropPrefab == null) return null;
            var visualPrefab = GetVisualChild(weapon.m_dropPrefab);
            if (visualPrefab == null)
            {
                Plugin.Log.LogWarning($"[SP] 비주얼 자식 없음: {weapon.m_dropPrefab.name}");
                return null;
            }

            // A direction shorter than 0.1 counts as missing; the offset then goes along +z and
            // the rotation stays identity.
            Vector3 flat = impactDir.sqrMagnitude > 0.01f ? impactDir.normalized : Vector3.forward;
            Quaternion look = Quaternion.identity;
            if (impactDir.sqrMagnitude > 0.01f)
                look = Quaternion.LookRotation(-impactDir);
            // Pushed along the flight path. Example: a hit at (0,1,0) flying along +z spawns at
            // (0,1,0.7), facing back along the flight.
            Vector3 spawnPos = hitPoint + flat * Mathf.Max(0f, LodgeOffset);
            GameObject copy = UnityEngine.Object.Instantiate(visualPrefab, spawnPos, look);
            // The attached copy takes no part in collisions.
            foreach (var col in copy.GetComponentsInChildren<Collider>(true)) col.enabled = false;

            WeaponBoneAttach.Attach(copy, hitCharacter, hitPoint, hitCharacter.transform);
            return copy;
        }

        private static GameObject GetVisualChild(GameObject prefab)
        {
            // The first direct child with any renderer beneath it wins. Otherwise the object
            // holding the first renderer anywhere is used, which may be the root.
            foreach (Transform child in prefab.transform)
            {
                if (child.GetComponentInChildren<Renderer>(true) != null) return child.gameObject;
            }
            var renderer = prefab.GetComponentInChildren<Renderer>(true);
            return renderer != null ? renderer.gameObject : null;
        }

        internal static void UpdatePullInteraction(Player player)
        {
            if (!Plugin.SpEnable.Value) return;

            // 뽑히는 중이거나 죽은 대상을 제외하고 범위 안 가장 가까운 창 찾기.
            var list = SpearPinEffect.ActiveList;
            if (list.Count == 0) return;
            var range = Plugin.SpPullRange.Value;
            SpearPinEffect bestEffect = null;
            var bestDist = float.MaxValue;
            // Iterating backwards lets destroyed entries be removed from the shared list in place.
            for (var k = list.Count - 1; k >= 0; k--)
            {
                var e = list[k];
                if (e == null) { list.RemoveAt(k); continue; }
                if (e.IsBeingPulled) continue;
                var ch = e.GetComponent<Character>();
                if (ch == null || ch.IsDead()) continue;
                var d = Vector3.Distance(player.transform.position, ch.transform.position);
                // Strict less-than, so a target exactly at SpPullRange is out of reach.
                if (d < range && d < bestDist) { bestDist = d; bestEffect = e; }
            }
            if (bestEffect == null) return;

            // 프레임 쓰로틀: 매 프레임 메시지를 띄우지 않도록 방지
            if (Time.frameCount - _pullMsgFrame > PullMsgInterval)
            {
                // The prompt repeats only after more than 90 frames have passed since it was last
                // shown.
                _pullMsgFrame = Time.frameCount;
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "창 뽑기 [E]", 0, null, false, true);
            }

            // The pull starts only on the frame the button goes down; holding the button does not
            // repeat it.
            if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"))
            {
                bestEffect.StartPull(player);
            }
        }

        private static int _pullMsgFrame;
        private const int PullMsgInterval = 90; // 약 1.5초 (60fps 기준)
    }
}
