// Stand-in for the game's own classes (characters, items, attacks, hits, projectiles, networking objects).
// Not the game's code: only the members the mod calls, written from how src/ calls them, doing the
// plain rules a job's result rests on (health falls by a hit's damage, attacks hit what stands in front).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Splatform { public enum PlatformUserID { None } }

public interface IDestructible { void Damage(HitData hit); }
public interface IProjectile { void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo); }
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4 }
public enum LiquidType { Water, Tar, All = 10 }

public class EffectList
{
    public class EffectData { public GameObject m_prefab; public bool m_enabled = true; }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    public bool HasEffects() => m_effectPrefabs.Any(e => e.m_enabled && e.m_prefab != null);
    /// <summary>
    /// Only the prefab, position, rotation and parent are used here. Scale, variant and the ZDOID
    /// argument are ignored, unlike the game's EffectList, which applies scale and variant.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID zdo = default)
        => m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null)
            .Select(e => UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot, baseParent)).ToArray();
}

public struct ZDOID : IEquatable<ZDOID>
{
    static long s_next;
    public static readonly ZDOID None = default;
    public long UserID; public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    internal static ZDOID Next() => new ZDOID(1, (uint)++s_next);
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

/// <summary>A networked object's key/value store (held in memory).</summary>
public class ZDO
{
    readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    public ZDOID m_uid = ZDOID.Next();
    Vector3 m_position;
    public ZDOID GetID() => m_uid;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public void Set(string name, string value) => m_values[name] = value;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, Vector3 value) => m_values[name] = value;
    /// <summary>
    /// Values set by name are stored under that name, and values set by hash under "#" plus the
    /// hash, so the two never meet here. In the game a name is turned into its stable hash first,
    /// so Set("follow", …) and a read by the follow hash reach the same value.
    /// </summary>
    public void Set(int hash, int value) => m_values["#" + hash] = value;
    public void Set(int hash, ZDOID value) => m_values["#" + hash] = value;
    T Get<T>(string name, T def) => m_values.TryGetValue(name, out var v) && v is T t ? t : def;
    public string GetString(string name, string def = "") => Get(name, def);
    public string GetString(int hash, string def = "") => Get("#" + hash, def);
    public void Set(int hash, string value) => m_values["#" + hash] = value;
    public int GetInt(string name, int def = 0) => Get(name, def);
    public int GetInt(int hash, int def = 0) => Get("#" + hash, def);
    public long GetLong(string name, long def = 0) => Get(name, def);
    public float GetFloat(string name, float def = 0f) => Get(name, def);
    public bool GetBool(string name, bool def = false) => Get(name, def);
    public Vector3 GetVec3(string name, Vector3 def) => Get(name, def);
    public void Set(string name, Quaternion value) => m_values[name] = value;
    public Quaternion GetQuaternion(string name, Quaternion def) => Get(name, def);
    public ZDOID GetZDOID(int hash) => Get("#" + hash, ZDOID.None);
}

public static class ZDOVars
{
    /// <summary>
    /// These use string.GetHashCode, which .NET may vary from one run to the next. The game's
    /// ZDOVars use a stable hash of the name.
    /// </summary>
    public static readonly int s_maxInstances = "maxInstances".GetHashCode();
    public static readonly int s_follow = "follow".GetHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance = new ZDOMan();
    internal readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out var z) ? z : null;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    void Awake() => instance = this;
    /// <summary>
    /// Gives Unity's Time.time. The game's ZNet gives the network time of the session.
    /// </summary>
    public double GetTimeSeconds() => Time.time;
    /// <summary>
    /// Every caller counts as the server here. In the game the answer depends on whether this
    /// instance hosts the session.
    /// </summary>
    public bool IsServer() => true;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set by the host before it creates an object for a ZDO that already exists (an area loaded again).</summary>
    public static ZDO m_initZDO;
    ZDO m_zdo;
    void Awake()
    {
        m_zdo = m_initZDO ?? new ZDO();
        m_initZDO = null;
        m_zdo.SetPosition(transform.position);
        ZDOMan.instance.m_objects[m_zdo.m_uid] = m_zdo;
    }
    public ZDO GetZDO() { if (m_zdo == null) Awake(); return m_zdo; }
    public bool IsValid() => GetZDO() != null;
    /// <summary>
    /// Every view counts as owned and ClaimOwnership does nothing, so code meant only for the owner
    /// always runs here. In the game, one peer at a time owns an object, and ownership can pass to
    /// another peer.
    /// </summary>
    public bool IsOwner() => true;
    public void ClaimOwnership() { }
    public void Destroy() { ZDOMan.instance.m_objects.Remove(GetZDO().m_uid); m_zdo = null; UnityEngine.Object.Destroy(gameObject); }
}

public class ZSyncTransform : MonoBehaviour { }

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
    public GameObject FindInstance(ZDOID id) => UnityEngine.Object.FindObjectsOfType<ZNetView>().FirstOrDefault(v => v.GetZDO()?.m_uid == id)?.gameObject;
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) ZDOMan.instance.m_objects.Remove(view.GetZDO().m_uid);
        UnityEngine.Object.Destroy(go);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    void Awake() => instance = this;
    public void CopyOtherDB(ObjectDB other) { m_items = new List<GameObject>(other.m_items); m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects); }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p != null && p.name == name);
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    void Awake() => instance = this;
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Death, Bed, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
    public class PinData { public string m_name; public Sprite m_icon; public PinType m_type; public Vector3 m_pos; public RectTransform m_uiElement; }
    public readonly List<PinData> m_pins = new List<PinData>();
    /// <summary>
    /// Only position, type and name are kept. The save, checked, owner and author arguments are
    /// dropped, and no icon or UI element is made, unlike the game's Minimap, which draws the pin
    /// and can keep it with the world.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    { var p = new PinData { m_pos = pos, m_type = type, m_name = name }; m_pins.Add(p); return p; }
    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    void Awake() => instance = this;
    public GameObject m_rootObject;
    public TMPro.TMP_Text m_hoverName;
    public TMPro.TMP_Text m_pieceDescription;
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    void Awake() => instance = this;
    public enum MessageType { TopLeft = 1, Center = 2 }
    public string m_lastMessage;
    /// <summary>
    /// Only stores the text and writes it to Unity's log; nothing is shown on screen, and amount,
    /// icon and fixedPos are ignored, unlike the game's MessageHud.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool fixedPos = false, bool localize = true) { m_lastMessage = text; Debug.Log("[Message] " + text); }
}

