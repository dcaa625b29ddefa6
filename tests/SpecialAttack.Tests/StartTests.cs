/*
 * Starts the plugin in a fresh temporary folder and captures the console to check the load log and
 * the cfg file it writes. It then edits the file and starts again, to prove that a value from the
 * file is read back in.
 */
using System;
using System.IO;
using SpecialAttackExample;
using Xunit;

namespace SpecialAttack.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_binds_the_config_writes_the_cfg_and_applies_every_patch()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sa-start-" + Guid.NewGuid().ToString("N"));
            var log = new StringWriter();
            // The real console is restored in finally, so a failed load does not leave later tests
            // writing to the captured log.
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try { World.Load(dir); }
            finally { Console.SetOut(console); }

            Assert.Contains("SpecialAttack 1.2.7 로드 완료", log.ToString());
            Assert.Contains("실패 0개", log.ToString());
            string path = Path.Combine(dir, "com.specialattack.plugin.cfg");
            string cfg = File.ReadAllText(path);
            Assert.Contains("[HuntersVolley]", cfg);

            // A value changed in the file is the one read at the next start.
            File.WriteAllText(path, cfg.Replace("Cooldown = 22", "Cooldown = 7"));
            World.Load(dir);
            // The setting that had 22 now reads back as 7 after the second start.
            Assert.Equal(7f, SpecialAttackPlugin.Plugin.QsCooldown.Value);
        }
    }
}
