using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace UltrakillTAS.Tests
{
    // Savestates, undo and branches, and the rules they rest on.
    public class SaveStateTests
    {
        const string Walk = "version 1\nhost_frametime 0.01666666667\nframes\n----------|f-----|------|-|-|-|300|\n";

        internal static Boot Level(string config = "", string script = null) => new Boot("Level 0-1", root =>
        {
            string dir = Path.Combine(root, "BepInEx", "config");
            if (script != null) File.WriteAllText(Path.Combine(dir, "ULTRAKILL-TAS", "s.uktas"), script);
            File.WriteAllText(Path.Combine(dir, "com.tas.ultrakill.cfg"),
                "[1. General]\n" + (script != null ? "Autoload script = s.uktas\n" : "") + config);
        });

        internal static NewMovement Player => Object.FindObjectOfType<NewMovement>();
        internal static Projectile[] Projectiles => Object.FindObjectsOfType<Projectile>();
        static EnemyIdentifier Filth => Object.FindObjectsOfType<EnemyIdentifier>().First(e => e.enemyType == EnemyType.Filth);

        // Runs single frames until the condition holds (at most max frames).
        internal static void Until(Boot b, Func<bool> condition, int max = 300)
        {
            for (int i = 0; i < max && !condition(); i++) b.Run(1);
            Assert.True(condition(), "condition not reached in " + max + " frames");
        }

        static void Mouse(int button, Boot b)
        {
            EngineInput.MouseButton(button, true);
            b.Run(1);
            EngineInput.MouseButton(button, false);
            b.Run(1);
        }

        // F8 saves to the active slot while the enemy's shot is in flight; the player then
        // is hit, shoots the Filth, throws a coin, turns and walks while the next shot flies; F9
        // brings all of it back.
        [Fact]
        public void F8SavesTheActiveSlotAndF9BringsTheWorldBack()
        {
            using (Boot b = Level("Active savestate slot = 3\n"))
            {
                Until(b, () => Projectiles.Length == 1);
                System.Random gameRandom = new System.Random(1);
                b.Run(1, "key:F8@0");
                Assert.True(b.Shows("Saved slot 3 ("));
                NewMovement nm = Player;
                Vector3 pos = nm.transform.position, shot = Projectiles[0].transform.position;
                float yaw = CameraController.Instance.rotationY, nextUnity = Random.value;
                int nextSystem = gameRandom.Next(), saved = Time.frameCount;

                Mouse(0, b);
                Until(b, () => nm.hp < 100);
                Mouse(1, b);
                EngineInput.MouseDelta(new Vector2(300f, 0f));
                b.Run(1, "key:W@0:200", "key:Space@0");
                Until(b, () => Projectiles.Length == 1);
                int nextShot = Time.frameCount - saved;
                Assert.Equal(2f, Filth.health);
                Assert.Single(Object.FindObjectsOfType<Coin>());
                Assert.NotEqual(yaw, CameraController.Instance.rotationY);
                Assert.True(nm.rb.velocity.magnitude > 10f);

                b.Run(1, "key:F9@0");
                Assert.True(b.Shows("Loaded slot 3 from"));
                Assert.True(b.Shows(" 1 respawned"));
                Assert.Equal(pos, nm.transform.position);
                Assert.Equal(Vector3.zero, nm.rb.velocity);
                Assert.Equal(100, nm.hp);
                Assert.Equal(yaw, CameraController.Instance.rotationY);
                Assert.Equal(3f, Filth.health);
                Projectile respawned = Assert.Single(Projectiles);
                Assert.Equal(shot, respawned.transform.position);
                Assert.Empty(Object.FindObjectsOfType<Coin>());
                Assert.Equal(nextUnity, Random.value);
                Assert.Equal(nextSystem, gameRandom.Next());
                // A second load of the same slot puts the respawned shot's body back too.
                Vector3 flying = respawned.rb.velocity;
                respawned.rb.velocity = Vector3.zero;
                b.Run(1, "key:F9@0");
                Assert.Equal(flying, Assert.Single(Projectiles).rb.velocity);
                int loaded = Time.frameCount;
                // The jump pressed after the save does not come back with the load.
                b.Run(3);
                Assert.Equal(0f, nm.rb.velocity.y);
                Until(b, () => Projectiles.Any(p => p != respawned));
                Assert.Equal(nextShot, Time.frameCount - loaded);
            }
        }

        // F9 during the game's own hitstop (a punch while the TAS is idle) puts the saved time
        // scale back, so game time runs again.
        [Fact]
        public void F9InTheGamesOwnHitstopPutsTheSavedTimeScaleBack()
        {
            using (Boot b = Level())
            {
                b.Run(30).Run(1, "key:F8@0").Run(10, "key:W@0:8", "key:F@9");
                Assert.Equal(0f, Time.timeScale);
                b.Run(1, "key:F9@0");
                Assert.Equal(1f, Time.timeScale);
            }
        }

        // Each F6 step keeps a snapshot; each Ctrl+Z goes back to the tick stepped before.
        [Fact]
        public void CtrlZWhileSteppingReturnsToThePreviousStep()
        {
            using (Boot b = Level(script: Walk))
            {
                b.Run(40);
                TasEngine engine = b.Plugin.Engine;
                NewMovement nm = Player;
                var steps = new List<Tuple<int, Vector3, Vector3>>();
                for (int i = 0; i < 4; i++)
                {
                    b.Run(3, "key:F6@0");
                    steps.Add(Tuple.Create(engine.CurrentTick, nm.transform.position, nm.rb.velocity));
                }
                Assert.NotEqual(steps[1].Item2, steps[3].Item2);
                for (int back = 2; back >= 1; back--)
                {
                    b.Run(2, "key:LeftCtrl+Z@0");
                    Assert.Equal(steps[back], Tuple.Create(engine.CurrentTick, nm.transform.position, nm.rb.velocity));
                    Assert.Contains("Undid to tick " + steps[back].Item1, b.Log);
                }
            }
        }

        // Branches: Restore Branch brings back the world of the "Overwrite from Here" tick, and
        // only in that level; undo and restore with nothing kept say so.
        [Fact]
        public void RestoreBranchReturnsToTheOverwriteTickInItsLevelOnly()
        {
            using (Boot b = Level(script: Walk))
            {
                b.Run(40, "key:Insert@0", "click:Restore Branch@2", "key:LeftCtrl+Z@4");
                Assert.Contains("No branch state has been captured.", b.Log);
                Assert.Contains("Nothing to undo.", b.Log);
                b.Run(3, "key:F6@0").Run(3, "key:F6@0").Run(2, "click:Overwrite from Here@0");
                TasEngine engine = b.Plugin.Engine;
                int tick = engine.CurrentTick;
                Vector3 pos = Player.transform.position;
                Assert.Equal(tick, engine.Script.TotalTicks);
                float yaw = CameraController.Instance.rotationY;
                // Turned after the last step: undo and restore bring the camera back with the state.
                b.Run(12, "key:Insert@0", "key:W@2:14", "key:F6@4", "key:F6@8", "move:900,300@11").Run(2, "key:LeftCtrl+Z@0");
                Assert.Equal(yaw, CameraController.Instance.rotationY);
                b.Run(4, "move:100,300@0", "key:Insert@2");
                Assert.NotEqual(pos, Player.transform.position);

                b.Run(2, "click:Restore Branch@0");
                Assert.Equal(tick, engine.CurrentTick);
                Assert.Equal(tick, engine.Script.TotalTicks);
                Assert.Equal(pos, Player.transform.position);
                Assert.Equal(yaw, b.Plugin.Injector.StagedYaw);

                SceneManager.LoadScene("Level 0-2");
                b.Run(10, "click:Restore Branch@8");
                Assert.Contains("Branch restore failed: Savestate was made in scene 'Level 0-1' but the current scene is 'Level 0-2'.", b.Log);
            }
        }

        // A save below the kill plane is refused, and a slot is dropped with its level: F9 then
        // finds the slot empty and leaves the player where it walked to.
        [Theory]
        [InlineData("Kill plane Y = 5\n", false, "Refusing savestate: player is below the kill plane (Y 1 < 5).")]
        [InlineData("", true, "Saved slot 0 (")]
        public void ARefusedOrDroppedSaveLeavesF9Empty(string config, bool changeLevel, string saveMessage)
        {
            using (Boot b = Level(config))
            {
                b.Run(40, "key:F8@30");
                Assert.Contains(saveMessage, b.Log);
                if (changeLevel) SceneManager.LoadScene("Level 0-2");
                b.Run(60, "key:W@10:30");
                Vector3 walked = Player.transform.position;
                b.Run(2, "key:F9@0");
                Assert.Contains("Slot 0 is empty.", b.Log);
                Assert.Equal(walked, Player.transform.position);
            }
        }

        // The Save slot / Load slot buttons of the TAS window use the active slot and show its summary.
        [Fact]
        public void TheSlotButtonsSaveAndLoadTheActiveSlot()
        {
            using (Boot b = Level("Active savestate slot = 5\n"))
            {
                b.Run(40, "key:Insert@0", "move:400,500@2");
                EngineInput.Scroll(-30);
                b.Run(2, "click:Save slot@1");
                Vector3 pos = Player.transform.position;
                Assert.True(b.Shows("slot 5 @ 0.00s (15 objects, 2 enemies, 1 doors, 0 projectiles"));
                b.Run(40, "key:Insert@0", "key:W@2:30", "key:Insert@38");
                Assert.NotEqual(pos, Player.transform.position);
                b.Run(2, "click:Load slot@0");
                Assert.Equal(pos, Player.transform.position);
            }
        }

        // A script's save statement and load_state command: the load brings the player back to the
        // save's tick; loading an empty slot is reported with its tick and line.
        [Fact]
        public void AScriptSavesAndLoadsByStatementAndCommand()
        {
            using (Boot b = Level(script: "version 1\nhost_frametime 0.01666666667\nframes\n" +
                "----------|f-----|------|-|-|-|20|\nsave 4\n----------|f-----|------|-|-|-|20|\n" +
                "----------|------|------|-|-|-|1|load_state 4\n----------|------|------|-|-|-|5|load_state 8\n"))
            {
                b.Run(40).Run(1, "key:F5@0");
                Until(b, () => b.Log.Contains("save 4 -> savestate slot 4"));
                Vector3 saved = Player.transform.position;
                Until(b, () => b.Plugin.Engine.Finished);
                Assert.Equal(saved, Player.transform.position);
                Assert.Contains("Script command error at tick 42 (line 8): Slot 8 is empty.", b.Log);
            }
        }

        // A load_state 140 ticks after its save (not a multiple of the 6 ticks the physics step
        // phase takes at 1/60 s) puts the save's phase back: the same walk goes as far again.
        [Fact]
        public void ALoadStatePutsTheSavesPhysicsPhaseBack()
        {
            const string Walk3 = "----------|f-----|------|-|90|0|3|", Stand = "----------|------|------|-|90|0|136|\n";
            using (Boot b = Level(script: "version 1\nhost_frametime 0.01666666667\nframes\n----------|------|------|-|90|0|20|\nsave 4\n" +
                Walk3 + "\n" + Stand + Walk3 + "once: load_state 4\n" + Stand))
            {
                b.Run(40).Run(1, "key:F5@0");
                Until(b, () => b.Plugin.Engine.CurrentTick == 160);
                float walked = Player.transform.position.x;
                Until(b, () => b.Plugin.Engine.Finished);
                Assert.True(walked > 0.5f);
                Assert.Equal(walked, Player.transform.position.x);
            }
        }

        // start_type load_state N: Play restores the slot first, or says it is empty and plays
        // from where the player stands.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AScriptStartingFromAStateLoadsItsSlot(bool saved)
        {
            using (Boot b = Level("Active savestate slot = 2\n", "version 1\nhost_frametime 0.01666666667\nstart_type load_state 2\nframes\n----------|------|------|-|-|-|10|\n"))
            {
                b.Run(40);
                Vector3 start = Player.transform.position;
                if (saved) b.Run(1, "key:F8@0");
                b.Run(40, "key:W@0:30");
                Vector3 walked = Player.transform.position;
                b.Run(30, "key:F5@0");
                Assert.Equal(saved ? start : walked, Player.transform.position);
                Assert.Equal(!saved, b.Log.Contains("Startup load_state failed: Slot 2 is empty."));
            }
        }
    }
}
