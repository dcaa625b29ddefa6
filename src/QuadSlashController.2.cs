/*
 * Runs a chained attack of one to four hits as a component on the humanoid. Begin attaches a
 * controller or resets the existing one. Setup finds the animator, applies the first hit's
 * animator speed, swaps the weapon trail materials and starts the first attack one frame later.
 * Each OnAttackTriggered call uses up one hit and then either polls for the moment to start the
 * next attack or finishes. While a chain is active, the Harmony patches keep the animator at the
 * current hit's speed, make Player.HaveQueuedChain return true during the chained StartAttack
 * call, and scale damage dealt by the local player by a per-hit multiplier.
 */
using HarmonyLib;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace SpecialAttackPlugin;

/// <summary>
/// 사신의 쾌속 체인 컨트롤러 — 플레이어에게 동적 부착.
/// </summary>
internal sealed class QuadSlashController : MonoBehaviour
{
    /// <summary>
    /// Reflection handles to private fields. Any of them can be null if the field is not found, and
    /// every use checks for that before reading.
    /// </summary>
    private static readonly FieldInfo? _fChainLevels =
        AccessTools.Field(typeof(Attack), "m_attackChainLevels");
    private static readonly FieldInfo? _fCurrentLevel =
        AccessTools.Field(typeof(Attack), "m_currentAttackCainLevel");
    private static readonly FieldInfo? _fAnimBase =
        AccessTools.Field(typeof(Attack), "m_attackAnimation");
    private static readonly FieldInfo? _fZsyncAnimator =
        AccessTools.Field(typeof(ZSyncAnimation), "m_animator");
    private static readonly FieldInfo? _fAnimChain =
        AccessTools.Field(typeof(CharacterAnimEvent), "m_chain");

    private Humanoid _humanoid = null!;
    private ItemDrop.ItemData _weapon = null!;
    private Animator? _animator;
    private CharacterAnimEvent? _animEvent;

    /// <summary>
    /// Holds the animator speed from before the chain. It is written back only when positive, so if
    /// no animator was found it stays 0 and nothing is restored.
    /// </summary>
    private float _savedAnimSpeed;
    /// <summary>
    /// Counts the hits still to be triggered. IsActive, and every patch that depends on it, is true
    /// only while this is above zero.
    /// </summary>
    private int _hitsLeft;
    /// <summary>
    /// Zero-based index of the hit in progress. It selects the animator speed, the damage
    /// multiplier and the animation trigger.
    /// </summary>
    private int _currentHit;

    /// <summary>
    /// Raised only around the StartAttack call in FireNextPA's chain branch, so the HaveQueuedChain
    /// patch answers true for that call alone.
    /// </summary>
    internal bool IsFiringNext;

    /// <summary>
    /// Parallel arrays returned by QuadSlashVfx.Apply and handed back to Restore. They are nulled
    /// after restoring, so a second cleanup restores nothing again.
    /// </summary>
    private Material[]? _savedTrailMats;
    private Renderer[]? _trailRenderers;

    internal bool IsActive => _hitsLeft > 0;
    internal int CurrentHit => _currentHit;

    internal static QuadSlashController Begin(Humanoid humanoid, ItemDrop.ItemData weapon, int maxHits)
    {
        GameObject go = humanoid.gameObject;
        var existing = go.GetComponent<QuadSlashController>();
        if (existing != null)
        {
            // The old chain's coroutines are stopped and its speed and trails restored before
            // Setup reuses the same component, instead of a second controller being added.
            existing.StopAllCoroutines();
            existing.ForceCleanup();
        }
        var ctrl = existing ?? go.AddComponent<QuadSlashController>();
        ctrl.Setup(humanoid, weapon, maxHits);
        return ctrl;
    }

