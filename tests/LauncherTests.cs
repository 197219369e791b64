/*
 * Tests the console command loop and a plain remote call on a fresh launcher.
 */
using Xunit;

namespace Brarovo.Front.Automation.Launcher.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void StartsAndAnswersConsoleCommands()
        {
            // the launcher has printed "Launcher marshaled at" and "Launcher started"
            using (var launcher = new Launcher())
            {
                launcher.Send("Help");
                // Help ends with " - Close", and WaitFor returns all text printed before it, so
                // other entries can be checked.
                var help = launcher.WaitFor(" - Close");
                Assert.Contains(" - CopyItemToCashServer", help);
                Assert.Contains(" - RunScript", help);

                launcher.Send("NoSuchCommand");
                launcher.WaitFor("Command not found");

                // Commands match regardless of case; one argument where two are needed gives
                // "Incorrect args count".
                launcher.Send("copyitemfromcashserver -OnlyFolder");
                launcher.WaitFor("Incorrect args count");

                launcher.Send("isfrontrunning");
                launcher.WaitFor("Front is running : False");

                // Dispose sends its own Close only if the process has not exited.
                launcher.Send("Close");
                launcher.WaitFor("Launcher stopped");
            }
        }

        [Fact]
        public void RemoteClientCallsTheService()
        {
            using (var launcher = new Launcher())
            {
                // No Front is running, so the call succeeds with Value false.
                var response = launcher.Service.IsFrontRunning();

                Assert.True(response.Success);
                Assert.False(response.Value);
            }
        }
    }
}