public class GameCamera : MonoBehaviour { public static GameCamera instance; void Awake() => instance = this; }

/// <summary>Named buttons; the host holds them through SetButton.</summary>
public static class ZInput
{
    static readonly Dictionary<string, bool> s_held = new Dictionary<string, bool>();
    static readonly Dictionary<string, int> s_downFrame = new Dictionary<string, int>();
    public static void SetButton(string name, bool held)
    {
        // Buttons change only through SetButton, never from a device as in the game's ZInput. A
        // press reads as down only in the frame after the call (frameCount + 1); calling SetButton
        // while the button is already held does not count as a new press.
        if (held && !GetButton(name)) s_downFrame[name] = Time.frameCount + 1;
        s_held[name] = held;
    }
    public static bool GetButton(string name) => s_held.TryGetValue(name, out var h) && h;
    public static bool GetButtonDown(string name) => GetButton(name) && s_downFrame.TryGetValue(name, out var f) && f == Time.frameCount;
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public Character m_character;
    public virtual void Setup(Character character) { m_character = character; }
    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public virtual string GetTooltipString() => m_tooltip;
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void Stop() { }
    public virtual void OnDestroy() { }
    public float GetDuration() => m_time;
    public int NameHash() => m_name.GetHashCode();
    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false)
        => time >= 60f || alwaysShowMinutes ? $"{(int)time / 60}m {(int)time % 60}s" : ((int)Mathf.Ceil(time)) + (sufix ? "s" : "");
}

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetHashCode();
    public static readonly int s_statusEffectLightning = "Lightning".GetHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetHashCode();
    readonly Character m_character;
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public SEMan(Character character) { m_character = character; }
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Any(s => s.NameHash() == nameHash);
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
    public StatusEffect AddStatusEffect(StatusEffect se, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        var have = GetStatusEffect(se.NameHash());
        if (have != null) { if (resetTime) have.m_time = 0f; return have; }
        var copy = UnityEngine.Object.Instantiate(se);
        copy.m_name = se.m_name;
        copy.Setup(m_character);
        copy.SetLevel(itemLevel, skillLevel);
        m_statusEffects.Add(copy);
        return copy;
    }
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var se = GetStatusEffect(nameHash);
        if (se == null) return false;
        se.Stop(); m_statusEffects.Remove(se); return true;
    }
    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToList()) { se.UpdateStatusEffect(dt); if (se.IsDone()) { se.Stop(); m_statusEffects.Remove(se); } }
    }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public DamageTypes Clone() => (DamageTypes)MemberwiseClone();
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_dodgeable = true;
    public bool m_blockable = true;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f;
    public int m_toolTier;
    public ZDOID m_attacker;
    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }
    public HitData Clone() => (HitData)MemberwiseClone();
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
    public void ApplyResistance(float resistance) => m_damage.Modify(resistance);
    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    public Character GetAttacker() => Character.GetAllCharacters().FirstOrDefault(c => c.GetZDOID() == m_attacker && !m_attacker.IsNone());
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Ride = 110, All = 999
    }
    public class SkillDef { public SkillType m_skill; public Sprite m_icon; public string m_description = ""; }
    public class Skill { public SkillDef m_info; public float m_level; }
    public List<SkillDef> m_skills = new List<SkillDef>();
    readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    public float GetSkillLevel(SkillType type) => m_levels.TryGetValue(type, out var l) ? l : 0f;
    public void SetSkillLevel(SkillType type, float level) => m_levels[type] = level;
    /// <summary>
    /// Each call adds 0.01 × factor, capped at 100; for example, a factor of 1 takes a skill from
    /// 10 to 10.01. The game's Skills fills an accumulator toward the next whole level instead.
    /// </summary>
    public void RaiseSkill(SkillType type, float factor = 1f) => m_levels[type] = Mathf.Min(100f, GetSkillLevel(type) + 0.01f * factor);
    SkillDef GetSkillDef(SkillType type) => m_skills.FirstOrDefault(d => d.m_skill == type);
}

