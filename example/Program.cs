// The host's part for the SpecialAttack plug-in: what the BepInEx loader and the game would do.
// It loads the plug-in (Awake binds the config, writes the .cfg file and applies the patches),
// builds a small world on the stand-ins, holds a job's input, steps frames and prints the result.
// One argument names the job: dotnet run --project example -- Start
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using SpecialAttackPlugin;
using UnityEngine;

namespace SpecialAttackExample
{
    public static class Program
    {
        /// <summary>
        /// Reads the job name from the first argument, or Start when none is given, and runs that
        /// job. A second argument of exactly "mistake" switches the job to its variant, most often
        /// a lower skill level, sometimes a second press or another setup. Returns 0 after every
        /// known job and 1 for an unknown name, so a calling script can tell a mistyped job from a
        /// finished run.
        /// </summary>
        public static int Main(string[] args)
        {
            string job = args.Length > 0 ? args[0] : "Start";
            bool mistake = args.Length > 1 && args[1] == "mistake";
            switch (job)
            {
                // Only loads the plug-in. It reports whether the .cfg exists at the path
                // World.Load composed, then reads one bound entry back, which shows that the
                // config entries were bound while the plug-in woke.
                case "Start":
                    var world = World.Load();
                    Console.WriteLine("config: " + world.ConfigFile + " (" + (File.Exists(world.ConfigFile) ? "written" : "missing") + ")");
                    Console.WriteLine("[QuadSlash] Cooldown read: " + Plugin.QsCooldown.Value);
                    return 0;
                case "SmokeVanish": Jobs.SmokeVanish(mistake); return 0;
                // Here mistake changes the arrow count and not the skill: ten arrows normally, a
                // single arrow with mistake, which is fewer than a volley uses.
                case "HuntersVolley": Jobs.HuntersVolley(mistake ? 1 : 10); return 0;
                // The melee specials share MeleeSpecial. Only the prefab name, item type, skill
                // and cooldown query differ, and mistake becomes its `again` flag: a second press
                // while the cooldown still runs.
                case "QuadSlash": Jobs.MeleeSpecial("THSwordKrom", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Swords, mistake, "QuadSlash", QuadSlashCooldown.CollectEntry); return 0;
                case "SwordChain": Jobs.MeleeSpecial("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, mistake, "SwordChain", SwordChainCooldown.CollectEntry); return 0;
                case "CrescentWave": Jobs.MeleeSpecial("SwordBastardIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Swords, mistake, "CrescentWave", CrescentWaveCooldown.CollectEntry, distance: 6f); return 0;
                // Skill 50 normally and 10 with mistake. Most jobs below map mistake the same way,
                // to a lower level of the weapon's skill.
                case "ChainLoop": Jobs.ChainLoop(mistake ? 10f : 50f); return 0;
                case "ImpactBurst": Jobs.Thrown("BattleaxeIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Axes, mistake ? 10f : 50f, "ImpactBurst", ImpactBurstCooldown.CollectEntry); return 0;
                case "HatchetHook": Jobs.HatchetHook(mistake ? 5f : 50f); return 0;
                case "SpearPin": Jobs.SpearPin(mistake ? 10f : 50f); return 0;
                case "SpiralThrust": Jobs.MeleeSpecial("AtgeirIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Polearms, mistake, "SpiralThrust", SpiralThrustCooldown.CollectEntry); return 0;
                // Two runs at Spears 10 and 90 with no mistake variant, so the two printed speed
                // and gravity pairs can be compared side by side.
                case "ThrowTuning": Jobs.ThrowTuning(10f); Jobs.ThrowTuning(90f); return 0;
                case "MapMarker": Jobs.MapMarker(mistake ? 10f : 50f); return 0;
                // Here mistake does not lower the skill. DoomFist runs at Unarmed 1 and then 100
                // either way, and mistake adds a second press during the cooldown.
                case "DoomFist": Jobs.DoomFist(1f, mistake); Jobs.DoomFist(100f, mistake); return 0;
                // Here mistake registers another plug-in's GUID with the chain loader before the
                // world loads, instead of changing a skill.
                case "Quickstep": Jobs.Quickstep(otherPluginLoaded: mistake); return 0;
                // A flat-ground run at Run and Jump 30 (10 with mistake), then a single dash at a
                // wall at 30.
                case "Dash": Jobs.Dash(wall: false, skill: mistake ? 10f : 30f); Jobs.Dash(wall: true, skill: 30f); return 0;
                case "GuardCancel": Jobs.GuardCancel(mistake ? 10f : 50f); return 0;
                // Four crossbow runs in a fixed order: standing at Crossbows 1 and 100, then
                // walking during the reload at 10 and 50. The mistake argument is not used here.
                case "Crossbow": Jobs.Crossbow(1f, move: false); Jobs.Crossbow(100f, move: false); Jobs.Crossbow(10f, move: true); Jobs.Crossbow(50f, move: true); return 0;
                case "TranquilizerBolt": Jobs.TranquilizerBolt(mistake ? 5f : 50f); return 0;
                // Recover chance 100% normally and 0% with mistake, so the two runs bound what the
                // arrow count can be.
                case "ArrowEmbed": Jobs.ArrowEmbed(mistake ? 0f : 100f); return 0;
                // Three runs: the special key on Mouse4 with a knife, the key set to None (the
                // secondary attack button then triggers the special) with a knife, and Mouse4 with
                // the grappling hook.
                case "Dispatcher": Jobs.Dispatcher(KeyCode.Mouse4, excluded: false); Jobs.Dispatcher(KeyCode.None, excluded: false); Jobs.Dispatcher(KeyCode.Mouse4, excluded: true); return 0;
                case "CooldownHud": Jobs.CooldownHud(); return 0;
                // MaxActive 2 normally, so the third of three skills tried in a row meets the
                // limit; 5 with mistake.
                case "SkillLimit": Jobs.SkillLimit(mistake ? 5 : 2); return 0;
                // With mistake the inspector stays disabled, so no overlay and no dump file are
                // expected.
                case "MotionInspector": Jobs.MotionInspector(enable: !mistake); return 0;
                // TwinCast chance 100% normally and 0% with mistake.
                case "TwinCast": Jobs.TwinCast(mistake ? 0f : 100f); return 0;
                case "Repulse": Jobs.Repulse(mistake ? 10f : 50f); return 0;
                case "Railgun": Jobs.Railgun(10f); Jobs.Railgun(60f); return 0;
                case "StormField": Jobs.StormField(mistake ? 10f : 50f); return 0;
                case "GlacialBreath": Jobs.GlacialBreath(mistake ? 10f : 50f); return 0;
                case "NatureMend": Jobs.NatureMend(mistake ? 10f : 50f); return 0;
                case "SummonBurst": Jobs.SummonBurst(mistake ? 10f : 50f); return 0;
                case "PurifyingWard": Jobs.PurifyingWard(mistake ? 30f : 60f); return 0;
                case "SpinningSweep": Jobs.SpinningSweep(mistake ? 20f : 40f); return 0;
                // The monster type changes instead of the skill: Greyling normally, Troll with
                // mistake.
                case "ConcussionBlow": Jobs.ConcussionBlow(mistake ? "Troll" : "Greyling"); return 0;
                case "Aftershock": Jobs.Aftershock(mistake ? 20f : 50f); return 0;
                default:
                    Console.WriteLine("unknown job: " + job);
                    return 1;
            }
        }
    }

    /// <summary>The jobs: each builds its world, holds the input and prints what came of it.</summary>
    public static partial class Jobs
    {
        /// <summary>
        /// Knife at Knives 30 (10 with lowSkill), two monsters 5 m ahead. It prints the monsters'
        /// AI targets four times: after 1 s of settling, right after the key, 5 s later, and once
        /// more after the configured Duration, so each creature's target can be compared before,
        /// during and after the effect.
        /// </summary>
        public static World SmokeVanish(bool lowSkill)
        {
            var w = World.Load();
            w.Build(World.Weapon("KnifeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Knives),
                Skills.SkillType.Knives, lowSkill ? 10f : 30f, creatures: 2, distance: 5f);
            w.Run(1f);
            w.PrintTargets("before");
            w.PressSpecialKey();
            w.PrintTargets("after the key");
            w.Run(5f);
            w.PrintTargets("5 s later");
            w.PrintCooldown("SmokeVanish", SmokeVanishCooldown.CollectEntry);
            // Waits the Duration read from the bound entry, on top of the 5 s already run. A
            // Duration of 10, for example, puts the last print about 15 s after the key.
            w.Run(Plugin.SvDuration.Value);
            w.PrintTargets("after Duration");
            return w;
        }
    }

    public static partial class Jobs
    {
        /// <summary>
        /// Bow at Bows 45 with the given number of wood arrows, two monsters 6 m ahead. The special
        /// key readies the volley and the attack button fires it. The job checks the indicator
        /// between the two presses, counts flying projectiles 0.4 s after the shot and counts the
        /// arrows left 1 s later.
        /// </summary>
        public static World HuntersVolley(int arrows)
        {
            var w = World.Load();
            var bow = World.Weapon("BowFineWood", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows);
            w.Build(bow, Skills.SkillType.Bows, 45f, creatures: 2, distance: 6f);
            w.GiveArrows(arrows);
            w.Run(0.5f);
            w.PrintHealth("before");
            w.PressSpecialKey();
            // Searches every RectTransform in the scene by GameObject name. Only an indicator that
            // is active in the hierarchy counts, so a hidden one prints false.
            Console.WriteLine("volley ready, indicator shown: " + UnityEngine.Object.FindObjectsOfType<RectTransform>().Any(r => r.gameObject.name == "HV_Indicator" && r.gameObject.activeInHierarchy));
            w.PressButton("Attack");
            w.Run(0.4f);
            // Flying skips inactive objects, which leaves out the projectile prefabs under the
            // inactive holder. The count is the live projectiles on this frame only.
            Console.WriteLine("projectiles in flight: " + World.Flying().Count());
            w.Run(1f);
            // Counts by the item name GiveArrows gave the stack by default, so both the stack and
            // any arrows picked up again are included.
            Console.WriteLine("arrows left: " + w.Player.GetInventory().CountItems("$item_arrowwood"));
            w.PrintHealth("after");
            w.PrintCooldown("HuntersVolley", HuntersVolleyCooldown.CollectEntry);
            return w;
        }
    }

    public static partial class Jobs
    {
        /// <summary>A battle hammer's secondary, the special key held for 3 s then released.</summary>
        public static World SpinningSweep(float skill)
        {
            var w = World.Load();
            var hammer = World.Weapon("BattleHammerIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Clubs, damage: 30f);
            // Widens the secondary's arc to a full 360 degrees. With two creatures at 1.5 m they
            // stand at x = -0.75 and 0.75, one on each side of the player.
            hammer.m_shared.m_secondaryAttack.m_attackAngle = 360f;
            w.Build(hammer, Skills.SkillType.Clubs, skill, creatures: 2, distance: 1.5f);
            w.Run(0.5f);
            w.PrintHealth("before");
            // Holds the key through Input directly rather than with PressKey, which releases after
            // one frame. The key stays down for the 3 s run and is released only afterwards.
            Input.SetKey(Plugin.SpecialKey.Value, true);
            w.Run(3f);
            // GetComponent returns null if no spin component was ever added. Both prints guard
            // that case and then show false and 0 loops.
            var spin = w.Player.GetComponent<SpinningSweepController>();
            Console.WriteLine("spinning while held: " + (spin != null && spin.IsActive) + ", loops: " + (spin != null ? spin.Loops : 0));
            Input.SetKey(Plugin.SpecialKey.Value, false);
            w.Run(1f);
            Console.WriteLine("spinning after release: " + (spin != null && spin.IsActive));
            w.PrintHealth("after");
            // Two decimals, so a small skill gain from the hits shows up.
            Console.WriteLine("Clubs skill: " + w.Player.GetSkillLevel(Skills.SkillType.Clubs).ToString("0.00"));
            w.PrintCooldown("SpinningSweep", SpinningSweepCooldown.CollectEntry);
            return w;
        }
    }

    public static partial class Jobs
    {
        /// <summary>A one-handed club's secondary on two monsters; the creature list is exported when the scene loads.</summary>
        public static World ConcussionBlow(string creature)
        {
            var w = World.Load();
            // Turned on before Build, because the list is exported while the scene loads, and
            // Build is where the scene's singletons wake. It is set back to false at the end of
            // the job.
            Plugin.CbExportCreatureList.Value = true;
            var club = World.Weapon("MaceIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs);
            // `creature` names the monster prefab Build makes. The mistake run uses Troll instead
            // of Greyling, so the stun can be compared across monster types.
            w.Build(club, Skills.SkillType.Clubs, 20f, creatures: 2, distance: 1.5f, creature: creature);
            w.Run(0.5f);
            w.PrintHealth("before");
            w.PressSpecialKey();
            w.Run(0.5f);
            w.PrintHealth("after the swing");
            Console.WriteLine("stunned: " + string.Join(", ", w.Creatures.Select(c => ConcussionBlowApi.IsStunned(c))));
            // Waits the configured stun time plus a 0.5 s margin, so the second print falls just
            // past the end of the stun time.
            w.Run(Plugin.CbStunDuration.Value + 0.5f);
            Console.WriteLine("stunned after " + Plugin.CbStunDuration.Value + " s: " + string.Join(", ", w.Creatures.Select(c => ConcussionBlowApi.IsStunned(c))));
            w.PrintCooldown("ConcussionBlow", ConcussionBlowCooldown.CollectEntry);
            // The list file sits next to the .cfg in Paths.ConfigPath. It is printed line by line
            // only when the file exists, so a missing export prints nothing here.
            string list = Path.Combine(Paths.ConfigPath, "SpecialAttack_CreatureList.txt");
            if (File.Exists(list)) foreach (var line in File.ReadAllLines(list)) Console.WriteLine("creature list: " + line);
            Plugin.CbExportCreatureList.Value = false;
            return w;
        }

        /// <summary>A sledgehammer's secondary: after the slam a growing shock wave follows.</summary>
        public static World Aftershock(float skill)
        {
            var w = World.Load();
            var sledge = World.Weapon("SledgeIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Clubs, damage: 30f);
            w.Build(sledge, Skills.SkillType.Clubs, skill, creatures: 2, distance: 3f);
            w.Run(0.5f);
            w.PrintHealth("before");
            w.PressSpecialKey();
            // Four samples half a second apart, labelled 0.5, 1.0, 1.5 and 2.0 s after the key.
            // This spacing lets any health drops after the slam be placed in time.
            for (int i = 0; i < 4; i++) { w.Run(0.5f); w.PrintHealth($"{0.5f * (i + 1):0.0} s after the key"); }
            // The lambda only adapts AftershockCooldown.CollectEntry to the CooldownQuery
            // delegate's shape.
            w.PrintCooldown("Aftershock", (Character c, out CooldownEntry e) => AftershockCooldown.CollectEntry(c, out e));
            return w;
        }
    }

    public static partial class Jobs
    {
        /// <summary>A special-key attack with a melee weapon on two monsters in front; `mistake` presses the key again during the cooldown.</summary>
        internal static World MeleeSpecial(string prefab, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, bool again, string name, World.CooldownQuery cooldown, float distance = 1.5f)
        {
            var w = World.Load();
            // Skill level 50 and 30 slash damage for every melee special. Only the prefab, skill
            // and distance differ: 1.5 m by default, 6 m for CrescentWave.
            w.Build(World.Weapon(prefab, type, skill, damage: 30f), skill, 50f, creatures: 2, distance: distance);
            w.Run(0.5f);
            w.PrintHealth("before");
            // Presses the key for one frame and counts, for 4 s, every step on which creature 1's
            // health fell. The count is also kept in Hits for the caller.
            w.Hits = w.PressSpecialKeyCountingHits(4f);
            w.PrintHealth("after the key");
            Console.WriteLine("hits on creature 1: " + w.Hits);
            w.PrintCooldown(name, cooldown);
            // Without `again` the job ends after the first cooldown print. With it, a second press
            // inside the cooldown and a health print show whether the monsters took more damage.
            if (!again) return w;
            w.PressSpecialKey();
            w.Run(4f);
            w.PrintHealth("after the key again, during the cooldown");
            return w;
        }
    }

    public static partial class Jobs
    {
        /// <summary>A sword with a three-step primary combo, the attack held for 8 swings: prints each swing's combo step.</summary>
        public static List<int> ChainLoop(float skill)
        {
            var w = World.Load();
            var sword = World.Weapon("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords);
            // A three-step combo, so the recorded steps of eight swings should repeat a cycle of
            // three values.
            sword.m_shared.m_attack.m_attackChainLevels = 3;
            // No creatures: only the combo counter is under test.
            w.Build(sword, Skills.SkillType.Swords, skill, creatures: 0);
            var steps = new List<int>();
            // Reads the private combo step by reflection. The field name must match the game's
            // spelling exactly, or AccessTools finds no field.
            var stepField = HarmonyLib.AccessTools.Field(typeof(Attack), "m_currentAttackCainLevel");
            Attack last = null;
            // Held for the whole loop, so each swing follows the last without a release between
            // them.
            ZInput.SetButton("Attack", true);
            while (steps.Count < 8)
            {
                Host.Step();
                var current = ValheimAccess.GetCurrentAttack(w.Player);
                // A new Attack object marks a new swing. Its step is recorded once, and `last`
                // keeps the same swing from being added on every frame. The loop ends only after 8
                // distinct swings.
                if (current != null && current != last) { steps.Add((int)stepField.GetValue(current)); last = current; }
            }
            ZInput.SetButton("Attack", false);
            Console.WriteLine("combo steps of 8 held swings: " + string.Join(" ", steps));
            return steps;
        }
    }

    public static partial class Jobs
    {
        /// <summary>A thrown special (the special key) at two monsters 6 m ahead: prints health, the weapon's place and the cooldown.</summary>
        internal static World Thrown(string prefab, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, float level, string name, World.CooldownQuery cooldown)
        {
            var w = World.Load();
            var weapon = World.Weapon(prefab, type, skill, damage: 30f);
            // The level is passed through from the caller. The 30 damage and the two monsters 6 m
            // ahead are fixed for every thrown special.
            w.Build(weapon, skill, level, creatures: 2, distance: 6f);
            w.Run(0.5f);
            w.PrintHealth("before");
            w.PressSpecialKey();
            w.Run(2f);
            w.PrintHealth("after the throw");
            // ContainsItem checks the exact item object. DroppedItems counts only active drops
            // with no parent, which leaves out prefabs under the holder and any model still
            // parented to a hand or a monster.
            Console.WriteLine("weapon in inventory: " + w.Player.GetInventory().ContainsItem(weapon) + ", dropped in the world: " + w.DroppedItems());
            w.PrintCooldown(name, cooldown);
            return w;
        }
    }

    public static partial class Jobs
    {
        /// <summary>A one-handed axe thrown by the special key: it sticks and slows; the area reloads; the player pulls it out.</summary>
        public static World HatchetHook(float skill)
        {
            // Reuses Thrown for the throw and its prints, then continues with the first creature
            // carrying the axe effect.
            var w = Thrown("AxeIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes, skill, "HatchetHook", HatchetHookCooldown.CollectEntry);
            Console.WriteLine("stuck axe: " + string.Join(", ", w.Creatures.Select(c => c.GetComponent<HatchetHookEffect>() != null))
                + "; speed: " + string.Join(", ", w.Creatures.Select(c => c.m_speed.ToString("0.##"))));
            // FindIndex rather than FirstOrDefault, because the list slot is overwritten with the
            // reloaded object two lines below.
            int stuck = w.Creatures.FindIndex(c => c.GetComponent<HatchetHookEffect>() != null);
            // If no creature carries the effect, the reload and pull steps are skipped and the
            // world is returned as it is.
            if (stuck < 0) return w;
            // Reload destroys the old object and makes a new one. Writing the new one into
            // Creatures keeps later health and speed reads on the live object.
            w.Creatures[stuck] = w.Reload(w.Creatures[stuck]);
            var monster = w.Creatures[stuck];
            Console.WriteLine("after the area reloads: stuck axe " + (monster.GetComponent<HatchetHookEffect>() != null) + ", speed " + monster.m_speed.ToString("0.##"));
            // Puts the player 2 m from the monster on the -z side, facing it along +z, before the
            // Use press.
            w.Player.transform.position = monster.transform.position + Vector3.back * 2f;
            w.Run(0.2f);
            float before = monster.GetHealth();
            w.PressButton("Use");
            w.Run(3f);
            // The axe check looks for any Axes item in the inventory. The health pair from before
            // the Use press to 3 s after shows any bleeding damage.
            Console.WriteLine("pulled: axe in inventory " + w.Player.GetInventory().GetAllItems().Any(i => i.m_shared.m_skillType == Skills.SkillType.Axes)
                + ", speed " + monster.m_speed.ToString("0.##") + ", bleeding " + before.ToString("0.#") + " -> " + monster.GetHealth().ToString("0.#"));
            return w;
        }
    }

    public static partial class Jobs
    {
        /// <summary>A spear thrown by the special key: it sticks in a monster and slows it; the player takes it back.</summary>
        public static World SpearPin(float skill)
        {
            var w = Thrown("SpearFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Spears, skill, "SpearPin", SpearPinCooldown.CollectEntry);
            Console.WriteLine("pinned: " + string.Join(", ", w.Creatures.Select(c => c.GetComponent<SpearPinEffect>() != null))
                + "; speed: " + string.Join(", ", w.Creatures.Select(c => c.m_speed.ToString("0.##"))));
            // Takes the first pinned creature. If none is pinned, the pull step is skipped.
            var monster = w.Creatures.FirstOrDefault(c => c.GetComponent<SpearPinEffect>() != null);
            if (monster == null) return w;
            // As in HatchetHook, the player stands 2 m on the -z side of the monster before
            // pressing Use.
            w.Player.transform.position = monster.transform.position + Vector3.back * 2f;
            w.Run(0.2f);
            w.PressButton("Use");
            // Waits the configured restore time plus 0.5 s, so the speed print comes after the
            // restore should have finished.
            w.Run(Plugin.SpPullRestoreTime.Value + 0.5f);
            Console.WriteLine("taken back: spear in inventory " + w.Player.GetInventory().GetAllItems().Any(i => i.m_shared.m_skillType == Skills.SkillType.Spears)
                + ", speed " + monster.m_speed.ToString("0.##"));
            return w;
        }
    }

    public static partial class Jobs
    {
        /// <summary>A spear thrown by its plain secondary attack: prints the flying spear's speed and gravity.</summary>
        public static (float speed, float gravity) ThrowTuning(float skill)
        {
            var w = World.Load();
            var spear = World.Weapon("SpearFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Spears);
            // No creatures: only the spear's flight values are read.
            w.Build(spear, Skills.SkillType.Spears, skill, creatures: 0);
            w.Run(0.2f);
            // Holds the secondary, which World.Weapon set up as the spear throw, until a live
            // projectile appears, for at most 100 frames.
            ZInput.SetButton("SecondaryAttack", true);
            Projectile flying = null;
            for (int i = 0; i < 100 && flying == null; i++)
            {
                Host.Step();
                flying = World.Flying().FirstOrDefault();
            }
            ZInput.SetButton("SecondaryAttack", false);
            // Reads the flying spear's velocity and gravity through accessor helpers. The
            // velocity's magnitude is the speed in m/s.
            var result = (ThrowProjectileAccess.GetVelocity(flying).magnitude, ThrowProjectileAccess.GetGravity(flying));
            Console.WriteLine($"Spears {skill}: thrown spear speed {result.Item1:0.##} m/s, gravity {result.Item2:0.##}");
            return result;
        }
    }

    public static partial class Jobs
    {
        /// <summary>A battle axe thrown by Impact Burst lands in the world: its map pin shows until the player picks it up.</summary>
        public static World MapMarker(float skill)
        {
            // The same Impact Burst throw with a battle axe as in ImpactBurst. The extra 0.2 s
            // lets the pin be added before the pins are printed.
            var w = Thrown("BattleaxeIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Axes, skill, "ImpactBurst", ImpactBurstCooldown.CollectEntry);
            w.Run(0.2f);
            Console.WriteLine("map pins: " + string.Join(", ", Minimap.instance.m_pins.Select(p => p.m_name + " at " + p.m_pos)));
            // The first active drop without a parent is the thrown axe lying in the world. Prefabs
            // under the holder and models in hands are left out.
            var drop = UnityEngine.Object.FindObjectsOfType<ItemDrop>().FirstOrDefault(d => d.gameObject.activeInHierarchy && d.transform.parent == null);
            // World.PickUp adds the item to the inventory and destroys the drop through ZNetScene,
            // after which the pin count is printed again.
            if (drop != null) w.PickUp(drop);
            w.Run(0.2f);
            Console.WriteLine("map pins after the pick-up: " + Minimap.instance.m_pins.Count);
            return w;
        }
    }

    public static partial class Jobs
    {
        /// <summary>Bare fists, the special key (twice with `again`): damage dealt to the monsters ahead and the cooldown by Unarmed skill.</summary>
        public static World DoomFist(float skill, bool again = false)
        {
            var w = World.Load();
            // PlayerUnarmed with 10 slash damage at the given Unarmed level, monsters 2.5 m ahead.
            var fists = World.Weapon("PlayerUnarmed", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, damage: 10f);
            w.Build(fists, Skills.SkillType.Unarmed, skill, creatures: 2, distance: 2.5f);
            w.Run(0.5f);
            w.PressSpecialKey();
            w.Run(2f);
            // Damage is printed as 100 minus current health. A creature at 82.5 health, for
            // example, prints 17.5.
            Console.WriteLine($"Unarmed {skill}: damage dealt " + string.Join(", ", w.Creatures.Select(c => (100f - c.GetHealth()).ToString("0.#"))));
            w.PrintCooldown("DoomFist", DoomFistCooldown.CollectEntry);
            if (!again) return w;
            w.PressSpecialKey();
            w.Run(1f);
            // The same difference after the second press, so an unchanged figure means the press
            // during the cooldown dealt nothing more.
            Console.WriteLine("the key again during the cooldown: damage dealt " + string.Join(", ", w.Creatures.Select(c => (100f - c.GetHealth()).ToString("0.#"))));
            return w;
        }
    }

    public static partial class Jobs
    {
        /// <summary>A sword in hand, the dodge pressed: prints the distance, the stamina spent and the invincibility.</summary>
        public static (float distance, float stamina, bool invincible) Quickstep(bool otherPluginLoaded)
        {
            // An entry under this GUID is added before Load, so it is already present when the
            // plug-in wakes. Nothing here removes it, so it stays in the static dictionary for the
            // rest of the process.
            if (otherPluginLoaded)
                Chainloader.PluginInfos["shudnal.Quickstep"] = new PluginInfo();
            var w = World.Load();
            // Sword at Swords 20 with no creatures; only the dodge's movement, stamina and
            // invincibility are measured.
            w.Build(World.Weapon("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords), Skills.SkillType.Swords, 20f, creatures: 0);
            w.Run(0.2f);
            Vector3 start = w.Player.transform.position;
            float stamina = w.Player.GetStamina();
            w.PressButton("Dodge");
            // Read by reflection on the private flag right after the press's two frames, which
            // catches the state at the dodge's start.
            bool invincible = (bool)HarmonyLib.AccessTools.Field(typeof(Player), "m_dodgeInvincible").GetValue(w.Player);
            w.Run(1f);
            // Distance is measured from the position saved before the press, and stamina spent is
            // the drop from the reading taken then.
            var result = (Vector3.Distance(start, w.Player.transform.position), stamina - w.Player.GetStamina(), invincible);
            Console.WriteLine($"dodge: moved {result.Item1:0.##} m, stamina spent {result.Item2:0.#}, invincible at the start {result.Item3}");
            return result;
        }
    }

    public static partial class Jobs
    {
        /// <summary>The dash key (V) three times on flat ground, or once with a wall 1.5 m ahead: prints each dash's distance.</summary>
        public static List<float> Dash(bool wall, float skill)
        {
            var w = World.Load();
            w.Build(World.Weapon("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords), Skills.SkillType.Swords, 20f, creatures: 0);
            // Run and Jump are both set to the job's level; the sword's own skill stays at 20.
            w.Player.GetSkills().SetSkillLevel(Skills.SkillType.Run, skill);
            w.Player.GetSkills().SetSkillLevel(Skills.SkillType.Jump, skill);
            // The box is 0.5 m deep and centred at z = 1.75, so its near face is at z = 1.5, where
            // the summary places the wall.
            if (wall) w.Solid("Wall", new Vector3(0f, 1f, 1.5f + 0.25f), new Vector3(4f, 2f, 0.5f), "static_solid");
            w.Run(0.2f);
            var moved = new List<float>();
            // One dash against the wall or three on flat ground. Each is measured 0.5 s after its
            // own start position was saved.
            for (int i = 0; i < (wall ? 1 : 3); i++)
            {
                Vector3 start = w.Player.transform.position;
                w.PressKey(KeyCode.V);
                w.Run(0.5f);
                moved.Add(Vector3.Distance(start, w.Player.transform.position));
            }
            Console.WriteLine((wall ? "dash at a wall 1.5 m ahead: " : $"Run/Jump {skill}, three dashes: ") + string.Join(", ", moved.Select(d => d.ToString("0.##") + " m")));
            w.PrintCooldown("Dash", DashCooldown.CollectEntry);
            return moved;
        }
    }

    public static partial class Jobs
    {
        /// <summary>A sword attack started, the block held on the next frame: prints whether the attack ended and the player blocks.</summary>
        public static (bool inAttack, bool blocking) GuardCancel(float blocking)
        {
            var w = World.Load();
            w.Build(World.Weapon("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords), Skills.SkillType.Swords, 20f, creatures: 0);
            w.Player.GetSkills().SetSkillLevel(Skills.SkillType.Blocking, blocking);
            w.Run(0.2f);
            // The attack button is down for a single frame, enough to start the swing. InAttack
            // then confirms that before the block is pressed.
            ZInput.SetButton("Attack", true);
            Host.Step();
            ZInput.SetButton("Attack", false);
            Console.WriteLine("attack started: " + w.Player.InAttack());
            // Block is held for 0.1 s and both states are read while it is still held, then it is
            // released.
            ZInput.SetButton("Block", true);
            w.Run(0.1f);
            var result = (w.Player.InAttack(), w.Player.IsBlocking());
            ZInput.SetButton("Block", false);
            Console.WriteLine($"Blocking {blocking}, block held: in attack {result.Item1}, blocking {result.Item2}");
            return result;
        }
    }

    public static partial class Jobs
    {
        /// <summary>A crossbow with 5 bolts reloads (walking all along with `move`): prints the reload time, whether it finished and the XP gained.</summary>
        public static (float seconds, bool loaded, float xp, bool kept) Crossbow(float skill, bool move)
        {
            var w = World.Load();
            // No creatures: only the reload is timed.
            w.Build(World.Weapon("CrossbowArbalest", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Crossbows), Skills.SkillType.Crossbows, skill, creatures: 0);
            w.GiveArrows(5, "$ammo_bolts", "$item_boltbone");
            var loadedField = HarmonyLib.AccessTools.Field(typeof(Player), "m_weaponLoaded");
            // Time.time marks the start. The loop below steps frames until the private loaded
            // field is set, or until 10 s of game time have passed.
            float start = Time.time;
            // With move, the player keeps walking forward through the whole reload.
            if (move) w.Player.SetMoveDir(Vector3.forward);
            while (loadedField.GetValue(w.Player) == null && Time.time - start < 10f) Host.Step();
            bool loaded = loadedField.GetValue(w.Player) != null;
            // XP gained is the rise of the skill level over the starting level; 50 rising to
            // 50.012 prints 0.012, for example. The fourth value starts false and is set after the
            // holster test.
            var result = (Time.time - start, loaded, w.Player.GetSkillLevel(Skills.SkillType.Crossbows) - skill, false);
            // Holstered and drawn again: the load stays from KeepLoadedLevel on.
            var crossbow = w.Player.GetCurrentWeapon();
            // Unequips for 0.5 s and equips again. The check below counts only if the first reload
            // had finished.
            w.Player.UnequipItem(crossbow);
            w.Run(0.5f);
            w.Player.EquipItem(crossbow);
            w.Run(0.1f);
            result.Item4 = loaded && w.Player.IsWeaponLoaded();
            Console.WriteLine($"Crossbows {skill}{(move ? ", walking during the reload" : "")}: " + (loaded ? $"loaded after {result.Item1:0.#} s" : "not loaded")
                + $", XP gained {result.Item3:0.###}" + (loaded ? $", still loaded after holstering {result.Item4}" : ""));
            return result;
        }
    }

    public static partial class Jobs
    {
        /// <summary>A loaded crossbow, the special key swaps in a tranquilizer bolt, the shot hits one of two monsters; then a sword-like hit on the sleeper.</summary>
        public static (World world, bool[] asleep, bool[] afterHit) TranquilizerBolt(float skill)
        {
            var w = World.Load();
            // Shortens the sleep delay to 1 s so the job can wait it out quickly; it is put back
            // to 3 s before returning.
            Plugin.TbSleepDelay.Value = 1f;
            var crossbow = World.Weapon("CrossbowArbalest", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Crossbows);
            w.Build(crossbow, Skills.SkillType.Crossbows, skill, creatures: 2, distance: 8f);
            w.GiveArrows(5, "$ammo_bolts", "$item_boltbone");
            // 6 s for the crossbow's first load before the special key, then another 6 s after the
            // key for the reload.
            w.Run(6f);
            Console.WriteLine("loaded: " + w.Player.IsWeaponLoaded() + ", tranquilizer: " + CrossbowBoltState.IsTranq(crossbow));
            w.PressSpecialKey();
            w.Run(6f);
            Console.WriteLine("after the special key and the reload: tranquilizer " + CrossbowBoltState.IsTranq(crossbow)
                + ", indicator shown " + UnityEngine.Object.FindObjectsOfType<RectTransform>().Any(r => r.gameObject.name == "TB_Indicator" && r.gameObject.activeInHierarchy));
            w.PrintCooldown("TranquilizerBolt", TranquilizerBoltCooldown.CollectEntry);
            // Aims from 1.5 m above the player's feet toward creature 1's centre, so the bolt can
            // hit one of the two monsters.
            w.Player.SetLookDir((w.Creatures[0].GetCenterPoint() - w.Player.transform.position - Vector3.up * 1.5f).normalized);
            w.PressButton("Attack");
            w.Run(0.5f);
            w.PrintHealth("after the shot");
            // Read right after the hit, before the delay, so this line and the next one show when
            // sleep begins.
            Console.WriteLine("asleep right after the hit: " + string.Join(", ", w.Creatures.Select(c => TranquilizerSleepController.IsCharacterAsleep(c))));
            w.Run(Plugin.TbSleepDelay.Value + 0.5f);
            var asleep = w.Creatures.Select(c => TranquilizerSleepController.IsCharacterAsleep(c)).ToArray();
            Console.WriteLine($"asleep {Plugin.TbSleepDelay.Value} s later: " + string.Join(", ", asleep) + "; sleep time shown: " + string.Join(" | ", w.HudTexts("TB_SleepTimer")));
            // A 5-point hit credited to the player, to see whether damage changes the sleeper's
            // state.
            var hit = new HitData(5f) { m_point = w.Creatures[0].GetCenterPoint() };
            hit.SetAttacker(w.Player);
            w.Creatures[0].Damage(hit);
            w.Run(0.5f);
            var afterHit = w.Creatures.Select(c => TranquilizerSleepController.IsCharacterAsleep(c)).ToArray();
            Console.WriteLine("after another attack on the sleeper: " + string.Join(", ", afterHit));
            Plugin.TbSleepDelay.Value = 3f;
            return (w, asleep, afterHit);
        }
    }

    public static partial class Jobs
    {
        /// <summary>Three arrows into a monster that then dies, with the recover chance (both levels) set to the given percent.</summary>
        public static World ArrowEmbed(float recoverPercent)
        {
            var w = World.Load();
            // Both ends of the recover chance get the same percent; they are reset to 0 and 100 at
            // the end of the job.
            Plugin.ArRecoverChancePercentLv0.Value = recoverPercent;
            Plugin.ArRecoverChancePercentLv100.Value = recoverPercent;
            // A weak bow, only 5 damage, so the monster survives the three arrows before the kill
            // below.
            w.Build(World.Weapon("BowFineWood", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, damage: 5f), Skills.SkillType.Bows, 30f, creatures: 1, distance: 6f);
            var arrows = w.GiveArrows(10);
            var monster = w.Creatures[0];
            // Three shots one second apart. The stack object GiveArrows returned is then read for
            // what is left.
            for (int i = 0; i < 3; i++) { w.PressButton("Attack"); w.Run(1f); }
            Console.WriteLine("arrows left after 3 shots: " + arrows.m_stack + ", health " + monster.GetHealth().ToString("0.#"));
            // A 1000-point hit credited to the player, meant to end the monster's life so that any
            // embedded arrows can drop.
            var kill = new HitData(1000f) { m_point = monster.GetCenterPoint() };
            kill.SetAttacker(w.Player);
            monster.Damage(kill);
            w.Run(0.5f);
            // ToList first, because PickUp destroys drops while the loop runs. Every active drop
            // without a parent is picked up, then the wood arrows are counted.
            foreach (var drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => d.gameObject.activeInHierarchy && d.transform.parent == null).ToList())
                w.PickUp(drop);
            Console.WriteLine($"the monster died; recover chance {recoverPercent}%: arrows now " + w.Player.GetInventory().CountItems("$item_arrowwood"));
            Plugin.ArRecoverChancePercentLv0.Value = 0f;
            Plugin.ArRecoverChancePercentLv100.Value = 100f;
            return w;
        }
    }

    public static partial class Jobs
    {
        /// <summary>Smoke Vanish started by the special key, or with the key set to None by the secondary attack; or a grappling hook (excluded).</summary>
        public static bool Dispatcher(KeyCode key, bool excluded)
        {
            var w = World.Load();
            // Set before Build. With KeyCode.None the job presses the secondary attack button
            // instead of a key.
            Plugin.SpecialKey.Value = key;
            var weapon = excluded
                ? World.Weapon("GrapplingHook", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows)
                : World.Weapon("KnifeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Knives);
            // The grappling hook has a vanilla secondary (its hook shot), which GrappleBlockSecondary blocks.
            if (excluded) weapon.m_shared.m_secondaryAttack.m_attackType = Attack.AttackType.Horizontal;
            // The grappling hook is levelled in Bows, the knife in Knives, both at 30.
            w.Build(weapon, excluded ? Skills.SkillType.Bows : Skills.SkillType.Knives, 30f, creatures: 1, distance: 5f);
            w.Run(0.5f);
            if (key == KeyCode.None) w.PressButton("SecondaryAttack"); else w.PressSpecialKey();
            // Counts as started when Smoke Vanish reports a cooldown entry, or when an attack is
            // under way right after the press.
            bool started = SmokeVanishCooldown.CollectEntry(w.Player, out _) || w.Player.InAttack();
            // For the grappling hook, a secondary press 1 s later is also checked; any attack it
            // starts is added to `started` with OR.
            if (excluded)
            {
                w.Run(1f);
                w.PressButton("SecondaryAttack");
                started |= w.Player.InAttack();
            }
            Console.WriteLine($"special key {key}, {(excluded ? "grappling hook" : "knife")}: special attack started {started}");
            // Puts the key back to Mouse4 before returning.
            Plugin.SpecialKey.Value = KeyCode.Mouse4;
            return started;
        }

        /// <summary>Two skills used (Smoke Vanish with a knife, then Concussion Blow with a club): the HUD's entries now and after the cooldowns.</summary>
        public static List<string> CooldownHud()
        {
            var w = World.Load();
            var knife = World.Weapon("KnifeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Knives);
            var club = World.Weapon("MaceIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs);
            w.Build(knife, Skills.SkillType.Knives, 30f, creatures: 2, distance: 1.5f);
            // The club's skill is set here, because Build levels only the knife's skill. The club
            // is added to the inventory and equipped after the knife's special.
            w.Player.GetSkills().SetSkillLevel(Skills.SkillType.Clubs, 30f);
            w.Player.GetInventory().AddItem(club);
            w.Run(0.5f);
            w.PressSpecialKey();
            w.Run(0.5f);
            w.Player.EquipItem(club);
            w.Run(0.5f);
            w.PressSpecialKey();
            w.Run(1f);
            // Collects the texts under any object whose name starts with SA_CooldownHud. They are
            // read while both cooldowns should still run.
            var entries = w.HudTexts("SA_CooldownHud");
            // First throws if no object of that name exists, so the job needs the HUD to be built.
            var place = UnityEngine.Object.FindObjectsOfType<RectTransform>().First(r => r.gameObject.name == "SA_CooldownHud").anchoredPosition;
            Console.WriteLine("cooldown HUD: " + string.Join(" | ", entries) + $" at {place} (HudX {Plugin.HudX.Value}, HudY {Plugin.HudY.Value} of the screen)");
            // Waits Smoke Vanish's configured cooldown, then prints the HUD again; "none" means no
            // text is left under it.
            w.Run(Plugin.SvCooldown.Value);
            Console.WriteLine("after the cooldowns: " + (w.HudTexts("SA_CooldownHud").Count == 0 ? "none" : string.Join(" | ", w.HudTexts("SA_CooldownHud"))));
            return entries;
        }

        /// <summary>MaxActive set, three skills tried in turn (Smoke Vanish, Concussion Blow, Quad Slash): the third is refused with the message.</summary>
        public static World SkillLimit(int maxActive)
        {
            var w = World.Load();
            // The limit is set before Build; it is reset to 5 before returning.
            Plugin.SlMaxActive.Value = maxActive;
            var weapons = new[]
            {
                (World.Weapon("KnifeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Knives), Skills.SkillType.Knives),
                (World.Weapon("MaceIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs), Skills.SkillType.Clubs),
                (World.Weapon("THSwordKrom", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Swords), Skills.SkillType.Swords),
            };
            w.Build(weapons[0].Item1, Skills.SkillType.Knives, 30f, creatures: 2, distance: 1.5f);
            // Each weapon in turn gets its skill at 30, is added and equipped, then the special
            // key is pressed.
            foreach (var (item, skill) in weapons)
            {
                w.Player.GetSkills().SetSkillLevel(skill, 30f);
                w.Player.GetInventory().AddItem(item);
                w.Player.EquipItem(item);
                w.Run(0.5f);
                w.PressSpecialKey();
                w.Run(0.2f);
                // The empty prefix matches every object name, so all visible texts, on the HUD and
                // above characters, are captured. Any refusal message is among them.
                w.Texts = w.HudTexts("");
                Console.WriteLine($"{item.m_dropPrefab.name}, the special key: texts shown " + string.Join(" | ", w.Texts));
                // 4 s before the next weapon, which is shorter than the waits used for the
                // cooldowns in other jobs.
                w.Run(4f);
            }
            // Quad Slash is the third skill tried. Its cooldown shows as running only if it was
            // allowed to start.
            Console.WriteLine("Quad Slash cooldown: " + (QuadSlashCooldown.CollectEntry(w.Player, out _) ? "running" : "none (refused)"));
            Plugin.SlMaxActive.Value = 5;
            return w;
        }
    }

    public static partial class Jobs
    {
        /// <summary>[MotionInspector] Enable set, two attacks, the toggle key (F8) and the dump key (F9): prints the overlay and the file.</summary>
        public static string[] MotionInspector(bool enable)
        {
            var w = World.Load();
            // Enable is set before Build and switched off before returning.
            Plugin.MiEnable.Value = enable;
            string file = Path.Combine(Paths.ConfigPath, "SpecialAttack_motions.txt");
            // Deleted first, so a file left by an earlier run is not read as this run's dump.
            if (File.Exists(file)) File.Delete(file);
            w.Build(World.Weapon("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords), Skills.SkillType.Swords, 20f, creatures: 0);
            w.Run(0.2f);
            // One primary attack, then one secondary, so two motions are on record before the keys
            // are pressed.
            w.PressButton("Attack");
            w.Run(1f);
            w.PressButton("SecondaryAttack");
            w.Run(0.2f);
            // Toggle key, then dump key, each held for one frame. Both key codes are read from the
            // bound config.
            w.PressKey(Plugin.MiToggleKey.Value);
            w.PressKey(Plugin.MiDumpKey.Value);
            // The overlay may span several lines; newlines become " / " to keep it on one console
            // line.
            Console.WriteLine("overlay: " + string.Join(" | ", w.HudTexts("")).Replace("\n", " / "));
            var lines = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
            Console.WriteLine(File.Exists(file) ? "SpecialAttack_motions.txt:" : "no SpecialAttack_motions.txt");
            foreach (var line in lines) Console.WriteLine("  " + line);
            Plugin.MiEnable.Value = false;
            return lines;
        }
    }

    public static partial class Jobs
    {
        /// <summary>50 primary casts with a fire staff at ElementalMagic 60, the TwinCast chances set in the .cfg: counts the projectiles.</summary>
        public static int TwinCast(float chance)
        {
            var w = World.Load();
            Plugin.TcChanceAtMin.Value = chance;
            Plugin.TcChanceAt100.Value = chance;
            w.Build(World.Weapon("StaffFireball", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic), Skills.SkillType.ElementalMagic, 60f, creatures: 0);
            // A set, since the same projectile is seen on many frames; each distinct projectile is
            // counted once.
            var seen = new HashSet<Projectile>();
            // Each of the 50 casts holds the attack for one frame, then steps 45 more frames
            // collecting live projectiles.
            for (int cast = 0; cast < 50; cast++)
            {
                ZInput.SetButton("Attack", true);
                Host.Step();
                ZInput.SetButton("Attack", false);
                for (int i = 0; i < 45; i++)
                {
                    Host.Step();
                    seen.UnionWith(World.Flying());
                }
            }
            Console.WriteLine($"TwinCast chance {chance}%: 50 casts, {seen.Count} projectiles");
            // Puts both chances back to 5 and 80 before returning.
            Plugin.TcChanceAtMin.Value = 5f;
            Plugin.TcChanceAt100.Value = 80f;
            return seen.Count;
        }
    }

    public static partial class Jobs
    {
        /// <summary>A staff from [MagicBolt] Weapons, the special key, two monsters 2 m away: prints their distance and health.</summary>
        public static World Repulse(float skill)
        {
            var w = World.Load();
            // Fire staff at the given level, two monsters 2 m ahead; distances are printed before
            // and after the key.
            w.Build(World.Weapon("StaffFireball", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic), Skills.SkillType.ElementalMagic, skill, creatures: 2, distance: 2f);
            w.Run(0.5f);
            w.PrintDistances("before");
            w.PressSpecialKey();
            w.Run(3f);
            w.PrintDistances("after the key");
            w.PrintHealth("after the key");
            w.PrintCooldown("Repulse", RepulseCooldown.CollectEntry);
            return w;
        }
    }

    public static partial class Jobs
    {
        /// <summary>The lightning staff (loads like a crossbow): one shot, then holstered and drawn again.</summary>
        public static (int projectiles, bool keptLoaded) Railgun(float skill)
        {
            var w = World.Load();
            var staff = World.LightningStaff();
            w.Build(staff, Skills.SkillType.ElementalMagic, skill, creatures: 0);
            // 2 s, enough for LightningStaff's 1 s reload before the shot.
            w.Run(2f);
            var seen = new HashSet<Projectile>();
            w.PressButton("Attack");
            // 30 frames of collecting, deduplicated by the set, give the number of projectiles one
            // shot fired.
            for (int i = 0; i < 30; i++) { Host.Step(); seen.UnionWith(World.Flying()); }
            w.Run(2f);
            // Unequipped for 0.5 s and equipped again; IsWeaponLoaded is then read after 0.1 s.
            w.Player.UnequipItem(staff);
            w.Run(0.5f);
            w.Player.EquipItem(staff);
            w.Run(0.1f);
            var result = (seen.Count, w.Player.IsWeaponLoaded());
            Console.WriteLine($"ElementalMagic {skill}: one shot fires {result.Item1} projectile(s); loaded again after holstering: {result.Item2}");
            return result;
        }
    }

    public static partial class Jobs
    {
        /// <summary>The loaded lightning staff, the special key (the reload chambers the special shot), then the shot at two monsters.</summary>
        public static World StormField(float skill)
        {
            var w = World.Load();
            var staff = World.LightningStaff();
            w.Build(staff, Skills.SkillType.ElementalMagic, skill, creatures: 2, distance: 8f);
            // Waits for the first load, presses the special key, then waits 2 s for the reload
            // that chambers the special shot.
            w.Run(2f);
            w.PressSpecialKey();
            w.Run(2f);
            Console.WriteLine("special shot chambered: " + StormFieldChamberState.IsSpecial(staff));
            // Same aim as in TranquilizerBolt: from 1.5 m above the feet toward creature 1's
            // centre.
            w.Player.SetLookDir((w.Creatures[0].GetCenterPoint() - w.Player.transform.position - Vector3.up * 1.5f).normalized);
            w.PrintHealth("before the shot");
            w.PressButton("Attack");
            w.Run(0.5f);
            w.PrintHealth("0.5 s after the shot");
            w.Run(3f);
            w.PrintHealth("3.5 s after the shot");
            // This cooldown is looked up by the staff item. The lambda ignores the character it is
            // given and queries with the staff.
            w.PrintCooldown("StormField", (Character c, out CooldownEntry e) => StormFieldWeaponCooldown.CollectEntry(staff, out e));
            return w;
        }
    }

    public static partial class Jobs
    {
        /// <summary>The frost staff, the special key held: the breath spends the eitr and hits the monsters in front many times.</summary>
        public static World GlacialBreath(float skill)
        {
            var w = World.Load();
            w.Build(World.Weapon("StaffIceShards", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic), Skills.SkillType.ElementalMagic, skill, creatures: 2, distance: 3f);
            w.Run(0.5f);
            w.PrintHealth("before");
            Console.WriteLine("eitr before: " + w.Player.GetEitr().ToString("0"));
            // The key is held for the configured breath duration plus 1 s. Each frame on which
            // creature 1 lost health counts as one hit.
            w.Hits = w.PressSpecialKeyCountingHits(Plugin.GbDuration.Value + 1f, hold: true);
            w.Run(1f);
            w.PrintHealth("after the breath");
            Console.WriteLine("hits on creature 1: " + w.Hits + ", eitr after: " + w.Player.GetEitr().ToString("0"));
            w.PrintCooldown("GlacialBreath", GlacialBreathCooldown.CollectEntry);
            return w;
        }

        /// <summary>The wild staff, the special key: the player and an ally at half health heal over the duration.</summary>
        public static World NatureMend(float skill)
        {
            var w = World.Load();
            w.Build(World.Weapon("StaffGreenRoots", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic), Skills.SkillType.ElementalMagic, skill, creatures: 1, distance: 2f);
            var ally = w.Creatures[0];
            // Makes the one creature tamed and of the players' faction, so it is treated as the
            // ally in the summary.
            ally.m_tamed = true;
            ally.m_faction = Character.Faction.Players;
            // Both start at half their own maximum, so any healing has room to show.
            w.Player.SetHealth(w.Player.GetMaxHealth() / 2f);
            ally.SetHealth(ally.GetMaxHealth() / 2f);
            w.Run(0.5f);
            Console.WriteLine($"before: player {w.Player.GetHealth():0.#}, ally {ally.GetHealth():0.#}");
            w.PressSpecialKey();
            // 12 s of running before the health and eitr are read.
            w.Run(12f);
            Console.WriteLine($"after: player {w.Player.GetHealth():0.#}, ally {ally.GetHealth():0.#}, eitr {w.Player.GetEitr():0}");
            w.PrintCooldown("NatureMend", NatureMendCooldown.CollectEntry);
            return w;
        }
    }

    public static partial class Jobs
    {
        /// <summary>Three skeletons summoned by the staff's primary, monsters beside two of them, then the special key.</summary>
        public static World SummonBurst(float skill)
        {
            var w = World.Load();
            var staff = World.Weapon("StaffSkeleton", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.BloodMagic);
            // Built like Build's creature prefab, with the character layer, animation sync and a
            // collider raised 1 m, plus Tameable and the name the search below looks for.
            var skeleton = World.Prefab("Skeleton_Friendly");
            skeleton.layer = LayerMask.NameToLayer("character");
            skeleton.AddComponent<ZSyncAnimation>();
            skeleton.AddComponent<CapsuleCollider>().center = Vector3.up;
            skeleton.AddComponent<Humanoid>().m_name = "$enemy_skelpet";
            skeleton.AddComponent<MonsterAI>();
            skeleton.AddComponent<Tameable>();
            var summoner = World.Prefab("staff_skeleton_action");
            // The staff's primary takes this summoner as its projectile, and its SpawnAbility
            // spawns the skeleton prefab.
            summoner.AddComponent<SpawnAbility>().m_spawnPrefab = new[] { skeleton };
            staff.m_shared.m_attack.m_attackProjectile = summoner;
            // The monsters start 20 m away while the summons are cast; they are moved next to the
            // summons afterwards.
            w.Build(staff, Skills.SkillType.BloodMagic, skill, creatures: 2, distance: 20f);
            for (int i = 0; i < 3; i++) { w.PressButton("Attack"); w.Run(1f); }
            // Finds the live summons by the name given to the prefab. The prefab itself is
            // inactive and so left out.
            var summons = UnityEngine.Object.FindObjectsOfType<Humanoid>().Where(h => h.m_name == "$enemy_skelpet" && h.gameObject.activeInHierarchy).ToList();
            // The summons stand apart, and each monster walks up beside one of the first two.
            for (int i = 0; i < summons.Count; i++) summons[i].transform.position = new Vector3(-8f + 8f * i, 0f, 10f);
            // Summons go to x = -8, 0, 8 at z = 10, and the two monsters to x = -6.5 and 1.5 at z
            // = 10. This needs at least as many summons as creatures.
            for (int i = 0; i < w.Creatures.Count; i++) w.Creatures[i].transform.position = summons[i].transform.position + Vector3.right * 1.5f;
            w.Run(0.2f);
            Console.WriteLine("summons: " + summons.Count);
            w.PrintHealth("before");
            w.PressSpecialKey();
            w.Run(2f);
            // Unity's null test is also true for a destroyed object, so summons that are gone are
            // not counted.
            Console.WriteLine("summons left: " + summons.Count(h => h != null && !h.IsDead()));
            w.PrintHealth("after the key");
            // Queried by the player and the staff's prefab name, not by a CooldownEntry.
            Console.WriteLine($"SummonBurst cooldown: {SummonBurstCooldown.GetRemaining(w.Player, "StaffSkeleton"):0} s left");
            return w;
        }
    }

    public static partial class Jobs
    {
        /// <summary>The player and an ally burning and poisoned; the shield staff's special key.</summary>
        public static World PurifyingWard(float skill)
        {
            var w = World.Load();
            w.Build(World.Weapon("StaffShield", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.BloodMagic), Skills.SkillType.BloodMagic, skill, creatures: 1, distance: 2f);
            var ally = w.Creatures[0];
            ally.m_tamed = true;
            ally.m_faction = Character.Faction.Players;
            // Two status effects named Burning and Poison, 30 s each, on the player and on the
            // ally. The before and after prints list them by name.
            foreach (var c in new Character[] { w.Player, ally })
                foreach (var name in new[] { "Burning", "Poison" })
                {
                    var se = ScriptableObject.CreateInstance<StatusEffect>();
                    se.m_name = name;
                    se.m_ttl = 30f;
                    c.GetSEMan().AddStatusEffect(se);
                }
            w.Run(0.5f);
            w.PrintStatuses("before", ally);
            w.PressSpecialKey();
            w.Run(2f);
            w.PrintStatuses("after the key", ally);
            Console.WriteLine($"PurifyingWard cooldown: {PurifyingWardCooldown.GetRemaining(w.Player):0} s left");
            return w;
        }
    }

    /// <summary>The loader and the game: the plug-in's GameObject, the scene singletons, a player and creatures.</summary>
    public sealed class World
    {
        /// <summary>
        /// Matches the shape of the CollectEntry methods: true with an entry while a cooldown runs.
        /// Lambdas adapt the ones that take other arguments.
        /// </summary>
        internal delegate bool CooldownQuery(Character c, out CooldownEntry entry);

        /// <summary>
        /// The plug-in component Load adds; its Awake runs when it is added.
        /// </summary>
        public Plugin Plugin;
        /// <summary>
        /// Path of the .cfg file, built by Load from the config folder and the plug-in's GUID.
        /// </summary>
        public string ConfigFile;
        /// <summary>
        /// Set by Build; null until Build has run.
        /// </summary>
        public Player Player;
        /// <summary>
        /// Hit count kept by jobs that count hits, so a caller holding the returned world can read
        /// it.
        /// </summary>
        public int Hits;
        /// <summary>
        /// Texts kept by SkillLimit from its last try.
        /// </summary>
        public List<string> Texts = new List<string>();
        /// <summary>
        /// Filled by Build in spawn order, so index 0 is creature 1 in the prints. HatchetHook
        /// replaces one entry after a reload.
        /// </summary>
        public readonly List<Humanoid> Creatures = new List<Humanoid>();

        /// <summary>Holds the game's prefabs: inactive here, while their copies are live objects.</summary>
        static GameObject s_prefabs;

        /// <summary>
        /// Parents a new object under the inactive holder, so components added later stay asleep
        /// until a copy is instantiated. Needs Load to have made the holder first.
        /// </summary>
        public static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(s_prefabs.transform, false);
            return go;
        }

        /// <summary>
        /// Resets the host, sets the config folder (./BepInEx/config unless one is given), makes a
        /// new inactive prefab holder, then adds the plug-in. Every job calls it before anything
        /// else.
        /// </summary>
        public static World Load(string configDir = null)
        {
            Host.Reset();
            Paths.ConfigPath = configDir ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            // The .cfg path is the config folder plus the plug-in's GUID and ".cfg".
            var world = new World { ConfigFile = Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg") };
            s_prefabs = new GameObject("Prefabs");
            s_prefabs.SetActive(false);
            world.Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            return world;
        }

        /// <summary>A weapon item (made after Load, which clears the scene) with its drop prefab (an ItemDrop with a visible mesh child) and an icon.</summary>
        public static ItemDrop.ItemData Weapon(string prefabName, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, float damage = 20f)
        {
            // The prefab is named after the item, and its lower-case name gives the item name:
            // KnifeFlint gives $item_knifeflint.
            var prefab = Prefab(prefabName);
            var model = new GameObject("attach");
            model.transform.SetParent(prefab.transform, false);
            model.AddComponent<MeshRenderer>();
            // A plain long box: the handle along y, the blade wider along x.
            var mesh = new Mesh();
            // Eight corner points: x at -0.05 or 0.3, y at 0 or 1.2, z at -0.02 or 0.02. That
            // makes a box 0.35 m wide, 1.2 m long and 0.04 m thick.
            mesh.vertices = new[] { -0.05f, 0.3f }.SelectMany(x => new[] { 0f, 1.2f }.SelectMany(y => new[] { -0.02f, 0.02f }.Select(z => new Vector3(x, y, z)))).ToArray();
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            prefab.AddComponent<ZNetView>();
            var drop = prefab.AddComponent<ItemDrop>();
            var item = drop.m_itemData;
            item.m_dropPrefab = prefab;
            item.m_shared.m_name = "$item_" + prefabName.ToLowerInvariant();
            item.m_shared.m_itemType = type;
            item.m_shared.m_skillType = skill;
            // A 1×1 sprite, enough for anything that reads the item's first icon.
            item.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero) };
            item.m_shared.m_damages.m_slash = damage;
            item.m_shared.m_attack.m_attackAnimation = "swing";
            item.m_shared.m_secondaryAttack.m_attackAnimation = "secondary";
            if (skill == Skills.SkillType.Spears)
            {
                // The spear's secondary throws it: the projectile carries the spear and leaves it where it lands.
                var thrown = Prefab("projectile_" + prefabName.ToLowerInvariant());
                // The projectile's object is a prefab under the holder; the live copy is made when
                // the spear is thrown.
                var thrownProjectile = thrown.AddComponent<Projectile>();
                thrownProjectile.m_respawnItemOnHit = true;
                thrownProjectile.m_gravity = 5f;
                item.m_shared.m_secondaryAttack.m_attackType = Attack.AttackType.Projectile;
                item.m_shared.m_secondaryAttack.m_attackProjectile = thrown;
                item.m_shared.m_secondaryAttack.m_consumeItem = true;
            }
            if (skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic)
            {
                // A staff's primary casts a bolt for a little eitr.
                var bolt = Prefab("projectile_" + prefabName.ToLowerInvariant());
                // The bolt's projectile prefab, named like the spear's: projectile_ plus the
                // lower-case prefab name.
                bolt.AddComponent<Projectile>();
                item.m_shared.m_attack.m_attackType = Attack.AttackType.Projectile;
                item.m_shared.m_attack.m_attackAnimation = "staff_fireball";
                item.m_shared.m_attack.m_attackProjectile = bolt;
                item.m_shared.m_attack.m_attackEitr = 1f;
                item.m_shared.m_attack.m_attackStamina = 0f;
                item.m_shared.m_secondaryAttack.m_attackType = Attack.AttackType.None;
            }
            if (skill == Skills.SkillType.Crossbows)
            {
                // Crossbow: a projectile fired after a 3.2 s reload at 60 m/s, with bolts as ammo
                // and no secondary.
                item.m_shared.m_ammoType = "$ammo_bolts";
                item.m_shared.m_attack.m_attackType = Attack.AttackType.Projectile;
                item.m_shared.m_attack.m_attackAnimation = "crossbow_fire";
                item.m_shared.m_attack.m_requiresReload = true;
                item.m_shared.m_attack.m_reloadTime = 3.2f;
                item.m_shared.m_attack.m_projectileVel = 60f;
                item.m_shared.m_secondaryAttack.m_attackType = Attack.AttackType.None;
            }
            if (type == ItemDrop.ItemData.ItemType.Bow)
            {
                // Every Bow-typed item, the grappling hook included, fires arrows and loses its
                // secondary here. Dispatcher gives the hook its secondary back after this returns.
                item.m_shared.m_ammoType = "$ammo_arrows";
                item.m_shared.m_attack.m_attackType = Attack.AttackType.Projectile;
                item.m_shared.m_attack.m_attackAnimation = "bow_fire";
                item.m_shared.m_secondaryAttack.m_attackType = Attack.AttackType.None;
            }
            // Before Build there may be no ObjectDB; the ?. then skips the add, and Build adds the
            // prefab once the scene is up.
            ObjectDB.instance?.m_items.Add(prefab);
            return item;
        }

        /// <summary>The lightning staff: a staff whose bolt is loaded first, as a crossbow's.</summary>
        public static ItemDrop.ItemData LightningStaff()
        {
            // Starts from the staff setup in Weapon and adds a 1 s reload and a 40 m/s bolt.
            var staff = Weapon("StaffLightning", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic);
            staff.m_shared.m_attack.m_requiresReload = true;
            staff.m_shared.m_attack.m_reloadTime = 1f;
            staff.m_shared.m_attack.m_projectileVel = 40f;
            return staff;
        }

        /// <summary>The scene, a player holding the weapon at the skill level, and creatures in front of the player.</summary>
        public World Build(ItemDrop.ItemData weapon, Skills.SkillType skill, float level, int creatures = 2, float distance = 3f, string creature = "Greyling")
        {
            // The scene's singletons wake up with their prefabs in place, as the game's scene does.
            var scene = new GameObject("_GameMain");
            // Inactive while the components and prefab lists are filled; the scene is switched on
            // further below.
            scene.SetActive(false);
            var netScene = scene.AddComponent<ZNetScene>();
            // Registers the effect prefab and a spear projectile with 5 gravity, beside the
            // creature prefab added below.
            netScene.m_prefabs.Add(Prefab("fx_Adrenaline1"));
            var spearProjectile = Prefab("projectile_spear");
            spearProjectile.AddComponent<Projectile>().m_gravity = 5f;
            netScene.m_prefabs.Add(spearProjectile);
            var creaturePrefab = Prefab(creature);
            creaturePrefab.layer = LayerMask.NameToLayer("character");
            creaturePrefab.AddComponent<ZSyncAnimation>();
            creaturePrefab.AddComponent<CapsuleCollider>().center = Vector3.up;
            var body = creaturePrefab.AddComponent<Humanoid>();
            body.m_name = "$enemy_" + creature.ToLowerInvariant();
            // Its corpse: the ragdoll that the death effect spawns.
            var ragdoll = Prefab(creature + "_ragdoll");
            ragdoll.AddComponent<Ragdoll>();
            body.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ragdoll } };
            creaturePrefab.AddComponent<MonsterAI>();
            netScene.m_prefabs.Add(creaturePrefab);
            scene.AddComponent<ZNet>();
            // Adds an ObjectDB only when none exists, so one already set up is reused.
            if (ObjectDB.instance == null) scene.AddComponent<ObjectDB>();
            scene.AddComponent<Minimap>();
            scene.AddComponent<MessageHud>();
            var hud = scene.AddComponent<Hud>();
            // The HUD root and its hover text are plain objects made outside the scene object.
            hud.m_rootObject = new GameObject("HudRoot");
            // The HUD's own hover text carries the game's font, which the mod's HUD parts copy.
            hud.m_hoverName = new GameObject("HoverName").AddComponent<TMPro.TextMeshProUGUI>();
            hud.m_hoverName.transform.SetParent(hud.m_rootObject.transform, false);
            hud.m_hoverName.font = new TMPro.TMP_FontAsset { name = "AveriaSerifLibre" };
            var camera = new GameObject("Main Camera");
            camera.transform.SetParent(scene.transform, false);
            // The camera is 6 m behind and 3 m above the origin.
            camera.transform.position = new Vector3(0f, 3f, -6f);
            camera.AddComponent<Camera>();
            camera.AddComponent<GameCamera>();
            // Switching the scene on wakes every component added to it, after their prefabs and
            // fields are set.
            scene.SetActive(true);
            // Adds the weapon's prefab if Weapon ran while no ObjectDB existed and so could not
            // add it.
            if (weapon.m_dropPrefab != null && !ObjectDB.instance.m_items.Contains(weapon.m_dropPrefab)) ObjectDB.instance.m_items.Add(weapon.m_dropPrefab);

            // A 200 m square slab 1 m thick, centred at y = -0.5, so its top face is at y = 0.
            Solid("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f), "terrain");
            var go = new GameObject("Player") { layer = LayerMask.NameToLayer("player") };
            go.AddComponent<ZSyncAnimation>();
            go.AddComponent<VisEquipment>();
            go.AddComponent<CapsuleCollider>();
            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            visual.AddComponent<Animator>();
            visual.AddComponent<CharacterAnimEvent>();
            Player = go.AddComponent<Player>();
            Player.m_name = "Tester";
            // Only the given skill is levelled; jobs needing other skills set them after Build.
            Player.GetSkills().SetSkillLevel(skill, level);
            Player.GetInventory().AddItem(weapon);
            Player.EquipItem(weapon);

            for (int i = 0; i < creatures; i++)
            {
                // Spaced 1.5 m apart and centred on x = 0, facing -z toward the player. For two
                // creatures, x = (0 - 0.5) × 1.5 = -0.75 and (1 - 0.5) × 1.5 = 0.75; one creature
                // stands at x = 0.
                var c = UnityEngine.Object.Instantiate(creaturePrefab, new Vector3((i - (creatures - 1) * 0.5f) * 1.5f, 0f, distance), Quaternion.LookRotation(Vector3.back));
                var h = c.GetComponent<Humanoid>();
                Creatures.Add(h);
            }
            return this;
        }

        public void Run(float seconds) => Host.Run(seconds);

        /// <summary>A stack of wood arrows (or bolts) in the player's inventory; each one fires a flying projectile.</summary>
        public ItemDrop.ItemData GiveArrows(int count, string ammoType = "$ammo_arrows", string name = "$item_arrowwood")
        {
            // Names follow the item name: $item_arrowwood gives projectile_arrowwood here and
            // drop_arrowwood below.
            var projectile = Prefab(name.Replace("$item_", "projectile_"));
            projectile.AddComponent<Projectile>();
            var arrows = new ItemDrop.ItemData { m_stack = count };
            arrows.m_shared.m_name = name;
            arrows.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
            arrows.m_shared.m_ammoType = ammoType;
            arrows.m_shared.m_maxStackSize = 100;
            arrows.m_shared.m_damages.m_pierce = 22f;
            arrows.m_shared.m_attack.m_attackProjectile = projectile;
            // The item that lies in the world when an arrow is dropped.
            var drop = Prefab(name.Replace("$item_", "drop_"));
            drop.AddComponent<ZNetView>();
            // The drop holds a clone of the ammo data, not the stack that goes into the inventory.
            drop.AddComponent<ItemDrop>().m_itemData = arrows.Clone();
            arrows.m_dropPrefab = drop;
            // Registered with ZNetScene and added to the player's inventory, so this needs Build
            // to have run.
            ZNetScene.instance.m_prefabs.Add(drop);
            Player.GetInventory().AddItem(arrows);
            return arrows;
        }

        /// <summary>Presses one of the game's named buttons (ZInput) for one frame.</summary>
        public void PressButton(string name)
        {
            // Down for one frame, up for the next, so the release is seen before any later input.
            ZInput.SetButton(name, true);
            Host.Step();
            ZInput.SetButton(name, false);
            Host.Step();
        }

        /// <summary>Presses a key for one frame.</summary>
        public void PressKey(KeyCode key)
        {
            // Same two-frame pattern as PressButton, for a key read through Input.
            Input.SetKey(key, true);
            Host.Step();
            Input.SetKey(key, false);
            Host.Step();
        }

        /// <summary>Presses the special attack key ([General] SpecialAttackKey) for one frame.</summary>
        public void PressSpecialKey() => PressKey(Plugin.SpecialKey.Value);

        /// <summary>Presses the special key (held all along with `hold`), runs the given seconds and counts the times creature 1 lost health.</summary>
        public int PressSpecialKeyCountingHits(float seconds, bool hold = false)
        {
            // Health is compared each frame against the previous frame's value, so a hit is one
            // frame with a drop, not one point of damage.
            int hits = 0;
            float last = Creatures[0].GetHealth();
            Input.SetKey(Plugin.SpecialKey.Value, true);
            // Counts steps, not game time. The loop runs seconds / 0.02 times, about 200 steps for
            // 4 s.
            for (float t = 0f; t < seconds; t += 0.02f)
            {
                Host.Step();
                // Without `hold`, the key is down only for the first step.
                if (!hold) Input.SetKey(Plugin.SpecialKey.Value, false);
                if (Creatures[0].GetHealth() < last) hits++;
                last = Creatures[0].GetHealth();
            }
            Input.SetKey(Plugin.SpecialKey.Value, false);
            return hits;
        }

        /// <summary>The projectiles flying now.</summary>
        public static IEnumerable<Projectile> Flying() => UnityEngine.Object.FindObjectsOfType<Projectile>().Where(p => p.gameObject.activeInHierarchy);

        /// <summary>Item drops lying in the world (not the models in hands or stuck in monsters).</summary>
        public int DroppedItems() => UnityEngine.Object.FindObjectsOfType<ItemDrop>().Count(d => d.gameObject.activeInHierarchy && d.transform.parent == null);

        /// <summary>The area unloads (the object goes, its ZDO stays) and loads again: a new object for the same ZDO.</summary>
        public Humanoid Reload(Humanoid creature)
        {
            // The ZDO is taken before the object is destroyed, because the reloaded copy must use
            // the same one.
            var zdo = creature.GetComponent<ZNetView>().GetZDO();
            // Unity names instances with a "(Clone)" suffix; stripping it gives the name the
            // prefab has in ZNetScene.
            var prefab = ZNetScene.instance.GetPrefab(creature.name.Replace("(Clone)", ""));
            Vector3 pos = creature.transform.position;
            UnityEngine.Object.Destroy(creature.gameObject);
            // Unity destroys objects at the end of a frame, so one step lets the old object go
            // before the copy is made.
            Host.Step();
            // The saved ZDO is placed in ZNetView.m_initZDO just before Instantiate, so the new
            // object gets that ZDO.
            ZNetView.m_initZDO = zdo;
            var again = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(Vector3.back)).GetComponent<Humanoid>();
            Host.Step();
            return again;
        }

        /// <summary>The game's pick-up: the item goes into the inventory and the drop leaves the world.</summary>
        public void PickUp(ItemDrop drop)
        {
            Player.GetInventory().AddItem(drop.m_itemData);
            // Destroyed through ZNetScene, not with Object.Destroy.
            ZNetScene.instance.Destroy(drop.gameObject);
        }

        /// <summary>A solid box in the world (ground, wall) on the given layer.</summary>
        public void Solid(string name, Vector3 center, Vector3 size, string layer)
        {
            // The layer name is looked up at call time, for example "terrain" or "static_solid".
            var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>The texts shown now (HUD and above characters) under parts whose names start with the prefix.</summary>
        public List<string> HudTexts(string prefix) => UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Text>()
            .Where(t => t.gameObject.activeInHierarchy && !string.IsNullOrEmpty(t.text)
                        && Ancestors(t.transform).Any(a => a.gameObject.name.StartsWith(prefix)))
            .Select(t => t.text).ToList();

        /// <summary>
        /// Yields the transform itself first, then each parent up to the root, so a text whose own
        /// object name matches the prefix counts too.
        /// </summary>
        static IEnumerable<Transform> Ancestors(Transform t) { for (; t != null; t = t.parent) yield return t; }

        /// <summary>
        /// Numbered from 1; prints the name of MonsterAI's target creature, or "none".
        /// </summary>
        public void PrintTargets(string when) => Console.WriteLine(when + ": " + string.Join(", ",
            Creatures.Select((c, i) => $"creature {i + 1} target={(c.GetComponent<MonsterAI>().GetTargetCreature() is Character t ? t.m_name : "none")}")));

        /// <summary>
        /// Straight-line distance from each creature to the player, with two decimals.
        /// </summary>
        public void PrintDistances(string when) => Console.WriteLine(when + ": " + string.Join(", ",
            Creatures.Select((c, i) => $"creature {i + 1} {Vector3.Distance(c.transform.position, Player.transform.position):0.##} m away")));

        /// <summary>
        /// Lists the player's and the ally's status effects by name.
        /// </summary>
        public void PrintStatuses(string when, Character ally) => Console.WriteLine($"{when}: player [" + string.Join(", ", Player.GetSEMan().GetStatusEffects().Select(e => e.m_name))
            + "], ally [" + string.Join(", ", ally.GetSEMan().GetStatusEffects().Select(e => e.m_name)) + "]");

        /// <summary>
        /// Health with one decimal for each creature, in Creatures order.
        /// </summary>
        public void PrintHealth(string when) => Console.WriteLine(when + ": " + string.Join(", ",
            Creatures.Select((c, i) => $"creature {i + 1} health={c.GetHealth():0.#}")));

        /// <summary>
        /// Rounds to whole seconds, so 12.6 left of 30 prints "13 s left of 30 s". It prints "none"
        /// when the query returns false.
        /// </summary>
        internal void PrintCooldown(string name, CooldownQuery query) =>
            Console.WriteLine(name + " cooldown: " + (query(Player, out var e) ? $"{e.Remaining:0} s left of {e.Duration:0} s" : "none"));
    }
}