    private void Setup(Humanoid humanoid, ItemDrop.ItemData weapon, int maxHits)
    {
        _humanoid = humanoid;
        _weapon = weapon;
        // For example, maxHits 6 becomes 4 and 0 becomes 1.
        _hitsLeft = Mathf.Clamp(maxHits, 1, 4);
        _currentHit = 0;

        Component? zsync = humanoid.GetComponentInChildren<ZSyncAnimation>();
        // Uses the animator held in ZSyncAnimation's private field. It falls back to the first
        // child Animator only when the field handle or the ZSyncAnimation component is missing.
        _animator = (_fZsyncAnimator != null && zsync != null)
            ? _fZsyncAnimator.GetValue(zsync) as Animator
            : humanoid.GetComponentInChildren<Animator>();
        _animEvent = humanoid.GetComponentInChildren<CharacterAnimEvent>();

        if (_animator != null)
        {
            _savedAnimSpeed = _animator.speed;
            _animator.speed = GetSpeed(0);
        }

        QuadSlashVfx.Apply(humanoid, out _savedTrailMats, out _trailRenderers);

        StartCoroutine(FireFirstPA());
    }

    private float GetSpeed(int hit) => hit switch
    {
        0 => Plugin.QsAnimSpeed1.Value,
        1 => Plugin.QsAnimSpeed2.Value,
        2 => Plugin.QsAnimSpeed3.Value,
        _ => Plugin.QsAnimSpeed4.Value,
    };

    private IEnumerator FireFirstPA()
    {
        // Waits one frame before starting the first attack. If StartAttack refuses, Finish runs at
        // once and undoes the speed and trail changes.
        yield return null;
        if (_humanoid != null && _hitsLeft > 0 && !((Character)_humanoid).StartAttack(null, false))
            Finish();
    }

    /// <summary>
    /// Each call consumes one hit. For example, with 3 allowed hits, three calls move _hitsLeft
    /// 3→2→1→0 and _currentHit 0→1→2→3, and the third call finishes the chain.
    /// </summary>
    internal void OnAttackTriggered()
    {
        if (_hitsLeft <= 0) return;
        _hitsLeft--;
        _currentHit++;

        if (_hitsLeft > 0)
        {
            float nextSpeed = GetSpeed(_currentHit);
            if (_animator != null) _animator.speed = nextSpeed;
            StartCoroutine(FireNextPA());
        }
        else
        {
            Finish();
        }
    }

    /// <summary>
    /// Polls once per frame for up to two seconds. After the current attack ends it starts a new
    /// attack; while the anim event's chain flag is set it starts the next attack with IsFiringNext
    /// raised. Death, the timeout or a refused StartAttack ends the chain.
    /// </summary>
    private IEnumerator FireNextPA()
    {
        Character ch = _humanoid;
        float timeout = Time.time + 2f;
        bool started = false;

        while (ch != null && !ch.IsDead() && Time.time < timeout)
        {
            if (!ch.InAttack())
            {
                // These are checked again at this point because they can change during the frames
                // the coroutine waited.
                if (_humanoid != null && _hitsLeft > 0)
                    started = ch.StartAttack(null, false);
                break;
            }
            if (_animEvent != null && _fAnimChain != null && (bool)_fAnimChain.GetValue(_animEvent)
                && _humanoid != null && _hitsLeft > 0)
            {
                IsFiringNext = true;
                started = ch.StartAttack(null, false);
                IsFiringNext = false;
                break;
            }
            yield return null;
        }
        if (!started) Finish();
    }

    /// <summary>
    /// Sets the caller's time-since-last-attack to zero; the attack argument is not read.
    /// </summary>
    internal void InjectAnimOverride(Attack attack, ref float timeSinceLastAttack)
        => timeSinceLastAttack = 0f;