public struct Vector2i { public int x, y; public Vector2i(int x, int y) { this.x = x; this.y = y; } }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    /// <summary>Each copy of an item object carries its own item data, as Unity's copies do.</summary>
    void Awake() => m_itemData = m_itemData.Clone();
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23 }
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.OneHandedWeapon;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Sprite[] m_icons = new Sprite[0];
            public string m_ammoType = "";
            public int m_maxStackSize = 1;
            public HitData.DamageTypes m_damages;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_hitEffect = new EffectList();
            public float m_aiAttackRange = 2f;
        }
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_lastProjectile;
        public ItemData Clone() { var c = (ItemData)MemberwiseClone(); c.m_customData = new Dictionary<string, string>(m_customData); return c; }
        public HitData.DamageTypes GetDamage() => m_shared.m_damages.Clone();
        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow;
        public bool IsTwoHanded() => m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow;
        public float GetWeaponLoadingTime() => m_shared.m_attack.m_reloadTime;
    }
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = item.m_dropPrefab != null ? Instantiate(item.m_dropPrefab, position, rotation) : new GameObject(item.m_shared.m_name);
        go.transform.position = position;
        if (go.GetComponent<ZNetView>() == null) go.AddComponent<ZNetView>();
        var drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width = 8;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetAllItemsInGridOrder() => m_inventory.OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
    /// <summary>
    /// An item is never stacked onto a matching stack and the inventory never fills up, so this
    /// always returns true. The item takes the first free slot in row order; with width 8, slot 9
    /// is x 1, y 1. The game's Inventory merges stacks and returns false when there is no room.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (m_inventory.Contains(item)) return true;
        int slot = 0;
        while (m_inventory.Any(i => i.m_gridPos.x + i.m_gridPos.y * m_width == slot)) slot++;
        item.m_gridPos = new Vector2i(slot % m_width, slot / m_width);
        m_inventory.Add(item);
        return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
}

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }
    static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public bool m_tamed;
    public float m_health = 100f;
    public float m_speed = 2f;
    public float m_runSpeed = 7f;
    public float m_staggerDamageFactor = 0.3f;
    public float m_mass = 50f;
    public float m_enemyAdrenalineMultiplier = 1f;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_critHitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    protected ZNetView m_nview;
    protected Animator m_animator;
    protected ZSyncAnimation m_zanim;
    protected Rigidbody m_body;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;
    protected Vector3 m_currentVel;
    protected Vector3 m_moveDir;
    protected float m_maxAirAltitude;
    protected bool m_crouch;
    protected float m_hp = -1f;
    protected float m_stamina = 100f;
    protected float m_eitr = 100f;
    protected float m_adrenaline;
    protected float m_staggerDamage;
    protected float m_staggerTimer;
    protected bool m_dead;
    int m_level = 1;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_body = GetComponent<Rigidbody>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        if (m_hp < 0f) m_hp = GetMaxHealth();
    }
    protected virtual void OnDestroy() => s_characters.Remove(this);
    protected virtual void FixedUpdate()
    {
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        // A push moves the body even while it cannot walk; walking follows the move direction.
        transform.position += m_currentVel * dt;
        if (!InDodge()) m_currentVel = Vector3.Lerp(m_currentVel, CanMove() ? m_moveDir * m_speed : Vector3.zero, Mathf.Clamp01(10f * dt));
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public ZSyncAnimation GetZAnim() => m_zanim;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetVelocity(Vector3 vel) => m_currentVel = vel;
    public Vector3 GetVelocity() => m_currentVel;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_dead;
    public virtual bool IsAttached() => false;
    public bool IsRiding() => false;
    public bool IsTeleporting() => false;
    public bool IsDebugFlying() => false;
    /// <summary>
    /// Ground, swimming, riding, teleport and debug-flight states are fixed here, so every
    /// character counts as standing on ground and is never in water or mounted. The game works
    /// these out from physics and state.
    /// </summary>
    public bool IsOnGround() => true;
    public bool IsSwimming() => false;
    public virtual bool InDodge() => false;
    public virtual bool InAttack() => false;
    public virtual bool IsBlocking() => false;
    public bool IsStaggering() => m_staggerTimer > 0f;
    public bool IsCrouching() => m_crouch;
    protected void SetCrouch(bool crouch) => m_crouch = crouch;
    protected virtual bool TakeInput() => true;
    protected void UpdateBodyFriction() { }
    public bool CanMove() => !IsStaggering() && !m_dead;
    public int GetLevel() => m_level;
    public void SetLevel(int level) { float f = GetHealthPercentage(); m_level = level; m_hp = GetMaxHealth() * f; }
    public float GetHealth() => m_hp;
    public float GetMaxHealth() => m_health * m_level;
    public float GetHealthPercentage() => m_hp / GetMaxHealth();
    public void SetHealth(float hp) => m_hp = Mathf.Min(hp, GetMaxHealth());
    public void Heal(float hp, bool showText = true) { if (!m_dead) SetHealth(m_hp + hp); }
    public void UseHealth(float hp) => m_hp -= hp;
    public virtual float GetStamina() => m_stamina;
    public virtual bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public virtual void UseStamina(float amount) => m_stamina = Mathf.Max(0f, m_stamina - amount);
    public virtual float GetEitr() => m_eitr;
    public virtual bool HaveEitr(float amount = 0f) => m_eitr >= amount;
    public virtual void UseEitr(float amount) => m_eitr = Mathf.Max(0f, m_eitr - amount);
    public void AddEitr(float amount) => m_eitr += amount;
    public void AddAdrenaline(float amount) => m_adrenaline += amount;
    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    /// <summary>
    /// There is no random part here: the result is the skill's place between 0.4 and 1; at skill 50
    /// that is 0.7 on every call. The game's method draws the factor at random in a range set by
    /// the skill level.
    /// </summary>
    public float GetRandomSkillFactor(Skills.SkillType skill) => Mathf.Lerp(0.4f, 1f, GetSkillLevel(skill) / 100f);
    public virtual bool StartAttack(Character target, bool secondaryAttack) => false;
    public virtual void Jump(bool force = false) { if (CanMove() && IsOnGround()) m_currentVel.y = 8f; }

    public void Damage(HitData hit) { if (m_nview.IsValid()) RPC_Damage(0L, hit); }
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead || (hit.m_dodgeable && InDodge())) return;
        Character attacker = hit.GetAttacker();
        if (attacker != null && !attacker.IsPlayer() && m_tamed == attacker.m_tamed && m_faction == attacker.m_faction) return;
        // A resistance of 1 leaves every damage type unchanged, and a block always cuts the hit to
        // a quarter. The game scales each type by the character's damage modifiers, and its block
        // depends on the shield's block power and on stamina.
        hit.ApplyResistance(1f);
        if (hit.m_blockable && IsBlocking()) hit.ApplyModifier(0.25f);
        float damage = hit.GetTotalDamage();
        m_hp -= damage;
        m_hitEffects.Create(hit.m_point, Quaternion.identity);
        if (hit.m_pushForce > 0f && !m_boss) m_currentVel += new Vector3(hit.m_dir.x, 0f, hit.m_dir.z).normalized * (hit.m_pushForce / m_mass);
        m_staggerDamage += damage * hit.m_staggerMultiplier;
        if (m_staggerDamage >= GetMaxHealth() * m_staggerDamageFactor) { m_staggerDamage = 0f; Stagger(hit.m_dir); }
        if (m_baseAI != null) m_baseAI.OnDamaged(damage, attacker);
        if (m_hp <= 0f) OnDeath();
    }
    public void Stagger(Vector3 forceDirection)
    {
        m_staggerTimer = 1f;
        m_zanim?.SetTrigger("stagger");
        (this as Humanoid)?.GetCurrentAttack()?.Abort();
    }
    protected virtual void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;
    protected GameObject m_rightItemInstance;
    GameObject m_rightItem;
    bool m_dirty;
    /// <summary>The hand model follows the equipped item at the end of the frame, as the game's does.</summary>
    internal void SetRightItem(GameObject prefab) { m_rightItem = prefab; m_dirty = true; }
    void LateUpdate()
    {
        if (!m_dirty) return;
        m_dirty = false;
        if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
        m_rightItemInstance = m_rightItem != null ? Instantiate(m_rightItem, m_rightHand != null ? m_rightHand : transform) : null;
    }
}

