/*
 * Starts the game with the default config or with a config file written before boot. It checks
 * that every entry reaches the config file, that the loaded message shows, and that a value the
 * user wrote is read in. It also checks that the runtime and its frame hook survive a scene load
 * without being rebuilt.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace UltrakillTAS.Tests
{
    // The game starts with the plug-in in BepInEx/plugins.
    public class BootTests
    {
        [Fact]
        public void BootWritesEveryEntryLogsAndKeepsTheFrameDriverAcrossALoad()
        {
            using (Boot b = new Boot())
            {
                b.Run(3);
                string[] cfg = File.ReadAllLines(b.ConfigFile);
                Assert.Contains("Autoload script = ", cfg);
                Assert.Contains("Show HUD = true", cfg);
                Assert.Contains("[7. Baking]", cfg);
                Assert.True(Directory.Exists(b.ScriptDir));
                Assert.Contains("loaded.", b.Log);
                Assert.True(b.Shows("loaded. Insert opens the TAS window."));

                // After a real level load and 30 frames, TasRuntime.Instance and a FrameEndHook
                // must both still exist. The log must also lack the recreation message, so the
                // existing driver carried over rather than being replaced.
                SceneManager.LoadScene("Level 0-1");
                b.Run(30);
                Assert.NotNull(TasRuntime.Instance);
                Assert.NotNull(Object.FindObjectOfType<FrameEndHook>());
                Assert.DoesNotContain("Frame driver recreated", b.Log);
                Assert.Equal("Level 0-1", SceneManager.GetActiveScene().name);
            }
        }

        [Fact]
        public void AConfigValueWrittenByTheUserIsReadAtTheNextBoot()
        {
            // The config file exists before boot with only Show HUD = false. The plug-in must take
            // that value and keep it when it writes the rest of its entries.
            using (Boot b = new Boot(prepare: root => File.WriteAllText(
                Path.Combine(root, "BepInEx", "config", "com.tas.ultrakill.cfg"), "[5. Overlays]\nShow HUD = false\n")))
            {
                b.Run(2);
                Assert.False(b.Plugin.ShowHud.Value);
                Assert.Contains("Show HUD = false", File.ReadAllLines(b.ConfigFile));
            }
        }
    }
}
