/*
 * Runs the bow's readied multi-arrow shot. UpdateInput toggles a single static ready player on the
 * special key, or on the secondary attack buttons when no key is set. A Harmony postfix on
 * Attack.FireProjectileBurst then turns the arrow just fired into a flat fan: the first arrow is
 * re-aimed, the others are instantiated copies set up with scaled damage.
 * HuntersVolleyIndicatorHud reads the same ready state every update to show or hide an icon near
 * the crosshair.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// Hunter's Volley (활 특수공격): 특수 키로 준비하고 다시 누르면 취소(CancelEffectColor 이펙트).
    /// 준비 상태의 다음 활 발사는 활 스킬 구간(LvN → CountN)의 발수만큼 SpreadAngle 간격의 수평
    /// 부채꼴로 나가며, 한 발당 DamagePerArrow 배율의 데미지를 주고 그만큼 화살을 소모한다.
    /// 화살이 모자라면 일반 1발만 나가고 쿨타임은 소비되지 않는다. 쿨타임은 발사 시점에 시작된다.
    /// </summary>
    internal static class HuntersVolleySystem
    {
        /// <summary>
        /// One readied player at a time, shared by UpdateInput, OnFireProjectileBurst and the HUD;
        /// null means nothing is readied.
        /// </summary>
        private static Player _ready;

        internal static bool IsReady(Player player) => _ready != null && ReferenceEquals(player, _ready);

        internal static void UpdateInput(Player player)
        {
            // Runs before the key check on every update: readiness is dropped once the feature is
            // turned off or the readied player no longer holds a matching weapon.
            if (_ready != null && (!Plugin.HvEnable.Value || !HuntersVolleyFilter.Matches(((Humanoid)_ready).GetCurrentWeapon())))
                _ready = null;
            if (!Plugin.HvEnable.Value || !((Character)player).IsOwner()) return;
            bool pressed = Plugin.SpecialKey.Value != KeyCode.None
                ? Input.GetKeyDown(Plugin.SpecialKey.Value)
                : ZInput.GetButtonDown("SecondaryAttack") || ZInput.GetButtonDown("JoySecondaryAttack");
            if (!pressed) return;
            Character c = player;
            if (!HuntersVolleyFilter.Matches(((Humanoid)player).GetCurrentWeapon())) return;
            // A second press while readied cancels and plays the effect tinted with
            // CancelEffectColor.
            if (IsReady(player))
            {
                _ready = null;
                SaVfx.PlayTinted(player.transform.position, Plugin.HvCancelEffectColor.Value);
                return;
            }
            if (Plugin.HvMinSkillLevel.Value > 0f && player.GetSkillLevel(Skills.SkillType.Bows) < Plugin.HvMinSkillLevel.Value) return;
            // The volley is not readied when HuntersVolleyCooldown.CollectEntry or
            // SkillLimitSystem.ShouldBlock returns true.
            if (HuntersVolleyCooldown.CollectEntry(c, out _) || SkillLimitSystem.ShouldBlock(c, "HuntersVolley")) return;
            _ready = player;
            SaVfx.PlayAdrenaline1(player.transform.position);
        }

        /// <summary>Arrow count for the player's bow skill: the highest band whose level is reached.</summary>
        internal static int GetArrowCount(float skill)
        {
            // Later entries overwrite earlier ones. With levels 0/20/40/60/80 and counts
            // 1/2/3/4/5, a skill of 45 reaches the first three and returns 3. A zero or negative
            // count is raised to 1.
            float[] levels = { Plugin.HvLv0.Value, Plugin.HvLv1.Value, Plugin.HvLv2.Value, Plugin.HvLv3.Value, Plugin.HvLv4.Value };
            int[] counts = { Plugin.HvCount0.Value, Plugin.HvCount1.Value, Plugin.HvCount2.Value, Plugin.HvCount3.Value, Plugin.HvCount4.Value };
            int count = 1;
            for (int i = 0; i < levels.Length; i++)
                if (skill >= levels[i]) count = counts[i];
            return Mathf.Max(1, count);
        }

        internal static void OnFireProjectileBurst(Attack attack)
        {
            Player player = ValheimAccess.GetCharacter(attack) as Player;
            ItemDrop.ItemData weapon = ValheimAccess.GetWeapon(attack);
            if (player == null || !IsReady(player) || !HuntersVolleyFilter.Matches(weapon)) return;
            // Readiness is spent on the first matching shot, even if the volley is then refused
            // below.
            _ready = null;
            Projectile proj = weapon.m_lastProjectile != null ? weapon.m_lastProjectile.GetComponent<Projectile>() : null;
            if (proj == null) return;

            // One arrow is already in flight, so only count minus one extra arrows are needed from
            // the stack.
            int extra = GetArrowCount(player.GetSkillLevel(Skills.SkillType.Bows)) - 1;
            ItemDrop.ItemData ammo = ProjectileAccess.GetAmmo(proj);
            Inventory inv = ((Humanoid)player).GetInventory();
            // Too few arrows left for the extra shots: the plain shot stands and no cooldown is spent.
            if (extra <= 0 || ammo == null || inv == null || !inv.ContainsItem(ammo) || ammo.m_stack < extra) return;

            Sprite icon = weapon.m_shared?.m_icons?.Length > 0 ? weapon.m_shared.m_icons[0] : null;
            // The cooldown is taken before any arrows are removed, so a refused cooldown leaves
            // the inventory unchanged.
            if (!HuntersVolleyCooldown.TryConsume(player, Plugin.HvCooldown.Value, icon)) return;
            inv.RemoveItem(ammo, extra);

            float mult = Plugin.HvDamagePerArrow.Value;
            // Both the arrow already fired and the template hit for the copies are scaled by
            // DamagePerArrow. Each copy gets its own clone of that template.
            HitData hit = ProjectileAccess.GetOriginalHitData(proj)?.Clone() ?? new HitData();
            hit.m_damage.Modify(mult);
            proj.m_damage.Modify(mult);
            Vector3 vel = ProjectileAccess.GetVelocity(proj);
            float gravity = ProjectileAccess.GetGravity(proj);
            // Example: 3 arrows with a spread of 10 give angles -10, 0 and 10; 4 arrows give -15,
            // -5, 5 and 15.
            int count = extra + 1;
            for (int i = 0; i < count; i++)
            {
                // Flat fan around the aim: angles -(n-1)/2 .. (n-1)/2 times SpreadAngle about the up axis.
                Vector3 dir = Quaternion.AngleAxis((i - (count - 1) * 0.5f) * Plugin.HvSpreadAngle.Value, Vector3.up) * vel;
                // The first angle reuses the fired arrow: only its velocity and facing are
                // changed.
                if (i == 0) { ThrowProjectileAccess.SetVelocity(proj, dir); proj.transform.rotation = Quaternion.LookRotation(dir); continue; }
                GameObject copy = Object.Instantiate(proj.gameObject, proj.transform.position, Quaternion.LookRotation(dir));
                Projectile p = copy.GetComponent<Projectile>();
                ProjectileAccess.CallSetup(p, player, dir, -1f, hit.Clone(), weapon, ammo);
                // Copies get the gravity read from the original before the loop.
                ProjectileAccess.SetGravity(p, gravity);
            }
            SaVfx.PlayAdrenaline1(player.transform.position);
        }
    }

    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    internal static class Patch_Attack_FireProjectileBurst_HuntersVolley
    {
        /// <summary>
        /// Runs after the vanilla burst, so weapon.m_lastProjectile refers to the arrow just fired.
        /// </summary>
        private static void Postfix(Attack __instance) => HuntersVolleySystem.OnFireProjectileBurst(__instance);
    }

    /// <summary>준비 상태일 때 조준점 근처에 활 아이콘을 표시한다(IndicatorEnable).</summary>
    internal static class HuntersVolleyIndicatorHud
    {
        /// <summary>
        /// Created once under the HUD root and then only hidden or shown. If Unity destroys it, the
        /// null check rebuilds it.
        /// </summary>
        private static GameObject _root;
        private static Image _icon;

        internal static void Update(Player player)
        {
            ItemDrop.ItemData weapon = player != null ? ((Humanoid)player).GetCurrentWeapon() : null;
            Sprite sprite = weapon?.m_shared?.m_icons?.Length > 0 ? weapon.m_shared.m_icons[0] : null;
            bool show = Plugin.HvIndicatorEnable.Value && player == Player.m_localPlayer && HuntersVolleySystem.IsReady(player)
                        && sprite != null && Hud.instance != null && Hud.instance.m_rootObject != null;
            if (!show)
            {
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                return;
            }
            if (_root == null)
            {
                _root = new GameObject("HV_Indicator");
                _root.transform.SetParent(Hud.instance.m_rootObject.transform, false);
                var rt = _root.AddComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
                // Centred anchor, offset 44 px left and 76 px down from the screen centre, with a
                // 26×26 icon.
                rt.anchoredPosition = new Vector2(-44f, -76f);
                rt.sizeDelta = new Vector2(26f, 26f);
                _icon = _root.AddComponent<Image>();
                _icon.preserveAspect = true;
                _icon.raycastTarget = false;
            }
            _icon.sprite = sprite;
            _root.SetActive(true);
        }
    }
}