public class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    protected Inventory m_inventory = new Inventory();
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected Attack m_currentAttack;
    protected Attack m_previousAttack;
    protected bool m_currentAttackIsSecondary;
    protected bool m_internalBlockingState;
    protected float m_lastCombatTimer = 999f;
    protected VisEquipment m_visEquipment;
    protected CharacterAnimEvent m_animEvent;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
    }
    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        float dt = Time.deltaTime;
        m_lastCombatTimer += dt;
        if (m_currentAttack == null) return;
        m_currentAttack.Update(dt);
        if (m_currentAttack != null && m_currentAttack.IsDone()) { m_previousAttack = m_currentAttack; m_currentAttack = null; m_lastCombatTimer = 0f; }
    }

    public Inventory GetInventory() => m_inventory;
    public VisEquipment GetVisEquipment() => m_visEquipment;
    public Attack GetCurrentAttack() => m_currentAttack;
    protected ItemDrop.ItemData GetRightItem() => m_rightItem;
    protected ItemDrop.ItemData GetLeftItem() => m_leftItem;
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }
    public ItemDrop.ItemData GetAmmoItem()
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return null;
        if (m_ammoItem != null && m_inventory.ContainsItem(m_ammoItem) && m_ammoItem.m_shared.m_ammoType == weapon.m_shared.m_ammoType) return m_ammoItem;
        return m_inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == weapon.m_shared.m_ammoType);
    }
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo) { m_ammoItem = item; item.m_equipped = true; return true; }
        if (item.IsTwoHanded() && m_leftItem != null) UnequipItem(m_leftItem, false);
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) m_leftItem = item;
        else { if (m_rightItem != null) UnequipItem(m_rightItem, false); m_rightItem = item; m_visEquipment?.SetRightItem(item.m_dropPrefab); }
        item.m_equipped = true;
        return true;
    }
    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) { m_rightItem = null; m_visEquipment?.SetRightItem(null); }
        if (m_leftItem == item) m_leftItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
    }
    public override bool InAttack() => m_currentAttack != null;
    public override bool IsBlocking() => m_internalBlockingState;
    public float GetAttackSpeedFactorMovement() => m_currentAttack != null ? m_currentAttack.m_speedFactor : 1f;
    public float GetAttackSpeedFactorRotation() => m_currentAttack != null ? m_currentAttack.m_speedFactorRotation : 1f;
    protected float GetTimeSinceLastAttack() => m_lastCombatTimer;
    public virtual void ClearActionQueue() { }
    public override bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || m_dead || IsStaggering()) return false;
        var weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        var template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null || template.m_attackType == Attack.AttackType.None) return false;
        var attack = template.Clone();
        // The attack is current while it starts, so the motion it plays belongs to it.
        m_currentAttack = attack;
        if (!attack.Start(this, m_body, m_zanim, m_animEvent, m_visEquipment, weapon, m_previousAttack, GetTimeSinceLastAttack(), 1f)) { m_currentAttack = null; return false; }
        ClearActionQueue();
        m_currentAttackIsSecondary = secondaryAttack;
        m_lastCombatTimer = 0f;
        return true;
    }
    public void OnAttackTrigger() { if (m_currentAttack != null) m_currentAttack.OnAttackTrigger(); }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public enum PlaceRotation { North }
    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_duration;
        public float m_time;
    }
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_dodgeStaminaUsage = 10f;
    protected Skills m_skills;
    protected List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    protected ItemDrop.ItemData m_weaponLoaded;
    protected Character m_hoverCreature;
    protected bool m_inDodge;
    protected bool m_dodgeInvincible;
    protected bool m_dodgeInvincibleCached;
    protected bool m_beenHitWhileDodging;
    protected bool m_crouchToggled;
    protected bool m_pvp;
    protected float m_queuedAttackTimer;
    protected float m_queuedSecondAttackTimer;
    protected float m_queuedDodgeTimer;
    protected Vector3 m_queuedDodgeDir;
    protected float m_dodgeTimer;
    protected Vector3 m_lookDir = Vector3.forward;
    /// <summary>
    /// Every player here has the ID 1. In the game, each player has an ID of their own.
    /// </summary>
    long m_playerID = 1;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        if (m_localPlayer == null) m_localPlayer = this;
    }
    protected override void OnDestroy() { base.OnDestroy(); if (m_localPlayer == this) m_localPlayer = null; }
    protected void Update()
    {
        float dt = Time.deltaTime;
        if (this == m_localPlayer && TakeInput())
            SetControls(m_moveDir, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), ZInput.GetButtonDown("SecondaryAttack"),
                ZInput.GetButton("SecondaryAttack"), ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"), ZInput.GetButtonDown("Jump"),
                false, ZInput.GetButton("Run"), false, ZInput.GetButtonDown("Dodge"));
        if (m_moveDir.sqrMagnitude > 0f) CheckRun(m_moveDir, dt);
        UpdateDodge(dt);
        UpdateActionQueue(dt);
        UpdateWeaponLoading(GetCurrentWeapon(), dt);
    }

    public Skills GetSkills() => m_skills;
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_name;
    public bool IsPVPEnabled() => m_pvp;
    public Vector3 GetLookDir() => m_lookDir.sqrMagnitude > 0f ? m_lookDir : transform.forward;
    public void SetLookDir(Vector3 dir) { m_lookDir = dir.normalized; transform.forward = new Vector3(dir.x, 0f, dir.z); }
    public void SetMouseLook(Vector2 mouseLook) { }
    public Character GetHoverCreature() => m_hoverCreature;
    public override bool InDodge() => m_inDodge;
    public override float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);
    public bool IsWeaponLoaded() => m_weaponLoaded != null && m_weaponLoaded == GetCurrentWeapon();
    protected void SetWeaponLoaded(ItemDrop.ItemData weapon) => m_weaponLoaded = weapon;
    protected bool HaveQueuedChain() => m_queuedAttackTimer > 0f && m_currentAttack != null && m_currentAttack.CanStartChainAttack();
    public override void ClearActionQueue() => m_actionQueue.Clear();
    protected void CancelReloadAction() => m_actionQueue.RemoveAll(a => a.m_type == MinorActionData.ActionType.Reload);
    protected float GetDodgeStaminaUse() => m_dodgeStaminaUsage;
    /// <summary>Moving (running) breaks off minor actions such as a reload.</summary>
    protected bool CheckRun(Vector3 moveDir, float dt) { ClearActionQueue(); return HaveStamina(dt); }
    protected void OnJump() { ClearActionQueue(); UseStamina(10f); }
    public void ResetLoadedWeapon() => m_weaponLoaded = null;
    protected void QueueReloadAction()
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || m_actionQueue.Any(a => a.m_type == MinorActionData.ActionType.Reload)) return;
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Reload, m_item = weapon, m_duration = weapon.GetWeaponLoadingTime() });
    }
    protected void OnSneaking(float dt) => UseStamina(dt);

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_moveDir = movedir;
        m_internalBlockingState = blockHold && !InAttack();
        if (attack || attackHold) m_queuedAttackTimer = 0.5f;
        if (secondaryAttack) m_queuedSecondAttackTimer = 0.5f;
        if (dodge) { m_queuedDodgeTimer = 0.5f; m_queuedDodgeDir = movedir.sqrMagnitude > 0f ? movedir : transform.forward; }
        if (jump) { Jump(); OnJump(); }
        if (m_queuedAttackTimer > 0f && !InAttack() && StartAttack(null, false)) m_queuedAttackTimer = 0f;
        else if (m_queuedSecondAttackTimer > 0f && !InAttack() && StartAttack(null, true)) m_queuedSecondAttackTimer = 0f;
        else if (m_queuedAttackTimer > 0f && HaveQueuedChain()) { m_previousAttack = m_currentAttack; m_currentAttack = null; if (StartAttack(null, false)) m_queuedAttackTimer = 0f; }
        m_queuedAttackTimer -= Time.deltaTime;
        m_queuedSecondAttackTimer -= Time.deltaTime;
    }
    protected void UpdateDodge(float dt)
    {
        m_queuedDodgeTimer -= dt;
        if (m_inDodge) { m_dodgeTimer -= dt; m_dodgeInvincible = m_dodgeTimer > 0.2f; if (m_dodgeTimer <= 0f) m_inDodge = m_dodgeInvincible = false; return; }
        if (m_queuedDodgeTimer > 0f && !InAttack() && HaveStamina(GetDodgeStaminaUse()))
        {
            UseStamina(GetDodgeStaminaUse());
            ClearActionQueue();
            m_queuedDodgeTimer = 0f; m_inDodge = true; m_dodgeInvincible = true; m_dodgeTimer = 0.7f;
            m_currentVel = m_queuedDodgeDir.normalized * 6f;
            m_zanim?.SetTrigger("dodge");
        }
    }
    void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0 || InAttack()) return;
        var action = m_actionQueue[0];
        action.m_time += dt;
        if (action.m_time < action.m_duration) return;
        m_actionQueue.RemoveAt(0);
        if (action.m_type == MinorActionData.ActionType.Reload) SetWeaponLoaded(action.m_item);
        else if (action.m_type == MinorActionData.ActionType.Equip) EquipItem(action.m_item);
        else UnequipItem(action.m_item);
    }
    protected void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload || IsWeaponLoaded() || InAttack()) return;
        if (Attack.HaveAmmo(this, weapon)) QueueReloadAction();
    }
    public override void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        base.UnequipItem(item, triggerEquipEffects);
        if (m_weaponLoaded == item) m_weaponLoaded = null;
    }
    protected override void OnDeath() { m_dead = true; m_deathEffects.Create(transform.position, transform.rotation); }
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public float m_attackStamina = 10f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackAdrenaline = 1f;
    public float m_speedFactor = 0.2f;
    public float m_speedFactorRotation = 0.2f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_raiseSkillAmount = 1f;
    public float m_attackRange = 2f;
    public float m_attackAngle = 90f;
    public float m_attackHeight = 1f;
    public float m_attackRayWidth;
    public float m_triggerTime = 0.3f;
    public float m_duration = 0.8f;
    public bool m_requiresReload;
    public bool m_consumeItem;
    public float m_reloadTime = 2f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 20f;
    public float m_projectileAccuracy = 10f;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public GameObject m_spawnOnTrigger;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public Humanoid m_character;
    protected ItemDrop.ItemData m_weapon;
    protected ItemDrop.ItemData m_ammoItem;
    protected ZSyncAnimation m_zanim;
    protected CharacterAnimEvent m_animEvent;
    protected bool m_abortAttack;
    protected bool m_wasInAttack;
    protected int m_currentAttackCainLevel;
    protected int m_nextAttackChainLevel;
    float m_time;
    bool m_triggered;

    public Attack Clone() => (Attack)MemberwiseClone();
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character; m_weapon = weapon; m_zanim = zanim; m_animEvent = animEvent;
        if (m_attackChainLevels > 1 && previousAttack != null && previousAttack.m_attackAnimation == m_attackAnimation && timeSinceLastAttack < 0.5f)
            m_currentAttackCainLevel = previousAttack.m_nextAttackChainLevel;
        m_nextAttackChainLevel = m_attackChainLevels > 1 ? (m_currentAttackCainLevel + 1) % m_attackChainLevels : 0;
        if (!character.HaveStamina(m_attackStamina) || !character.HaveEitr(GetAttackEitr())) return false;
        if (m_requiresReload && !(character is Player loader && loader.IsWeaponLoaded())) return false;
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            m_ammoItem = character.GetAmmoItem();
            if (m_ammoItem == null) return false;
            character.GetInventory().RemoveItem(m_ammoItem, 1);
        }
        character.UseStamina(m_attackStamina);
        character.UseEitr(GetAttackEitr());
        if (m_attackHealth > 0f) character.UseHealth(m_attackHealth);
        m_zanim?.SetTrigger(m_attackChainLevels > 1 ? m_attackAnimation + m_currentAttackCainLevel : m_attackAnimation);
        m_startEffect.Create(character.transform.position, character.transform.rotation);
        return true;
    }
    public float GetAttackEitr() => m_attackEitr;
    public static bool HaveAmmo(Humanoid character, ItemDrop.ItemData weapon) => string.IsNullOrEmpty(weapon.m_shared.m_ammoType) || character.GetAmmoItem() != null;
    public void Update(float dt)
    {
        m_time += dt;
        if (m_triggered || m_abortAttack || m_time < m_triggerTime) return;
        m_triggered = true;
        if (m_animEvent != null) m_animEvent.OnAttackTrigger(); else m_character.OnAttackTrigger();
        // From the hit on the swing is in its recovery, where a held attack chains into the next one.
        m_wasInAttack = true;
    }
    public bool IsDone() => m_abortAttack || m_time >= m_duration;
    public bool CanStartChainAttack() => m_nextAttackChainLevel > 0 && m_triggered;
    public void Abort() { m_abortAttack = true; m_wasInAttack = false; }
    public void OnAttackTrigger()
    {
        m_triggerEffect.Create(m_character.transform.position, m_character.transform.rotation);
        if (m_spawnOnTrigger != null) UnityEngine.Object.Instantiate(m_spawnOnTrigger, m_character.transform.position, m_character.transform.rotation);
        if (m_attackType == AttackType.Projectile) FireProjectileBurst();
        else if (m_attackType != AttackType.None) DoMeleeAttack();
    }
    Transform GetAttackOrigin() => m_character.transform;
    HitData MakeHit(Character target)
    {
        var hit = new HitData { m_damage = m_weapon.GetDamage(), m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier, m_backstabBonus = m_weapon.m_shared.m_backstabBonus,
            m_staggerMultiplier = m_staggerMultiplier, m_skill = m_weapon.m_shared.m_skillType, m_skillRaiseAmount = m_raiseSkillAmount, m_point = target != null ? target.GetCenterPoint() : m_character.transform.position,
            m_dir = m_character.transform.forward };
        hit.m_damage.Modify(m_damageMultiplier * m_character.GetRandomSkillFactor(m_weapon.m_shared.m_skillType));
        hit.SetAttacker(m_character);
        return hit;
    }
    /// <summary>
    /// Only characters are found here: those within m_attackRange + 0.5 on the ground plane and
    /// inside half of m_attackAngle from the attacker's forward. The game sweeps colliders, so it
    /// can also hit trees, rocks and other IDestructible objects, and walls block the swing.
    /// </summary>
    void DoMeleeAttack()
    {
        Vector3 origin = GetAttackOrigin().position, forward = m_character.transform.forward;
        bool hitAny = false;
        foreach (var c in Character.GetAllCharacters().ToArray())
        {
            if (c == m_character || c.IsDead()) continue;
            Vector3 to = c.transform.position - origin; to.y = 0f;
            if (to.magnitude > m_attackRange + 0.5f || Vector3.Angle(forward, to) > m_attackAngle / 2f) continue;
            var hit = MakeHit(c);
            hit.m_dir = to.normalized;
            c.Damage(hit);
            m_hitEffect.Create(hit.m_point, Quaternion.identity);
            m_weapon.m_shared.m_hitEffect.Create(hit.m_point, Quaternion.identity);
            hitAny = true;
        }
        if (hitAny) m_character.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
    }
    public void FireProjectileBurst()
    {
        var prefab = m_ammoItem?.m_shared.m_attack.m_attackProjectile ?? m_attackProjectile;
        // A thrown weapon leaves the hand and the inventory; its projectile carries it.
        if (m_consumeItem) { m_character.UnequipItem(m_weapon); m_character.GetInventory().RemoveItem(m_weapon); }
        Vector3 origin = GetAttackOrigin().position + Vector3.up * 1.5f;
        Vector3 aim = m_character is Player p ? p.GetLookDir() : m_character.transform.forward;
        // Every projectile flies exactly along the aim, and a single volley is fired.
        // m_projectileAccuracy and m_projectileBursts are not read here, unlike the game's Attack,
        // which spreads shots by accuracy and can fire several bursts.
        for (int i = 0; i < m_projectiles; i++)
        {
            var go = prefab != null ? UnityEngine.Object.Instantiate(prefab, origin, Quaternion.LookRotation(aim)) : new GameObject("projectile");
            go.transform.position = origin;
            var proj = go.GetComponent<IProjectile>() ?? go.AddComponent<Projectile>();
            var hit = MakeHit(null);
            if (m_ammoItem != null) { var ammoDamage = m_ammoItem.GetDamage(); hit.m_damage.m_pierce += ammoDamage.m_pierce; hit.m_damage.m_damage += ammoDamage.m_damage; }
            proj.Setup(m_character, aim.normalized * m_projectileVel, -1f, hit, m_weapon, m_ammoItem);
            m_weapon.m_lastProjectile = go;
        }
        if (m_requiresReload) (m_character as Player)?.ResetLoadedWeapon();
    }
}

