/*
 * Binds every configuration setting of the special-attack plugin and installs its Harmony patches
 * when BepInEx loads it into the game process. Awake runs once and in a fixed order: it captures
 * the logger, binds the settings into internal static ConfigEntry fields that the rest of the
 * assembly reads, and routes wing-tuning changes to a live refresh. It then applies the patches
 * one class at a time, starts the dash system and logs a load summary. Each frame, Update advances
 * the stun expiry. OnDestroy disposes the dash system and then removes this plugin's patches. The
 * static fields stay null until Awake binds them, so any code that reads them has to run after
 * Awake.
 */
using System;
using System.Reflection;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// BepInEx finds the plugin class through this attribute and registers it under GUID.
    /// BepInProcess limits loading to the named executable, so the plugin never starts in any other
    /// host process.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInProcess("valheim.exe")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// GUID identifies the plugin to BepInEx and is also the Harmony instance id. By BepInEx
        /// convention it also names the config file that every Config.Bind below writes to. If it
        /// changes, saved settings are no longer found and patches are registered under a new id.
        /// </summary>
        public const string GUID    = "com.specialattack.plugin";
        public const string NAME    = "SpecialAttack";
        /// <summary>
        /// VERSION is the version BepInEx reports for this plugin through the attribute above.
        /// </summary>
        public const string VERSION = "1.2.5";

        /// <summary>
        /// Log is a static copy of the plugin's ManualLogSource, so other classes of the assembly
        /// can log without a plugin instance. It is null until the first statement of Awake assigns
        /// it.
        /// </summary>
        internal static ManualLogSource Log;

        // ── 한손부터 기술1 — 돌려 치기 ──────────────────────────────────────

        internal static ConfigEntry<bool>  EnableBattleHammer;
        /// <summary>
        /// These unprefixed fields (Cooldown, LoopStart, LoopEnd, AnimationSpeed, SkillRaiseFactor)
        /// belong only to the SpinningSweep section, not to the whole plugin. The Ss-prefixed
        /// fields below are bound into the same section.
        /// </summary>
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<float> LoopStart;
        internal static ConfigEntry<float> LoopEnd;
        internal static ConfigEntry<float> AnimationSpeed;
        internal static ConfigEntry<float> BattleHammerMoveSpeedFactor;
        internal static ConfigEntry<float> SkillRaiseFactor;
        internal static ConfigEntry<float> SsMinSkillLevel;
        internal static ConfigEntry<float> SsStaminaMult;
        internal static ConfigEntry<float> SsPushMult;
        internal static ConfigEntry<float> SsStaggerMult;
        internal static ConfigEntry<float> SsDamageMult;

        // ── 한손 클럽(철퇴류) 세컨더리 — 강제 스태거 이펙트 ─────────────────
        internal static ConfigEntry<bool>  CbEnable;
        /// <summary>
        /// Every ConfigEntry field from here down follows the same pattern: it is declared with no
        /// value and is assigned exactly once, in Awake. Readers get the live value through .Value,
        /// which reflects edits to the config file or edits made through a configuration manager.
        /// </summary>
        internal static ConfigEntry<float> CbCooldown;
        internal static ConfigEntry<float> CbMinSkillLevel;
        internal static ConfigEntry<float> CbSmallLevel;
        internal static ConfigEntry<float> CbLargeLevel;
        /// <summary>
        /// The two string lists of this section hold comma-separated prefab names written without
        /// the Clone suffix. Whatever splits and matches them reads them at use time, so the text
        /// format must stay comma-separated.
        /// </summary>
        internal static ConfigEntry<string> CbExtraBosses;
        internal static ConfigEntry<string> CbLargeMonsters;
        internal static ConfigEntry<bool>  CbExportCreatureList;
        /// <summary>
        /// StunDuration pairs with the ConcussionBlowStun.Tick call in Update. That per-frame tick
        /// is the only stun-related work this class does itself.
        /// </summary>
        internal static ConfigEntry<float> CbStunDuration;

        // ── 한손 나이프(단검류) 세컨더리 — 연막탄 투척(은신) ─────────────────
        internal static ConfigEntry<bool>  SvEnable;
        internal static ConfigEntry<float> SvCooldown;
        internal static ConfigEntry<float> SvMinSkillLevel;
        internal static ConfigEntry<float> SvDuration;
        internal static ConfigEntry<float> SvAggroResetRadius;
        /// <summary>
        /// PreCastHitGrace is in seconds and is measured from activation. A value of 0 removes the
        /// grace window entirely.
        /// </summary>
        internal static ConfigEntry<float> SvPreCastHitGrace;

        // ── 양손 해머(슬레지해머) 세컨더리 — 어프터쇼크 ─────────────────────
        internal static ConfigEntry<bool>  AsEnable;
        internal static ConfigEntry<float> AsCooldown;
        internal static ConfigEntry<float> AsMinSkillLevel;
        internal static ConfigEntry<float> AsRadius;
        internal static ConfigEntry<float> AsImpactOffset;
        internal static ConfigEntry<float> AsShockInterval;
        internal static ConfigEntry<float> AsShockLevel2;
        internal static ConfigEntry<float> AsShockLevel3;
        internal static ConfigEntry<float> AsShockLevel4;
        internal static ConfigEntry<float> AsShockLevel5;
        internal static ConfigEntry<float> AsScaleFirst;
        internal static ConfigEntry<float> AsScaleLast;
        internal static ConfigEntry<float> AsDamageFirst;
        /// <summary>
        /// The Aftershock First/Last pairs define the two ends of a fixed five-step table. Only the
        /// end points are configurable; the steps in between are derived from them.
        /// </summary>
        internal static ConfigEntry<float> AsDamageLast;

        // ── 양손기술2 — 사방베기 ────────────────────────────────────────────
        internal static ConfigEntry<bool>  QsEnable;
        internal static ConfigEntry<float> QsCooldown;
        internal static ConfigEntry<float> QsMinSkillLevel;
        internal static ConfigEntry<float> QsAnimSpeed1;
        internal static ConfigEntry<float> QsAnimSpeed2;
        internal static ConfigEntry<float> QsAnimSpeed3;
        internal static ConfigEntry<float> QsAnimSpeed4;
        internal static ConfigEntry<float> QsDamage1;
        internal static ConfigEntry<float> QsDamage2;
        internal static ConfigEntry<float> QsDamage3;
        internal static ConfigEntry<float> QsDamage4;
        internal static ConfigEntry<float> QsHitLevel2;
        internal static ConfigEntry<float> QsHitLevel3;
        /// <summary>
        /// QuadSlash keeps a separate speed and damage entry for each of its four slashes. Its
        /// level gates exist only for slashes two to four, because slash one is gated by
        /// QsMinSkillLevel alone.
        /// </summary>
        internal static ConfigEntry<float> QsHitLevel4;

        // ── 양손도끼 세컨더리 — 도끼 왕복 되돌리기 + AOE 임팩트 ─────────────
        internal static ConfigEntry<bool>  IbEnable;
        internal static ConfigEntry<float> IbCooldown;
        internal static ConfigEntry<float> IbMinSkillLevel;
        internal static ConfigEntry<float> IbDamageFactor;
        internal static ConfigEntry<float> IbPushFactor;
        internal static ConfigEntry<float> IbRadius;
        internal static ConfigEntry<float> IbThrowSpeed;
        internal static ConfigEntry<float> IbSpinSpeed;
        internal static ConfigEntry<float> IbVisualPitch;
        internal static ConfigEntry<float> IbVisualYaw;
        internal static ConfigEntry<float> IbVisualRoll;
        /// <summary>
        /// IbDropMarkerLevel and the other DropMarkerLevel fields are float levels compared against
        /// Axes, Spears and similar skills. They are separate per section, so each throw type can
        /// gate its map marker differently.
        /// </summary>
        internal static ConfigEntry<float> IbDropMarkerLevel;

        // ── 한손도끼 세컨더리 — 도끼 투척 + 적 고정(이동속도 저하)+ 출혈 루프 ─
        internal static ConfigEntry<bool>  HhEnable;
        internal static ConfigEntry<float> HhCooldown;
        internal static ConfigEntry<float> HhMinSkillLevel;
        internal static ConfigEntry<float> HhBossMinSkillLevel;
        internal static ConfigEntry<float> HhBleedDuration;
        internal static ConfigEntry<float> HhBleedInterval;
        internal static ConfigEntry<float> HhBleedTickMult;
        internal static ConfigEntry<float> HhEmbedDepth;
        internal static ConfigEntry<float> HhEmbedTiltAngle;
        internal static ConfigEntry<float> HhDropMarkerLevel;
        /// <summary>
        /// HatchetHook has four independent level gates: use, boss slow, drop marker and tracking
        /// marker. The defaults are 10, 50, 20 and 40.
        /// </summary>
        internal static ConfigEntry<float> HhTrackMarkerLevel;

        // ── 한손검 세컨더리 — 3타 체인 공격 ─────────────────────────────────
        internal static ConfigEntry<bool>  ScEnable;
        internal static ConfigEntry<float> ScCooldown;
        internal static ConfigEntry<float> ScChainWindow;
        internal static ConfigEntry<float> ScAnimSpeed;
        internal static ConfigEntry<float> ScDamage1;
        internal static ConfigEntry<float> ScDamage2;
        internal static ConfigEntry<float> ScDamage3;
        internal static ConfigEntry<float> ScMinSkillLevel;
        internal static ConfigEntry<float> ScHitLevel2;
        internal static ConfigEntry<float> ScHitLevel3;
        /// <summary>
        /// ScChainPushMult scales knockback only for the chain hits, as the bound description says.
        /// </summary>
        internal static ConfigEntry<float> ScChainPushMult;

        // ── 양손창 세컨더리 — 적 고정 ───────────────────────────────────────
        internal static ConfigEntry<bool> SpEnable;
        internal static ConfigEntry<float> SpCooldown;
        internal static ConfigEntry<float> SpSpeedFactor;
        internal static ConfigEntry<float> SpPinDuration;
        internal static ConfigEntry<float> SpPullRange;
        internal static ConfigEntry<float> SpPullRestoreTime;
        internal static ConfigEntry<float> SpMinSkillLevel;
        internal static ConfigEntry<float> SpBonusDamageRatio;
        internal static ConfigEntry<float> SpBossMinSkillLevel;
        internal static ConfigEntry<bool>  SpReticleEnable;
        internal static ConfigEntry<float> SpReticleSize;
        /// <summary>
        /// The SpearPin fields combine timing, reticle display and level gates. The Speed and
        /// restore values are a factor and seconds respectively.
        /// </summary>
        internal static ConfigEntry<float> SpDropMarkerLevel;

        // ── 아트제 세컨더리 — 찌르기 다중히트 강화 ──────────────────────────
        internal static ConfigEntry<bool>  StEnable;
        internal static ConfigEntry<float> StCooldown;
        internal static ConfigEntry<float> StMinSkillLevel;
        internal static ConfigEntry<float> StHitLevel2;
        internal static ConfigEntry<float> StHitLevel3;
        internal static ConfigEntry<float> StHitLevel4;
        internal static ConfigEntry<float> StHitLevel5;
        internal static ConfigEntry<float> StTickInterval;
        internal static ConfigEntry<float> StTickDamageMult;
        /// <summary>
        /// StMotionName is a string key rather than an animator parameter. Its default must match
        /// the name another animation system registers, so changing it only matters when that
        /// system is present.
        /// </summary>
        internal static ConfigEntry<string> StMotionName;

        // ── 바스타드소드 2차 공격 — 검기 위력 강화 ──────────────────────────
        internal static ConfigEntry<bool>  CwEnable;
        internal static ConfigEntry<float> CwHitHeight;
        internal static ConfigEntry<float> CwDamageMult;
        internal static ConfigEntry<float> CwCooldown;
        internal static ConfigEntry<float> CwMinSkillLevel;
        internal static ConfigEntry<bool>  CwHitSlashEnable;
        internal static ConfigEntry<float> CwCrescentFullness;
        internal static ConfigEntry<float> CwChainInterval;
        internal static ConfigEntry<float> CwLv1;
        /// <summary>
        /// The crescent tiers are pairs of a float level (CwLvN) and an int shot count (CwCountN).
        /// The count is an int because it is a number of projectiles.
        /// </summary>
        internal static ConfigEntry<int>   CwCount1;
        internal static ConfigEntry<float> CwLv2;
        internal static ConfigEntry<int>   CwCount2;
        internal static ConfigEntry<float> CwLv3;
        internal static ConfigEntry<int>   CwCount3;
        internal static ConfigEntry<float> CwLv4;
        /// <summary>
        /// The four crescent tiers default to levels 20/40/60/80 with 1/2/3/4 shots, so each tier
        /// adds one shot.
        /// </summary>
        internal static ConfigEntry<int>   CwCount4;

        // ── Quickstep — 빠른 대시(vanilla 회피 대체) ──────────────────────────
        internal static ConfigEntry<bool>  QkEnable;
        internal static ConfigEntry<float> QkDashAcceleration;
        internal static ConfigEntry<float> QkDashDuration;
        internal static ConfigEntry<float> QkStaminaFactor;
        internal static ConfigEntry<float> QkCooldown;
        internal static ConfigEntry<float> QkShieldInvincibleDuration;
        internal static ConfigEntry<float> QkAnimSpeedStart;
        internal static ConfigEntry<float> QkAnimSpeedEnd;
        internal static ConfigEntry<bool>  QkWeaponKnives1H;
        internal static ConfigEntry<bool>  QkWeaponKnives2H;
        internal static ConfigEntry<bool>  QkWeaponUnarmed1H;
        internal static ConfigEntry<bool>  QkWeaponUnarmed2H;
        internal static ConfigEntry<bool>  QkWeaponSwords1H;
        internal static ConfigEntry<bool>  QkWeaponSwords2H;
        internal static ConfigEntry<bool>  QkWeaponAxes1H;
        internal static ConfigEntry<bool>  QkWeaponAxes2H;
        internal static ConfigEntry<bool>  QkWeaponClubs1H;
        internal static ConfigEntry<bool>  QkWeaponClubs2H;
        internal static ConfigEntry<bool>  QkWeaponPolearms1H;
        internal static ConfigEntry<bool>  QkWeaponPolearms2H;
        internal static ConfigEntry<bool>  QkWeaponSpears1H;
        internal static ConfigEntry<bool>  QkWeaponSpears2H;
        internal static ConfigEntry<bool>  QkWeaponPickaxes1H;
        internal static ConfigEntry<bool>  QkWeaponPickaxes2H;
        internal static ConfigEntry<bool>  QkWeaponOtherSkills1H;
        internal static ConfigEntry<bool>  QkWeaponOtherSkills2H;
        internal static ConfigEntry<bool>  QkWeaponBows;
        internal static ConfigEntry<bool>  QkWeaponCrossbows;
        internal static ConfigEntry<bool>  QkWeaponElementalMagic;
        internal static ConfigEntry<bool>  QkWeaponBloodMagic;
        internal static ConfigEntry<bool>  QkWeaponBareHands;
        /// <summary>
        /// QkWeaponExtraPrefabs is a comma-separated allow list that works alongside the
        /// per-category booleans above it.
        /// </summary>
        internal static ConfigEntry<string> QkWeaponExtraPrefabs;

        // ── HUD 위치 ────────────────────────────────────────────────────────
        internal static ConfigEntry<float> HudX;
        internal static ConfigEntry<float> HudY;
        /// <summary>
        /// SpecialKey is a single KeyCode with no modifier support, unlike DsKey, which is a
        /// KeyboardShortcut.
        /// </summary>
        internal static ConfigEntry<KeyCode> SpecialKey;

        // ── General ──────────────────────────────────────────────────────────
        internal static ConfigEntry<bool>   AdrenalineOnHitEnable;
        internal static ConfigEntry<string> BowExcludeWeapons;
        /// <summary>
        /// GrappleBlockSecondary reads its weapon list from BowExcludeWeapons, so one string
        /// setting feeds two features.
        /// </summary>
        internal static ConfigEntry<bool>   GrappleBlockSecondary;

        // ── 모션 확인 도구(MotionInspector.cs) — 디버그 전용, Enable 기본 false ─
        internal static ConfigEntry<bool>    MiEnable;
        internal static ConfigEntry<KeyCode> MiToggleKey;
        internal static ConfigEntry<bool>    MiShowTarget;
        internal static ConfigEntry<float>   MiFontSize;
        internal static ConfigEntry<KeyCode> MiDumpKey;
        internal static ConfigEntry<string>  MiPreviewTrigger;
        /// <summary>
        /// The three MotionInspector keys default to F8, F9 and F10. They are independent of
        /// SpecialKey and DsKey, so a maintainer rebinding one should check for clashes with the
        /// others by hand.
        /// </summary>
        internal static ConfigEntry<KeyCode> MiPreviewKey;

        // ── 대시(Dash) — 전용 키, 무기 무관 ────────────────────────────────
        internal static ConfigEntry<bool>    DsEnable;
        /// <summary>
        /// KeyboardShortcut stores a main key plus optional modifier keys, so the dash can be bound
        /// to combinations such as Shift+V. The other key settings in this class are plain KeyCode.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> DsKey;
        internal static ConfigEntry<float>   DsDistance;
        internal static ConfigEntry<float>   DsSpeed;
        internal static ConfigEntry<float>   DsStaminaCost;
        internal static ConfigEntry<float>   DsCooldown;
        internal static ConfigEntry<int>     DsChainExtra;
        internal static ConfigEntry<float>   DsChainWindow;
        internal static ConfigEntry<float>   DsChainStaminaCost;
        internal static ConfigEntry<float>   DsMaxSlope;
        internal static ConfigEntry<float>   DsCliffDrop;
        internal static ConfigEntry<float>   DsStepUp;
        internal static ConfigEntry<float>   DsRunLevel;
        internal static ConfigEntry<float>   DsJumpLevel;
        /// <summary>
        /// The three Dash level gates are compared against Run, Jump and Swim. The ground gates and
        /// the swim gate are separate, so a player may be able to dash in water but not on land, or
        /// the reverse.
        /// </summary>
        internal static ConfigEntry<float>   DsSwimLevel;

        // ── 공격 캔슬 — 공격 중 가드 입력 시 가드로 전환 ──
        internal static ConfigEntry<bool> GcEnable;
        internal static ConfigEntry<float> GcBlockLevel;

        // ── 마취볼트(석궁 특수공격) — TranquilizerBolt.cs ─────────────────────
        internal static ConfigEntry<bool> TbEnable;
        internal static ConfigEntry<float> TbMinSkillLevel;
        internal static ConfigEntry<float> TbCooldown;
        internal static ConfigEntry<float> TbSleepDelay;
        internal static ConfigEntry<float> TbSleepDuration;
        internal static ConfigEntry<float> TbMaxSleepDuration;
        internal static ConfigEntry<float> TbHitSphereScale;
        internal static ConfigEntry<float> TbWakeMaxDrop;
        internal static ConfigEntry<bool> TbWakeOnDamage;
        internal static ConfigEntry<bool> TbShowTimer;
        /// <summary>
        /// Color entries are saved as text in the config file and come back as UnityEngine.Color,
        /// including the alpha channel.
        /// </summary>
        internal static ConfigEntry<Color> TbRevertEffectColor;
        internal static ConfigEntry<bool>  TbIndicatorEnable;
        internal static ConfigEntry<Color> TbIndicatorColor;

        // ── 석궁 장전(Crossbow) — CrossbowReload.cs ─────────────────────────
        internal static ConfigEntry<float> XbKeepLoadedLevel;
        internal static ConfigEntry<float> XbMoveReloadLevel;
        internal static ConfigEntry<float> XbDodgeReloadLevel;
        internal static ConfigEntry<bool> XbReloadOverride;
        internal static ConfigEntry<float> XbReloadTimeLv1;
        internal static ConfigEntry<float> XbReloadTimeLv100;
        internal static ConfigEntry<float> XbSkillXpMultiplier;
        internal static ConfigEntry<float> XbXpReload;
        internal static ConfigEntry<float> XbXpSwap;
        /// <summary>
        /// The Xb XP values are raw amounts that are multiplied by XbSkillXpMultiplier. A value of
        /// 0, the default of XpOnDamaged, grants nothing.
        /// </summary>
        internal static ConfigEntry<float> XbXpOnDamaged;

        // ── 헌터즈 볼리(활 특수공격) — HuntersVolley.cs ──────────────────────
        internal static ConfigEntry<bool> HvEnable;
        internal static ConfigEntry<float> HvMinSkillLevel;
        internal static ConfigEntry<float> HvCooldown;
        internal static ConfigEntry<Color> HvCancelEffectColor;
        internal static ConfigEntry<bool>  HvIndicatorEnable;
        internal static ConfigEntry<float> HvSpreadAngle;
        internal static ConfigEntry<float> HvDamagePerArrow;
        internal static ConfigEntry<float> HvLv0;
        internal static ConfigEntry<int>   HvCount0;
        internal static ConfigEntry<float> HvLv1;
        internal static ConfigEntry<int>   HvCount1;
        internal static ConfigEntry<float> HvLv2;
        internal static ConfigEntry<int>   HvCount2;
        internal static ConfigEntry<float> HvLv3;
        internal static ConfigEntry<int>   HvCount3;
        internal static ConfigEntry<float> HvLv4;
        /// <summary>
        /// The volley tiers run from HvLv0/HvCount0 to HvLv4/HvCount4, which is zero-based, unlike
        /// the one-based crescent tiers.
        /// </summary>
        internal static ConfigEntry<int>   HvCount4;

        // ── 화살 박힘(활) — ArrowEmbed.cs ─────────────────────────────────────
        internal static ConfigEntry<bool>  ArEmbedEnable;
        internal static ConfigEntry<float> ArEmbedDepth;
        internal static ConfigEntry<int>   ArEmbedMax;
        internal static ConfigEntry<float> ArRecoverChancePercentLv0;
        internal static ConfigEntry<float> ArRecoverChancePercentLv100;
        internal static ConfigEntry<float> ArMissRecoverChancePercentLv0;
        internal static ConfigEntry<float> ArMissRecoverChancePercentLv100;
        internal static ConfigEntry<bool>  ArGravityOverride;
        internal static ConfigEntry<float> ArGravityLv1;
        /// <summary>
        /// The Lv1/Lv100 and Lv0/Lv100 pairs in this and the next sections are the two end points
        /// of a per-level interpolation. The feature code computes the values in between.
        /// </summary>
        internal static ConfigEntry<float> ArGravityLv100;

        // ── 창/도끼 투척 속도·중력 보정(활 아님) — ThrowTuning.cs ─────────────
        internal static ConfigEntry<bool>  TrEnable;
        internal static ConfigEntry<float> TrSpearSpeedLv1;
        internal static ConfigEntry<float> TrSpearSpeedLv100;
        internal static ConfigEntry<float> TrSpearGravityLv1;
        internal static ConfigEntry<float> TrSpearGravityLv100;
        internal static ConfigEntry<float> TrAxeSpeedLv1;
        internal static ConfigEntry<float> TrAxeSpeedLv100;
        internal static ConfigEntry<float> TrAxeGravityLv1;
        /// <summary>
        /// ThrowTuning keeps separate speed and gravity end points for spears and axes, so each
        /// weapon family is tuned on its own skill.
        /// </summary>
        internal static ConfigEntry<float> TrAxeGravityLv100;

        // ── 둠 피스트(맨주먹/격투무기 특수공격) — DoomFist.cs ────────────────
        internal static ConfigEntry<bool>  DfEnable;
        internal static ConfigEntry<float> DfMinSkillLevel;
        internal static ConfigEntry<float> DfCooldownLv1;
        internal static ConfigEntry<float> DfCooldownLv100;
        internal static ConfigEntry<float> DfImpactDistance;
        internal static ConfigEntry<float> DfRadius;
        internal static ConfigEntry<float> DfDamageMult;
        internal static ConfigEntry<float> DfKnockbackMult;
        /// <summary>
        /// DfAnimationSpeed sets a fixed playback speed for the motion, regardless of the weapon's
        /// own secondary speed, as the bound description states.
        /// </summary>
        internal static ConfigEntry<float> DfAnimationSpeed;

        // ── MagicBolt(지팡이 특수공격) — MagicBoltPassives.cs/Repulse.cs ─────
        internal static ConfigEntry<string> MbWeapons;
        internal static ConfigEntry<bool> TcEnable;
        internal static ConfigEntry<float> TcMinLevel;
        internal static ConfigEntry<float> TcChanceAtMin;
        internal static ConfigEntry<float> TcChanceAt100;
        internal static ConfigEntry<float> TcDelay;
        internal static ConfigEntry<bool> TcCostsEitr;
        internal static ConfigEntry<bool> RpEnable;
        internal static ConfigEntry<float> RpMinLevel;
        internal static ConfigEntry<float> RpCooldown;
        internal static ConfigEntry<float> RpEitrMult;
        internal static ConfigEntry<float> RpRadius;
        internal static ConfigEntry<int>   RpRingPoints;
        internal static ConfigEntry<float> RpRippleDuration;
        internal static ConfigEntry<float> RpLevelTier1;
        internal static ConfigEntry<float> RpLevelTier2;
        internal static ConfigEntry<float> RpLevelTier3;
        internal static ConfigEntry<float> RpKnockbackLv30;
        internal static ConfigEntry<float> RpKnockbackLv50;
        internal static ConfigEntry<float> RpKnockbackLv70;
        internal static ConfigEntry<float> RpLockMaxDuration;
        internal static ConfigEntry<float> RpDamageMult;
        internal static ConfigEntry<float> RpStaggerMult;
        internal static ConfigEntry<float> RpMoveSpeedFactor;
        /// <summary>
        /// The Repulse Move and Rotation factors use -1 as the default, which means read the value
        /// at runtime rather than override it. Values of 0 or above are used directly.
        /// </summary>
        internal static ConfigEntry<float> RpRotationSpeedFactor;

        // ── Railgun(번개지팡이 패시브) — RailgunPassives.cs ────────────────────
        internal static ConfigEntry<bool>  RgEnable;
        internal static ConfigEntry<string> RgWeapons;
        internal static ConfigEntry<float> RgKeepLoadedLevel;
        internal static ConfigEntry<float> RgLevelStep;
        internal static ConfigEntry<float> RgMaxMult;
        internal static ConfigEntry<float> RgSpreadAtMin;
        internal static ConfigEntry<float> RgSpreadAt100;
        /// <summary>
        /// RgBaseSpread is in degrees and takes the place of the weapon's accuracy value only when
        /// that value is 0.
        /// </summary>
        internal static ConfigEntry<float> RgBaseSpread;

        // ── StormField(둔드르 특수공격) — StormField.cs ────────────────────────
        internal static ConfigEntry<bool>  SfEnable;
        internal static ConfigEntry<float> SfMinLevel;
        internal static ConfigEntry<float> SfCooldown;
        internal static ConfigEntry<float> SfRadius;
        internal static ConfigEntry<float> SfDuration;
        internal static ConfigEntry<float> SfPulseInterval;
        internal static ConfigEntry<float> SfDamageMult;
        internal static ConfigEntry<float> SfStaggerMult;
        internal static ConfigEntry<float> SfVfxScale;
        internal static ConfigEntry<int>   SfVfxRingPoints;
        internal static ConfigEntry<float> SfVfxRingScale;
        internal static ConfigEntry<bool> SfVfxRemoveSmoke;
        internal static ConfigEntry<bool> SfShowRing;
        internal static ConfigEntry<Color> SfRingColor;
        internal static ConfigEntry<bool> SfVfxFlatten;
        internal static ConfigEntry<bool> SfIndicatorEnable;
        internal static ConfigEntry<string> SfHudBagLabel;
        /// <summary>
        /// The two HUD label strings are shown as text in place of a hotbar number or a countdown.
        /// They are not format strings.
        /// </summary>
        internal static ConfigEntry<string> SfHudLoadedLabel;

        // ── GlacialBreath(서리 지팡이 특수공격, 다단히트 냉기 브레스) — GlacialBreath.cs ──
        internal static ConfigEntry<bool>  GbEnable;
        internal static ConfigEntry<string> GbWeapons;
        internal static ConfigEntry<float> GbMinLevel;
        internal static ConfigEntry<float> GbCooldown;
        internal static ConfigEntry<float> GbTickInterval;
        internal static ConfigEntry<float> GbRange;
        internal static ConfigEntry<float> GbWidth;
        internal static ConfigEntry<float> GbDamagePerEitr;
        internal static ConfigEntry<float> GbStaggerMult;
        internal static ConfigEntry<float> GbDuration;
        internal static ConfigEntry<float> GbRecoil;
        internal static ConfigEntry<bool>  GbShowWings;
        internal static ConfigEntry<float> GbWingScale;
        internal static ConfigEntry<float> GbWingOffsetX;
        internal static ConfigEntry<float> GbWingOffsetY;
        internal static ConfigEntry<float> GbWingOffsetZ;
        internal static ConfigEntry<string> GbMotion;
        internal static ConfigEntry<float> GbWingSpan;
        internal static ConfigEntry<float> GbWingRotationX;
        internal static ConfigEntry<float> GbWingRotationY;
        internal static ConfigEntry<float> GbWingRotationZ;
        internal static ConfigEntry<float> GbWingGlow;
        internal static ConfigEntry<float> GbWingOpacity;
        internal static ConfigEntry<float> GbWingSpreadAngle;
        internal static ConfigEntry<bool> GbWingPreview;
        internal static ConfigEntry<bool>  GbWingDebugCube;
        internal static ConfigEntry<string> GbWingMaterial;
        internal static ConfigEntry<string>  GbVfxSource;
        internal static ConfigEntry<float> GbVfxScale;
        internal static ConfigEntry<float> GbVfxRotationOffsetX;
        internal static ConfigEntry<float> GbVfxRotationOffsetY;
        internal static ConfigEntry<float> GbVfxRotationOffsetZ;
        /// <summary>
        /// The Gb Vfx fields set scale, a rotation offset in degrees per local axis, and a forward
        /// offset in metres for the breath effect.
        /// </summary>
        internal static ConfigEntry<float> GbVfxForwardOffset;

        // ── NatureMend(드류이드 막대 특수공격, 아군 대상 장기 회복) — NatureMend.cs ──
        internal static ConfigEntry<bool>   NmEnable;
        internal static ConfigEntry<string> NmWeapons;
        internal static ConfigEntry<float>  NmMinLevel;
        internal static ConfigEntry<float>  NmRadius;
        internal static ConfigEntry<float>  NmHealMult;
        internal static ConfigEntry<int>    NmTicks;
        internal static ConfigEntry<float>  NmTickInterval;
        internal static ConfigEntry<float>  NmCooldown;
        internal static ConfigEntry<bool>   NmHealPlayers;
        internal static ConfigEntry<string> NmVfx;
        internal static ConfigEntry<float>  NmVfxScale;
        internal static ConfigEntry<string> NmTickVfx;
        /// <summary>
        /// NmMotionTimeout is a fallback measured in seconds that is divided by Animator.speed when
        /// used. It does not change the heal amount.
        /// </summary>
        internal static ConfigEntry<float>  NmMotionTimeout;

        // ── SkillLimit(동시 쿨타임 개수 제한) — SkillLimit.cs ──────────────────
        internal static ConfigEntry<bool>  SlEnable;
        internal static ConfigEntry<int>   SlMaxActive;
        internal static ConfigEntry<string> SlMessage;
        internal static ConfigEntry<float> SlMessageDuration;
        internal static ConfigEntry<Color> SlMessageColor;
        /// <summary>
        /// SlShowCounter only toggles the small counter text. The limit itself is governed by
        /// SlEnable and SlMaxActive.
        /// </summary>
        internal static ConfigEntry<bool>  SlShowCounter;

        /// <summary>
        /// The Harmony instance is created with GUID as its id when the plugin object is
        /// constructed, before Awake. Patches applied through it carry that id, so UnpatchSelf in
        /// OnDestroy removes only this plugin's patches and leaves other mods' patches on the same
        /// methods untouched.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(GUID);

        private void Awake()
        {
            // Log has to be assigned before anything else, because the patch loop later in Awake,
            // and other classes, write through the static Log.
            Log = Logger;

            // Config.Bind creates the entry with the given default, or returns the value already
            // saved in the plugin's config file, so these defaults only apply on first run or when
            // a key is missing. No Bind call in this method attaches an AcceptableValueRange, so
            // ranges such as 0~100 written in descriptions are guidance and are not enforced.
            EnableBattleHammer = Config.Bind(
                "SpinningSweep", "EnableBattleHammer", true,
                "배틀해머류 — Clubs + TwoHandedWeapon (슬렛지해머 제외)");
            // An entry is identified by its section plus its key. Many sections reuse keys such as
            // Enable, Cooldown and MinSkillLevel without conflict because the sections differ.
            // Renaming either string makes BepInEx treat the entry as new, and it starts again at
            // its default.
            Cooldown = Config.Bind(
                "SpinningSweep", "Cooldown", 30f,
                "쿨타임 (초)");
            // With the defaults, LoopStart 0.4 and LoopEnd 0.6 mark the middle fifth of the clip
            // as the looped span. Nothing here checks that LoopStart stays below LoopEnd.
            LoopStart = Config.Bind(
                "SpinningSweep", "LoopStart", 0.4f,
                "루프 시작 normalizedTime (0~1)");
            LoopEnd = Config.Bind(
                "SpinningSweep", "LoopEnd", 0.6f,
                "루프 종료 normalizedTime (0~1)");
            AnimationSpeed = Config.Bind(
                "SpinningSweep", "AnimationSpeed", 1f,
                "애니메이션 재생 속도");
            BattleHammerMoveSpeedFactor = Config.Bind(
                "SpinningSweep", "BattleHammerMoveSpeedFactor", 0.3f,
                "배틀해머 스피닝 중 이동속도 배율");
            // SkillRaiseFactor applies once per loop. At 0.25, four completed loops add up to the
            // experience factor of one full raise.
            SkillRaiseFactor = Config.Bind(
                "SpinningSweep", "SkillRaiseFactor", 0.25f,
                "루프 1회당 스킬 경험치 배율");
            SsMinSkillLevel = Config.Bind("SpinningSweep", "MinSkillLevel", 40f,
                "스킬 발동 최소 레벨 (0~100, 0 = 제한 없음)");
            // Example: if the weapon's secondary attack costs 20 stamina, the default 0.5 makes
            // each loop cost 10.
            SsStaminaMult = Config.Bind("SpinningSweep", "StaminaMult", 0.5f,
                "루프 1회당 스태미나 소모량에 곱할 배율 (무기 세컨더리 공격 스태미나 기준, 1.0 = 무기 값 그대로)");
            // PushMult 0.1 keeps a tenth of the weapon's knockback. StaggerMult and DamageMult
            // below scale stagger and damage the same way, with 1.0 meaning unchanged.
            SsPushMult = Config.Bind("SpinningSweep", "PushMult", 0.1f,
                "넉백(밀치기 힘)에 곱할 배율 (0 = 넉백 완전 제거, 1.0 = 무기 값 그대로)");
            SsStaggerMult = Config.Bind("SpinningSweep", "StaggerMult", 1f,
                "스태거 배율에 곱할 배율 (1.0 = 무기 값 그대로)");
            SsDamageMult = Config.Bind("SpinningSweep", "DamageMult", 0.7f,
                "데미지에 곱할 배율 (1.0 = 무기 값 그대로)");

            CbEnable = Config.Bind("ConcussionBlow", "Enable", true,
                "1H 클럽(철퇴류) 세컨더리 — 무기 원래 모션/데미지 그대로 나가고, 맞은 몬스터 전원에게 " +
                "조건을 만족하면 강제 스태거를 추가로 건다.");
            // Cooldown is 16 s, and by its description it is spent only on a swing that actually
            // staggers at least one target. A swing that staggers nothing leaves the skill ready.
            CbCooldown = Config.Bind("ConcussionBlow", "Cooldown", 16f,
                "쿨타임 (초) — 이번 스윙에서 한 마리라도 실제로 스태거가 걸렸을 때만 소비됨.");
            CbMinSkillLevel = Config.Bind("ConcussionBlow", "MinSkillLevel", 0f,
                "기술 자체의 발동 최소 레벨 — Clubs (0~100, 0 = 제한 없음). " +
                "이와 별개로 대상분류별 강제 스태거 레벨 조건(Small/Large)이 각 대상마다 추가로 적용됨.");
            // With the defaults, a Clubs level that passes CbMinSkillLevel (0) already meets
            // SmallLevel (0). Names in LargeMonsters need Clubs 40, so a level 35 player staggers
            // small monsters but not a Troll.
            CbSmallLevel = Config.Bind("ConcussionBlow", "SmallLevel", 0f,
                "소형 몬스터에게 강제 스태거를 걸기 위한 최소 Clubs 스킬 레벨");
            CbLargeLevel = Config.Bind("ConcussionBlow", "LargeLevel", 40f,
                "대형 몬스터(LargeMonsters 목록)에게 강제 스태거를 걸기 위한 최소 Clubs 스킬 레벨");
            CbExtraBosses = Config.Bind("ConcussionBlow", "ExtraBosses", "",
                "Character.IsBoss()가 true를 반환하지 않는 대상을 추가로 보스 취급할 프리팹 이름 목록" +
                "(쉼표 구분, Clone 접미사 제외) — ConcussionBlow 효과 제외 판정에만 쓰임 " +
                "(보스에게는 이 기술이 전혀 적용되지 않음). 기본 빈 값.");
            // LargeMonsters is matched by prefab name. A creature from another mod joins the large
            // class by adding its prefab name, without Clone, to this comma-separated list.
            CbLargeMonsters = Config.Bind("ConcussionBlow", "LargeMonsters",
                "Troll,Abomination,StoneGolem,Gjall,SeekerBrute,GoblinBrute",
                "대형 몬스터로 취급할 프리팹 이름 목록(쉼표 구분, Clone 접미사 제외, " +
                "보스는 IsBoss()/ExtraBosses가 우선 적용됨).");
            // ExportCreatureList is a one-shot diagnostic. Leaving it true rewrites the export
            // file each time a game is started.
            CbExportCreatureList = Config.Bind("ConcussionBlow", "ExportCreatureList", false,
                "true면 게임 시작 후 ZNetScene 준비 시 1회, Character를 가진 모든 프리팹 목록을 " +
                "BepInEx\\config\\SpecialAttack_CreatureList.txt로 내보냄 — 몬스터 분류용 목록이 " +
                "필요할 때만 켤 것(기본 false, 매번 켜두면 게임 시작마다 파일을 씀).");
            // Re-staggering refreshes the timer rather than adding to it. For example, a target
            // with 1 s left that is staggered again gets a full 3 s, not 4 s.
            CbStunDuration = Config.Bind("ConcussionBlow", "StunDuration", 3f,
                "강제 스태거가 걸린 대상을 이 시간(초) 동안 이동/공격 불가 상태로 붙잡아 두고, " +
                "스태거 애니메이션을 찾을 수 있으면 그 재생 속도를 낮춰 이 시간 전체에 걸쳐 재생되게 한다. " +
                "지속 중 다시 스태거가 걸리면 남은 시간이 누적되지 않고 이 값으로 새로 갱신됨. " +
                "보스(IsBoss()/ExtraBosses)에게는 이 기술 자체가 전혀 적용되지 않음.");

            SvEnable = Config.Bind("SmokeVanish", "Enable", true,
                "나이프(단검류) 세컨더리/특수공격 — 연막탄 투척 + 주변 어그로 초기화 + " +
                "일정 시간 재감지 억제");
            SvCooldown = Config.Bind("SmokeVanish", "Cooldown", 120f,
                "쿨타임 (초)");
            SvMinSkillLevel = Config.Bind("SmokeVanish", "MinSkillLevel", 20f,
                "스킬 발동 최소 레벨 — Knives (0~100, 0 = 제한 없음)");
            // Duration (10 s) is far shorter than SvCooldown (120 s). With the defaults,
            // suppression covers at most 10 s out of every 120 s.
            SvDuration = Config.Bind("SmokeVanish", "Duration", 10f,
                "발동 후 이 시간(초) 동안 반경 내 몬스터가 플레이어를 새로 감지/재타겟하지 못함. " +
                "무적이 아니라 '인식 불가'만 우회 — 공격하거나 피격당하면 그 즉시 해제됨.");
            // One radius, 20 m by default, serves both the immediate aggro reset and the ongoing
            // suppression, so changing it changes both.
            SvAggroResetRadius = Config.Bind("SmokeVanish", "AggroResetRadius", 20f,
                "어그로 초기화 + 재감지 억제 적용 반경 (미터). 발동 시 즉시 리셋 + Duration 동안 이 반경 내 " +
                "지속 억제에 공통 사용. 별도 데미지 배율 없음 — 이 반경 내에서 vanilla 백스탭 판정" +
                "(무기 자체 은신 배율)이 정상 통과하도록만 조건을 맞춰줌.");
            SvPreCastHitGrace = Config.Bind("SmokeVanish", "PreCastHitGrace", 0.5f,
                "발동 직후 이 시간(초) 안에 맞는 피격은 억제 해제로 취급하지 않음 — 발동 전에 이미 " +
                "시작된 몬스터 공격 모션이 뒤늦게 명중하는 경우를 위한 유예. " +
                "0으로 설정하면 기존처럼 즉시 해제(유예 없음).");

            // Aftershock keeps the weapon's own slam and adds shockwaves at a fixed point after
            // it. Enable only controls the added shockwaves.
            AsEnable = Config.Bind("Aftershock", "Enable", true,
                "슬레지해머(2H 해머) 세컨더리 — 내려찍기(무기 원래 모션/판정/데미지) 직후 " +
                "같은 지점에서 점점 커지는 충격파가 이어짐.");
            AsCooldown = Config.Bind("Aftershock", "Cooldown", 60f,
                "쿨타임 (초)");
            AsMinSkillLevel = Config.Bind("Aftershock", "MinSkillLevel", 30f,
                "기술 자체의 발동 최소 레벨 — Clubs (0~100, 0 = 제한 없음). " +
                "이 조건만 통과하면 충격파가 최소 1회는 항상 발생함.");
            // With the defaults, and by the description's linear rule, the five scale steps are
            // 1.1, 1.325, 1.55, 1.775 and 2.0. Times the 4 m radius, that gives shockwave radii of
            // 4.4 m to 8 m.
            AsRadius = Config.Bind("Aftershock", "Radius", 4f,
                "충격파 기준 반경(미터) — 실제 반경은 이 값 × 회차별 크기 배율(AsScaleFirst~Last).");
            // ImpactOffset moves the shared impact point 2 m forward from the player. Every
            // shockwave of one activation reuses that point.
            AsImpactOffset = Config.Bind("Aftershock", "ImpactOffset", 2f,
                "내려찍기 지점(모든 충격파 공통 고정 위치)까지 전방으로 띄우는 거리(미터).");
            AsShockInterval = Config.Bind("Aftershock", "ShockInterval", 1f,
                "충격파 사이 간격(초). 첫 충격파는 내려찍기 타격 시점 직후 즉시 발생.");
            // The default shock-count thresholds are 20/40/60/80 on top of the base gate of 30. A
            // Clubs level of 45 therefore gets three shockwaves: the base one plus those for
            // levels 20 and 40.
            AsShockLevel2 = Config.Bind("Aftershock", "ShockLevel2", 20f,
                "충격파 2회로 늘어나는 최소 Clubs 스킬 레벨.");
            AsShockLevel3 = Config.Bind("Aftershock", "ShockLevel3", 40f,
                "충격파 3회로 늘어나는 최소 Clubs 스킬 레벨.");
            AsShockLevel4 = Config.Bind("Aftershock", "ShockLevel4", 60f,
                "충격파 4회로 늘어나는 최소 Clubs 스킬 레벨.");
            AsShockLevel5 = Config.Bind("Aftershock", "ShockLevel5", 80f,
                "충격파 5회로 늘어나는 최소 Clubs 스킬 레벨.");
            AsScaleFirst = Config.Bind("Aftershock", "ScaleFirst", 1.1f,
                "1회차 충격파의 크기 배율(AsRadius에 곱함). 회차별로 ScaleLast까지 선형 증가.");
            AsScaleLast = Config.Bind("Aftershock", "ScaleLast", 2f,
                "5회차 충격파의 크기 배율. 실제 발생 횟수가 5회 미만이어도 회차별 배율표는 고정" +
                "(예: 2회면 1회차/2회차 배율 그대로 사용).");
            // Damage follows the same five-step linear table as scale. Going from 1.0 to 3.0, the
            // steps are 1.0, 1.5, 2.0, 2.5 and 3.0 times weapon damage.
            AsDamageFirst = Config.Bind("Aftershock", "DamageFirst", 1f,
                "1회차 충격파 데미지 배율(무기 데미지에 곱함). 회차별로 DamageLast까지 선형 증가.");
            AsDamageLast = Config.Bind("Aftershock", "DamageLast", 3f,
                "5회차 충격파 데미지 배율.");

            // Each QuadSlash entry is bound on a single line with a plain string description. The
            // per-slash speed and damage values are independent, so changing one slash leaves the
            // others untouched.
            QsEnable = Config.Bind("QuadSlash", "Enable", true,   "클레이모어류 SA → 4연 베기 활성화");
            QsCooldown = Config.Bind("QuadSlash", "Cooldown", 22f,  "쿨타임 (초)");
            QsAnimSpeed1 = Config.Bind("QuadSlash", "AnimSpeed1", 1.3f, "베기1 애니메이션 속도 배율");
            QsAnimSpeed2 = Config.Bind("QuadSlash", "AnimSpeed2", 1.2f, "베기2 애니메이션 속도 배율");
            QsAnimSpeed3 = Config.Bind("QuadSlash", "AnimSpeed3", 1.5f, "베기3 애니메이션 속도 배율");
            // The default speeds of 1.3, 1.2, 1.5 and 2.0 make the finisher play twice as fast as
            // normal. Its damage factor of 1.5, bound below, makes it the strongest slash.
            QsAnimSpeed4 = Config.Bind("QuadSlash", "AnimSpeed4", 2f, "베기4(피니셔) 애니메이션 속도 배율");
            QsDamage1 = Config.Bind("QuadSlash", "Damage1", 1f, "베기1 데미지 배율");
            QsDamage2 = Config.Bind("QuadSlash", "Damage2", 1f, "베기2 데미지 배율");
            QsDamage3 = Config.Bind("QuadSlash", "Damage3", 1f, "베기3 데미지 배율");
            QsDamage4 = Config.Bind("QuadSlash", "Damage4", 1.5f, "베기4(피니셔) 데미지 배율");
            QsMinSkillLevel = Config.Bind("QuadSlash", "MinSkillLevel", 0f,
                "발동 최소 Swords 레벨 (0~100, 0 = 제한 없음)");
            // Hit gates of 10/30/50 mean, for example, that a Swords level 25 player gets slashes
            // one and two only. The finisher needs level 50.
            QsHitLevel2 = Config.Bind("QuadSlash", "HitLevel2", 10f,
                "이 스킬 레벨 이상이어야 2타까지 나감 (1타는 MinSkillLevel만 통과하면 항상 가능)");
            QsHitLevel3 = Config.Bind("QuadSlash", "HitLevel3", 30f,
                "이 스킬 레벨 이상이어야 3타까지 나감");
            QsHitLevel4 = Config.Bind("QuadSlash", "HitLevel4", 50f,
                "이 스킬 레벨 이상이어야 4타(피니셔)까지 나감");

            IbEnable = Config.Bind("ImpactBurst", "Enable", true,
                "2H 도끼(배틀액스류) 세컨더리 — 도끼 투척 후 착탄 AOE 버스트");
            IbCooldown = Config.Bind("ImpactBurst", "Cooldown", 30f,
                "쿨타임 (초)");
            // DamageFactor 3 and PushFactor 4 apply to the burst on landing, not to the throw's
            // own hit, as the section description separates them.
            IbDamageFactor = Config.Bind("ImpactBurst", "DamageFactor", 3f,
                "AOE 데미지 배율");
            IbPushFactor = Config.Bind("ImpactBurst", "PushFactor", 4f,
                "AOE 넉백 배율");
            IbRadius = Config.Bind("ImpactBurst", "Radius", 4f,
                "AOE 반경 (미터)");
            IbThrowSpeed = Config.Bind("ImpactBurst", "ThrowSpeed", 30f,
                "투척 속도 (m/s)");
            // SpinSpeed is in turns per second. The default 2.5 equals 900 degrees per second, and
            // 0 disables the spin.
            IbSpinSpeed = Config.Bind("ImpactBurst", "SpinSpeed", 2.5f,
                "던져진 도끼가 투척 방향 기준 좌우축으로 앞구르기 하는 속도 (초당 회전수). " +
                "0이면 회전 없이 수직 자세만 유지. " +
                "2026-09-24 이전에는 '도/초' 단위였음 — 기존 설정값(예: 360)을 그대로 두면 초당 360바퀴로 해석되어 사실상 무의미하게 빨라지므로, 기존 config 파일에 이 키가 있다면 재설정 필요.");
            // The three Visual angles are degrees added on top of the pose copied from the held
            // weapon model. They are read at throw time, so edits apply to the next throw.
            IbVisualPitch = Config.Bind("ImpactBurst", "VisualPitch", 0f,
                "손에 든 무기 모델의 실제 자세를 그대로 복사해서 쓰기 때문에 보통은 0 그대로 둬도 됨 — Pitch(도) 보정. " +
                "다른 모드가 추가한 양손 도끼 등에서 자세가 어긋날 때만 조절. " +
                "게임 재시작 없이 값을 바꾸면 다음 투척부터 바로 반영됨.");
            IbVisualYaw = Config.Bind("ImpactBurst", "VisualYaw", 0f,
                "손에 든 무기 모델의 실제 자세를 그대로 복사해서 쓰기 때문에 보통은 0 그대로 둬도 됨 — Yaw(도) 보정. " +
                "다른 모드가 추가한 양손 도끼 등에서 자세가 어긋날 때만 조절. " +
                "게임 재시작 없이 값을 바꾸면 다음 투척부터 바로 반영됨.");
            IbVisualRoll = Config.Bind("ImpactBurst", "VisualRoll", 0f,
                "손에 든 무기 모델의 실제 자세를 그대로 복사해서 쓰기 때문에 보통은 0 그대로 둬도 됨 — Roll(도) 보정. " +
                "다른 모드가 추가한 양손 도끼 등에서 자세가 어긋날 때만 조절. " +
                "게임 재시작 없이 값을 바꾸면 다음 투척부터 바로 반영됨.");
            // With the defaults, IbMinSkillLevel (40) is above IbDropMarkerLevel (20), so any
            // player able to throw already qualifies for the map marker.
            IbMinSkillLevel = Config.Bind("ImpactBurst", "MinSkillLevel", 40f,
                "스킬 발동 최소 레벨 — Axes (0~100, 0 = 제한 없음)");
            IbDropMarkerLevel = Config.Bind("ImpactBurst", "DropMarkerLevel", 20f,
                "떨어진 도끼를 지도에 표시하기 위한 최소 Axes 스킬 레벨(던진 사람 기준, 본인 지도에만 표시)");

            HhEnable = Config.Bind("HatchetHook", "Enable", true,
                "1H 도끼 세컨더리 — 원래 2차 공격(근접 스윙) 대신 투척, 몬스터에 박혀 이동속도 저하, " +
                "뽑으면 반환 + 출혈");
            HhCooldown = Config.Bind("HatchetHook", "Cooldown", 30f,
                "쿨타임 (초)");
            HhMinSkillLevel = Config.Bind("HatchetHook", "MinSkillLevel", 10f,
                "스킬 발동 최소 레벨 — Axes (0~100, 0 = 제한 없음)");
            // With the defaults, Axes 30 can throw (gate 10) and gets a drop marker (20), but gets
            // neither the tracking marker (40) nor the boss slow (50).
            HhBossMinSkillLevel = Config.Bind("HatchetHook", "BossMinSkillLevel", 50f,
                "보스 몬스터에게 이동속도 저하를 적용하기 위한 최소 Axes 스킬 레벨. 미달이면 보스에게는 " +
                "이동속도 저하를 적용하지 않음 — 박힘/데미지/뽑기/출혈 자체는 보스 여부와 무관하게 " +
                "항상 동일하게 진행됨.");
            // By the descriptions, a 5 s bleed at 0.1 s intervals gives about 50 ticks. At 0.05 of
            // weapon damage each, that totals about 2.5 times weapon damage.
            HhBleedDuration = Config.Bind("HatchetHook", "BleedDuration", 5f,
                "뽑은 후 출혈 지속 시간 (초)");
            HhBleedInterval = Config.Bind("HatchetHook", "BleedInterval", 0.1f,
                "출혈 틱 간격 (초)");
            HhBleedTickMult = Config.Bind("HatchetHook", "BleedTickMult", 0.05f,
                "출혈 1틱 데미지 = 무기 데미지(품질, 스킬 반영) × 이 값");
            // EmbedDepth is in metres, measured past the collider surface along the travel
            // direction. EmbedTiltAngle below is in degrees, and 0 means no tilt.
            HhEmbedDepth = Config.Bind("HatchetHook", "EmbedDepth", 0.35f,
                "박힐 때 착탄 지점(콜라이더 표면)에서 진행 방향으로 얼마나 더 파고든 위치에 붙일지 " +
                "(미터). 콜라이더 표면과 실제 몬스터 텍스처 표면이 다를 수 있어 조절 가능하게 둠.");
            HhEmbedTiltAngle = Config.Bind("HatchetHook", "EmbedTiltAngle", 30f,
                "박힐 때 날의 모서리 쪽이 몸 안쪽으로 더 들어가도록 법선축 기준으로 기울이는 각도(도). " +
                "0이면 손잡이축이 진행 방향과 일직선(정면으로 꽂힌 느낌).");
            HhDropMarkerLevel = Config.Bind("HatchetHook", "DropMarkerLevel", 20f,
                "떨어진 도끼를 지도에 표시하기 위한 최소 Axes 스킬 레벨(던진 사람 기준, 본인 지도에만 표시)");
            HhTrackMarkerLevel = Config.Bind("HatchetHook", "TrackMarkerLevel", 40f,
                "박혀 있는 도끼가 몬스터를 따라 지도에서 움직이는 추적 표시를 위한 최소 Axes 스킬 레벨 " +
                "(던진 사람 기준, 본인 지도에만 표시)");

            ScEnable = Config.Bind("SwordChain", "Enable", true,
                "한손검 세컨더리 — 쿨타임 완충 시 3타 체인 공격");
            ScCooldown = Config.Bind("SwordChain", "Cooldown", 20f,
                "쿨타임 (초)");
            // ChainWindow is the 0.8 s allowed between one chain hit and the next press. If it is
            // missed, the chain does not continue.
            ScChainWindow = Config.Bind("SwordChain", "ChainWindow", 0.8f,
                "다음 체인 공격 발동 허용 시간 (초)");
            ScAnimSpeed = Config.Bind("SwordChain", "AnimSpeed", 1.4f,
                "체인 공격 애니메이션 속도 배율 (1.0 = 기본)");
            // The default damage factors of 1.2, 1.4 and 2.0 sum to 4.6 times weapon damage over a
            // full chain, which needs Swords 30 under the hit gates below.
            ScDamage1 = Config.Bind("SwordChain", "Damage1", 1.2f,
                "1타(특수공격) 데미지 배율");
            ScDamage2 = Config.Bind("SwordChain", "Damage2", 1.4f,
                "2타 데미지 배율");
            ScDamage3 = Config.Bind("SwordChain", "Damage3", 2f,
                "3타(피니셔) 데미지 배율");
            ScMinSkillLevel = Config.Bind("SwordChain", "MinSkillLevel", 0f,
                "스킬 발동 최소 레벨 — Swords (0~100, 0 = 제한 없음)");
            ScHitLevel2 = Config.Bind("SwordChain", "HitLevel2", 20f,
                "이 스킬 레벨 이상이어야 2타까지 나감 (1타는 MinSkillLevel만 통과하면 항상 가능)");
            ScHitLevel3 = Config.Bind("SwordChain", "HitLevel3", 30f,
                "이 스킬 레벨 이상이어야 3타(피니셔)까지 나감");
            ScChainPushMult = Config.Bind("SwordChain", "ChainPushMult", 0.1f,
                "체인(특수공격) 타격 넉백에 곱할 배율 (0=완전 제거, 1.0=무기 값 그대로). " +
                "일반 공격 넉백은 무관");

            SpEnable = Config.Bind("SpearPin", "Enable", true,
                "스피어(창류) 세컨더리 — 창이 몬스터에 박혀 이동속도 제한");
            SpCooldown = Config.Bind("SpearPin", "Cooldown", 60f,
                "쿨타임 (초)");
            // SpeedFactor 0.8 leaves a pinned monster at 80% of its move speed. After the spear is
            // pulled, PullRestoreTime spreads the return to full speed over 5 s.
            SpSpeedFactor = Config.Bind("SpearPin", "SpeedFactor", 0.8f,
                "핀됐을 때 몬스터 이동속도 배율 (0.1~1.0)");
            SpPinDuration = Config.Bind("SpearPin", "PinDuration", 10f,
                "핀 지속 시간 (초) — 만료 시 창이 아이템으로 떨어짐");
            SpPullRange = Config.Bind("SpearPin", "PullRange", 3f,
                "창 뽑기 가능 거리 (미터)");
            SpPullRestoreTime = Config.Bind("SpearPin", "PullRestoreTime", 5f,
                "뽑은 후 이동속도 점진 회복 시간 (초)");
            // SpMinSkillLevel (30) is above SpDropMarkerLevel (20) and below SpBossMinSkillLevel
            // (50). With the defaults, bosses can be hit by the throw from 30 but are only pinned
            // from 50.
            SpMinSkillLevel = Config.Bind("SpearPin", "MinSkillLevel", 30f,
                "스킬 발동 최소 레벨 — Spears (0~100, 0 = 제한 없음)");
            // BonusDamageRatio 0.2 adds a separate hit worth 20% while the target is pinned. A
            // value of 0 switches that extra hit off.
            SpBonusDamageRatio = Config.Bind("SpearPin", "BonusDamageRatio", 0.2f,
                "핀 중 추가 데미지 비율 (0~1, 예: 0.2 = 20%% 추가 별도 타격. 0 = 비활성)");
            SpBossMinSkillLevel = Config.Bind("SpearPin", "BossMinSkillLevel", 50f,
                "보스 몬스터에게 이동속도 저하(핀 효과)를 적용하기 위한 최소 Spears 스킬 레벨. " +
                "미달이면 보스에게는 핀 효과(이동속도 저하)를 적용하지 않음 — 투척/데미지 자체는 정상, " +
                "창은 착탄 지점에 드롭됨.");
            SpReticleEnable = Config.Bind("SpearPin", "ReticleEnable", true,
                "핀된 적 머리 위 조준점 표시 여부");
            SpReticleSize = Config.Bind("SpearPin", "ReticleSize", 1.5f,
                "조준점 크기 (미터 단위, 기본 1.5)");
            SpDropMarkerLevel = Config.Bind("SpearPin", "DropMarkerLevel", 20f,
                "떨어진 창을 지도에 표시하기 위한 최소 Spears 스킬 레벨" +
                "(던진 사람 기준, 본인 지도에만 표시)");

            StEnable = Config.Bind("SpiralThrust", "Enable", true,
                "아트제류 세컨더리 — 무기 원래 모션/판정/다중히트는 그대로 두고, 이번 스윙의 " +
                "공격 복제본만 회전 찌르기(AttackType=Horizontal)로 바꾸고 맞은 대상마다 추가 타격을 더한다.");
            StCooldown = Config.Bind("SpiralThrust", "Cooldown", 16f,
                "쿨타임 (초)");
            StMinSkillLevel = Config.Bind("SpiralThrust", "MinSkillLevel", 0f,
                "발동 최소 Polearms 레벨 (0~100, 0 = 제한 없음)");
            // The extra-hit gates of 20/40/60/80 mean that five extra hits need Polearms 80. At
            // TickDamageMult 0.3, those five add 1.5 times weapon damage.
            StHitLevel2 = Config.Bind("SpiralThrust", "HitLevel2", 20f,
                "추가 타격이 2회로 늘어나는 최소 Polearms 스킬 레벨");
            StHitLevel3 = Config.Bind("SpiralThrust", "HitLevel3", 40f,
                "추가 타격이 3회로 늘어나는 최소 Polearms 스킬 레벨");
            StHitLevel4 = Config.Bind("SpiralThrust", "HitLevel4", 60f,
                "추가 타격이 4회로 늘어나는 최소 Polearms 스킬 레벨");
            StHitLevel5 = Config.Bind("SpiralThrust", "HitLevel5", 80f,
                "추가 타격이 5회로 늘어나는 최소 Polearms 스킬 레벨");
            StTickInterval = Config.Bind("SpiralThrust", "TickInterval", 0.2f,
                "추가 타격 사이 간격 (초)");
            StTickDamageMult = Config.Bind("SpiralThrust", "TickDamageMult", 0.3f,
                "추가 타격 1회당 데미지 배율 (무기 데미지에 곱함)");
            // MotionName is only meaningful when another animation system intercepts this trigger
            // string. Its default must match the name that system registered.
            StMotionName = Config.Bind("SpiralThrust", "MotionName", "WarpikeSecondary_TW",
                "Warfare 설치 시 ZSyncAnimation.SetTrigger로 호출할 모션 이름(Warfare의 " +
                "AnimationReplaceManager 등록 이름 — 애니메이터 파라미터가 아니라 RPC_SetTrigger에서 " +
                "문자열로 가로채는 키).");

            CwEnable = Config.Bind("CrescentWave", "Enable", true,
                "바스타드소드 2차 공격 시 검기 발사 활성화");
            CwHitHeight = Config.Bind("CrescentWave", "HitHeight", 2f,
                "판정 높이 (미터)");
            // DamageMult 0.8 applies to the summed weapon damage after it has been converted to
            // slash damage, per the bound description.
            CwDamageMult = Config.Bind("CrescentWave", "DamageMult", 0.8f,
                "검기 데미지 배율 — 무기 데미지(품질·스킬 반영, 전 타입 합산 후 베기로 변환) × 이 값");
            CwCooldown = Config.Bind("CrescentWave", "Cooldown", 40f,
                "쿨타임 (초) — 쿨타임 중에는 검기 없이 원래 2차 공격만 나감");
            CwMinSkillLevel = Config.Bind("CrescentWave", "MinSkillLevel", 0f,
                "발동 최소 Swords 스킬 레벨 (0~100, 0 = 제한 없음)");
            CwHitSlashEnable = Config.Bind("CrescentWave", "HitSlashEnable", true,
                "명중 위치에 작은 베기 자국 이펙트 표시 여부");
            CwCrescentFullness = Config.Bind("CrescentWave", "CrescentFullness", 0.25f,
                "초승달 가운데 두께 / 좌우 폭 비율 (0~1에 가까울수록 두꺼움, 기본 0.25)");
            // With four shots at the default 0.08 s spacing, the last shot leaves 0.24 s after the
            // first.
            CwChainInterval = Config.Bind("CrescentWave", "ChainInterval", 0.08f,
                "레벨 구간에 따라 검기를 여러 발 쏠 때, 첫 발 이후 추가 발 사이의 간격(초)");
            CwLv1 = Config.Bind("CrescentWave", "Lv1", 20f, "구간1 — 필요 Swords 스킬 레벨(미달 시 1발)");
            CwCount1 = Config.Bind("CrescentWave", "Count1", 1, "구간1 — 발수");
            CwLv2 = Config.Bind("CrescentWave", "Lv2", 40f, "구간2 — 필요 Swords 스킬 레벨");
            CwCount2 = Config.Bind("CrescentWave", "Count2", 2, "구간2 — 발수");
            CwLv3 = Config.Bind("CrescentWave", "Lv3", 60f, "구간3 — 필요 Swords 스킬 레벨");
            CwCount3 = Config.Bind("CrescentWave", "Count3", 3, "구간3 — 발수");
            CwLv4 = Config.Bind("CrescentWave", "Lv4", 80f, "구간4 — 필요 Swords 스킬 레벨");
            CwCount4 = Config.Bind("CrescentWave", "Count4", 4, "구간4 — 발수");

            // These values drive the dodge replacement. The bound descriptions note that the
            // defaults equal the constants previously fixed in the dash logic.
            QkEnable = Config.Bind("Quickstep", "Enable", true, "바닐라 구르기 대신 짧고 빠른 대시(퀵스텝) 사용. 조건이 안 맞으면 바닐라 구르기.");
            QkDashAcceleration = Config.Bind("Quickstep", "DashAcceleration", 200f, "대시 가속도 (원본 고정값 200)");
            // At the defaults, the dash lasts 0.25 s under an acceleration of 200. A shield wearer
            // is invincible for 0.15 s of it, while without a shield invincibility covers the
            // whole dash.
            QkDashDuration = Config.Bind("Quickstep", "DashDuration", 0.25f, "대시 지속 시간 (초, 원본 고정값 0.25)");
            // StaminaFactor 0.6 charges 60% of the vanilla roll's cost. For example, a roll
            // costing 10 stamina becomes a 6-stamina quickstep.
            QkStaminaFactor = Config.Bind("Quickstep", "StaminaFactor", 0.6f, "스태미나 소모 = 바닐라 구르기의 이 비율 (원본 고정값 0.6)");
            QkCooldown = Config.Bind("Quickstep", "Cooldown", 0.5f, "쿨다운 (초, 원본 고정값 0.5)");
            QkShieldInvincibleDuration = Config.Bind("Quickstep", "ShieldInvincibleDuration", 0.15f, "방패 착용 시 무적 지속 시간(초) — 방패가 없으면 대시 내내 무적(원본 규칙, 이 값과 무관). 원본 고정값 0.15");
            QkAnimSpeedStart = Config.Bind("Quickstep", "AnimSpeedStart", 3f, "대시 시작 시 애니메이션 재생 속도 배율 (원본 고정값 3.0)");
            QkAnimSpeedEnd = Config.Bind("Quickstep", "AnimSpeedEnd", 1.5f, "대시 진행 중 애니메이션 재생 속도 배율 (원본 고정값 1.5)");

            // 무기 종류별 체크박스 — 설정 화면에서 위에서 아래 순서대로 표시되도록 Order를 1씩 줄여 부여.
            int order = 100;
            // The post-decrement hands out Order values from 100 down. Knives_1H gets 100 and
            // BareHands, the 23rd entry, gets 78, so inserting a checkbox in the middle shifts
            // every later value by one.
            QkWeaponKnives1H       = Config.Bind("Quickstep - Weapons", "Knives_1H",      true, new ConfigDescription("나이프 (한손)",                        null, new ConfigurationManagerAttributes { Order = order-- }));
            QkWeaponKnives2H       = Config.Bind("Quickstep - Weapons", "Knives_2H",      true, new ConfigDescription("쌍칼 등 양손 나이프",                  null, new ConfigurationManagerAttributes { Order = order-- }));
            QkWeaponUnarmed1H      = Config.Bind("Quickstep - Weapons", "Unarmed_1H",     true, new ConfigDescription("격투 무기 (한손)",                     null, new ConfigurationManagerAttributes { Order = order-- }));
            QkWeaponUnarmed2H      = Config.Bind("Quickstep - Weapons", "Unarmed_2H",     true, new ConfigDescription("격투 무기 (양손)",                     null, new ConfigurationManagerAttributes { Order = order-- }));
            QkWeaponSwords1H       = Config.Bind("Quickstep - Weapons", "Swords_1H",      true, new ConfigDescription("한손검",                                null, new ConfigurationManagerAttributes { Order = order-- }));
            QkWeaponSwords2H       = Config.Bind("Quickstep - Weapons", "Swords_2H",      true, new ConfigDescription("양손 대검",                            null, new ConfigurationManagerAttributes { Order = order-- }));
            QkWeaponAxes1H         = Config.Bind("Quickstep - Weapons", "Axes_1H",        true, new ConfigDescription("한손 도끼",                            null, new ConfigurationManagerAttributes { Order = order-- }));
            QkWeaponAxes2H         = Config.Bind("Quickstep - Weapons", "Axes_2H",        true, new ConfigDescription("양손 도끼/배틀액스",                    null, new ConfigurationManagerAttributes { Order = order-- }));
            QkWeaponClubs1H        = Config.Bind("Quickstep - Weapons", "Clubs_1H",       true, new ConfigDescription("한손 둔기/메이스",                      null, new ConfigurationManagerAttributes { Order = order-- }));
            QkWeaponClubs2H        = Config.Bind("Quickstep - Weapons", "Clubs_2H",       true, new ConfigDescription("양손 둔기/슬레지",                      null, new ConfigurationManagerAttributes { Order = order-- }));
            QkWeaponPolearms1H     = Config.Bind("Quickstep - Weapons", "Polearms_1H",    true, new ConfigDescription("아트제 (한손, vanilla엔 없음 — 모드 무기 대응)", null, new ConfigurationManagerAttributes { Order = order-- }));
            QkWeaponPolearms2H     = Config.Bind("Quickstep - Weapons", "Polearms_2H",    true, new ConfigDescription("아트제 (양손)",                       null, new ConfigurationManagerAttributes { Order = order-- }));
            QkWeaponSpears1H       = Config.Bind("Quickstep - Weapons", "Spears_1H",      true, new ConfigDescription("창 (한손)",                           null, new ConfigurationManagerAttributes { Order = order-- }));
            QkWeaponSpears2H       = Config.Bind("Quickstep - Weapons", "Spears_2H",      true, new ConfigDescription("창 (양손, vanilla엔 없음 — 모드 무기 대응)",   null, new ConfigurationManagerAttributes { Order = order-- }));
            QkWeaponPickaxes1H     = Config.Bind("Quickstep - Weapons", "Pickaxes_1H",    true, new ConfigDescription("곡괭이 (한손, vanilla엔 없음 — 모드 무기 대응)", null, new ConfigurationManagerAttributes { Order = order-- }));
            QkWeaponPickaxes2H     = Config.Bind("Quickstep - Weapons", "Pickaxes_2H",    true, new ConfigDescription("곡괭이 (양손 — vanilla 곡괭이 전부 해당, 예: PickaxeIron)", null, new ConfigurationManagerAttributes { Order = order-- }));
            QkWeaponOtherSkills1H  = Config.Bind("Quickstep - Weapons", "OtherSkills_1H", true, new ConfigDescription("위 목록에 없는 스킬 종류(다른 모드가 추가한 신규 스킬 등)를 쓰는 한손 무기", null, new ConfigurationManagerAttributes { Order = order-- }));
            QkWeaponOtherSkills2H  = Config.Bind("Quickstep - Weapons", "OtherSkills_2H", true, new ConfigDescription("위 목록에 없는 스킬 종류(다른 모드가 추가한 신규 스킬 등)를 쓰는 양손 무기", null, new ConfigurationManagerAttributes { Order = order-- }));
            QkWeaponBows           = Config.Bind("Quickstep - Weapons", "Bows",           true, new ConfigDescription("활 (한손/양손 구분 없음)",               null, new ConfigurationManagerAttributes { Order = order-- }));
            QkWeaponCrossbows      = Config.Bind("Quickstep - Weapons", "Crossbows",      true, new ConfigDescription("석궁 (한손/양손 구분 없음)",             null, new ConfigurationManagerAttributes { Order = order-- }));
            QkWeaponElementalMagic = Config.Bind("Quickstep - Weapons", "ElementalMagic", true, new ConfigDescription("원소 마법 지팡이 (한손/양손 구분 없음)",     null, new ConfigurationManagerAttributes { Order = order-- }));
            QkWeaponBloodMagic     = Config.Bind("Quickstep - Weapons", "BloodMagic",     true, new ConfigDescription("피 마법 지팡이 (한손/양손 구분 없음)",       null, new ConfigurationManagerAttributes { Order = order-- }));
            // BareHands is separate from Unarmed_1H and Unarmed_2H: it covers the case with
            // nothing equipped, while the Unarmed entries cover fist weapons.
            QkWeaponBareHands       = Config.Bind("Quickstep - Weapons", "BareHands",      true, new ConfigDescription("아무것도 장착하지 않은 완전 맨손",      null, new ConfigurationManagerAttributes { Order = order-- }));
            // ExtraPrefabs uses the plain description overload with no
            // ConfigurationManagerAttributes, so it carries no Order value.
            QkWeaponExtraPrefabs   = Config.Bind("Quickstep - Weapons", "ExtraPrefabs", "",
                "쉼표로 구분한 무기 드롭 프리팹 이름 목록 — 체크박스와 무관하게 여기 적힌 무기는 항상 허용 " +
                "(예: MyModAxe,SomeCustomSword). 게임 재시작 없이 다음 회피부터 반영됨.");

            // HudX and HudY are fractions of the screen. With 0.5 and 0.15 on a 1920x1080 screen,
            // the HUD sits at x 960, about 162 pixels up from the bottom.
            HudX = Config.Bind("Hud", "HudX", 0.5f,
                "쿨타임 HUD X 위치 (0=왼쪽, 1=오른쪽)");
            HudY = Config.Bind("Hud", "HudY", 0.15f,
                "쿨타임 HUD Y 위치 (0=아래, 1=위)");
            // The default Mouse4 is a side mouse button. Setting None moves the special attack
            // back onto the secondary attack input.
            SpecialKey = Config.Bind("General", "SpecialAttackKey", KeyCode.Mouse4,
                "특수 공격 발동 키 (KeyCode). None이면 기존 세컨더리 공격 키로 발동. 키를 지정하면 세컨더리 공격키는 " +
                "기존 바닐라 공격으로만 동작함.");
            AdrenalineOnHitEnable = Config.Bind("General", "AdrenalineOnHit", true,
                "특수공격 중 vanilla가 자체적으로 아드레날린을 주지 않는 기술(직접 HitData로 데미지를 주는 근접형, " +
                "OnHit 본문을 건너뛰는 투사체형)에 vanilla와 동일한 적중 시 아드레날린을 보충 지급. " +
                "끄면 이 보충 지급만 꺼짐 — vanilla 자체 지급 (일반 공격/스태거 유발 등)은 이 설정과 무관하게 " +
                "항상 그대로 작동.");
            // This single list is read both by the shared bow filter and by GrappleBlockSecondary.
            // Adding a name therefore removes that weapon from bow handling and also blocks its
            // secondary attack when blocking is on.
            BowExcludeWeapons = Config.Bind("General", "BowExcludeWeapons", "GrapplingHook",
                "이 모드의 공용 '활 판정'(HuntersVolleyFilter.Matches — Hunter's Volley/ArrowEmbed가 공유)에서 " +
                "제외할 무기 프리팹 이름(쉼표 구분, Clone 접미사 제외). 스킬 타입이 Bows여도 여기 포함되면 " +
                "활로 취급하지 않음. 44차부터 GrappleBlockSecondary(아래)의 차단 대상 목록으로도 재사용됨 — " +
                "이름은 '활 제외'지만 실제로는 '이 모드의 특수공격 입력 전체에서 제외할 무기' 목록으로 쓰임.");

            // GrappleBlockSecondary only affects weapons named in BowExcludeWeapons. If that list
            // is emptied, this setting blocks nothing.
            GrappleBlockSecondary = Config.Bind("General", "GrappleBlockSecondary", true,
                "44차 — 갈고리 총(및 BowExcludeWeapons 목록의 다른 무기)의 vanilla 2차 공격을 완전히 " +
                "차단(특수공격 키로 들어오는 경우/일반 2차 공격 입력 둘 다). 원인: 갈고리 총은 Hunter's Volley와 " +
                "무관하게 자기 자신의 진짜 vanilla 2차 공격(Repel류)을 가지고 있어, 특수공격 키가 호출하는 " +
                "Humanoid.StartAttack(secondary:true)이 그 공격을 그대로 실행시켰음 — 1차 공격(왼클릭)은 " +
                "이 설정과 무관하게 항상 vanilla 그대로.");

            // ── 모션/트리거/애니메이션 확인용 디버그 도구 설정(Enable 기본 false) ──
            MiEnable = Config.Bind("MotionInspector", "Enable", false,
                "모션 확인 디버그 도구 활성화 — 꺼져 있으면 아무 동작도 안 함(기존 기술 영향 없음)");
            // The three MotionInspector keys do nothing unless MiEnable is true, which defaults to
            // false.
            MiToggleKey = Config.Bind("MotionInspector", "ToggleKey", KeyCode.F8,
                "화면 표시 켜기/끄기 토글 키(Enable이 true일 때만 동작)");
            MiShowTarget = Config.Bind("MotionInspector", "ShowTarget", false,
                "조준 중인 몬스터의 현재 클립/최근 트리거도 함께 표시");
            MiFontSize = Config.Bind("MotionInspector", "FontSize", 16f,
                "화면 표시 글자 크기");
            MiDumpKey = Config.Bind("MotionInspector", "DumpKey", KeyCode.F9,
                "로컬 플레이어 애니메이터 파라미터/클립 전체 목록 + ObjectDB 전체 무기 공격 애니메이션 값을 " +
                "BepInEx/config/SpecialAttack_motions.txt로 저장");
            // PreviewTrigger is an animator trigger name. An empty default means the preview key
            // has nothing to fire until a name is set.
            MiPreviewTrigger = Config.Bind("MotionInspector", "PreviewTrigger", "",
                "PreviewKey를 눌렀을 때 실행할 애니메이터 트리거 이름(정확한 이름은 DumpKey 결과 파일 참고)");
            MiPreviewKey = Config.Bind("MotionInspector", "PreviewKey", KeyCode.F10,
                "PreviewTrigger에 지정한 트리거를 로컬 플레이어에 실행(공격 판정/스태미나 소모 없이 모션만)");

            // ── 대시(Dash) — 전용 키 기능: 무기 무관, 지상/수영 중에만 발동 ──
            DsEnable = Config.Bind("Dash", "Enable", true,
                "전용 키 대시 활성화 — 무기 종류/장착 여부와 무관하게 동작");
            DsKey = Config.Bind("Dash", "DashKey", new KeyboardShortcut(KeyCode.V),
                "대시 발동 키");
            // Distance 3 m at Speed 20 m/s means one dash takes about 0.15 s.
            DsDistance = Config.Bind("Dash", "Distance", 3f,
                "대시 거리 (미터)");
            DsSpeed = Config.Bind("Dash", "Speed", 20f,
                "대시 이동 속도 (m/s)");
            DsStaminaCost = Config.Bind("Dash", "StaminaCost", 10f,
                "대시 스태미나 소모");
            DsCooldown = Config.Bind("Dash", "Cooldown", 10f,
                "쿨타임 (초) — 마지막으로 사용한 대시(체인 포함) 시점부터 새로 갱신됨");
            // With ChainExtra 1 and a 3 s window, two dashes cost 10 + 15 = 25 stamina. The 10 s
            // cooldown restarts from the last dash of the chain.
            DsChainExtra = Config.Bind("Dash", "ChainExtra", 1,
                "첫 대시 후 체인 창 안에서 추가로 쓸 수 있는 횟수 (0 = 체인 없음)");
            DsChainWindow = Config.Bind("Dash", "ChainWindow", 3f,
                "체인 대시를 추가로 쓸 수 있는 허용 시간 (초)");
            DsChainStaminaCost = Config.Bind("Dash", "ChainStaminaCost", 15f,
                "체인 대시 1회당 스태미나 소모");
            // The three terrain limits are a slope of 50 degrees, a drop of 2 m and a step-up of 1
            // m, and they stop a ground dash at walls and cliff edges.
            DsMaxSlope = Config.Bind("Dash", "MaxSlope", 50f,
                "지상 대시 중 이 각도(도)를 초과하는 오르막은 벽으로 간주해 그 자리에서 정지");
            DsCliffDrop = Config.Bind("Dash", "CliffDrop", 2f,
                "지상 대시 중 다음 위치의 지면이 현재보다 이만큼(미터) 이상 갑자기 낮으면 절벽으로 간주해 그 끝에서 정지");
            DsStepUp = Config.Bind("Dash", "StepUp", 1f,
                "지상 대시의 지면 탐색 허용 높이(미터) — 현재 발 높이 + 이 값까지만 위를 허용하고 그 지점에서 아래로만 지면을 찾음(천장/지붕/위층을 절대 맞히지 않도록 범위를 제한)");
            // With the defaults, a ground dash needs both Run 30 and Jump 30, while a dash in
            // water needs only Swim 40.
            DsRunLevel = Config.Bind("Dash", "RunLevel", 30f,
                "지상 대시에 필요한 최소 달리기(Run) 스킬 레벨 (0 = 조건 없음)");
            DsJumpLevel = Config.Bind("Dash", "JumpLevel", 30f,
                "지상 대시에 필요한 최소 점프(Jump) 스킬 레벨 (0 = 조건 없음)");
            DsSwimLevel = Config.Bind("Dash", "SwimLevel", 40f,
                "수영 중 대시에 필요한 최소 수영(Swim) 스킬 레벨 (0 = 조건 없음)");

            GcEnable = Config.Bind("GuardCancel", "Enable", true,
                "공격 중 가드 입력 시 공격을 캔슬하고 가드로 전환하는 기능 활성화");
            // GcBlockLevel 20 gates guard cancel on the Blocking skill. A value of 0 removes the
            // gate.
            GcBlockLevel = Config.Bind("GuardCancel", "BlockLevel", 20f,
                "이 기능에 필요한 최소 방어(Blocking) 스킬 레벨 (0 = 조건 없음)");

            TbEnable = Config.Bind("TranquilizerBolt", "Enable", true,
                "석궁 특수공격(마취볼트) 활성화");
            TbMinSkillLevel = Config.Bind("TranquilizerBolt", "MinSkillLevel", 10f,
                "이 기능에 필요한 최소 석궁(Crossbows) 스킬 레벨 (0 = 조건 없음)");
            TbCooldown = Config.Bind("TranquilizerBolt", "Cooldown", 60f,
                "마취볼트로 교체 완료 시 소비되는 쿨타임 (초) — 일반 볼트로 되돌릴 때는 쿨타임 없음");
            // SleepDelay 3 s passes between the hit and sleep. During that time the hit counts as
            // ordinary damage.
            TbSleepDelay = Config.Bind("TranquilizerBolt", "SleepDelay", 3f,
                "명중 후 수면 상태가 되기까지 걸리는 시간 (초) — 그 전까지는 평범한 피격");
            // Each further tranquilizer hit adds 60 s. The 600 s cap is reached after the
            // equivalent of ten hits' worth of sleep.
            TbSleepDuration = Config.Bind("TranquilizerBolt", "SleepDuration", 60f,
                "수면 지속시간 (초) — 마취볼트에 다시 맞으면 이 값만큼 남은 시간에 추가(중첩)");
            TbMaxSleepDuration = Config.Bind("TranquilizerBolt", "MaxSleepDuration", 600f,
                "중첩으로 늘어날 수 있는 최대 수면 지속시간 (초)");
            // HitSphereScale multiplies the original collider's size for the sleeping body's hit
            // sphere. At 1.0 it keeps the collider's size.
            TbHitSphereScale = Config.Bind("TranquilizerBolt", "HitSphereScale", 1f,
                "시체 인형 몸통 뼈에 붙는 판정 구체의 크기 배율 (원래 몬스터 콜라이더 크기 기준, 1.0 = 그대로)");
            // WakeMaxDrop is 30 m. If the ground below the torso is more than that below the
            // original sleep height, the target wakes at its last recorded valid position instead.
            TbWakeMaxDrop = Config.Bind("TranquilizerBolt", "WakeMaxDrop", 30f,
                "깨어날 때 몸통 뼈 아래 지면을 그대로 쓸지 판단하는 최대 낙차 (미터) — 잠들었던 원래 높이보다 " +
                "이보다 더 낮으면 대신 마지막으로 기록된 정상 위치에서 깨어남");
            TbWakeOnDamage = Config.Bind("TranquilizerBolt", "WakeOnDamage", true,
                "수면 중 마취볼트가 아닌 다른 피해를 받으면(암살 보너스 적용 후) 즉시 깨어남");
            TbShowTimer = Config.Bind("TranquilizerBolt", "ShowTimer", true,
                "잠든 대상 몸 위에 남은 수면 시간(초)을 숫자로 표시(로컬 전용)");
            // Color(1, 0.8, 1, 1) is an opaque light pink in RGBA. The description limits the tint
            // to the spawned effect instance.
            TbRevertEffectColor = Config.Bind("TranquilizerBolt", "RevertEffectColor", new Color(1f, 0.8f, 1f, 1f),
                "일반 볼트로 되돌릴 때 재생되는 발동 이펙트의 색(인스턴스에만 적용, 원본 이펙트 무변경)");
            TbIndicatorEnable = Config.Bind("TranquilizerBolt", "IndicatorEnable", true,
                "마취볼트가 장전된 석궁을 들고 있을 때 조준점 근처에 작은 아이콘 표시");
            TbIndicatorColor = Config.Bind("TranquilizerBolt", "IndicatorColor", new Color(1f, 0f, 0f, 1f),
                "그 아이콘의 색");

            // The three crossbow gates climb from 20 (keep a normal bolt loaded) to 40 (reload
            // while moving) to 60 (reload while dodging).
            XbKeepLoadedLevel = Config.Bind("Crossbow", "KeepLoadedLevel", 20f,
                "일반 볼트 장전 상태를 홀스터/재접속 후에도 유지하는 데 필요한 최소 석궁 스킬 레벨 " +
                "(0 = 조건 없음) — 마취볼트 장전 상태는 이 레벨과 무관하게 항상 유지됨");
            XbMoveReloadLevel = Config.Bind("Crossbow", "MoveReloadLevel", 40f,
                "이동/점프 중에도 장전이 중단되지 않는 데 필요한 최소 석궁 스킬 레벨 (0 = 조건 없음)");
            XbDodgeReloadLevel = Config.Bind("Crossbow", "DodgeReloadLevel", 60f,
                "회피/구르기 중에도 장전이 중단되지 않는 데 필요한 최소 석궁 스킬 레벨 (0 = 조건 없음)");
            XbReloadOverride = Config.Bind("Crossbow", "ReloadOverride", true,
                "false면 장전 시간을 vanilla 그대로 둠(아래 2개 값 무시)");
            // Reload time falls from 8 s at level 1 to 2 s at level 100. Assuming linear steps
            // over levels 1 to 100, level 50 gives about 8 - 6 × 49/99 ≈ 5.03 s.
            XbReloadTimeLv1 = Config.Bind("Crossbow", "ReloadTimeLv1", 8f,
                "석궁(Crossbows) 스킬 1레벨일 때 장전 시간 (초)");
            XbReloadTimeLv100 = Config.Bind("Crossbow", "ReloadTimeLv100", 2f,
                "석궁(Crossbows) 스킬 100레벨일 때 장전 시간 (초) — 중간 레벨은 두 값 사이를 같은 비율로 보간");
            // SkillXpMultiplier 2 doubles all crossbow experience. For example, the 1-point reload
            // bonus becomes 2 points.
            XbSkillXpMultiplier = Config.Bind("Crossbow", "SkillXpMultiplier", 2f,
                "석궁(Crossbows) 스킬 경험치 획득량 전체(vanilla 명중 경험치 + 아래 추가 경험치)에 곱하는 배율");
            XbXpReload = Config.Bind("Crossbow", "XpReload", 1f,
                "석궁을 들고 있을 때 장전 완료 시 추가로 얻는 경험치(SkillXpMultiplier 적용 전 단위, " +
                "vanilla RaiseSkill 기준)");
            XbXpSwap = Config.Bind("Crossbow", "XpSwap", 1f,
                "석궁을 들고 있을 때 마취볼트 교체 완료 시 추가로 얻는 경험치(교체 방향 무관, XpReload와 별도로 중복 지급)");
            XbXpOnDamaged = Config.Bind("Crossbow", "XpOnDamaged", 0f,
                "석궁을 들고 있을 때 플레이어가 공격을 받으면 추가로 얻는 경험치(같은 피격 1회당 1번만)");

            HvEnable = Config.Bind("HuntersVolley", "Enable", true, "활 특수공격(Hunter's Volley) 활성화");
            HvMinSkillLevel = Config.Bind("HuntersVolley", "MinSkillLevel", 0f, "이 기능에 필요한 최소 활(Bows) 스킬 레벨 (0 = 조건 없음)");
            // The cooldown is 45 s and, by its description, is not spent when a lack of arrows
            // drops the shot to a single normal arrow.
            HvCooldown = Config.Bind("HuntersVolley", "Cooldown", 45f, "발사 직후 시작되는 쿨타임 (초) — 화살 부족으로 일반 1발만 나가면 소비 안 함");
            HvCancelEffectColor = Config.Bind("HuntersVolley", "CancelEffectColor", new Color(0.45f, 0.8f, 1f, 1f), "준비 취소 시 재생되는 발동 이펙트의 색(인스턴스에만 적용)");
            HvIndicatorEnable = Config.Bind("HuntersVolley", "IndicatorEnable", true, "준비 상태일 때 조준점 근처에 작은 아이콘 표시");
            // SpreadAngle is the gap between neighbouring arrows. Six arrows at 1.6 degrees span 5
            // × 1.6 = 8 degrees.
            HvSpreadAngle = Config.Bind("HuntersVolley", "SpreadAngle", 1.6f, "화살 사이 각도 (도) — 수평 고정 부채꼴, 작을수록 한 대상에 여러 발이 몰림");
            HvDamagePerArrow = Config.Bind("HuntersVolley", "DamagePerArrow", 0.7f, "화살 한 발당 데미지 배율 (0.6~0.8 권장)");
            // The default tiers give 2 arrows from level 0 up to 6 arrows from level 80. At 0.7
            // damage each, a full six-arrow hit totals 4.2 times one arrow.
            HvLv0 = Config.Bind("HuntersVolley", "Lv0", 0f, "구간1 — 필요 활 스킬 레벨");
            HvCount0 = Config.Bind("HuntersVolley", "Count0", 2, "구간1 — 발수");
            HvLv1 = Config.Bind("HuntersVolley", "Lv1", 20f, "구간2 — 필요 활 스킬 레벨");
            HvCount1 = Config.Bind("HuntersVolley", "Count1", 3, "구간2 — 발수");
            HvLv2 = Config.Bind("HuntersVolley", "Lv2", 40f, "구간3 — 필요 활 스킬 레벨");
            HvCount2 = Config.Bind("HuntersVolley", "Count2", 4, "구간3 — 발수");
            HvLv3 = Config.Bind("HuntersVolley", "Lv3", 60f, "구간4 — 필요 활 스킬 레벨");
            HvCount3 = Config.Bind("HuntersVolley", "Count3", 5, "구간4 — 발수");
            HvLv4 = Config.Bind("HuntersVolley", "Lv4", 80f, "구간5 — 필요 활 스킬 레벨");
            HvCount4 = Config.Bind("HuntersVolley", "Count4", 6, "구간5 — 발수");

            ArEmbedEnable = Config.Bind("ArrowEmbed", "Enable", true, "몬스터에 맞은 화살을 박힌 채로 표시(로컬 전용)");
            ArEmbedDepth = Config.Bind("ArrowEmbed", "EmbedDepth", 0.12f,
                "박히는 깊이(미터) — vanilla 나무 박힘(약 0.05~0.08)보다 깊게 잡음");
            // EmbedMax 100 limits the visual arrows per monster. Once it is exceeded, the oldest
            // arrows are removed first.
            ArEmbedMax = Config.Bind("ArrowEmbed", "EmbedMax", 100, "몬스터 1마리당 동시에 표시할 최대 박힌 화살 수 — 넘으면 오래된 것부터 제거");
            // Recovery chance runs from 0% at Bows 0 to 100% at Bows 100, so a level 50 archer
            // recovers about half of the embedded arrows.
            ArRecoverChancePercentLv0 = Config.Bind("ArrowEmbed", "RecoverChancePercentLv0", 0f,
                "활 스킬 0레벨일 때 몬스터에 박힌 화살 1발당 사망 시 회수 확률(%, 0~100)");
            ArRecoverChancePercentLv100 = Config.Bind("ArrowEmbed", "RecoverChancePercentLv100", 100f,
                "활 스킬 100레벨일 때 회수 확률(%, 0~100) — 중간 레벨은 두 값 사이 선형 보간");
            ArMissRecoverChancePercentLv0 = Config.Bind("ArrowEmbed", "MissRecoverChancePercentLv0", 0f,
                "활 스킬 0레벨일 때 몬스터가 아닌 지형/나무 등에 맞은 화살을 그 자리에 아이템으로 회수할 확률(%, 0~100) — 물에 맞은 경우는 제외");
            ArMissRecoverChancePercentLv100 = Config.Bind("ArrowEmbed", "MissRecoverChancePercentLv100", 100f,
                "활 스킬 100레벨일 때 빗나간 화살 회수 확률(%, 0~100) — 중간 레벨은 두 값 사이 선형 보간");
            ArGravityOverride = Config.Bind("ArrowEmbed", "GravityOverride", true, "활 화살(석궁 제외)의 중력에 활 스킬 레벨 기반 배율을 적용");
            // Gravity falls from 1.0 at Bows 1 to 0.5 at Bows 100. Under the linear rule, level 50
            // gives about 1 - 0.5 × 49/99 ≈ 0.75 of vanilla gravity.
            ArGravityLv1 = Config.Bind("ArrowEmbed", "GravityLv1", 1f,
                "활 스킬 레벨 1일 때 화살 중력 배율(vanilla 자체 중력값에 곱함)");
            ArGravityLv100 = Config.Bind("ArrowEmbed", "GravityLv100", 0.5f,
                "활 스킬 레벨 100일 때 화살 중력 배율 — 중간 레벨은 두 값 사이 선형 보간");

            TrEnable = Config.Bind("ThrowTuning", "Enable", true, "창/도끼 투척의 속도·중력 레벨 보정 활성화");
            // Speed rises from 1.0 to 1.5 across Spears levels 1 to 100. Level 50 gives about 1 +
            // 0.5 × 49/99 ≈ 1.25 times the throw speed.
            TrSpearSpeedLv1 = Config.Bind("ThrowTuning", "SpearSpeedLv1", 1f, "창 던지기(Spears 스킬 레벨 1) 투사체 속도 배율");
            TrSpearSpeedLv100 = Config.Bind("ThrowTuning", "SpearSpeedLv100", 1.5f, "창 던지기(Spears 스킬 레벨 100) 투사체 속도 배율 — 중간 레벨은 두 값 사이 선형 보간");
            TrSpearGravityLv1 = Config.Bind("ThrowTuning", "SpearGravityLv1", 1f, "창 던지기(Spears 스킬 레벨 1) 투사체 중력 배율");
            TrSpearGravityLv100 = Config.Bind("ThrowTuning", "SpearGravityLv100", 0.5f, "창 던지기(Spears 스킬 레벨 100) 투사체 중력 배율 — 중간 레벨은 두 값 사이 선형 보간");
            TrAxeSpeedLv1 = Config.Bind("ThrowTuning", "AxeSpeedLv1", 1f, "도끼 투척(Axes 스킬 레벨 1, HatchetHook/ImpactBurst) 투사체 속도 배율");
            TrAxeSpeedLv100 = Config.Bind("ThrowTuning", "AxeSpeedLv100", 1.5f, "도끼 투척(Axes 스킬 레벨 100) 투사체 속도 배율 — 중간 레벨은 두 값 사이 선형 보간");
            TrAxeGravityLv1 = Config.Bind("ThrowTuning", "AxeGravityLv1", 1f, "도끼 투척(Axes 스킬 레벨 1) 투사체 중력 배율");
            TrAxeGravityLv100 = Config.Bind("ThrowTuning", "AxeGravityLv100", 0.5f, "도끼 투척(Axes 스킬 레벨 100) 투사체 중력 배율 — 중간 레벨은 두 값 사이 선형 보간");

            DfEnable = Config.Bind("DoomFist", "Enable", true, "맨주먹/격투무기 특수공격(DoomFist) 활성화");
            DfMinSkillLevel = Config.Bind("DoomFist", "MinSkillLevel", 0f, "발동 최소 Unarmed 스킬 레벨 (0~100, 0 = 제한 없음)");
            DfCooldownLv1 = Config.Bind("DoomFist", "CooldownLv1", 10f, "Unarmed 스킬 레벨 1일 때 쿨타임(초)");
            // The interpolation is geometric. Over levels 1 to 100, level 50 gives about 10 ×
            // 0.4^(49/99) ≈ 6.35 s, which is shorter than the linear midpoint of about 7.03 s.
            DfCooldownLv100 = Config.Bind("DoomFist", "CooldownLv100", 4f, "Unarmed 스킬 레벨 100일 때 쿨타임(초) — 중간 레벨은 두 값 사이 기하보간");
            DfImpactDistance = Config.Bind("DoomFist", "ImpactDistance", 2f, "캐릭터 앞으로 타격점을 잡는 거리(미터)");
            // Radius 3 m is centred 2 m ahead of the player (ImpactDistance). The AOE therefore
            // reaches about 5 m forward and 1 m behind the player.
            DfRadius = Config.Bind("DoomFist", "Radius", 3f, "범위공격 반경(미터) — 이펙트 크기도 이 값에 비례해 조절됨");
            DfDamageMult = Config.Bind("DoomFist", "DamageMult", 2.7f, "범위공격 데미지 배율 — 무기(맨주먹 포함) 데미지(품질·스킬 반영) × 이 값");
            // KnockbackMult 4 multiplies the weapon's attackForce. The description excludes bosses
            // from knockback but not from damage.
            DfKnockbackMult = Config.Bind("DoomFist", "KnockbackMult", 4f, "넉백 배율 — 무기 넉백(attackForce) × 이 값(5~10 권장). 보스는 넉백 없음(데미지만)");
            DfAnimationSpeed = Config.Bind("DoomFist", "AnimationSpeed", 1f,
                "발동 모션(knife_secondary) 재생 속도 — 무기 자체의 2차 공격 속도 설정과 무관하게 이 값으로 고정(1.0 = 단검 2차 공격 기준 속도). 스윙이 끝나면 원래 속도로 복구됨.");

            // The default list holds five names because one fireball staff is listed under two
            // spellings. Matching is by prefab name without Clone.
            MbWeapons = Config.Bind("MagicBolt", "Weapons",
                "SP_StaffFireball,StaffFireball,StaffClusterbomb,StaffOrbofAhri,StaffThunderBlood",
                "TwinCast/Repulse가 적용될 지팡이 프리팹 이름 목록(쉼표 구분, Clone 접미사 제외) — 바닐라 단발 발사형 지팡이 4종 기본값(StaffFireball은 조사 결과 실제 프리팹명이 SP_StaffFireball이라 두 표기 모두 포함). 바닐라 외 모드 지팡이를 포함하려면 이 목록에 직접 추가할 것.");
            TcEnable = Config.Bind("TwinCast", "Enable", true, "[MagicBolt] 지팡이 1차 공격 시 확률적으로 투사체를 1발 더 발사하는 패시브 활성화");
            TcMinLevel = Config.Bind("TwinCast", "MinLevel", 50f, "발동 최소 스킬 레벨(그 지팡이의 ElementalMagic/BloodMagic, 0~100) — 미달이면 발동 확률 자체가 0(발동 안 함).");
            // Chance grows linearly from 5% at MinLevel 50 to 80% at level 100. At level 75, that
            // is 5 + 75 × 25/50 = 42.5%.
            TcChanceAtMin = Config.Bind("TwinCast", "ChanceAtMin", 5f, "MinLevel 시점의 발동 확률(%) — MinLevel~100 사이는 ChanceAt100까지 선형 보간.");
            TcChanceAt100 = Config.Bind("TwinCast", "ChanceAt100", 80f, "스킬 레벨 100 시점의 발동 확률(%) — 100 초과 레벨도 이 값으로 고정.");
            TcDelay = Config.Bind("TwinCast", "Delay", 0.15f, "첫 발 발사 후 추가 발을 발사하기까지의 지연(초) — 그 시점의 조준 방향으로 발사됨.");
            TcCostsEitr = Config.Bind("TwinCast", "CostsEitr", false, "true면 추가 발마다 그 지팡이 1차 공격의 에이트르 소모량만큼 추가로 소모(부족하면 추가 발을 발사하지 않음). false(기본)면 추가 에이트르 소모 없음.");

            RpEnable = Config.Bind("Repulse", "Enable", true, "[MagicBolt] 지팡이를 들고 특수공격 키를 누르면 지팡이로 땅을 찍어 주변 적을 밀쳐내는 특수공격(피해 없음) 활성화.");
            // The description says that failing MinLevel, or lacking Eitr under EitrMult, spends
            // neither the cooldown nor Eitr.
            RpMinLevel = Config.Bind("Repulse", "MinLevel", 30f, "발동 최소 스킬 레벨(그 지팡이의 ElementalMagic/BloodMagic, 0~100) — 미달이면 쿨타임/에이트르 소모 없이 아무 동작도 하지 않음.");
            RpCooldown = Config.Bind("Repulse", "Cooldown", 10f, "쿨타임(초) — 발동 시작 시점에 소비.");
            RpEitrMult = Config.Bind("Repulse", "EitrMult", 1f, "에이트르 소모량 배율 — 그 지팡이 1차 공격 에이트르 소모량 × 이 값. 부족하면 쿨타임 소비 없이 발동하지 않음.");
            RpRadius = Config.Bind("Repulse", "Radius", 5f, "밀쳐내기 반경(미터) — 링 이펙트 배치 반경과 동일.");
            RpRingPoints = Config.Bind("Repulse", "RingPoints", 8, "링 이펙트 개수(원 위에 균등 배치) — 중심에서 이 반경으로 퍼져나가는 것처럼 보이게 이동.");
            RpRippleDuration = Config.Bind("Repulse", "RippleDuration", 0.35f, "링 이펙트가 중심에서 Radius까지 퍼져나가는 데 걸리는 시간(초).");
            // The default tier starts of 30/50/70 match the knockback keys' names, and the lowest
            // tier equals MinLevel 30. Any level allowed to cast therefore has a knockback of at
            // least 300.
            RpLevelTier1 = Config.Bind("Repulse", "LevelTier1", 30f, "1단계 넉백 구간 시작 레벨 — KnockbackLv30 적용.");
            RpLevelTier2 = Config.Bind("Repulse", "LevelTier2", 50f, "2단계 넉백 구간 시작 레벨 — KnockbackLv50 적용.");
            RpLevelTier3 = Config.Bind("Repulse", "LevelTier3", 70f, "3단계 넉백 구간 시작 레벨 — KnockbackLv70 적용.");
            RpKnockbackLv30 = Config.Bind("Repulse", "KnockbackLv30", 300f, "LevelTier1 이상일 때 넉백 세기(hit.m_pushForce 그대로 사용).");
            RpKnockbackLv50 = Config.Bind("Repulse", "KnockbackLv50", 500f, "LevelTier2 이상일 때 넉백 세기.");
            RpKnockbackLv70 = Config.Bind("Repulse", "KnockbackLv70", 700f, "LevelTier3 이상일 때 넉백 세기.");
            // LockMaxDuration is a 3 s base timeout that is lengthened when Animator.speed is
            // slow. On expiry the effect is cancelled without refunding the cooldown or Eitr.
            RpLockMaxDuration = Config.Bind("Repulse", "LockMaxDuration", 3f, "방향 고정 안전장치(초, 기준값) — 모션 종료 감지/애니메이션 이벤트가 이 시간 안에 오지 않으면 강제로 고정 해제 + 효과를 취소(쿨타임/에이트르 환불 없음). 실제 적용되는 시간은 그 순간의 Animator.speed가 느릴수록(공격속도 감소 등) 이 값보다 길게 자동으로 늘어남(모션 자체가 느려진 만큼 타임아웃도 같이 늘어나야 정상 종료를 제때 감지할 수 있음).");
            RpDamageMult = Config.Bind("Repulse", "DamageMult", 1f, "들고 있는 지팡이의 무기 데미지(속성 분배 그대로) × 이 배율을 밀쳐내기와 같은 히트에 적용. 0이면 데미지 없음(밀쳐내기만).");
            // StaggerMult multiplies the damage to get stagger. With DamageMult at 0 there is no
            // damage, so no stagger follows either.
            RpStaggerMult = Config.Bind("Repulse", "StaggerMult", 3f, "데미지에 곱해 스태거(경직) 수치로 적용하는 배율 — 기본 0(스태거 없음).");
            // -1 means read the StaffShield primary attack's factor from ObjectDB at runtime. Any
            // value of 0 or above is used as a fixed override instead.
            RpMoveSpeedFactor = Config.Bind("Repulse", "MoveSpeedFactor", -1f, "모션 재생 중 이동속도 배율(Humanoid.GetAttackSpeedFactorMovement 대체값) — -1(기본)이면 바닐라 StaffShield(방어막 지팡이) 1차 공격의 실제 이동속도 배율을 그 지팡이가 ObjectDB에 있을 때 런타임에 읽어 그대로 사용. 0 이상이면 그 값으로 강제 override(0=완전 정지, 1=감속 없음).");
            RpRotationSpeedFactor = Config.Bind("Repulse", "RotationSpeedFactor", -1f, "모션 재생 중 회전속도 배율(Humanoid.GetAttackSpeedFactorRotation 대체값) — -1(기본)이면 바닐라 StaffShield(방어막 지팡이) 1차 공격의 실제 회전속도 배율을 그 지팡이가 ObjectDB에 있을 때 런타임에 읽어 그대로 사용. 0 이상이면 그 값으로 강제 override(0=완전 고정, 1=고정 없음).");

            RgEnable = Config.Bind("Railgun", "Enable", true, "[Railgun] 지팡이(기본 StaffLightning/둔드르)의 다중 발사·집속·장전유지 패시브 활성화.");
            RgWeapons = Config.Bind("Railgun", "Weapons", "StaffLightning", "Railgun/StormField 공통 대상 무기 프리팹 이름(쉼표 구분, Clone 접미사 제외).");
            RgKeepLoadedLevel = Config.Bind("Railgun", "KeepLoadedLevel", 50f, "이 스킬 레벨(ElementalMagic) 이상이면 무기 교체·집어넣기 후 다시 들어도 장전 상태가 유지됨(그 아이템 인스턴스 기준). 미달이면 vanilla 그대로 해제.");
            // By the description, the multiplier adds 1 every 25 levels and is capped by MaxMult
            // 2. A level 60 player would step to 3 but is held at 2.
            RgLevelStep = Config.Bind("Railgun", "LevelStep", 25f, "매 이 레벨마다 발사 배율 +1배(0~24=1배, 25~49=2배 ...).");
            RgMaxMult = Config.Bind("Railgun", "MaxMult", 2f, "발사 배율 최대값(레벨 100에서 도달).");
            RgSpreadAtMin = Config.Bind("Railgun", "SpreadAtMin", 1f, "레벨 0 시점의 추가 발사체 확산 배율(기준값 × 이 값) — 1.0이면 vanilla 확산값과 동일.");
            // Spread shrinks linearly from 1.0 to 0.05 of the base. At level 50 that is about
            // 0.525, or roughly 1.6 degrees when the 3 degree BaseSpread is the base.
            RgSpreadAt100 = Config.Bind("Railgun", "SpreadAt100", 0.05f, "레벨 100 시점의 추가 발사체 확산 배율(기준값 × 이 값) — 선형 보간으로 SpreadAtMin에서 이 값까지 줄어듦(집속).");
            RgBaseSpread = Config.Bind("Railgun", "BaseSpread", 3f, "vanilla 확산값(m_projectileAccuracy)이 0일 때 대신 쓰는 기준 확산각(도).");

            SfEnable = Config.Bind("StormField", "Enable", true, "[Railgun] 지팡이가 장전된 상태에서 특수공격 키를 누르면 데미지 0인 사격을 날려 그 사격이 처음 닿은 지점에 번개 장판을 생성하는 특수공격 활성화.");
            SfMinLevel = Config.Bind("StormField", "MinLevel", 30f, "발동 최소 스킬 레벨(ElementalMagic, 0~100) — 미달이면 쿨타임 소비 없이 아무 동작도 하지 않음.");
            // StormField's cooldown is spent on firing, but a loaded and unfired staff already
            // counts toward the SkillLimit total.
            SfCooldown = Config.Bind("StormField", "Cooldown", 60f, "쿨타임(초) — 발사(특수탄이 실제로 적중 지점을 찾아 터지는 순간)에 소비(61차 — 60차에 '장전 완료 순간'으로 바꿨다가 사용자 결정으로 복귀). 장전만 해두고 아직 쏘지 않은 둔드르도 SkillLimit 한도는 이미 차지한다(장전중 자체가 1칸).");
            SfRadius = Config.Bind("StormField", "Radius", 5f, "장판 반경(미터) — 매 폭발마다 이 반경 안의 유효 대상에게 피해.");
            SfDuration = Config.Bind("StormField", "Duration", 7f, "장판 유지 시간(초).");
            // The first pulse fires when the field appears and then every 0.5 s within the 7 s
            // duration. Each pulse deals 3 times one vanilla shot's damage inside the 5 m radius.
            SfPulseInterval = Config.Bind("StormField", "PulseInterval", 0.5f, "폭발 간격(초) — 첫 폭발은 장판 생성 즉시, 그 뒤 이 간격마다 반복.");
            SfDamageMult = Config.Bind("StormField", "DamageMult", 3f, "매 폭발 데미지 배율 — 기준값은 둔드르 1발의 vanilla 데미지(속성 그대로).");
            SfStaggerMult = Config.Bind("StormField", "StaggerMult", 0.3f, "매 폭발의 스태거 배율 — 0(기본)이면 스태거 없음.");
            SfVfxScale = Config.Bind("StormField", "VfxScale", 8f, "자동 측정된 배율(반경에 맞춘 값) 위에 추가로 곱하는 사용자 보정값.");
            // With 30 ring points, each pulse plays 31 effects: the centre plus 30 spaced around
            // the circle. A value of 0 plays only the centre.
            SfVfxRingPoints = Config.Bind("StormField", "VfxRingPoints", 30, "매 폭발마다 중심 외에 반경 원 위에 동시 재생할 이펙트 개수 — 0이면 중심만.");
            SfVfxRingScale = Config.Bind("StormField", "VfxRingScale", 4f, "원 위 이펙트의 크기(중심 이펙트 대비 배율).");
            SfVfxRemoveSmoke = Config.Bind("StormField", "VfxRemoveSmoke", true, "44차 — 이펙트의 연기 계열 파티클(이름/재질에 smoke/dust/cloud/fog 포함)을 비활성화 — 연기가 커서 실제 타격 범위보다 훨씬 크게 측정/표시되는 문제 수정용.");
            SfShowRing = Config.Bind("StormField", "ShowRing", true, "44차 — 장판 반경을 바닥에 원형으로 표시(BossAdd 조준핀 방식 포팅). 끄면 표시 안 함.");
            // The default RGBA of (1, 0, 0.4196, 1) is an opaque red-violet.
            SfRingColor = Config.Bind("StormField", "RingColor", new Color(1f, 0f, 0.4196f, 1f), "바닥 원형 표시 색상(RGBA) — 기본값은 번개 느낌의 붉은 보라 계열.");
            SfVfxFlatten = Config.Bind("StormField", "VfxFlatten", true, "45차 — 폭발 이펙트를 바닥에 눕혀 표시(지형 높이 맞춤 + 수평 정렬). 끄면 44차 방식(공중에 퍼지는 모양) 그대로.");
            SfIndicatorEnable = Config.Bind("StormField", "IndicatorEnable", true,
                "55차 — 특수탄이 장전된 동안 쿨다운 HUD 근처에 작은 아이콘+글자 표시 여부.");
            // The label strings are plain display text. The bag label appears when a staff is not
            // on hotbar slots 1 to 8, and the loaded label replaces the countdown until the staff
            // fires.
            SfHudBagLabel = Config.Bind("StormField", "HudBagLabel", "가방",
                "60차 — 쿨다운 HUD에 표시되는 둔드르 중 단축칸(핫바)에 없는 것의 모서리 라벨 문구" +
                "(단축칸에 있으면 대신 1~8 번호가 표시됨).");
            SfHudLoadedLabel = Config.Bind("StormField", "HudLoadedLabel", "장전",
                "61차 — 특수탄이 장전됐지만 아직 쏘지 않은 둔드르의 쿨다운 HUD 칸에 숫자 대신 " +
                "표시되는 문구(쏘면 남은 초 숫자로 바뀜).");

            GbEnable = Config.Bind("GlacialBreath", "Enable", true, "서리 지팡이가 에이트르를 전부 소모해 다단히트 냉기 브레스를 쏘는 특수공격 활성화.");
            GbWeapons = Config.Bind("GlacialBreath", "Weapons", "StaffIceShards", "대상 무기 프리팹 이름(쉼표 구분, Clone 접미사 제외).");
            GbMinLevel = Config.Bind("GlacialBreath", "MinLevel", 30f, "발동 최소 스킬 레벨(그 지팡이의 스킬, 0~100) — 미달이면 쿨타임 소비 없이 아무 동작도 하지 않음.");
            // The cooldown starts when firing ends, for any reason. A 5 s breath with a 180 s
            // cooldown therefore comes back 185 s after it started.
            GbCooldown = Config.Bind("GlacialBreath", "Cooldown", 180f, "쿨타임(초) — 발사가 끝나는 시점(시간 종료/취소/강제 종료 모두)부터 소비 시작.");
            GbTickInterval = Config.Bind("GlacialBreath", "TickInterval", 0.2f, "다단히트 간격(초).");
            // Range 15 m and Width 28 m define a straight corridor in front of the caster. Targets
            // outside that box take no ticks.
            GbRange = Config.Bind("GlacialBreath", "Range", 15f, "브레스 직선 복도의 길이(미터).");
            GbWidth = Config.Bind("GlacialBreath", "Width", 28f, "브레스 직선 복도의 폭(미터). 52차 — 사용자가 실전에서 쓰던 값(28)을 기본값으로 반영.");
            // Example: spending 100 Eitr deals 20 frost damage per tick. Over the 5 s cap at 0.2 s
            // ticks, that is up to 25 ticks, or 500 per target that stays in the corridor.
            GbDamagePerEitr = Config.Bind("GlacialBreath", "DamagePerEitr", 0.2f, "1틱 데미지 = 발동 시 소모한 에이트르(E) × 이 값(냉기 속성).");
            GbStaggerMult = Config.Bind("GlacialBreath", "StaggerMult", 0f, "1틱의 스태거 배율 — 0(기본)이면 스태거 없음.");
            GbDuration = Config.Bind("GlacialBreath", "Duration", 5f, "최대 발사 시간(초) — 45차부터 특수공격 키를 누르고 있는 동안만 발사되고 떼면 즉시 종료되므로, 이 값은 그보다 먼저 끊지 않았을 때의 상한으로만 쓰임.");
            // Leaving Motion empty makes the trigger name come from the staff's own primary attack
            // data at runtime. Filling it overrides that lookup.
            GbMotion = Config.Bind("GlacialBreath", "Motion", "", "47차 — 발사 중 반복 재생할 자세의 애니메이터 트리거 이름. 비워두면(기본) 서리 지팡이 자신의 1차 공격 데이터(m_attack.m_attackAnimation)에서 실제 트리거 이름을 런타임에 직접 읽어 자동으로 사용 — vanilla Attack.Start()가 트리거하는 것과 동일한 이름이라 추측(staff_charge_attack/staff_rapidfire 전부 실전에서 재생 안 됨 확인됨)에 의존하지 않음. MotionInspector(F10)로 직접 확인한 다른 트리거를 쓰고 싶으면 여기에 채워서 덮어쓸 수 있음. ZSyncAnimation.SetTrigger만 호출(Attack 시스템 재진입 없음) — Animator.speed 조작이나 StartAttack 반복 재시작 없음.");
            GbVfxSource = Config.Bind("GlacialBreath", "VfxSource", "vfx_dragon_coldbreath", "46차 — 브레스 시각효과로 직접 사용할 프리팹 이름(모더의 냉기 브레스 자체). 무기 공격 데이터 탐색 방식(45차)은 트리거이펙트가 비어있어 못 찾았던 것으로 확인돼 폐기.");
            GbVfxScale = Config.Bind("GlacialBreath", "VfxScale", 1f, "48차 — 균등(X/Y/Z 동일) 배율로 직접 적용되는 값. 46차는 자식 파티클별 (최대속도×최대수명)/Shape 반경을 길이·폭으로 따로 측정해 비균등 스케일로 적용했으나 모더 브레스 프리팹의 일부 자식(파편 등)이 극단적인 값(길이추정=320 같은)을 내 실전 테스트에서 캐릭터를 감싸는 공처럼 보이는 문제가 확인됨 — 측정 자체가 신뢰할 수 없다고 판단해 폐기, 고정 균등 배율로 전환.");
            GbVfxRotationOffsetX = Config.Bind("GlacialBreath", "VfxRotationOffsetX", 0f, "48차 — 브레스 이펙트 방향 보정(도, 로컬 X축) — 프리팹의 '앞' 방향이 기대와 다르면 조정.");
            GbVfxRotationOffsetY = Config.Bind("GlacialBreath", "VfxRotationOffsetY", 0f, "48차 — 브레스 이펙트 방향 보정(도, 로컬 Y축).");
            GbVfxRotationOffsetZ = Config.Bind("GlacialBreath", "VfxRotationOffsetZ", 0f, "48차 — 브레스 이펙트 방향 보정(도, 로컬 Z축).");
            // VfxForwardOffset pushes the effect 0.4 m ahead of the staff tip, or the right hand,
            // along the firing direction.
            GbVfxForwardOffset = Config.Bind("GlacialBreath", "VfxForwardOffset", 0.4f, "48차 — 브레스 이펙트 생성 위치를 지팡이 끝(또는 오른손)에서 발사 방향으로 이만큼(미터) 더 앞으로 밀어서 배치 — 캐릭터 몸을 감싸는 것처럼 보이지 않게.");
            // Recoil 1 m/s is horizontal only. Over a full 5 s breath it can move the caster up to
            // about 5 m backward.
            GbRecoil = Config.Bind("GlacialBreath", "Recoil", 1f, "발사 방향 반대로 밀려나는 속도(초당 미터, 수평만) — 벽/지형 충돌은 vanilla 물리 그대로.");
            GbShowWings = Config.Bind("GlacialBreath", "ShowWings", false, "발사 중 등 뒤에 얼음색 날개 표시(실패 시 자동으로 얼음 파티클 대체안 사용). 51차 — 각도/모양이 아직 기대와 다른 상태라 보류, 기본값을 꺼짐으로 전환(코드/설정은 보존 — true로 되돌리면 그대로 재사용 가능).");
            GbWingScale = Config.Bind("GlacialBreath", "WingScale", 1f, "날개 크기 배율.");
            GbWingOffsetX = Config.Bind("GlacialBreath", "WingOffsetX", 0f, "날개 부착 위치 오프셋 X(등 뼈 기준, 로컬).");
            GbWingOffsetY = Config.Bind("GlacialBreath", "WingOffsetY", 0f, "날개 부착 위치 오프셋 Y(등 뼈 기준, 로컬).");
            GbWingOffsetZ = Config.Bind("GlacialBreath", "WingOffsetZ", -0.1f, "날개 부착 위치 오프셋 Z(등 뼈 기준, 로컬 — 기본값은 등 쪽으로 당겨 몸에 파묻히지 않게 함. 46차에 -0.1→-0.3으로 조정했었으나 52차에 사용자 실측값(-0.1)으로 되돌림 — 날개는 현재 ShowWings=false로 기본 꺼져 있어 체감에는 영향 없음).");
            // WingSpan normalises the full width of both wings to 2 m. WingScale then multiplies
            // on top, so WingScale 1.5 gives a 3 m span.
            GbWingSpan = Config.Bind("GlacialBreath", "WingSpan", 2f, "46차 — 베이크한 날개 메시의 실측 크기와 무관하게, 좌우 날개 전체 폭(미터)이 이 값이 되도록 자동 정규화. WingScale은 이 값 위에 곱해지는 추가 배율로 유지.");
            GbWingRotationX = Config.Bind("GlacialBreath", "WingRotationX", 0f, "46차 — 날개 피치 보정(도) — 양쪽 날개에 동일하게 적용. 베이크된 포즈 자체가 이미 펼쳐진 모양일 수 있어 기본값은 0.");
            // Rotation Y and Z are mirrored: the left wing gets the opposite sign. Rotation X and
            // the spread angle apply to both wings equally.
            GbWingRotationY = Config.Bind("GlacialBreath", "WingRotationY", 0f, "46차 — 날개 요(좌우 회전) 보정(도) — 오른쪽 기준값, 왼쪽은 자동으로 반대 부호 적용.");
            GbWingRotationZ = Config.Bind("GlacialBreath", "WingRotationZ", 0f, "46차 — 날개 롤 보정(도) — 오른쪽 기준값, 왼쪽은 자동으로 반대 부호 적용.");
            GbWingGlow = Config.Bind("GlacialBreath", "WingGlow", 0.3f, "47차 — 드레이크(Hatchling) 원본 재질 위에 추가하는 발광 강도(0이면 원본 재질 그대로, 재질이 발광 속성을 지원하지 않으면 자동으로 무시됨). WingMaterial=Simple이면 적용 대상이 원본 재질이 아니라 그 대체 단순 재질이 됨.");
            GbWingOpacity = Config.Bind("GlacialBreath", "WingOpacity", 0.85f, "50차 — 날개 막의 최소 불투명도(0~1). WingMaterial=Simple이면 텍스처의 알파채널 (얇은 막 재질이라 알파가 낮게 작성돼 있으면 우리 틴트 알파와 곱해져 거의 안 보이게 되는 문제가 실측됨)을 아예 쓰지 않고 이 값만으로 불투명도를 결정 — 진본 텍스처 대신 항상 또렷하게 보이는 단색 얼음색 막으로 대체.");
            GbWingSpreadAngle = Config.Bind("GlacialBreath", "WingSpreadAngle", 20f, "50차 — 날개를 위로 들어 올리는 각도(도), 좌우 대칭 적용 — WingRotationX/Y/Z 위에 추가로 얹는 보정.");
            GbWingPreview = Config.Bind("GlacialBreath", "WingPreview", false, "50차 — true면 서리 지팡이를 들고 있는 동안 기술을 쓰지 않아도 날개를 계속 표시(각도/크기 조정용). 무기를 바꾸거나 이 값을 false로 바꾸면 즉시 사라짐. 실제 브레스 발동 중에는 그쪽 날개가 우선.");
            GbWingDebugCube = Config.Bind("GlacialBreath", "WingDebugCube", false, "48차 — true면 날개 부착 지점에 눈에 잘 띄는 0.3m 정육면체를 같이 표시(위치 문제인지 재질/렌더링 문제인지 구분용 디버그 도구).");
            // Only "Original" and "Simple" are described. The default "Simple" relies on the
            // built-in Sprites/Default shader instead of the source material.
            GbWingMaterial = Config.Bind("GlacialBreath", "WingMaterial", "Simple", "48차 — 날개 재질 선택: \"Original\"은 드레이크 원본 재질 그대로, \"Simple\"(기본)은 항상 존재가 보장되는 내장 셰이더(Sprites/Default) + 단색 얼음색 틴트로 대체(50차 — 드레이크 텍스처 사용은 폐기, WingOpacity 설명 참고) — 원본 재질이 커스텀 셰이더 때문에 안 그려질 가능성에 대한 안전한 기본값.");
            {
                // The handler ignores its arguments and re-applies tuning to active wings whenever
                // one of the ten subscribed settings changes, so edits show without recasting.
                // ShowWings, WingGlow, WingMaterial, WingPreview and WingDebugCube are not routed
                // through this handler.
                System.EventHandler glacialWingRefresh = (_, __) => GlacialBreathWings.RefreshAllActiveTuning();
                GbWingRotationX.SettingChanged += glacialWingRefresh;
                GbWingRotationY.SettingChanged += glacialWingRefresh;
                GbWingRotationZ.SettingChanged += glacialWingRefresh;
                GbWingOffsetX.SettingChanged += glacialWingRefresh;
                GbWingOffsetY.SettingChanged += glacialWingRefresh;
                GbWingOffsetZ.SettingChanged += glacialWingRefresh;
                GbWingSpan.SettingChanged += glacialWingRefresh;
                GbWingScale.SettingChanged += glacialWingRefresh;
                GbWingSpreadAngle.SettingChanged += glacialWingRefresh;
                GbWingOpacity.SettingChanged += glacialWingRefresh;
            }

            NmEnable = Config.Bind("NatureMend", "Enable", true, "야생의 지팡이가 에이트르를 전부 소모해 반경 내 아군을 지속 회복시키는 특수공격 활성화.");
            NmWeapons = Config.Bind("NatureMend", "Weapons", "StaffGreenRoots", "대상 무기 프리팹 이름(쉼표 구분, Clone 접미사 제외).");
            NmMinLevel = Config.Bind("NatureMend", "MinLevel", 30f, "발동 최소 스킬 레벨(그 지팡이의 스킬, 0~100 — StaffGreenRoots는 ElementalMagic) — 미달이면 쿨타임/에이트르 소비 없이 아무 동작도 하지 않음.");
            // Radius is a snapshot taken at the moment of activation. Allies who walk in later are
            // not added, and those who walk out keep healing.
            NmRadius = Config.Bind("NatureMend", "Radius", 5f, "회복 대상 확정 반경(미터) — 발동(회복 시작) 순간 이 반경 안에 있던 아군만 포함, 이후 추가되지 않음(반경 밖으로 나가도 끝까지 회복).");
            // Example: spending 100 Eitr with HealMult 1 heals 100 in total per target. Spread
            // over 10 ticks, that is 10 per tick, with the first tick at once and the last after 9
            // × 0.8 = 7.2 s.
            NmHealMult = Config.Bind("NatureMend", "HealMult", 1f, "대상 1명 기준 총 회복량 = 발동 시 소모한 에이트르(E) × 이 값.");
            NmTicks = Config.Bind("NatureMend", "Ticks", 10, "총 회복량을 이 횟수로 나눠 TickInterval마다 회복 — 첫 틱은 발동 즉시.");
            NmTickInterval = Config.Bind("NatureMend", "TickInterval", 0.8f, "회복 틱 간격(초) — 기본 10틱×0.8초.");
            // The 120 s cooldown starts when healing ends, so a full default heal is available
            // again about 127 s after activation.
            NmCooldown = Config.Bind("NatureMend", "Cooldown", 120f, "쿨타임(초) — 회복이 끝나는 시점(완료/시전자 사망·텔레포트로 중단 모두)부터 소비 시작.");
            NmHealPlayers = Config.Bind("NatureMend", "HealPlayers", true, "다른 플레이어도 회복 대상 반경 판정에 포함할지 여부(시전자 본인은 이 값과 무관하게 항상 포함).");
            NmVfx = Config.Bind("NatureMend", "Vfx", "DvergerStaffHeal_aoe", "발동 시 1회 재생할 초록 빛무리 VFX 프리팹 이름(드베르그 마법사의 아군 치유 이펙트 — 실제 판정(Aoe)은 생성 직후 자동으로 제거되고 겉모습만 재생됨). 프리팹을 못 찾거나 몬스터/아이템/건축물로 판정되면 VFX 없이 회복만 진행(경고 1회).");
            NmVfxScale = Config.Bind("NatureMend", "VfxScale", 1f, "메인 VFX 크기 배율 — Radius/5 자동 비율 위에 추가로 곱하는 사용자 보정값.");
            NmTickVfx = Config.Bind("NatureMend", "TickVfx", "DvergerStaffHeal_aoe", "매 틱마다 회복된 대상에게 추가로 재생할 작은 반짝임 VFX 프리팹 이름 — 비워두면 틱 반짝임 없음(메인 VFX만 사용). 52차 — 사용자가 실전에서 쓰던 값을 기본값으로 반영.");
            // The 3 s timeout is divided by Animator.speed. At speed 0.5, for example, healing
            // starts by force after 6 s.
            NmMotionTimeout = Config.Bind("NatureMend", "MotionTimeout", 3f, "모션(staff_shield) 애니메이션 이벤트가 안 오거나 스태거/구르기/텔레포트로 모션이 끊겼을 때, 이 시간(초, Animator.speed로 나눠 재계산) 뒤 강제로 회복을 시작 — 소모한 에이트르가 날아가지 않게 하기 위한 안전장치(사망 시에는 예외).");

            SlEnable = Config.Bind("SkillLimit", "Enable", true,
                "동시 쿨타임 개수 제한 활성화 — 지금 쿨타임 중인 액티브 기술 수가 MaxActive에 도달하면 " +
                "새 액티브 기술 발동을 막음(여러 무기를 바꿔 들며 특수기술을 연달아 난사하는 것 방지). " +
                "기술 쿨타임 길이 자체는 변경하지 않음.");
            // MaxActive 5 counts every skill currently on cooldown. Each StormField staff in the
            // inventory that is on cooldown counts as its own slot.
            SlMaxActive = Config.Bind("SkillLimit", "MaxActive", 5,
                "동시에 쿨타임 중일 수 있는 액티브 기술 최대 개수. 둔드르(StormField)는 쿨타임 중인 둔드르 " +
                "한 자루마다 1개로 계산(인벤토리에 있는 둔드르 기준).");
            // The message is a format string. Formatting it with 3 and 5 gives "기술 한도 초과 (3/5)",
            // and a custom message needs both placeholders to show both numbers.
            SlMessage = Config.Bind("SkillLimit", "Message", "기술 한도 초과 ({0}/{1})",
                "한도 초과로 막혔을 때 머리 위에 표시할 문구. {0}=현재 개수, {1}=한도.");
            SlMessageDuration = Config.Bind("SkillLimit", "MessageDuration", 1.5f,
                "머리 위 안내 문구 표시 시간(초).");
            SlMessageColor = Config.Bind("SkillLimit", "MessageColor", new Color(1f, 0.6f, 0.15f, 1f),
                "머리 위 안내 문구 색(기본 주황 계열).");
            SlShowCounter = Config.Bind("SkillLimit", "ShowCounter", true,
                "쿨다운 HUD 근처에 현재 개수(\"3/5\" 형태) 작은 글자 표시 여부. 개수가 0이면 자동으로 숨김.");

            // Patching runs only after every Bind above. Patch classes that read these entries
            // during patching, or at any later point, therefore find them assigned.
            var (patchSuccess, patchFail) = ApplyHarmonyPatchesIsolated();
            // 대시(Dash) 초기화
            QuickstepDashSystem.Initialize();

            // The counts are of patch classes, not of individual patched methods. One class with
            // several target methods adds one to success or one to fail.
            var patchSummary = $"패치 성공 {patchSuccess}개/실패 {patchFail}개";
            // The message includes the build stamp and the assembly's file location, so the log
            // shows exactly which DLL was loaded.
            var msg = $"SpecialAttack 1.2.5 로드 완료 | {patchSummary} | 빌드={LocalConfigManager.BuildStamp} | 경로={System.Reflection.Assembly.GetExecutingAssembly().Location}";
            // A single failed class raises the message to warning level, while the detailed error
            // for that class has already been logged by the patch loop.
            if (patchFail > 0) Log.LogWarning(msg);
            else Log.LogInfo(msg);
        }

        // _harmony.PatchAll() 한 번에 처리하면 클래스 하나의 패치 대상(특히 동적 생성된 Delegate 메서드)이
        // 실제로 존재하지 않을 때 나는 TargetException 때문에 다른 클래스의 패치까지 전부 롤백됨.
        // 클래스별로 시도 → 실패하면 그 클래스만 건너뛰고 나머지는 정상 적용되도록 격리한다.
        private (int success, int fail) ApplyHarmonyPatchesIsolated()
        {
            // success and fail are per-class tallies. A class that is skipped because it lacks the
            // attribute, or whose attributes cannot be read, adds to neither.
            int success = 0, fail = 0;
            System.Collections.Generic.IEnumerable<Type> types;
            // GetTypesFromAssembly collects the assembly's types, nested patch classes included.
            // If even that throws, the method returns (0, 0), so Awake logs an info-level summary
            // with no counts after this error line.
            try { types = AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()); }
            catch (Exception ex)
            {
                Log.LogError($"[패치] 어셈블리 타입 목록 조회 실패: {ex.Message}");
                return (0, 0);
            }

            foreach (var type in types)
            {
                bool hasPatch;
                // inherit is false, so only types that carry [HarmonyPatch] themselves count. A
                // type whose attributes throw on read is skipped silently instead of being counted
                // as a failure.
                try { hasPatch = type.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0; }
                catch { continue; }
                if (!hasPatch) continue;

                try
                {
                    // CreateClassProcessor(type).Patch() applies every patch method declared in
                    // this one class. An exception from it is caught here, so only this class is
                    // counted as failed and the loop goes on to the rest.
                    _harmony.CreateClassProcessor(type).Patch();
                    success++;
                }
                catch (Exception ex)
                {
                    fail++;
                    // The message names both the patch class and its target, using
                    // DescribePatchTarget, so a failed target can be found without opening the
                    // class.
                    Log.LogError($"[패치 실패] {type.Name} (대상: {DescribePatchTarget(type)}) — {ex.Message}");
                }
            }
            return (success, fail);
        }

        /// <summary>
        /// DescribePatchTarget only builds text for logging and never throws. Any reflection error
        /// falls back to the unknown-target label.
        /// </summary>
        private static string DescribePatchTarget(Type patchClass)
        {
            try
            {
                // CustomAttributeData reads the attribute's constructor arguments without
                // constructing the attribute. The match is by simple type name, and FirstOrDefault
                // keeps only the first HarmonyPatch attribute on the class.
                var attr = System.Reflection.CustomAttributeData.GetCustomAttributes(patchClass)
                    .FirstOrDefault(a => a.AttributeType.Name == "HarmonyPatch");
                if (attr == null) return "(대상 불명)";
                // Example: [HarmonyPatch(typeof(Humanoid), "StartAttack")] yields
                // "Humanoid.StartAttack", and [HarmonyPatch(typeof(Humanoid))] yields "Humanoid".
                // A bare [HarmonyPatch], or one whose first argument is not a Type, yields the
                // unknown label.
                var args = attr.ConstructorArguments;
                // [HarmonyPatch(type, "methodName")] / [HarmonyPatch(type)] 두 형태 모두 대상으로 취급.
                if (args.Count >= 2 && args[0].Value is Type t1 && args[1].Value is string methodName)
                    return $"{t1.Name}.{methodName}";
                if (args.Count >= 1 && args[0].Value is Type t2)
                    return t2.Name;
            }
            catch { }
            // This return is reached when neither argument shape matched or when reading the
            // attribute threw.
            return "(대상 불명)";
        }

        /// <summary>
        /// Unity calls OnDestroy when the plugin object is destroyed. Teardown mirrors Awake, with
        /// the dash system disposed before the patches are removed.
        /// </summary>
        void OnDestroy()
        {
            // QuickstepDashSystem is disposed while the patches are still in place, which reverses
            // the order in which Awake set them up.
            QuickstepDashSystem.Dispose();
            // UnpatchSelf removes only the patches registered under GUID, which is this plugin's
            // Harmony id.
            _harmony.UnpatchSelf();
        }

        /// <summary>
        /// Unity calls Update once per frame while the plugin object is active. The only per-frame
        /// work in this class is ConcussionBlowStun.Tick, which handles stun expiry.
        /// </summary>
        void Update()
        {
            // 스턴 만료 처리
            ConcussionBlowStun.Tick();
        }
    }
}
