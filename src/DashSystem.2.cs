/*
 * Handles the special-key blink dash. UpdateInput records teleport state and watches the
 * configured shortcut; TryActivate then checks the gates, chain state, stamina and cooldown before
 * starting a coroutine that moves the player a little each frame. Per-player state is kept in
 * three places: the weakly keyed chain table, the active-coroutine map and its start-time map. The
 * coroutine's finally block clears the last two. Each frame the coroutine clips the step against
 * walls, other characters, ledges, steep slopes and a total distance cap, writes the position
 * straight into the transform and rigidbody with velocities zeroed, and after the loop pushes the
 * end point to the network object.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    // 스페셜키 점멸(대시). 단순 이동량 스케일링이 아니라 실제 장애물(벽)을 처리한다.
    // 연쇄: 첫 사용은 스태미나+쿨다운, 이후 연쇄 시간 안에 누르면 연쇄 스태미나만 소모한다.
    internal static class DashSystem
    {
        /// <summary>
        /// Chain count and window expiry per player; weak keys let an entry disappear together with
        /// its Player.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, ChainState> _chain = new ConditionalWeakTable<Player, ChainState>();
        /// <summary>
        /// Running dash coroutine per player; while an entry exists, TryActivate refuses a new
        /// non-chain dash.
        /// </summary>
        private static readonly Dictionary<Player, Coroutine> _active = new Dictionary<Player, Coroutine>();
        /// <summary>
        /// Set just before StartCoroutine and removed together with the _active entry in the
        /// coroutine's finally block; TryActivate compares it against StuckWatchdogSeconds.
        /// </summary>
        private static readonly Dictionary<Player, float> _startedAt = new Dictionary<Player, float>(); // 시작 watchdog 용
        private const float StuckWatchdogSeconds = 2f;

        /// <summary>
        /// Reflection handles that are null when the field is not found, which is why every write
        /// below goes through ?.
        /// </summary>
        private static readonly FieldInfo _fCurrentVel =
            AccessTools.Field(typeof(Character), "m_currentVel");
        private static readonly FieldInfo _fMaxAirAltitude =
            AccessTools.Field(typeof(Character), "m_maxAirAltitude");

        // TakeInput()은 인벤토리/채팅/대화/이동불가상태/앉기/타인대상 상호작용을 내부적으로 검사한다
        // (순정 스프린트 버튼 판정과 동일한 API)
        private static readonly MethodInfo _mTakeInput =
            AccessTools.Method(typeof(Character), "TakeInput");
        /// <summary>
        /// If TakeInput cannot be found this delegate is null, and TryActivate then refuses every
        /// dash instead of skipping the check.
        /// </summary>
        private static readonly System.Func<Character, bool> _takeInput =
            _mTakeInput != null ? AccessTools.MethodDelegate<System.Func<Character, bool>>(_mTakeInput) : null;

        /// <summary>
        /// Layers used only by ProbeGround for the wall sphere and the downward ground ray.
        /// </summary>
        private static readonly int _groundRayMask =
            LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "vehicle");

        private static readonly MethodInfo _mIsTeleporting =
            AccessTools.Method(typeof(Character), "IsTeleporting");
        /// <summary>
        /// A null delegate turns off teleport detection in both UpdateInput and the dash loop.
        /// </summary>
        private static readonly System.Func<Character, bool> _isTeleporting =
            _mIsTeleporting != null ? AccessTools.MethodDelegate<System.Func<Character, bool>>(_mIsTeleporting) : null;

        /// <summary>
        /// While the player is teleporting, UpdateInput refreshes the timestamp on every call, so
        /// this grace period counts from the last teleporting frame.
        /// </summary>
        private const float TeleportGraceSeconds = 1f;

        /// <summary>
        /// Ground means the step may land; WallOrStep and Cliff both make the dash loop stop.
        /// </summary>
        private enum GroundProbe { Ground, WallOrStep, Cliff }

        /// <summary>
        /// Tests one dash step: it checks for a solid at stepUp above the feet, then casts down to
        /// find the floor. Example: stepUp 0.5 and cliffDrop 1 start the ray 0.5 m above the feet
        /// and give it 2 m, so it reaches 1.5 m below the feet; a floor 0.8 m down returns Ground,
        /// and a floor 1.2 m down returns Cliff.
        /// </summary>
        private static GroundProbe ProbeGround(Vector3 targetXZPos, float footY, out float groundY, out Vector3 normal)
        {
            float stepUp = Mathf.Max(0.05f, Plugin.DsStepUp.Value);
            float cliffDrop = Mathf.Max(0f, Plugin.DsCliffDrop.Value);

            Vector3 from = new Vector3(targetXZPos.x, footY + stepUp, targetXZPos.z);
            // Defaults returned when the probe ends early, before any floor is found.
            groundY = footY;
            normal = Vector3.up;

            // 몸통 앞쪽이 무언가에 걸려 있으면 벽/턱
            if (Physics.CheckSphere(from, 0.15f, _groundRayMask, QueryTriggerInteraction.Ignore))
                return GroundProbe.WallOrStep;

            // 현재 발 높이보다 stepUp+cliffDrop 만큼 아래까지만 확인한다
            float maxProbeDrop = stepUp + cliffDrop + 0.5f;
            // No floor within the ray length (stepUp + cliffDrop + 0.5) counts as a drop-off.
            if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit, maxProbeDrop, _groundRayMask, QueryTriggerInteraction.Ignore))
                return GroundProbe.Cliff; // 바닥이 없이 허공을 밟게 되는 경우

            groundY = hit.point.y;
            normal = hit.normal;

            // A floor that the ray hits but that lies more than cliffDrop below the feet is still
            // too far to step down.
            if (footY - groundY > cliffDrop) return GroundProbe.Cliff;
            return GroundProbe.Ground;
        }

        // 메인 키가 이번 프레임에 눌렸고 보조 키가 모두 눌려 있을 때만 true
        private static bool IsShortcutJustPressed(KeyboardShortcut shortcut)
        {
            // An unbound shortcut never fires.
            if (shortcut.MainKey == KeyCode.None) return false;
            if (!UnityEngine.Input.GetKeyDown(shortcut.MainKey)) return false;
            foreach (KeyCode mod in shortcut.Modifiers)
                if (!UnityEngine.Input.GetKey(mod)) return false;
            return true;
        }

        /// <summary>
        /// Meant to run every frame: GetKeyDown is true only on the frame the key goes down, so a
        /// missed frame loses the press.
        /// </summary>
        internal static void UpdateInput(Player player)
        {
            if (!Plugin.DsEnable.Value) return;
            if (player == null) return;

            // Runs before the key check so that teleports are recorded even on frames without a
            // press.
            if (_isTeleporting != null && _isTeleporting(player))
                _lastTeleportAt[player] = Time.time;

            if (!IsShortcutJustPressed(Plugin.DsKey.Value)) return;

            TryActivate(player);
        }

        private static readonly Dictionary<Player, float> _lastTeleportAt = new Dictionary<Player, float>();

        // 순정처럼 TakeInput(채팅/대화/인벤토리/이동불가/앉기/타인상호작용) 게이트.
        // 수영 중에는 수영 스킬, 지상에서는 달리기/점프 스킬 요구 레벨을 확인한다.
        // 지상 대시는 바닥에 서 있을 때만 가능하다.
        private static void TryActivate(Player player)
        {
            if (player.IsDead()) return;
            // Ignores the key for TeleportGraceSeconds after the last frame the player was seen
            // teleporting.
            if (_lastTeleportAt.TryGetValue(player, out float teleportAt) && Time.time - teleportAt < TeleportGraceSeconds)
                return;
            if (_takeInput == null || !_takeInput(player)) return;
            if (player.IsAttached() || player.IsRiding()) return;

            Character character = player;
            bool swimMode = player.IsSwimming();
            // A land dash needs the player standing on ground; swimming skips this check.
            if (!swimMode && !character.IsOnGround()) return;

            if (swimMode)
            {
                // A configured level of 0 or less turns each skill requirement off.
                if (Plugin.DsSwimLevel.Value > 0f &&
                    SkillLevelResolver.GetLevel(player, null, Skills.SkillType.Swim) < Plugin.DsSwimLevel.Value) return;
            }
            else
            {
                if (Plugin.DsRunLevel.Value > 0f &&
                    SkillLevelResolver.GetLevel(player, null, Skills.SkillType.Run) < Plugin.DsRunLevel.Value) return;

                if (Plugin.DsJumpLevel.Value > 0f &&
                    SkillLevelResolver.GetLevel(player, null, Skills.SkillType.Jump) < Plugin.DsJumpLevel.Value) return;
            }

            if (_active.ContainsKey(player) && _startedAt.TryGetValue(player, out float prev) && Time.time - prev > StuckWatchdogSeconds)
            {
                _active.Remove(player);
                _startedAt.Remove(player);
            }

            ChainState state = _chain.GetValue(player, _ => new ChainState());
            // Uses the same clock choice as the cooldown code: network time when ZNet exists,
            // otherwise local time.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            int max = 1 + Mathf.Max(0, Plugin.DsChainExtra.Value);
            // Example: DsChainExtra 2 gives max 3. The first press costs full stamina and sets
            // Count to 1. Presses inside the window raise Count to 2 and then 3, each at the chain
            // cost. At 3 the window is set to 0, so the next press is again a first use.
            bool inChain = state.Count > 0 && state.Count < max && now < state.WindowExpiresAt;

            float staminaCost;
            if (inChain)
            {
                staminaCost = Plugin.DsChainStaminaCost.Value;
            }
            else
            {
                // Only a first use is refused while a dash is running or the cooldown is active; a
                // chained press goes through both.
                if (_active.ContainsKey(player)) return;
                if (DashCooldown.CollectEntry(character, out CooldownEntry _)) return;
                staminaCost = Plugin.DsStaminaCost.Value;
            }

            // Stamina is checked before anything is spent, so a failed press changes no state.
            if (!character.HaveStamina(staminaCost)) return;

            character.UseStamina(staminaCost);
            // Called for chained dashes as well as first uses; its return value is not checked.
            DashCooldown.TryConsume(character, Plugin.DsCooldown.Value, DashIcon.Get());

            SaVfx.PlayAdrenaline1(player.transform.position);

            state.Count = inChain ? state.Count + 1 : 1;
            // Each dash that is not the last in the chain reopens the window from now.
            state.WindowExpiresAt = state.Count < max ? now + Plugin.DsChainWindow.Value : 0.0;

            // A chained press stops the dash that is still running and starts a new one from the
            // current position.
            if (_active.TryGetValue(player, out Coroutine existing) && existing != null)
                player.StopCoroutine(existing);
            _startedAt[player] = Time.time;
            Coroutine started = player.StartCoroutine(DashCoroutine(player, swimMode));
            // A dash that ends before its first yield has already cleared its entries.
            if (_startedAt.ContainsKey(player))
                _active[player] = started;
        }

        /// <summary>
        /// Moves the player from the current position toward a point up to DsDistance away, one
        /// eased step per frame. It stops at the first blocker, then writes the final position once
        /// more and sends it to the network object.
        /// </summary>
        private static IEnumerator DashCoroutine(Player player, bool swimMode)
        {
            // 안전장치로 사용할 원본 설정값
            float requestedDistance = Mathf.Max(0.1f, Plugin.DsDistance.Value);
            Vector3 startPos = player.transform.position;
            Vector3 finalPos = startPos;
            // finalPos is the last position this coroutine wrote. skipFinalOverwrite is set when
            // something else moved the player, so that position is kept as it is.
            bool skipFinalOverwrite = false;

            try
            {
                Character self = player;
                // The direction is movement input on the flat plane, then look direction, then
                // transform forward if both are near zero.
                Vector3 moveDir = self.GetMoveDir();
                moveDir.y = 0f;

                Vector3 lookDir;
                if (moveDir.sqrMagnitude > 0.01f)
                {
                    lookDir = moveDir.normalized;
                }
                else
                {
                    lookDir = player.GetLookDir();
                    lookDir.y = 0f;
                    if (lookDir.sqrMagnitude < 0.01f) lookDir = player.transform.forward;
                    lookDir.Normalize();
                }

                Rigidbody rb = player.GetComponent<Rigidbody>();
                // Terrain is an obstacle only when swimming; on land, ProbeGround handles terrain
                // height.
                int obstacleMask = swimMode
                    ? LayerMask.GetMask("static_solid", "Default", "Default_small", "piece", "terrain")
                    : LayerMask.GetMask("static_solid", "Default", "Default_small", "piece");

                // 시작 전 목표 벽 체크
                float dashDistance = requestedDistance;
                // Pre-check from chest height. Example: requested 8 m with a hit at 5 m shortens
                // the dash to 4.5 m, leaving a 0.5 m gap.
                if (Physics.SphereCast(startPos + Vector3.up * 0.8f, 0.4f, lookDir, out RaycastHit obstacleHit, dashDistance, obstacleMask, QueryTriggerInteraction.Collide))
                {
                    dashDistance = Mathf.Max(0f, obstacleHit.distance - 0.5f);
                }

                Vector3 endPos = startPos + lookDir * dashDistance;
                player.transform.rotation = Quaternion.LookRotation(lookDir);

                float speed = Mathf.Max(0.1f, Plugin.DsSpeed.Value);
                // Example: 4.5 m at speed 15 gives 0.3 s; very short dashes still last at least
                // 0.05 s.
                float duration = Mathf.Max(0.05f, dashDistance / speed);

                float elapsed = 0f;
                // The horizontal distance from the start may never exceed the request by more than
                // 1 m.
                float maxAllowedDistance = requestedDistance + 1f;

                while (elapsed < duration)
                {
                    if (player == null || player.IsDead()) break;

                    // 순간이동 보스기믹 감지
                    Vector3 curPos = player.transform.position;
                    // Stops without overwriting when the game reports a teleport during the dash.
                    if (_isTeleporting != null && _isTeleporting(self))
                    {
                        finalPos = curPos;
                        skipFinalOverwrite = true;
                        break;
                    }

                    // 외부 요인에 의한 위치 급변(순간이동) 감지
                    if (Vector3.Distance(curPos, finalPos) > 2.0f)
                    {
                        // finalPos still holds the last written position (startPos before the
                        // first step), so a gap over 2 m means something else moved the player.
                        finalPos = curPos;
                        skipFinalOverwrite = true;
                        break;
                    }

                    elapsed += Time.deltaTime;
                    float t = Mathf.Clamp01(elapsed / duration);

                    // Ease-out curve: t = 0.5 gives 0.75 of the path, so the dash starts fast and
                    // slows at the end.
                    float easedT = 1f - Mathf.Pow(1f - t, 2f);

                    Vector3 targetXZ = Vector3.Lerp(new Vector3(startPos.x, 0f, startPos.z), new Vector3(endPos.x, 0f, endPos.z), easedT);
                    // Keeps the current height for now; the swim or ground branch below sets y.
                    Vector3 targetPos = new Vector3(targetXZ.x, curPos.y, targetXZ.z);

                    bool wallBlocked = false;
                    // The cast starts 0.5 m ahead at chest height and reaches the step length plus
                    // 0.3 m.
                    Vector3 aheadOrigin = curPos + Vector3.up * 0.8f + lookDir * 0.5f;
                    float stepDistance = Vector3.Distance(curPos, targetPos) + 0.3f;
                    if (Physics.SphereCast(aheadOrigin, 0.4f, lookDir, out RaycastHit wallHit, stepDistance, obstacleMask, QueryTriggerInteraction.Collide))
                    {
                        // Shortens this step to stop 0.5 m before the hit; the loop then breaks
                        // after applying it.
                        float safeDist = Mathf.Max(0f, wallHit.distance - 0.5f);
                        float remaining = Vector3.Distance(curPos, targetPos);
                        targetPos = curPos + lookDir * Mathf.Min(safeDist, remaining);
                        wallBlocked = true;
                    }

                    // 진행 방향 캐릭터 충돌 검사
                    bool characterBlocked = false;
                    // Any living character other than the dasher within 1.2 m of the target cuts
                    // the step so the dasher stays 1.2 m from it.
                    foreach (var c in Character.GetAllCharacters())
                    {
                        if (c == null || c.IsDead() || c == self) continue;
                        if (Vector3.Distance(c.transform.position, targetPos) < 1.2f)
                        {
                            Vector3 toChar = c.transform.position - curPos;
                            float stopDist = Mathf.Max(0f, toChar.magnitude - 1.2f);
                            float remainingStep = Vector3.Distance(curPos, targetPos);
                            targetPos = curPos + lookDir * Mathf.Min(stopDist, remainingStep);
                            characterBlocked = true;
                            break;
                        }
                    }

                    bool groundStop = false;
                    if (swimMode)
                    {
                        // When swimming, the height stays fixed at the start height, with no
                        // ground probe.
                        targetPos.y = startPos.y; // 시작 높이로 고정
                    }
                    else
                    {
                        var probe = ProbeGround(targetPos, curPos.y, out float groundY, out Vector3 groundNormal);
                        if (probe == GroundProbe.WallOrStep || probe == GroundProbe.Cliff)
                        {
                            // Breaking here leaves the player at the previous step's position;
                            // this step is never applied.
                            groundStop = true; // 대시 중지
                        }
                        else
                        {
                            float slopeAngle = Vector3.Angle(groundNormal, Vector3.up);
                            if (slopeAngle > Plugin.DsMaxSlope.Value)
                            {
                                groundStop = true; // 최대 경사각 초과 시 대시 중지
                            }
                            else
                            {
                                // Snaps onto the probed floor, so small rises and drops are
                                // followed.
                                targetPos.y = groundY;
                            }
                        }
                    }

                    if (groundStop)
                    {
                        break; // 대시 중지
                    }

                    // 최종 누적 거리 한계 안전장치
                    float cumulative = Vector3.Distance(new Vector3(startPos.x, 0f, startPos.z), new Vector3(targetPos.x, 0f, targetPos.z));
                    // Checked after all clipping, on the horizontal distance from the start only.
                    if (cumulative > maxAllowedDistance)
                    {
                        Plugin.Log.LogWarning($"대시 누적 이동 거리 안전장치 발동 — 요청={requestedDistance:F1}m " +
                            $"시도={cumulative:F1}m, 즉시 정지");
                        break;
                    }

                    // 위치 및 상태 즉시 덮어쓰기
                    player.transform.position = targetPos;
                    // Position and velocities are written together so that the physics body does
                    // not pull the player back or carry momentum.
                    if (rb != null)
                    {
                        rb.position = targetPos;
                        rb.linearVelocity = Vector3.zero;
                        rb.angularVelocity = Vector3.zero;
                    }
                    // Also clears the character's own stored velocity.
                    _fCurrentVel?.SetValue(player, Vector3.zero);
                    
                    finalPos = targetPos;

                    // 첫 장애물 충돌(캐릭터/벽) 직후 대시 종료 및 탐색 컷오프
                    if (characterBlocked || wallBlocked)
                    {
                        // A clipped step is applied first, then the dash ends at the obstacle.
                        break;
                    }

                    // One step per frame; elapsed uses Time.deltaTime, so the duration is in real
                    // seconds.
                    yield return null;
                }

                // 루프 종료 후 최종 위치를 확정적으로 1회만 덮어쓰기
                if (player != null && !player.IsDead())
                {
                    // Repeats the last written position once, unless something external moved the
                    // player.
                    if (!skipFinalOverwrite)
                    {
                        player.transform.position = finalPos;
                        if (rb != null)
                        {
                            rb.position = finalPos;
                            rb.linearVelocity = Vector3.zero;
                            rb.angularVelocity = Vector3.zero;
                        }
                        _fCurrentVel?.SetValue(player, Vector3.zero);
                    }

                    // 넷 동기화 강제 반영
                    ZNetView nview = player.GetComponent<ZNetView>();
                    // Only the owner writes the network position, so other clients receive the
                    // dash end point directly.
                    if (nview != null && nview.IsOwner())
                    {
                        ZDO zdo = nview.GetZDO();
                        if (zdo != null)
                            zdo.SetPosition(finalPos);
                    }
                    // Sets the recorded peak air height to the final height, so it does not keep a
                    // value from before the dash.
                    _fMaxAirAltitude?.SetValue(player, finalPos.y);
                }
            }
            finally
            {
                // Runs on break, normal end or exception, releasing the active-dash block for this
                // player.
                _active.Remove(player);
                _startedAt.Remove(player);
            }
        }

        /// <summary>
        /// Count is the number of dashes used in the current chain; WindowExpiresAt is on the same
        /// clock as TryActivate, with 0 meaning no window.
        /// </summary>
        private sealed class ChainState
        {
            internal int Count;
            internal double WindowExpiresAt;
        }
    }
}
