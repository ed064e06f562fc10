/*
 * Checks the helper against the files of the device folder: "light" gives the sensor reading, "ac"
 * picks the power source, and "min" and "max" give the backlight limits. The helper's result lands
 * in "power" or "battery". One test runs the helper as its own process under Mono and waits for
 * its timer. The others build a frmRunner in this process and call its tick handler directly,
 * after writing settings.xml and the reload marker, so each tick first reads the new settings.
 * Exceptions are matched against a window titled "Other" kept in the foreground.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using GLightRunner;
using Xunit;

namespace GLight.Tests
{
    public class RunnerTests : Harness
    {
        /// <summary>
        /// Entry 0 can never hold a reading of 0 or more, and the trailing empty entry is skipped.
        /// With the reading of 100 set below, the match is entry 2, 51 to 150, so the base level is
        /// 2.
        /// </summary>
        private const string Ranges = "<Values>-1,-1|0,50|51,150|151,255|</Values>";

        /// <summary>
        /// A reading of 100 on mains power, with backlight limits 1 and 8 for clamping exception
        /// results.
        /// </summary>
        public RunnerTests()
        {
            this.Set("light", 100);
            this.Set("ac", 1);
            this.Set("min", 1);
            this.Set("max", 8);
        }

        [Fact]
        public void TheHelperSetsTheLevelWhoseRangeHoldsTheReadingAndTakesNewSettingsOnReload()
        {
            // Power starts at 9, so reaching 2 shows that the helper wrote it.
            this.Set("power", 9);
            WriteSettings("<Enabled>True</Enabled><UpdateInterval>200</UpdateInterval>" + Ranges);
            using (Process runner = Start("GLightRunner.exe"))
            {
                // Waits up to five seconds for the helper process to start and tick at 200 ms.
                Assert.True(Until(() => this.Get("power") == 2));
                // Switching to battery makes the next ticks write the battery level instead.
                this.Set("ac", 0);
                Assert.True(Until(() => this.Get("battery") == 2));

                // Now 100 falls in 90 to 110, entry 1. Only the marker's presence counts, never
                // its text.
                WriteSettings("<Enabled>True</Enabled><UpdateInterval>200</UpdateInterval><Values>-1,-1|90,110|</Values>");
                File.WriteAllText(Path.Combine(Dir, "reload"), "Blub");
                // The helper deletes the marker before reloading, so its absence together with
                // level 1 shows that the reload happened.
                Assert.True(Until(() => this.Get("battery") == 1 && !File.Exists(Path.Combine(Dir, "reload"))));
                // On battery the power level is left as it was.
                Assert.Equal(2, this.Get("power"));
                // The helper ends only when its process is killed.
                runner.Kill();
            }
        }

        [Fact]
        public void ExceptionsMatchTheForegroundTitleOrProcessFileAndStayWithinTheDeviceLimits()
        {
            this.WithRunner(runner =>
            {
                // The title "Other" matches, and a plain number replaces the range level 2
                // outright, giving 7.
                this.Apply(runner, Ranges + "<ExceptionNames>Other|</ExceptionNames><ExceptionLevels>7|</ExceptionLevels>");
                Assert.Equal(7, this.Get("power"));
                // Nav matches neither the title nor a module. GLight.exe is the file name of a
                // module of this process, which owns the foreground window, so i3 raises 2 to 5.
                this.Apply(runner, Ranges + "<ExceptionNames>Nav|GLight.exe|</ExceptionNames><ExceptionLevels>1|i3|</ExceptionLevels>");
                Assert.Equal(5, this.Get("power"));
                // The trailing a resets the idle timer, seen as "idle" 1, and 2 + 9 = 11 is
                // clamped to the maximum 8.
                this.Apply(runner, Ranges + "<ExceptionNames>Other|</ExceptionNames><ExceptionLevels>i9a|</ExceptionLevels>");
                Assert.Equal(8, this.Get("power"));
                Assert.Equal(1, this.Get("idle"));
                // 2 - 5 = -3 is raised to the minimum 1, and "idle" still reads 1 from the tick
                // before.
                this.Apply(runner, Ranges + "<ExceptionNames>Other|</ExceptionNames><ExceptionLevels>d5|</ExceptionLevels>");
                Assert.Equal(1, this.Get("power"));
                Assert.Equal(1, this.Get("idle"));
            });
        }

        [Fact]
        public void WithoutARangeTheCurrentLevelIsTheBaseAndDisabledLeavesTheLevelAlone()
        {
            // On battery at level 4, and the settings below hold no range that contains 100.
            this.Set("battery", 4);
            this.Set("ac", 0);
            this.WithRunner(runner =>
            {
                // No range matches, so the base is the current battery level 4, and i2 gives 6.
                this.Apply(runner, "<Values>-1,-1|0,10|</Values><ExceptionNames>Other|</ExceptionNames><ExceptionLevels>i2|</ExceptionLevels>");
                Assert.Equal(6, this.Get("battery"));
                // Only the level of the present source is written.
                Assert.False(File.Exists(Path.Combine(this.Device, "power")));

                // The tick still reads disabled settings through the marker, then returns before
                // touching the level, so the battery stays at 6.
                WriteSettings("<Enabled>False</Enabled>" + Ranges);
                File.WriteAllText(Path.Combine(Dir, "reload"), "Blub");
                Click(runner, "tmrUpdate_Tick");
                Assert.Equal(6, this.Get("battery"));
            });
        }

        /// <summary>
        /// A disabled helper on a thread of its own, under a foreground window titled "Other".
        /// </summary>
        private void WithRunner(Action<frmRunner> test)
        {
            // The constructor loads these disabled settings, so a tick of the helper's own timer
            // changes nothing before an Apply.
            WriteSettings("<Enabled>False</Enabled>");
            OnUiThread(() =>
            {
                using (Form other = new Form())
                using (frmRunner runner = new frmRunner())
                {
                    // It is shown and given a DoEvents so that it is the foreground window whose
                    // title ExceptionOption reads.
                    other.Text = "Other";
                    other.Show();
                    Application.DoEvents();
                    test(runner);
                }
            });
        }

        /// <summary>
        /// Saves enabled settings as the settings program does, with the reload marker, and lets the
        /// helper's timer tick once.
        /// </summary>
        private void Apply(frmRunner runner, string settings)
        {
            // LoadOptions overwrites only the lists these settings name, so anything left out
            // keeps the value of the Apply before.
            WriteSettings("<Enabled>True</Enabled>" + settings);
            // The marker makes the tick call LoadOptions before it computes the level.
            File.WriteAllText(Path.Combine(Dir, "reload"), "Blub");
            Click(runner, "tmrUpdate_Tick");
        }
    }
}
