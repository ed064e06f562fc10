/*
 * Runs the starter twice with a three-second startup delay, checking that each run takes about
 * that long and only the first adds a helper.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

namespace GLight.Tests
{
    public class StarterTests : Harness
    {
        [Fact]
        public void StarterWaitsTheStartupDelayThenStartsTheHelperUnlessItsWindowExists()
        {
            // Written before the first helper starts, which reads it as it starts.
            WriteSettings("<StartupDelay>3</StartupDelay>");
            Stopwatch watch = Stopwatch.StartNew();
            using (Process starter = Start("GLightStarter.exe"))
                Assert.True(starter.WaitForExit(10000));
            // 3000 ms matches the StartupDelay of 3 written above; 9000 stays below the 10-second
            // exit wait.
            Assert.InRange(watch.ElapsedMilliseconds, 3000, 9000);
            List<int> runners = Runners(1);
            Assert.Single(runners);

            watch.Restart();
            using (Process starter = Start("GLightStarter.exe"))
                Assert.True(starter.WaitForExit(10000));
            Assert.InRange(watch.ElapsedMilliseconds, 3000, 9000);
            // An unchanged runner list means the second run started no new helper.
            Assert.Equal(runners, Runners(1));
        }
    }
}
