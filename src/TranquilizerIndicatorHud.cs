/*
 * Shows a small 26 by 26 icon, 44 units right of and 44 below the centre of the HUD root, while
 * the local player holds a weapon that both TranquilizerBoltFilter.Matches and
 * CrossbowBoltState.IsTranq accept. Each Update call either hides the icon or builds it once under
 * Hud.instance.m_rootObject and then refreshes its sprite and colour. The GameObject and Image are
 * kept in static fields that all calls share.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// 수면탄(xb_arbalest_bolt_sleep) 등으로 장전된 전용 석궁이 들려 있을 때, 주탄약 슬롯 아이콘을 작게 표시합니다.
    /// </summary>
    internal static class TranquilizerIndicatorHud
    {
        /// <summary>
        /// EnsureBuilt rebuilds when this is gone. A destroyed Unity object compares equal to null,
        /// so a HUD that was torn down gets a fresh indicator.
        /// </summary>
        static GameObject _root;
        static Image _icon;
        static bool _built;

        internal static void Update(Player player)
        {
            if (!Plugin.TbIndicatorEnable.Value || player == null || player != Player.m_localPlayer || Hud.instance == null ||
                Hud.instance.m_rootObject == null)
            {
                HideAll();
                return;
            }

            var weapon = player.GetCurrentWeapon();
            if (!TranquilizerBoltFilter.Matches(weapon) || !CrossbowBoltState.IsTranq(weapon))
            {
                HideAll();
                return;
            }

            // Quiver는 m_ammoItem을 쓰지 않고 장착만으로 화살을 내줄 수 있음. 아이콘은 주탄약 또는 무기에 걸린 수면탄으로.
            ItemDrop.ItemData ammo = player.GetAmmoItem();
            Sprite sp;
            // The first icon of the player's ammo item is preferred, and the weapon's own first
            // icon is the fallback. If neither has an icon, the indicator is hidden.
            if (ammo != null && ammo.m_shared?.m_icons is { Length: > 0 })
                sp = ammo.m_shared.m_icons[0];
            else
                sp = weapon.m_shared?.m_icons is { Length: > 0 } ? weapon.m_shared.m_icons[0] : null;
            if (sp == null)
            {
                HideAll();
                return;
            }

            EnsureBuilt();
            if (!_built)
                return;
            _icon.sprite = sp;
            // 탄종 식별 보조 연출
            _icon.color = Plugin.TbIndicatorColor.Value;
            _root.SetActive(true);
        }

        static void HideAll()
        {
            if (_root != null && _root.activeSelf)
                _root.SetActive(false);
        }

        static void EnsureBuilt()
        {
            if (_built && _root != null)
                return;

            _root = new GameObject("TB_Indicator");
            _root.SetActive(false);
            _root.transform.SetParent(Hud.instance.m_rootObject.transform, false);

            var rt = _root.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(44f, -44f);
            rt.sizeDelta = new Vector2(26f, 26f);

            _icon = _root.AddComponent<Image>();
            _icon.preserveAspect = true;
            _icon.raycastTarget = false;

            _built = true;
        }
    }
}
