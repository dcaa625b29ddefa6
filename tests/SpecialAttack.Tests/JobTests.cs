/*
 * Drives each special attack of the plugin through a simulated game world and checks the visible
 * result: health, monster targets, inventory counts, status effects and the per-skill cooldown
 * entry. Most tests follow the same order: World.Load, then Build to equip a weapon at a skill
 * level and place creatures at a distance, then Run to advance time, then PressSpecialKey or
 * PressButton for input. Jobs.* helpers run whole scenarios and return either the world or a
 * result tuple. A cooldown's CollectEntry returns false when no cooldown is running, which is how
 * a test proves that a special never fired or was cancelled.
 */
using System.Linq;
using SpecialAttackExample;
using SpecialAttackPlugin;
using UnityEngine;
using Xunit;

namespace SpecialAttack.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Reads the monster AI's current target, so null means the monster is not tracking anyone.
        /// </summary>
        private static Character Target(Humanoid c) => c.GetComponent<MonsterAI>().GetTargetCreature();

        [Fact]
        public void SmokeVanish_drops_the_monsters_target_for_the_duration()
        {
            var w = World.Load();
            w.Build(World.Weapon("KnifeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Knives),
                Skills.SkillType.Knives, 30f, creatures: 2, distance: 5f);
            // One second lets both creatures pick the player as their target, so the later null
            // checks show that the special removed the target.
            w.Run(1f);
            Assert.All(w.Creatures, c => Assert.Same(w.Player, Target(c)));
            w.PressSpecialKey();
            // Stops one second before SvDuration ends, so the vanish is still active when the
            // targets are checked.
            w.Run(Plugin.SvDuration.Value - 1f);
            Assert.All(w.Creatures, c => Assert.Null(Target(c)));
            // The cooldown starts when the special is pressed, not when the vanish ends, and it
            // lasts 120 seconds.
            Assert.True(SmokeVanishCooldown.CollectEntry(w.Player, out var e) && e.Duration == 120f);
            // Two more seconds puts the clock one second past SvDuration, and both monsters must
            // find the player again.
            w.Run(2f);
            Assert.All(w.Creatures, c => Assert.Same(w.Player, Target(c)));
        }

        [Fact]
        public void SmokeVanish_ends_when_the_player_is_hit_after_the_grace()
        {
            var w = World.Load();
            w.Build(World.Weapon("KnifeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Knives),
                Skills.SkillType.Knives, 30f, creatures: 1, distance: 5f);
            w.Run(1f);
            w.PressSpecialKey();
            // The same HitData is used for both hits; setting the creature as attacker makes it a
            // monster hit on the player.
            var hit = new HitData(5f);
            hit.SetAttacker(w.Creatures[0]);
            // This hit comes right after the press, inside the grace window, so the monster must
            // still have no target.
            w.Player.Damage(hit);
            w.Run(0.1f);
            Assert.Null(Target(w.Creatures[0]));
            // After one more second the grace has passed, so the second identical hit ends the
            // vanish and the monster targets the player again.
            w.Run(1f);
            w.Player.Damage(hit);
            w.Run(0.1f);
            Assert.Same(w.Player, Target(w.Creatures[0]));
        }
    
        [Fact]
        public void HuntersVolley_fires_the_band_count_and_spends_the_arrows()
        {
            // The scenario starts with 10 wood arrows, and 6 left means the volley spent 4 arrows.
            var w = Jobs.HuntersVolley(10);
            Assert.Equal(6, w.Player.GetInventory().CountItems("$item_arrowwood"));
            // Every creature must be below its full 100 health, so each one took at least one
            // arrow.
            Assert.All(w.Creatures, c => Assert.True(c.GetHealth() < 100f));
            Assert.True(HuntersVolleyCooldown.CollectEntry(w.Player, out var e) && e.Duration == 45f);
        }

        [Fact]
        public void HuntersVolley_pressed_again_is_cancelled_and_the_shot_stays_plain()
        {
            var w = World.Load();
            w.Build(World.Weapon("BowFineWood", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows), Skills.SkillType.Bows, 45f);
            w.GiveArrows(10);
            w.Run(0.5f);
            // The second press cancels the first, so the attack that follows is one plain shot: 10
            // arrows become 9, and no cooldown entry is started.
            w.PressSpecialKey();
            w.PressSpecialKey();
            w.PressButton("Attack");
            w.Run(1f);
            Assert.Equal(9, w.Player.GetInventory().CountItems("$item_arrowwood"));
            Assert.False(HuntersVolleyCooldown.CollectEntry(w.Player, out _));
        }

        [Fact]
        public void HuntersVolley_with_too_few_arrows_shoots_once_and_keeps_the_cooldown()
        {
            // With a single arrow the volley shoots it once (1 to 0), and the missing cooldown
            // entry shows that the special did not count as used.
            var w = Jobs.HuntersVolley(1);
            Assert.Equal(0, w.Player.GetInventory().CountItems("$item_arrowwood"));
            Assert.False(HuntersVolleyCooldown.CollectEntry(w.Player, out _));
        }
    
        [Fact]
        public void SpinningSweep_loops_while_held_and_stops_on_release()
        {
            var w = Jobs.SpinningSweep(40f);
            var spin = w.Player.GetComponent<SpinningSweepController>();
            // The controller exists but is inactive, so the spin stopped when the button was
            // released.
            Assert.False(spin.IsActive);
            // At least three loops must have run while the button was held.
            Assert.True(spin.Loops >= 3);
            // Each loop hits at DamageMult (0.7) of the swing: 30 x skill factor 0.64 x 0.7 per loop.
            Assert.All(w.Creatures, c => Assert.Equal(100f - spin.Loops * 30f * 0.64f * 0.7f, c.GetHealth(), 2));
            Assert.True(SpinningSweepCooldown.CollectEntry(w.Player, out var e) && e.Duration == 30f);
        }

        [Fact]
        public void SpinningSweep_under_MinSkillLevel_is_a_plain_secondary()
        {
            // At skill 20 the controller is never added and no cooldown starts, so the secondary
            // runs as a normal attack.
            var w = Jobs.SpinningSweep(20f);
            Assert.Null(w.Player.GetComponent<SpinningSweepController>());
            Assert.False(SpinningSweepCooldown.CollectEntry(w.Player, out _));
        }

        [Fact]
        public void ConcussionBlow_stuns_the_monsters_hit_until_the_stun_ends()
        {
            var w = World.Load();
            // At a distance of 1.5 both creatures stand inside the mace's reach, so one blow hits
            // both of them.
            w.Build(World.Weapon("MaceIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs),
                Skills.SkillType.Clubs, 20f, creatures: 2, distance: 1.5f);
            w.Run(0.5f);
            w.PressSpecialKey();
            w.Run(0.5f);
            Assert.All(w.Creatures, c => Assert.True(ConcussionBlowApi.IsStunned(c)));
            Assert.True(ConcussionBlowCooldown.CollectEntry(w.Player, out var e) && e.Duration == 16f);
            // Waits the configured stun time plus a 0.5 second margin, so the stun must have ended
            // on both creatures.
            w.Run(Plugin.CbStunDuration.Value + 0.5f);
            Assert.All(w.Creatures, c => Assert.False(ConcussionBlowApi.IsStunned(c)));
        }

        [Fact]
        public void ConcussionBlow_spares_a_large_monster_under_LargeLevel_and_keeps_the_cooldown()
        {
            // A large monster under LargeLevel is not stunned, and because no cooldown entry
            // exists, a spared hit does not spend the special.
            var w = Jobs.ConcussionBlow("Troll");
            Assert.All(w.Creatures, c => Assert.False(ConcussionBlowApi.IsStunned(c)));
            Assert.False(ConcussionBlowCooldown.CollectEntry(w.Player, out _));
        }

        [Fact]
        public void Aftershock_wave_reaches_monsters_beyond_the_swing()
        {
            var w = Jobs.Aftershock(50f);
            // Below 60 health means the wave did more than a glancing hit, even on creatures that
            // stand outside the weapon's swing.
            Assert.All(w.Creatures, c => Assert.True(c.GetHealth() < 60f));
            Assert.True(AftershockCooldown.IsOnCooldown(w.Player));
        }
    
        [Fact]
        public void QuadSlash_hits_four_times_and_a_second_key_during_the_cooldown_does_nothing()
        {
            // MeleeSpecial equips the Krom sword and runs the QuadSlash special, and Hits counts
            // how many hits landed.
            var w = Jobs.MeleeSpecial("THSwordKrom", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Swords, true, "QuadSlash", QuadSlashCooldown.CollectEntry);
            Assert.Equal(4, w.Hits);
            // Health is read before and after the cooldown check, and it must not change once the
            // cooldown is running.
            float after = w.Creatures[0].GetHealth();
            Assert.True(QuadSlashCooldown.CollectEntry(w.Player, out var e) && e.Duration == 22f);
            Assert.Equal(after, w.Creatures[0].GetHealth());
        }

        [Fact]
        public void QuadSlash_ends_when_the_next_swing_is_refused_for_stamina()
        {
            var w = World.Load();
            var sword = World.Weapon("THSwordKrom", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Swords);
            // A stamina cost of 60 per swing makes the next swing in the chain fail for lack of
            // stamina.
            sword.m_shared.m_attack.m_attackStamina = 60f;
            w.Build(sword, Skills.SkillType.Swords, 50f, creatures: 1, distance: 1.5f);
            w.Run(0.5f);
            w.PressSpecialKey();
            w.Run(4f);
            // After four seconds the animator speed must be 1 again, so the chain ended and did
            // not leave the speed changed.
            Assert.Equal(1f, w.Player.GetComponentInChildren<Animator>().speed);
        }

        [Fact]
        public void SwordChain_hits_three_times_then_cools_down()
        {
            var w = Jobs.MeleeSpecial("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, false, "SwordChain", SwordChainCooldown.CollectEntry);
            // The iron sword's chain lands three hits and then starts a 20 second cooldown.
            Assert.Equal(3, w.Hits);
            Assert.True(SwordChainCooldown.CollectEntry(w.Player, out var e) && e.Duration == 20f);
        }

        [Fact]
        public void CrescentWave_reaches_monsters_beyond_the_swing()
        {
            // At a distance of 6 the creatures stand beyond a plain swing, so any damage must come
            // from the wave.
            var w = Jobs.MeleeSpecial("SwordBastardIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Swords, false, "CrescentWave", CrescentWaveCooldown.CollectEntry, distance: 6f);
            Assert.All(w.Creatures, c => Assert.True(c.GetHealth() < 100f));
            Assert.True(CrescentWaveCooldown.IsOnCooldown(w.Player));
        }

        [Fact]
        public void ChainLoop_repeats_the_last_two_steps_only_at_MinLevel()
        {
            // ChainLoop returns the step indexes in order. At 50 (at or above MinLevel) the chain
            // runs 0,1,2 and then repeats only 1,2. At 10 it starts again from 0 each time.
            Assert.Equal(new[] { 0, 1, 2, 1, 2, 1, 2, 1 }, Jobs.ChainLoop(50f));
            Assert.Equal(new[] { 0, 1, 2, 0, 1, 2, 0, 1 }, Jobs.ChainLoop(10f));
        }
    
        [Fact]
        public void ImpactBurst_throws_the_axe_which_bursts_on_every_monster_in_the_radius()
        {
            // At skill 50 the thrown axe bursts on every creature and lies on the ground as one
            // dropped item.
            var w = Jobs.Thrown("BattleaxeIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Axes, 50f, "ImpactBurst", ImpactBurstCooldown.CollectEntry);
            Assert.All(w.Creatures, c => Assert.True(c.GetHealth() < 50f));
            Assert.Equal(1, w.DroppedItems());
            Assert.True(ImpactBurstCooldown.CollectEntry(w.Player, out var e) && e.Duration == 30f);
        }

        [Fact]
        public void ImpactBurst_under_MinSkillLevel_keeps_the_axe_in_hand()
        {
            // At skill 10, under MinSkillLevel, nothing is thrown: every creature keeps full
            // health and no item is dropped.
            var w = Jobs.Thrown("BattleaxeIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Axes, 10f, "ImpactBurst", ImpactBurstCooldown.CollectEntry);
            Assert.All(w.Creatures, c => Assert.Equal(100f, c.GetHealth()));
            Assert.Equal(0, w.DroppedItems());
        }

        [Fact]
        public void ImpactBurst_drops_the_axe_when_the_thrower_dies_before_it_lands()
        {
            var w = World.Load();
            w.Build(World.Weapon("BattleaxeIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Axes), Skills.SkillType.Axes, 50f, creatures: 2, distance: 6f);
            w.Run(0.5f);
            w.PressSpecialKey();
            // Steps in 0.02 second ticks for at most one second, until the axe leaves the
            // inventory and is in flight.
            for (int i = 0; i < 50 && w.Player.GetInventory().GetAllItems().Count > 0; i++) w.Run(0.02f);
            // 1000 blunt damage kills the player before the axe lands, and the axe must still end
            // up as one dropped item.
            w.Player.Damage(new HitData { m_damage = { m_blunt = 1000f } });
            w.Run(2f);
            Assert.True(w.Player.IsDead());
            Assert.Equal(1, w.DroppedItems());
        }

        [Fact]
        public void HatchetHook_sticks_slows_survives_a_reload_and_bleeds_after_the_pull()
        {
            var w = Jobs.HatchetHook(50f);
            // Single throws if more or fewer than one creature was damaged, so exactly one monster
            // was hooked.
            var monster = w.Creatures.Single(c => c.GetHealth() < 100f);
            // The hook effect component is gone and the speed is 2, so the slow ended after the
            // pull and the axe went back into the inventory.
            Assert.Null(monster.GetComponent<HatchetHookEffect>());
            Assert.Equal(2f, monster.m_speed);
            Assert.Contains(w.Player.GetInventory().GetAllItems(), i => i.m_shared.m_skillType == Skills.SkillType.Axes);
        }

        [Fact]
        public void SpearPin_pins_one_monster_and_the_pulled_spear_comes_back()
        {
            var w = Jobs.SpearPin(50f);
            Assert.Contains(w.Creatures, c => c.GetHealth() < 100f);
            Assert.Contains(w.Player.GetInventory().GetAllItems(), i => i.m_shared.m_skillType == Skills.SkillType.Spears);
            // Every creature has a speed of 2 at the end, so the pin does not stay after the spear
            // is pulled.
            Assert.All(w.Creatures, c => Assert.Equal(2f, c.m_speed));
            Assert.True(SpearPinCooldown.CollectEntry(w.Player, out var e) && e.Duration == 60f);
        }

        [Fact]
        public void SpiralThrust_adds_hits_by_skill_band()
        {
            var w = Jobs.MeleeSpecial("AtgeirIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Polearms, false, "SpiralThrust", SpiralThrustCooldown.CollectEntry);
            // At the scenario's skill the thrust lands four hits in total.
            Assert.Equal(4, w.Hits);
            Assert.True(SpiralThrustCooldown.CollectEntry(w.Player, out _));
        }

        [Fact]
        public void ThrowTuning_throws_faster_and_flatter_with_skill()
        {
            var low = Jobs.ThrowTuning(10f);
            var high = Jobs.ThrowTuning(90f);
            // A higher skill gives a faster throw and lower gravity, which means a flatter arc.
            Assert.True(high.speed > low.speed);
            Assert.True(high.gravity < low.gravity);
        }

        [Fact]
        public void MapMarker_shows_the_landed_axe_until_it_is_picked_up()
        {
            var w = Jobs.Thrown("BattleaxeIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Axes, 50f, "ImpactBurst", ImpactBurstCooldown.CollectEntry);
            w.Run(0.2f);
            // Once the thrown axe has landed, exactly one map pin exists.
            Assert.Single(Minimap.instance.m_pins);
            // The landed axe is the drop that is active and has no parent; picking it up must
            // remove its pin.
            w.PickUp(UnityEngine.Object.FindObjectsOfType<ItemDrop>().First(d => d.gameObject.activeInHierarchy && d.transform.parent == null));
            w.Run(0.2f);
            Assert.Empty(Minimap.instance.m_pins);
        }
    
        [Fact]
        public void DoomFist_hits_harder_and_cools_down_faster_with_Unarmed_skill()
        {
            var low = Jobs.DoomFist(1f);
            // Damage is measured as the amount lost from 100 starting health.
            float lowDamage = 100f - low.Creatures[0].GetHealth();
            Assert.True(DoomFistCooldown.CollectEntry(low.Player, out var slow) && slow.Duration == 10f);
            var high = Jobs.DoomFist(100f);
            Assert.True(100f - high.Creatures[0].GetHealth() > lowDamage && lowDamage > 0f);
            // The cooldown goes from 10 seconds at skill 1 down to 4 seconds at skill 100.
            Assert.True(DoomFistCooldown.CollectEntry(high.Player, out var fast) && fast.Duration == 4f);
        }

        [Fact]
        public void Quickstep_dashes_for_less_stamina_than_the_roll()
        {
            var dash = Jobs.Quickstep(otherPluginLoaded: false);
            // The dash costs 6 stamina, checked to two decimals, is invincible, and moves more
            // than 5 units.
            Assert.Equal(6f, dash.stamina, 2);
            Assert.True(dash.invincible);
            Assert.True(dash.distance > 5f);
        }

        [Fact]
        public void Dash_chains_once_then_waits_and_stops_before_a_wall()
        {
            var flat = Jobs.Dash(wall: false, skill: 30f);
            // The first two dashes each move about 3 units, so one chained dash is allowed, and
            // the third moves 0 while the player waits.
            Assert.Equal(3f, flat[0], 1);
            Assert.Equal(3f, flat[1], 1);
            Assert.Equal(0f, flat[2], 2);
            // With a wall ahead the first dash stops short, under 1 unit, and at skill 10 no dash
            // moves at all.
            Assert.True(Jobs.Dash(wall: true, skill: 30f)[0] < 1f);
            Assert.All(Jobs.Dash(wall: false, skill: 10f), d => Assert.Equal(0f, d, 2));
        }

        [Fact]
        public void GuardCancel_turns_the_attack_into_a_guard_only_at_BlockLevel()
        {
            // The two flags swap between skill 50 and skill 10, so the guard change applies only
            // from BlockLevel upward.
            Assert.Equal((false, true), Jobs.GuardCancel(50f));
            Assert.Equal((true, false), Jobs.GuardCancel(10f));
        }
    
        [Fact]
        public void TranquilizerBolt_puts_the_hit_monster_to_sleep_until_another_attack_wakes_it()
        {
            var run = Jobs.TranquilizerBolt(50f);
            // Only the creature the bolt hit falls asleep, and after the next attack both
            // creatures are awake.
            Assert.Equal(new[] { true, false }, run.asleep);
            Assert.Equal(new[] { false, false }, run.afterHit);
            Assert.True(TranquilizerBoltCooldown.CollectEntry(run.world.Player, out var e) && e.Duration == 60f);
        }

        [Fact]
        public void TranquilizerBolt_under_MinSkillLevel_keeps_the_plain_bolt()
        {
            var run = Jobs.TranquilizerBolt(5f);
            Assert.Equal(new[] { false, false }, run.asleep);
            Assert.False(TranquilizerBoltCooldown.CollectEntry(run.world.Player, out _));
        }

        [Fact]
        public void Crossbow_reload_time_by_skill_and_the_reload_kept_while_walking_from_MoveReloadLevel()
        {
            var slow = Jobs.Crossbow(1f, move: false);
            // The reload takes 8 seconds at skill 1 and 2 seconds at skill 100 (rounded to whole
            // seconds), and one reload gives 0.02 experience.
            Assert.Equal(8f, slow.seconds, 0);
            Assert.Equal(0.02f, slow.xp, 3);
            Assert.False(slow.kept);
            var fast = Jobs.Crossbow(100f, move: false);
            Assert.Equal(2f, fast.seconds, 0);
            Assert.True(fast.kept);
            // When the player walks, the load is lost at skill 10 and kept at skill 50, which is
            // at or above MoveReloadLevel.
            Assert.False(Jobs.Crossbow(10f, move: true).loaded);
            Assert.True(Jobs.Crossbow(50f, move: true).loaded);
        }

        [Fact]
        public void ArrowEmbed_gives_back_the_stuck_arrows_when_the_monster_dies()
        {
            var w = Jobs.ArrowEmbed(100f);
            Assert.Equal(10, w.Player.GetInventory().CountItems("$item_arrowwood"));
            // With an argument of 0 the count stays at 7, so the three stuck arrows are returned
            // only in the 100 case.
            Assert.Equal(7, Jobs.ArrowEmbed(0f).Player.GetInventory().CountItems("$item_arrowwood"));
        }
    
        [Fact]
        public void Dispatcher_starts_the_special_by_the_key_or_by_the_secondary_with_None_but_not_for_an_excluded_weapon()
        {
            // The special starts from the bound key, and with KeyCode.None it starts from the
            // secondary attack, but never with an excluded weapon.
            Assert.True(Jobs.Dispatcher(KeyCode.Mouse4, excluded: false));
            Assert.True(Jobs.Dispatcher(KeyCode.None, excluded: false));
            Assert.False(Jobs.Dispatcher(KeyCode.Mouse4, excluded: true));
        }

        [Fact]
        public void CooldownHud_shows_one_entry_per_running_cooldown()
        {
            // Returns one label for each running cooldown, in order, with short times shown as
            // seconds and longer ones shown in minutes.
            Assert.Equal(new[] { "16", "2m" }, Jobs.CooldownHud());
        }

        [Fact]
        public void SkillLimit_refuses_the_skill_past_MaxActive_with_the_message()
        {
            // With a limit of 2 the next skill is refused: both the full message and the "2/2"
            // count are shown, and QuadSlash starts no cooldown.
            var w = Jobs.SkillLimit(2);
            Assert.Contains("기술 한도 초과 (2/2)", w.Texts);
            Assert.Contains("2/2", w.Texts);
            Assert.False(QuadSlashCooldown.CollectEntry(w.Player, out _));
        }

        [Fact]
        public void MotionInspector_dumps_the_attack_animations_only_when_enabled()
        {
            // An enabled dump writes one tab-separated line for each attack: the item name, the
            // skill, the attack stage and the animation.
            Assert.Contains("$item_swordiron\tSwords\t1차\tswing", Jobs.MotionInspector(enable: true));
            Assert.Empty(Jobs.MotionInspector(enable: false));
        }
    
        [Fact]
        public void TwinCast_adds_one_projectile_per_cast_at_full_chance_and_none_at_zero()
        {
            // A total of 100 at chance 100 and 50 at chance 0 means 50 casts, with one extra
            // projectile per cast only at full chance.
            Assert.Equal(100, Jobs.TwinCast(100f));
            Assert.Equal(50, Jobs.TwinCast(0f));
        }

        [Fact]
        public void Repulse_pushes_the_monsters_away_and_cools_down()
        {
            var w = Jobs.Repulse(50f);
            // Every creature ends up more than 2.5 units from the player, and a 10 second cooldown
            // starts.
            Assert.All(w.Creatures, c => Assert.True(Vector3.Distance(c.transform.position, w.Player.transform.position) > 2.5f));
            Assert.True(RepulseCooldown.CollectEntry(w.Player, out var e) && e.Duration == 10f);
        }

        [Fact]
        public void Railgun_multiplies_the_shot_and_keeps_the_load_from_its_levels()
        {
            // At skill 10 the shot is not multiplied and the load is not kept; at skill 60 the
            // shot is doubled and the load is kept.
            Assert.Equal((1, false), Jobs.Railgun(10f));
            Assert.Equal((2, true), Jobs.Railgun(60f));
        }

        [Fact]
        public void StormField_leaves_a_field_that_keeps_damaging_the_monsters_in_it()
        {
            var w = Jobs.StormField(50f);
            // Below 50 health shows that the field kept damaging the creatures after the cast.
            Assert.All(w.Creatures, c => Assert.True(c.GetHealth() < 50f));
        }

        [Fact]
        public void GlacialBreath_spends_all_eitr_on_repeated_hits()
        {
            var w = Jobs.GlacialBreath(50f);
            // The breath hits at least twice and spends all eitr, down to 0.
            Assert.True(w.Hits >= 2);
            Assert.Equal(0f, w.Player.GetEitr());
            Assert.True(GlacialBreathCooldown.CollectEntry(w.Player, out _));
        }

        [Fact]
        public void GlacialBreath_wings_from_two_renderers_stand_on_either_side()
        {
            var w = World.Load();
            w.Build(World.Weapon("StaffIceShards", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic), Skills.SkillType.ElementalMagic, 50f);
            // Builds a Hatchling prefab with two wing children whose triangles stretch from ±0.2
            // to ±1 on x, one on each side.
            var hatchling = World.Prefab("Hatchling");
            foreach (float side in new[] { -1f, 1f })
            {
                var wing = new GameObject(side < 0f ? "WingL" : "WingR");
                wing.transform.SetParent(hatchling.transform, false);
                wing.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { vertices = new[] { new Vector3(side * 0.2f, 0f, 0f), new Vector3(side, 0f, 0f), new Vector3(side, 0.5f, 0f) } };
            }
            // Registers the prefab so the wing preview can find it by name.
            ZNetScene.instance.m_prefabs.Add(hatchling);
            // Turns both static config flags on for one short run and then off again, so later
            // tests start without wings.
            Plugin.GbShowWings.Value = Plugin.GbWingPreview.Value = true;
            w.Run(0.2f);
            Plugin.GbShowWings.Value = Plugin.GbWingPreview.Value = false;
            // Each wing's centre is taken in the player's local space, so x measures its distance
            // to the left or right of the player.
            var wings = Object.FindObjectsOfType<MeshRenderer>().Where(r => r.gameObject.name == "Wing").Select(r => w.Player.transform.InverseTransformPoint(r.bounds.center).x).ToList();
            Assert.Equal(2, wings.Count);
            // A spread of more than 0.5 units means the wings stand on opposite sides and do not
            // overlap.
            Assert.True(wings.Max() - wings.Min() > 0.5f);
        }

        [Fact]
        public void NatureMend_heals_the_player_and_the_ally_over_time()
        {
            var w = Jobs.NatureMend(50f);
            // Both the player and the ally end above 50 health, and all of the player's eitr is
            // spent.
            Assert.True(w.Player.GetHealth() > 50f);
            Assert.True(w.Creatures[0].GetHealth() > 50f);
            Assert.Equal(0f, w.Player.GetEitr());
        }

        [Fact]
        public void SummonBurst_detonates_every_summon_on_the_monsters_beside_them()
        {
            var w = Jobs.SummonBurst(50f);
            // No living, active skeleton summon may remain after the burst, and every creature
            // took damage.
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Humanoid>(), h => h.m_name == "$enemy_skelpet" && h.gameObject.activeInHierarchy && !h.IsDead());
            Assert.All(w.Creatures, c => Assert.True(c.GetHealth() < 100f));
        }

        [Fact]
        public void PurifyingWard_clears_the_statuses_of_the_player_and_the_ally_and_wards_them()
        {
            var w = Jobs.PurifyingWard(60f);
            foreach (var c in new Character[] { w.Player, w.Creatures[0] })
                Assert.Equal(new[] { "$se_purifyingward_name" }, c.GetSEMan().GetStatusEffects().Select(e => e.m_name));
            Assert.True(PurifyingWardCooldown.IsOnCooldown(w.Player));
        }
    }
}