public class Projectile : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_attackForce;
    public float m_backstabBonus = 1f;
    public float m_aoe;
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_rayRadius = 0.3f;
    public bool m_dodgeable = true;
    public bool m_blockable = true;
    public bool m_spawnOnTtl;
    public bool m_respawnItemOnHit;
    public GameObject m_spawnOnHit;
    public ItemDrop.ItemData m_spawnItem;
    public EffectList m_hitEffects = new EffectList();
    protected Vector3 m_vel;
    protected Character m_owner;
    protected ItemDrop.ItemData m_weapon;
    protected ItemDrop.ItemData m_ammo;
    protected HitData m_originalHitData;
    protected Skills.SkillType m_skill;
    protected float m_raiseSkillAmount;
    protected int m_statusEffectHash;
    protected bool m_didHit;
    float m_time;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_vel = velocity; m_weapon = item; m_ammo = ammo; m_originalHitData = hitData?.Clone();
        if (hitData != null) { m_damage = hitData.m_damage; m_attackForce = hitData.m_pushForce; m_backstabBonus = hitData.m_backstabBonus; m_skill = hitData.m_skill; m_raiseSkillAmount = hitData.m_skillRaiseAmount; }
        if (item != null && m_respawnItemOnHit) m_spawnItem = item.Clone();
        transform.forward = velocity.normalized;
    }
    public Vector3 GetVelocity() => m_vel;
    void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.deltaTime;
        m_time += dt;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 next = transform.position + m_vel * dt;
        foreach (var col in Physics.OverlapSphere(next, m_rayRadius + m_vel.magnitude * dt * 0.5f))
        {
            var go = FindHitObject(col);
            if (go == null || (m_owner != null && go == m_owner.gameObject)) continue;
            var ch = go.GetComponent<Character>();
            if (ch != null && ch.IsDead()) continue;
            transform.position = next;
            OnHit(col, col.transform.position, false, -m_vel.normalized);
            return;
        }
        transform.position = next;
        if (m_time > m_ttl)
        {
            if (m_spawnOnTtl && m_spawnOnHit != null) Instantiate(m_spawnOnHit, transform.position, transform.rotation);
            Destroy(gameObject);
        }
    }
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null) return null;
        var view = collider.GetComponentInParent<ZNetView>();
        return view != null ? view.gameObject : collider.gameObject;
    }
    HitData MakeHit(Vector3 point)
    {
        var hit = new HitData { m_damage = m_damage, m_pushForce = m_attackForce, m_backstabBonus = m_backstabBonus, m_dir = m_vel.normalized, m_point = point,
            m_skill = m_skill, m_skillRaiseAmount = m_raiseSkillAmount, m_dodgeable = m_dodgeable, m_blockable = m_blockable };
        hit.SetAttacker(m_owner);
        return hit;
    }
    void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        var go = FindHitObject(collider);
        var target = go != null ? go.GetComponent<IDestructible>() : null;
        if (target != null && m_aoe <= 0f) { target.Damage(MakeHit(hitPoint)); if (target is Character && m_owner != null) m_owner.RaiseSkill(m_skill, m_raiseSkillAmount); }
        if (m_aoe > 0f)
            foreach (var c in Character.GetAllCharacters().ToArray())
                if (c != m_owner && !c.IsDead() && Vector3.Distance(c.transform.position, hitPoint) <= m_aoe) c.Damage(MakeHit(c.GetCenterPoint()));
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        if (m_spawnOnHit != null) Instantiate(m_spawnOnHit, hitPoint, transform.rotation);
        if (m_respawnItemOnHit && m_spawnItem != null) ItemDrop.DropItem(m_spawnItem, 1, hitPoint, transform.rotation);
        Destroy(gameObject);
    }
}