    /// <summary>
    /// Swaps the trigger the attack would fire for one chosen by hit index. For example, with base
    /// "x" and 3 chain levels, hits 0 and 2 use "x1", hit 1 uses "x0", and hit 3 uses the battleaxe
    /// trigger or, failing that, "x2".
    /// </summary>
    internal void OverrideAnimTrigger(Attack attack)
    {
        if (_animator == null) return;

        var baseAnim = _fAnimBase != null
            ? (string)_fAnimBase.GetValue(attack)
            : attack.m_attackAnimation;
        int chainLevels = _fChainLevels != null ? (int)_fChainLevels.GetValue(attack) : 0;
        int cur = _fCurrentLevel != null ? (int)_fCurrentLevel.GetValue(attack) : 0;

        if (string.IsNullOrEmpty(baseAnim)) return;

        // This is the trigger the game itself set: the base name plus the current level, but only
        // when the weapon has more than one level.
        string stockTrigger = chainLevels > 1 ? baseAnim + cur : baseAnim;

        string overrideTrigger;
        if (_currentHit == 3)
        {
            overrideTrigger = GetBattleaxeLastTrigger() ?? (chainLevels <= 1 ? baseAnim : baseAnim + (chainLevels - 1));
        }
        else
        {
            // With one level or none, only hit 3 can be overridden. Other hits keep the stock
            // animation and a warning is logged.
            if (chainLevels <= 1)
            {
                Plugin.Log.LogWarning($"[QS-Anim] chainLevels={chainLevels} ≤ 1, 애니메이션 순서 제어 불가 (베기 {_currentHit + 1})");
                return;
            }

            int animIdx = _currentHit switch
            {
                0 => Mathf.Min(1, chainLevels - 1),
                1 => 0,
                2 => Mathf.Min(1, chainLevels - 1),
                _ => chainLevels - 1,
            };

            overrideTrigger = baseAnim + animIdx;
        }

        // When the two names match nothing is changed. Otherwise the stock trigger is reset so
        // that only the override fires.
        if (stockTrigger == overrideTrigger) return;
        _animator.ResetTrigger(stockTrigger);
        _animator.SetTrigger(overrideTrigger);
    }

    /// <summary>
    /// Last-chain trigger of the BattleaxeDvergr_TW prefab's attack, looked up once the prefab is
    /// available.
    /// </summary>
    private static string? _cachedBattleaxeTrigger;
    private static bool _battleaxeTriggerSearched;

    private static string? GetBattleaxeLastTrigger()
    {
        if (_battleaxeTriggerSearched) return _cachedBattleaxeTrigger;

        GameObject? prefab = ZNetScene.instance?.GetPrefab("BattleaxeDvergr_TW");
        // If ZNetScene or the prefab is unavailable, this returns null without marking the search
        // done, so a later call tries again. Once the prefab is found, the result is cached even
        // when it is null.
        if (prefab == null) return null;

        _battleaxeTriggerSearched = true;
        var itemDrop = prefab.GetComponent<ItemDrop>();
        var atk = itemDrop != null ? itemDrop.m_itemData?.m_shared?.m_attack : null;
        if (atk == null || string.IsNullOrEmpty(atk.m_attackAnimation))
        {
            Plugin.Log.LogWarning("[QS-Anim] BattleaxeDvergr_TW m_attack 미발견 — 배틀액스 AA4 스킵");
            return null;
        }

        int chainLevels = _fChainLevels != null ? (int)_fChainLevels.GetValue(atk) : 0;
        var baseAnim = _fAnimBase != null ? (string)_fAnimBase.GetValue(atk) : atk.m_attackAnimation;
        // For example, 3 chain levels give the base name plus "2", the final animation in the
        // chain.
        _cachedBattleaxeTrigger = chainLevels > 1 ? baseAnim + (chainLevels - 1) : baseAnim;
        return _cachedBattleaxeTrigger;
    }

    internal void RestoreAnimOverride() { }

    private void Update()
    {
        if (!IsActive || _animator == null) return;
        // Reapplies the current hit's speed every frame while the chain is active.
        _animator.speed = GetSpeed(_currentHit);
    }

    /// <summary>
    /// OnDestroy calls ForceCleanup again after Destroy. That second pass only rewrites the saved
    /// speed, because the trail arrays were already cleared.
    /// </summary>
    private void Finish()
    {
        ForceCleanup();
        Destroy(this);
    }

    private void OnDestroy() => ForceCleanup();

