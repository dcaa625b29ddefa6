/*
 * Handles the dash for each player: UpdateInput notes teleports and watches the hotkey, and
 * TryActivate checks every gate, spends stamina, updates the chain count and starts DashCoroutine.
 * The coroutine moves the player a little each frame on the flat plane. It stops at walls, other
 * characters, ledges, cliffs, steep slopes or a total-distance cap, then writes the final position
 * to the transform, the rigidbody and the ZDO. _active and _startedAt are shared by TryActivate
 * and the coroutine, and the coroutine's finally block clears them. UpdateInput has to run every
 * frame, because key presses and teleport times are only seen there.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal static class DashSystem
    {
        // ── 체인 상태 ──
        private sealed class ChainState
        {
            internal int    Count;            // 진행 중인 단계 수 (0 = 체인 없음)
            internal double WindowExpiresAt;  // ZNet 시간. count >= max 면 의미 없음
        }

        /// <summary>
        /// One ChainState per player, created lazily in TryActivate; the weak table lets an entry
        /// go with its Player, so nothing ever removes entries.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, ChainState> _chain
            = new ConditionalWeakTable<Player, ChainState>();

        /// <summary>
        /// The running dash per player. Its presence blocks a new non-chain dash, and the entry is
        /// removed by the coroutine's finally block or by the watchdog in TryActivate.
        /// </summary>
        private static readonly Dictionary<Player, Coroutine> _active = new Dictionary<Player, Coroutine>();
        /// <summary>
        /// Time.time when the current coroutine started; only the watchdog reads it.
        /// </summary>
        private static readonly Dictionary<Player, float>     _startedAt = new Dictionary<Player, float>();

        private const float StuckWatchdogSeconds = 2.0f;

        // 대시 중 속도/최대 낙하 고도 초기화용 필드.
        private static readonly FieldInfo _fCurrentVel     = AccessTools.Field(typeof(Character), "m_currentVel");
        /// <summary>
        /// Both lookups may return null, so every write through them is guarded with ?. and is
        /// skipped when the field is not found.
        /// </summary>
        private static readonly FieldInfo _fMaxAirAltitude = AccessTools.Field(typeof(Character), "m_maxAirAltitude");

        // Character.TakeInput()(=조작 가능한 입력 상태) 게이트.
        private static readonly System.Reflection.MethodInfo _mTakeInput
            = AccessTools.Method(typeof(Character), "TakeInput");
        /// <summary>
        /// If TakeInput cannot be found this stays null, and TryActivate then refuses every dash.
        /// </summary>
        private static readonly Func<Character, bool> _takeInput
            = _mTakeInput != null ? AccessTools.MethodDelegate<Func<Character, bool>>(_mTakeInput) : null;

        // 지면/절벽 판정용 레이캐스트 마스크.
        private static readonly int _groundRayMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "vehicle");

        // 텔레포트 감지 및 직후 유예 시간.
        private static readonly System.Reflection.MethodInfo _mIsTeleporting
            = AccessTools.Method(typeof(Character), "IsTeleporting");
        /// <summary>
        /// When null, no teleport is recorded and the grace period never applies; the coroutine
        /// then relies only on its 2 m position-jump check.
        /// </summary>
        private static readonly Func<Character, bool> _isTeleporting
            = _mIsTeleporting != null ? AccessTools.MethodDelegate<Func<Character, bool>>(_mIsTeleporting) : null;
        /// <summary>
        /// Refreshed on every UpdateInput frame while the player is teleporting, so the grace
        /// period counts from the last teleporting frame.
        /// </summary>
        private static readonly Dictionary<Player, float> _lastTeleportAt = new Dictionary<Player, float>();
        private const float TeleportGraceSeconds = 1.0f;

        // 평지 / 계단(낮은 턱) / 절벽(급강하) 탐지.
        private enum GroundProbe { Ground, WallOrStep, Cliff }

        /// <summary>
        /// Classifies a target spot as walkable, blocked or a drop. Example with stepUp 0.5 and
        /// cliff 2: the probe starts 0.5 above the feet and the ray is 3.0 long, so it reaches 2.5
        /// below the feet. Ground at foot-1 gives Ground, ground at foot-2.3 gives Cliff, and no
        /// hit gives Cliff. groundY and normal keep the foot height and up unless a floor is hit.
        /// </summary>
        private static GroundProbe ProbeGround(Vector3 targetXZPos, float footY, out float groundY, out Vector3 normal)
        {
            // The minimum of 0.05 keeps the probe above the feet, so the sphere does not overlap
            // the floor the player stands on.
            float stepUp = Mathf.Max(0.05f, Plugin.DsStepUp.Value);
            float cliff  = Mathf.Max(0.0f,  Plugin.DsCliffDrop.Value);

            Vector3 probeStart = new Vector3(targetXZPos.x, footY + stepUp, targetXZPos.z);
            groundY = footY;
            normal  = Vector3.up;

            // 발 높이보다 stepUp 위에 작은 구체가 겹치면 = 오를 수 없는 턱/차단벽.
            if (Physics.CheckSphere(probeStart, 0.15f, _groundRayMask, QueryTriggerInteraction.Ignore))
                return GroundProbe.WallOrStep;

            // The extra 0.5 lets a floor slightly past the cliff limit still be hit, so it is
            // rejected by the drop test rather than by a missing hit.
            float rayDistance = stepUp + cliff + 0.5f;
            if (!Physics.Raycast(probeStart, Vector3.down, out RaycastHit hit, rayDistance, _groundRayMask, QueryTriggerInteraction.Ignore))
                return GroundProbe.Cliff;

            groundY = hit.point.y;
            normal  = hit.normal;
            // 캐릭터 발 대비 새 바닥이 cliff 이상 떨어져 있으면 절벽.
            if (footY - groundY > cliff) return GroundProbe.Cliff;
            return GroundProbe.Ground;
        }

        /// <summary>
        /// True only on the frame the main key goes down while every listed modifier is held; other
        /// held keys do not matter, and a None main key turns the shortcut off.
        /// </summary>
        private static bool IsShortcutJustPressed(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None) return false;
            if (!Input.GetKeyDown(shortcut.MainKey)) return false;
            foreach (var mod in shortcut.Modifiers)
                if (!Input.GetKey(mod)) return false;
            return true;
        }

        // 외부 진입점
        internal static void UpdateInput(Player player)
        {
            if (!Plugin.DsEnable.Value) return;
            if (player == null) return;

            // 텔레포트 중이면 시각 기록 (직후 유예용).
            if (_isTeleporting != null && _isTeleporting(player))
                _lastTeleportAt[player] = Time.time;

            // The teleport record above is taken before this test, so teleports are tracked even
            // on frames without a press.
            if (!IsShortcutJustPressed(Plugin.DsKey.Value)) return;

            TryActivate(player);
        }

        /// <summary>
        /// Gates run in order: death, teleport grace, input state, attached or riding, ground or
        /// swim, skill levels, then chain and cooldown. Stamina is spent and the cooldown started
        /// only after all of them pass.
        /// </summary>
        private static void TryActivate(Player player)
        {
            if (player.IsDead()) return;

            // 텔레포트 직후 짧은 유예.
            if (_lastTeleportAt.TryGetValue(player, out float lastTp) && Time.time - lastTp < TeleportGraceSeconds) return;

            // 입력 가능한 상태일 때만 발동.
            if (_takeInput == null || !_takeInput(player)) return;
            if (player.IsAttached() || player.IsRiding()) return;        // 탑승/결박

            Character c = player;
            // 수영 중이면 수영 모드, 아니면 지면에 있어야 발동.
            bool swimMode = player.IsSwimming();
            // On land the player has to be grounded; a dash cannot start in mid-air.
            if (!swimMode && !c.IsOnGround()) return;

            // 스킬 레벨 게이트 (수영: Swim / 지상: Run·Jump).
            if (swimMode)
            {
                // A threshold of 0 or less turns the skill gate off.
                if (Plugin.DsSwimLevel.Value > 0f
                    && SkillLevelResolver.GetLevel(player, null, Skills.SkillType.Swim) < Plugin.DsSwimLevel.Value) return;
            }
            else
            {
                if (Plugin.DsRunLevel.Value > 0f
                    && SkillLevelResolver.GetLevel(player, null, Skills.SkillType.Run) < Plugin.DsRunLevel.Value) return;
                if (Plugin.DsJumpLevel.Value > 0f
                    && SkillLevelResolver.GetLevel(player, null, Skills.SkillType.Jump) < Plugin.DsJumpLevel.Value) return;
            }

            // startedAt > 2초 정체 → 강제 정리 (안전망)
            if (_active.ContainsKey(player) && _startedAt.TryGetValue(player, out float activeStart)
                && Time.time - activeStart > StuckWatchdogSeconds)
            {
                // Dropping a stale entry lets a stuck dash be replaced, even though its coroutine
                // may still exist.
                _active.Remove(player);
                _startedAt.Remove(player);
            }

            // 체인 진행 여부 — ZNet 미초기화 시 Time.timeAsDouble로 폴백.
            ChainState state = _chain.GetValue(player, _ => new ChainState());
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            // Example: DsChainExtra 2 gives 3 steps; negative values give a single step.
            int maxSteps = 1 + Mathf.Max(0, Plugin.DsChainExtra.Value);
            // Example with maxSteps 3: Count 1 and now before WindowExpiresAt means the chain is
            // alive. At Count 3 it is not, so the next press is a fresh dash that needs the
            // cooldown to be over.
            bool chainAlive = state.Count > 0 && state.Count < maxSteps && now < state.WindowExpiresAt;

            // 쿨다운은 체인 비진행 상태에서만 차단. 진행 중엔 체인 스태미나 비용.
            float stamina;
            // A chain step skips both the running-dash check and the cooldown check, so it can
            // interrupt the current dash; the stop below handles that.
            if (chainAlive)
            {
                stamina = Plugin.DsChainStaminaCost.Value;
            }
            else
            {
                if (_active.ContainsKey(player)) return;
                // CollectEntry returning true means a cooldown is still pending.
                if (DashCooldown.CollectEntry(c, out _)) return;
                stamina = Plugin.DsStaminaCost.Value;
            }

            if (!c.HaveStamina(stamina)) return;
            c.UseStamina(stamina);
            // The cooldown is requested on every accepted step, chain steps included; its return
            // value is not checked.
            DashCooldown.TryConsume(c, Plugin.DsCooldown.Value, DashIcon.Get());
            SaVfx.PlayAdrenaline1(player.transform.position);

            // 체인 상태 갱신
            state.Count            = chainAlive ? state.Count + 1 : 1;
            state.WindowExpiresAt  = state.Count >= maxSteps ? 0 : now + Plugin.DsChainWindow.Value;

            // Stopping the previous coroutine keeps two dashes from moving the player in the same
            // frame.
            if (_active.TryGetValue(player, out Coroutine prev) && prev != null)
                player.StopCoroutine(prev);

            _startedAt[player] = Time.time;
            Coroutine started = player.StartCoroutine(DashCoroutine(player, swimMode));
            // A dash that ends before its first yield has already cleared both entries.
            if (_startedAt.ContainsKey(player)) _active[player] = started;
        }

        /// <summary>
        /// Moves the player from startPos toward endPos with an ease-out curve over dashDistance /
        /// speed seconds. Every frame it checks walls, characters and the ground at the next spot,
        /// and finalPos tracks the last position it set.
        /// </summary>
        private static System.Collections.IEnumerator DashCoroutine(Player player, bool swimMode)
        {
            float requestedDistance = Mathf.Max(0.1f, Plugin.DsDistance.Value);
            Vector3 startPos = player.transform.position;
            Vector3 finalPos = startPos;   // 마지막 도달 위치 — 코루틴 종료 시 이 위치에 착지
            bool skipFinalOverwrite = false;   // 외부 텔레포트 감지 시 최종 위치 덮어쓰기 건너뜀

            try
            {
                Character self = player;

                // 1. 방향 벡터 산출 (평면)
                Vector3 moveDir = self.GetMoveDir();
                moveDir.y = 0f;

                Vector3 lookDir;
                // The movement input sets the direction when present; otherwise the look direction
                // is used, and the transform's forward is the fallback when looking straight up or
                // down.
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

                // [E] 사전 전방 레이캐스트 (static_solid / Default / Default_small / piece)
                // 수영 모드일 때는 terrain(지형)도 포함하여 해안가/해저 지형 돌진 차단
                int obstacleMask = swimMode
                    ? LayerMask.GetMask("static_solid", "Default", "Default_small", "piece", "terrain")
                    : LayerMask.GetMask("static_solid", "Default", "Default_small", "piece");
                float dashDistance = requestedDistance;
                // The cast starts 0.8 m above the start with a 0.4 m radius and also hits trigger
                // colliders. Example: requested 8 m with a hit at 3 m gives a 2.5 m dash.
                if (Physics.SphereCast(startPos + Vector3.up * 0.8f, 0.4f, lookDir, out RaycastHit obstacleHit, dashDistance, obstacleMask, QueryTriggerInteraction.Collide))
                {
                    dashDistance = Mathf.Max(0f, obstacleHit.distance - 0.5f); // 충돌 지점 0.5m 앞에서 정지
                }
                Vector3 endPos = startPos + lookDir * dashDistance;

                // 진행 방향으로 회전
                player.transform.rotation = Quaternion.LookRotation(lookDir);

                // 돌진 물리 연산
                float speed    = Mathf.Max(0.1f, Plugin.DsSpeed.Value);
                // Example: 8 m at speed 20 takes 0.4 s. A zero distance still runs for 0.05 s, so
                // the loop body runs at least once.
                float duration = Mathf.Max(0.05f, dashDistance / speed);
                float elapsed  = 0f;

                // Compared with the flat distance from startPos, so the cap is 1 m past the
                // requested distance.
                float maxAllowedDistance = requestedDistance + 1.0f; // 누적 이동 *총합* 거리 한도 — 1프레임당이 아님.

                while (elapsed < duration)
                {
                    // 사망·삭제 시 즉시 중단.
                    if (player == null || player.IsDead())
                    {
                        break;
                    }

                    Vector3 curPos = player.transform.position;

                    // 외부 텔레포트 진행 또는 위치 급변 시 중단
                if ((_isTeleporting != null && _isTeleporting(self)) || Vector3.Distance(curPos, finalPos) > 2.0f)
                    {
                        // 외부에서 옮긴 위치를 유지하고 최종 위치 덮어쓰기 건너뜀.
                        finalPos = curPos;
                        skipFinalOverwrite = true;
                        // finalPos holds the last position this coroutine set, so a gap of more
                        // than 2 m means something else moved the player. That position is kept
                        // and no final write is made.
                        break;
                    }
                    {
                        elapsed += Time.deltaTime;
                        float t = Mathf.Clamp01(elapsed / duration);
                        // Quadratic ease-out: t 0.5 gives 0.75, so most of the distance is covered
                        // early.
                        float easedT = 1f - Mathf.Pow(1f - t, 2f);

                        // XZ 수평이동
                        Vector3 targetXZ = Vector3.Lerp(new Vector3(startPos.x, 0, startPos.z), new Vector3(endPos.x, 0, endPos.z), easedT);
                        // The current height is kept here; the ground probe or swim mode sets y
                        // below.
                        Vector3 targetPos = new Vector3(targetXZ.x, curPos.y, targetXZ.z);

                        // 증분(step) 단계 지형/장애물 충돌 검사
                        bool wallBlocked = false;

                        // 진행 방향(lookDir) 정면으로 SphereCast 검사 — 벽까지의 거리 산출
                        Vector3 aheadOrigin = curPos + Vector3.up * 0.8f + lookDir * 0.5f;
                        // The 0.3 margin lets the cast see a wall just past this frame's step.
                        float stepDistance = Vector3.Distance(curPos, targetPos) + 0.3f;
                        if (Physics.SphereCast(aheadOrigin, 0.4f, lookDir, out RaycastHit wallHit, stepDistance, obstacleMask, QueryTriggerInteraction.Collide))
                        {
                            float safeDist = Mathf.Max(0f, wallHit.distance - 0.5f);
                            float remaining = Vector3.Distance(curPos, targetPos);
                            // Example: wall 1.3 m ahead gives a safe distance of 0.8; with a 1.5 m
                            // step left the player moves 0.8 m, and wallBlocked ends the dash
                            // after this move.
                            targetPos = curPos + lookDir * Mathf.Min(safeDist, remaining); // 벽 앞에서 멈춤
                            wallBlocked = true;
                        }

                        // 다른 캐릭터와의 충돌 검사 및 정지
                        bool characterBlocked = false;
                        foreach (Character other in Character.GetAllCharacters())
                        {
                            if (other == null || other.IsDead() || other == self) continue;
                            // Only a character within 1.2 m of the target spot counts; the first
                            // one found stops the search.
                            if (Vector3.Distance(other.transform.position, targetPos) < 1.2f)
                            {
                                Vector3 toChar = other.transform.position - curPos;
                                // The stop is measured from the other character's center along
                                // lookDir. Example: a character 2 m away allows 0.8 m.
                                float stopDist = Mathf.Max(0f, toChar.magnitude - 1.2f); // 캐릭터 중심 1.2m 접근 한계
                                float remainingStep = Vector3.Distance(curPos, targetPos);
                                targetPos = curPos + lookDir * Mathf.Min(stopDist, remainingStep);
                                characterBlocked = true;
                                break;
                            }
                        }

                        bool groundStop = false;
                        // In swim mode no ground probe is made, because the height stays fixed at
                        // the start height.
                        if (!swimMode)
                        {
                            // 급경사·절벽 낙하 차단.
                            //   ① 발 기준 stepUp 위에서 (a) 못 오르는 턱/차단벽(CheckSphere)  (b) 새 바닥(Raycast)을 판정.
                            //   ② 새 바닥까지 낙차 > cliffDrop → 절벽 → 진입하지 않고 정지.
                            //      급경사(normal angle > maxSlope) 도 동일하게 정지.
                            GroundProbe probe = ProbeGround(targetPos, curPos.y, out float groundY, out Vector3 groundNormal);
                            if (probe == GroundProbe.WallOrStep || probe == GroundProbe.Cliff)
                            {
                                // 턱/벽(WallOrStep) / 절벽(Cliff) → 진입 안 함 + 대시 종료
                                groundStop = true;
                            }
                            else
                            {
                                // The slope is the angle between the floor normal and up, compared
                                // in degrees with DsMaxSlope.
                                float slopeAngle = Vector3.Angle(groundNormal, Vector3.up);
                                if (slopeAngle > Plugin.DsMaxSlope.Value)
                                {
                                    // 급경사 → 진입 거부, 대시 종료
                                    groundStop = true;
                                }
                                else
                                {
                                    targetPos.y = groundY;
                                }
                            }
                        }
                        else
                        {
                            // 수영 모드는 y 고정 유지
                            targetPos.y = startPos.y;
                        }

                        if (groundStop)
                        {
                            // A ground stop breaks before the move, so the player stays at the
                            // last accepted position.
                            break;
                        }

                        // 누적 이동 거리 한도 초과 시 즉시 정지
                        float cumulative = Vector3.Distance(new Vector3(startPos.x, 0, startPos.z), new Vector3(targetPos.x, 0, targetPos.z));
                        // Checked before the move, so a position past the cap is never applied.
                        if (cumulative > maxAllowedDistance)
                        {
                            Plugin.Log.LogWarning($"대시 누적 이동 거리 안전장치 발동 — 요청={requestedDistance:F1}m " +
                                                  $"시도={cumulative:F1}m, 즉시 정지");
                            break;
                        }

                        player.transform.position = targetPos;

                        if (rb != null)
                        {
                            // The rigidbody is kept in step with the transform and its velocities
                            // are cleared, so physics does not carry the player past the set
                            // position.
                            rb.position = targetPos;
                            rb.linearVelocity = Vector3.zero;
                            rb.angularVelocity = Vector3.zero;
                        }

                        // Clears the character's own velocity so movement does not continue after
                        // the dash.
                        _fCurrentVel?.SetValue(player, Vector3.zero);
                        finalPos = targetPos;

                        // 벽·캐릭터에 막혔으면 이번 단계에서 종료
                        if (characterBlocked | wallBlocked)
                        {
                            break;
                        }

                        // 다음 프레임까지 대기
                        yield return null;
                    }
                }

                // Runs after a normal end or any break, but not when the player is dead or
                // destroyed.
                if (player != null && !player.IsDead())
                {
                    // 최종 위치(마지막 도달 지점) 기록. 외부 텔레포트 감지 시에는 건너뜀.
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
                    // [O] 최종 위치를 ZDO에 기록
                    ZNetView nview = player.GetComponent<ZNetView>();
                    // Only the owner of the network object writes the position to its ZDO.
                    if (nview != null && nview.IsOwner())
                    {
                        ZDO zdo = nview.GetZDO();
                        if (zdo != null) zdo.SetPosition(finalPos);
                    }
                    // Resets the tracked highest air point to the landing height, so height
                    // changes during the dash do not count as a fall.
                    _fMaxAirAltitude?.SetValue(player, finalPos.y);
                }
            }
            finally
            {
                // Runs on every exit, so _active and _startedAt stay in sync with running
                // coroutines.
                _active.Remove(player);
                _startedAt.Remove(player);
            }
        }
    }
}