public class CharacterAnimEvent : MonoBehaviour
{
    protected Character m_character;
    protected Animator m_animator;
    protected bool m_chain;
    void Awake() => m_animator = GetComponent<Animator>();
    void Start() => m_character = GetComponentInParent<Character>();
    float m_hitAt = -1f;
    void FixedUpdate()
    {
        CustomFixedUpdate(Time.deltaTime);
        if (m_hitAt >= 0f && Time.time >= m_hitAt) { m_hitAt = -1f; Hit(); }
    }
    /// <summary>A motion played outside an attack (a staff's cast pose) reaches its hit event after 0.3 s; attacks time their own.</summary>
    internal void OnTriggerPlayed()
    {
        if (!(m_character is Humanoid h && h.InAttack())) m_hitAt = Time.time + 0.3f;
    }
    void CustomFixedUpdate(float dt) { if (m_animator != null) m_animator.speed = 1f; }
    void Speed(float speedScale) { if (m_animator != null) m_animator.speed = speedScale; }
    internal void OnAttackTrigger() => (m_character as Humanoid)?.OnAttackTrigger();
    void Hit() => OnAttackTrigger();
    void Chain() => m_chain = true;
}

public class ZSyncAnimation : MonoBehaviour
{
    protected Animator m_animator;
    public readonly List<string> m_triggers = new List<string>();
    void Awake() => m_animator = GetComponentInChildren<Animator>();
    public static int GetHash(string name) => Animator.StringToHash(name);
    public void SetTrigger(string name)
    {
        m_triggers.Add(name);
        m_animator?.SetTrigger(name);
        GetComponentInChildren<CharacterAnimEvent>()?.OnTriggerPlayed();
    }
    public void SetSpeed(float speed) { if (m_animator != null) m_animator.speed = speed; }
    public void SetBool(string name, bool value) => m_animator?.SetBool(name, value);
    public void SetFloat(string name, float value) => m_animator?.SetFloat(name, value);
}