    internal void ForceCleanup()
    {
        IsFiringNext = false;
        RestoreAnimSpeed();
        RestoreAnimOverride();
        QuadSlashVfx.Restore(_savedTrailMats, _trailRenderers);
        _savedTrailMats = null;
        _trailRenderers = null;
    }

    internal void RestoreAnimSpeed()
    {
        // The zero check stops a controller that never saved a speed from freezing the animator.
        if (_animator != null && _savedAnimSpeed > 0f)
            _animator.speed = _savedAnimSpeed;
    }

    internal float GetCurrentSpeed() => GetSpeed(_currentHit);
}

/// <summary>
/// When the event belongs to the local player and that player's controller is active, writes the
/// current hit's speed onto the CharacterAnimEvent's animator. Events on other characters are
/// ignored.
/// </summary>
internal static class QuadSlash_CharAnimHelper
{
    internal static readonly FieldInfo? FAnimator =
        AccessTools.Field(typeof(CharacterAnimEvent), "m_animator");

    internal static void RestoreSpeed(CharacterAnimEvent instance)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (instance.GetComponentInParent<Character>() != player) return;

        var ctrl = player.GetComponent<QuadSlashController>();
        if (ctrl == null || !ctrl.IsActive) return;

        // 애니메이터 속도를 현재 베기의 속도로 유지한다.
        var anim = FAnimator?.GetValue(instance) as Animator;
        if (anim != null) anim.speed = ctrl.GetCurrentSpeed();
    }
}

// ─── Harmony 패치 ────────────────────────────────────────────────────────────

[HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
internal static class QuadSlash_Patch_CharAnimFixedUpdate
{
    /// <summary>
    /// Runs after CustomFixedUpdate, and the next patch after Speed, so the hit speed replaces
    /// whatever speed those methods set.
    /// </summary>
    private static void Postfix(CharacterAnimEvent __instance) =>
        QuadSlash_CharAnimHelper.RestoreSpeed(__instance);
}

[HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
internal static class QuadSlash_Patch_CharAnimSpeed
{
    private static void Postfix(CharacterAnimEvent __instance) =>
        QuadSlash_CharAnimHelper.RestoreSpeed(__instance);
}

[HarmonyPatch(typeof(Player), "HaveQueuedChain")]
internal static class QuadSlash_Patch_HaveQueuedChain
{
    /// <summary>
    /// Only ever turns false into true, and only while the controller is active and firing the next
    /// attack. An existing true is left alone.
    /// </summary>
    private static void Postfix(Player __instance, ref bool __result)
    {
        if (__result) return;
        var ctrl = __instance.GetComponent<QuadSlashController>();
        if (ctrl != null && ctrl.IsActive && ctrl.IsFiringNext)
            __result = true;
    }
}

[HarmonyPatch(typeof(Character), "Damage")]
internal static class QuadSlash_Patch_Damage
{
    /// <summary>
    /// Scales damage before Character.Damage handles it, only for hits by the local player during
    /// an active chain. For example, with QsDamage2 at 1.5, the second hit (CurrentHit 1) deals 1.5
    /// times its damage.
    /// </summary>
    private static void Prefix(Character __instance, ref HitData hit)
    {
        if (Player.m_localPlayer == null) return;
        if (hit.m_attacker != ((Character)Player.m_localPlayer).GetZDOID()) return;

        var ctrl = Player.m_localPlayer.GetComponent<QuadSlashController>();
        // MonoBehaviour may be Destroyed via object.Destroy; Unity overloads == null to test that.
        if (ctrl == null || !ctrl.IsActive) return;

        float multiplier = ctrl.CurrentHit switch
        {
            0 => Plugin.QsDamage1.Value,
            1 => Plugin.QsDamage2.Value,
            2 => Plugin.QsDamage3.Value,
            _ => Plugin.QsDamage4.Value,
        };
        // A multiplier of about 1 skips Modify entirely.
        if (!Mathf.Approximately(multiplier, 1f))
            hit.m_damage.Modify(multiplier);
    }
}
