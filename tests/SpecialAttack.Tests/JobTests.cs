using System.Linq;
using SpecialAttackExample;
using SpecialAttackPlugin;
using UnityEngine;
using Xunit;

namespace SpecialAttack.Tests
{
    public class JobTests
    {
        private static Character Target(Humanoid c) => c.GetComponent<MonsterAI>().GetTargetCreature();

        [Fact]
        public void SmokeVanish_drops_the_monsters_target_for_the_duration()
        {
            var w = World.Load().Build(World.Weapon("KnifeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Knives),
                Skills.SkillType.Knives, 30f, creatures: 2, distance: 5f);
            w.Run(1f);
            Assert.All(w.Creatures, c => Assert.Same(w.Player, Target(c)));
            w.PressSpecialKey();
            w.Run(Plugin.SvDuration.Value - 1f);
            Assert.All(w.Creatures, c => Assert.Null(Target(c)));
            Assert.True(SmokeVanishCooldown.CollectEntry(w.Player, out var e) && e.Duration == 120f);
            w.Run(2f);
            Assert.All(w.Creatures, c => Assert.Same(w.Player, Target(c)));
        }

        [Fact]
        public void SmokeVanish_ends_when_the_player_is_hit_after_the_grace()
        {
            var w = World.Load().Build(World.Weapon("KnifeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Knives),
                Skills.SkillType.Knives, 30f, creatures: 1, distance: 5f);
            w.Run(1f);
            w.PressSpecialKey();
            var hit = new HitData(5f);
            hit.SetAttacker(w.Creatures[0]);
            w.Player.Damage(hit);
            w.Run(0.1f);
            Assert.Null(Target(w.Creatures[0]));
            w.Run(1f);
            w.Player.Damage(hit);
            w.Run(0.1f);
            Assert.Same(w.Player, Target(w.Creatures[0]));
        }
    
        [Fact]
        public void HuntersVolley_fires_the_band_count_and_spends_the_arrows()
        {
            var w = Jobs.HuntersVolley(10);
            Assert.Equal(6, w.Player.GetInventory().CountItems("$item_arrowwood"));
            Assert.All(w.Creatures, c => Assert.True(c.GetHealth() < 100f));
            Assert.True(HuntersVolleyCooldown.CollectEntry(w.Player, out var e) && e.Duration == 45f);
        }

        [Fact]
        public void HuntersVolley_with_too_few_arrows_shoots_once_and_keeps_the_cooldown()
        {
            var w = Jobs.HuntersVolley(1);
            Assert.Equal(0, w.Player.GetInventory().CountItems("$item_arrowwood"));
            Assert.False(HuntersVolleyCooldown.CollectEntry(w.Player, out _));
        }
    }
}