/// <summary>Creature brain: finds the nearest enemy it can sense and keeps it as target.</summary>
public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    public bool m_aggravatable;
    protected Character m_character;
    protected Character m_targetCreature;
    protected bool m_alerted;
    protected virtual void Awake() => m_character = GetComponent<Character>();
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a.IsPlayer() && b.IsPlayer()) return ((Player)a).IsPVPEnabled() && ((Player)b).IsPVPEnabled();
        if (a.IsTamed() || b.IsTamed()) return a.IsTamed() != b.IsTamed() && !(a.IsPlayer() || b.IsPlayer());
        return a.m_faction != b.m_faction;
    }
    public bool IsAggravatable() => m_aggravatable;
    public bool IsAlerted() => m_alerted;
    public virtual void SetAlerted(bool alert) => m_alerted = alert;
    public Character GetTargetCreature() => m_targetCreature;
    public virtual void SetTargetCreature(Character target) { m_targetCreature = target; m_alerted = target != null; }
    public bool CanSenseTarget(Character target) => target != null && !target.IsDead() && Vector3.Distance(transform.position, target.transform.position) <= m_viewRange;
    protected Character FindEnemy() => Character.GetAllCharacters().Where(c => IsEnemy(m_character, c) && CanSenseTarget(c))
        .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
    internal virtual void OnDamaged(float damage, Character attacker) { if (attacker != null && m_targetCreature == null) SetTargetCreature(attacker); }
    protected virtual void Update()
    {
        if (m_character == null || m_character.IsDead()) return;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !CanSenseTarget(m_targetCreature))) m_targetCreature = null;
        if (m_targetCreature == null) { var enemy = FindEnemy(); if (enemy != null) SetTargetCreature(enemy); }
    }
}

