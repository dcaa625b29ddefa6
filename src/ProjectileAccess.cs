using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SpecialAttackPlugin
{
    /// <summary>
    /// Reads a projectile's private setup state (owner, weapon, ammo, the hit it was set up with)
    /// and calls its Setup again for copies. Velocity and gravity go through ThrowProjectileAccess.
    /// Missing members read as null.
    /// </summary>
    internal static class ProjectileAccess
    {
        private static readonly FieldInfo OwnerField = AccessTools.Field(typeof(Projectile), "m_owner");
        private static readonly FieldInfo WeaponField = AccessTools.Field(typeof(Projectile), "m_weapon");
        private static readonly FieldInfo AmmoField = AccessTools.Field(typeof(Projectile), "m_ammo");
        private static readonly FieldInfo OriginalHitDataField = AccessTools.Field(typeof(Projectile), "m_originalHitData");

        internal static Character GetOwner(Projectile p) => OwnerField?.GetValue(p) as Character;
        internal static ItemDrop.ItemData GetWeapon(Projectile p) => WeaponField?.GetValue(p) as ItemDrop.ItemData;
        internal static ItemDrop.ItemData GetAmmo(Projectile p) => AmmoField?.GetValue(p) as ItemDrop.ItemData;
        internal static HitData GetOriginalHitData(Projectile p) => OriginalHitDataField?.GetValue(p) as HitData;
        internal static Vector3 GetVelocity(Projectile p) => ThrowProjectileAccess.GetVelocity(p);
        internal static float GetGravity(Projectile p) => ThrowProjectileAccess.GetGravity(p);
        internal static void SetGravity(Projectile p, float gravity) => ThrowProjectileAccess.SetGravity(p, gravity);

        internal static void CallSetup(Projectile p, Character owner, Vector3 velocity, float hitNoise, HitData hitData,
            ItemDrop.ItemData item, ItemDrop.ItemData ammo) => p.Setup(owner, velocity, hitNoise, hitData, item, ammo);
    }
}