public class MonsterAI : BaseAI
{
    protected GameObject m_follow;
    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
}

public class Tameable : MonoBehaviour
{
    protected Character m_character;
    protected ZNetView m_nview;
    void Awake() { m_character = GetComponent<Character>(); m_nview = GetComponent<ZNetView>(); }
    /// <summary>A player commands the creature to follow them (or to stay, when it already follows).</summary>
    void RPC_Command(long sender, ZDOID characterID, bool message)
    {
        var player = Character.GetAllCharacters().OfType<Player>().FirstOrDefault(p => p.GetZDOID() == characterID);
        var ai = GetComponent<MonsterAI>();
        if (player == null || ai == null) return;
        bool follow = ai.GetFollowTarget() != player.gameObject;
        ai.SetFollowTarget(follow ? player.gameObject : null);
        m_nview.GetZDO().Set(ZDOVars.s_follow, follow ? player.GetPlayerName() : "");
        if (follow) UnsummonMaxInstances(m_nview.GetZDO().GetInt(ZDOVars.s_maxInstances, 0));
    }
    /// <summary>Removes the oldest followers of the same kind beyond maxInstances.</summary>
    void UnsummonMaxInstances(int maxInstances)
    {
        if (maxInstances <= 0) return;
        string master = m_nview.GetZDO().GetString(ZDOVars.s_follow, "");
        var same = Character.GetAllCharacters().Where(c => c.m_name == m_character.m_name && c.GetComponent<ZNetView>()?.GetZDO()?.GetString(ZDOVars.s_follow, "") == master).ToList();
        foreach (var extra in same.Take(Mathf.Max(0, same.Count - maxInstances))) Destroy(extra.gameObject);
    }
    internal void Command(Player player) => RPC_Command(0L, player.GetZDOID(), true);
}

/// <summary>Spawns creatures around its owner when a staff's attack fires it.</summary>
public class SpawnAbility : MonoBehaviour, IProjectile
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public int m_minToSpawn = 1;
    public int m_maxToSpawn = 1;
    /// <summary>
    /// m_maxSpawned and m_setMaxInstancesFromWeaponLevel are not read in this stub. Each spawned
    /// creature is only made tame and put in the players' faction, and no maxInstances value is
    /// written to its ZDO, so Tameable's limit never applies to it.
    /// </summary>
    public int m_maxSpawned = 3;
    public bool m_setMaxInstancesFromWeaponLevel;
    protected Character m_owner;
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        StartCoroutine(Spawn(owner, velocity));
    }
    /// <summary>The creatures come out over the next frames, after the cast has been set up.</summary>
    System.Collections.IEnumerator Spawn(Character owner, Vector3 velocity)
    {
        yield return null;
        int count = UnityEngine.Random.Range(m_minToSpawn, m_maxToSpawn + 1);
        for (int i = 0; i < count && m_spawnPrefab.Length > 0; i++)
        {
            var go = Instantiate(m_spawnPrefab[i % m_spawnPrefab.Length], owner.transform.position + owner.transform.forward * 2f, Quaternion.identity);
            var creature = go.GetComponent<Character>();
            if (creature == null) continue;
            SetupAoe(creature, velocity, null);
        }
        Destroy(gameObject);
    }
    void SetupAoe(Character owner, Vector3 velocity, GameObject aoe) { owner.m_tamed = true; owner.m_faction = Character.Faction.Players; }
}

/// <summary>Area damage placed in the world; damages the characters inside once.</summary>
public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;
    void Start()
    {
        // Hits every character in the radius once, in Start, with no check of owner, faction or
        // friendliness, including the character that placed it. The game's Aoe can hit again at
        // intervals, and it chooses its targets by such rules.
        foreach (var c in Character.GetAllCharacters().ToArray())
            if (Vector3.Distance(c.transform.position, transform.position) <= m_radius) c.Damage(new HitData { m_damage = m_damage, m_point = c.GetCenterPoint() });
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    void Start() => Invoke(nameof(DestroyNow), m_timeout);
    public void DestroyNow() => Destroy(gameObject);
}

public class MeleeWeaponTrail : MonoBehaviour { protected Material _material; }
public class CharacterDrop : MonoBehaviour { }
public class Ragdoll : MonoBehaviour { }
public class Piece : MonoBehaviour { public string m_name = ""; }
public class ZSFX : MonoBehaviour { }
/// <summary>
/// Always gives -10000, whatever the point and liquid type, so no spot counts as being under water
/// or tar here. The game's method gives the height of the liquid at the point.
/// </summary>
public static class Floating { public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) => -10000f; }
