/*
 * Tests the launcher's control of Front through the remote service and the console: starting from
 * a configured path or from registry values, closing, killing, and the messages for a second start
 * or a missing executable. Each test owns a Launcher, whose Dispose kills leftover Front
 * processes.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Brarovo.Front.Automation.Launcher.Tests
{
    public class FrontControlTests
    {
        /// <summary>
        /// Timeout given to StartFront and CloseFront.
        /// </summary>
        private static readonly System.TimeSpan Timeout = System.TimeSpan.FromSeconds(15);

        [Fact]
        public void StartsFrontFromSettingAndClosesIt()
        {
            // FrontStub is written into the config setting, so the launcher starts that file while
            // the registry stays empty.
            using (var launcher = new Launcher(Launcher.FrontStub))
            {
                Assert.False(launcher.Service.IsFrontRunning().Value);

                var started = launcher.Service.StartFront(Timeout);
                Assert.True(started.Success, started.Message);
                Assert.True(launcher.Service.IsFrontRunning().Value);

                // A second StartFront while Front runs answers with this message; only Message is
                // checked, not Success.
                Assert.Equal("Front is already running", launcher.Service.StartFront(Timeout).Message);

                var closed = launcher.Service.CloseFront(Timeout);
                Assert.True(closed.Success, closed.Message);
                Assert.False(launcher.Service.IsFrontRunning().Value);
            }
        }

        [Fact]
        public void StartsFrontFromRegistryAndKillsItWithApiHost()
        {
            // With no configured path, the launcher reads Path under Software\braratro\RMS\Front
            // from the fake registry; the stub is copied under both process names FrontProcesses
            // looks for.
            using (var launcher = new Launcher())
            {
                var installDir = Path.Combine(launcher.Home, "Front");
                Directory.CreateDirectory(installDir);
                File.Copy(Launcher.FrontStub, Path.Combine(installDir, "braratroFront.Net.exe"));
                var apiHost = Path.Combine(installDir, "Brarovo.Front.Api.Host.exe");
                File.Copy(Launcher.FrontStub, apiHost);
                launcher.SetRegistryValues(@"Software\braratro\RMS\Front", "Path", installDir);

                // Started through the console instead of the service; WaitFor blocks until "Front
                // started" is printed.
                launcher.Send("StartFront");
                launcher.WaitFor("Front started");
                // The API host is started outside the launcher, so KillFront is shown to end it
                // too, leaving no process of either name.
                Process.Start(apiHost);

                var killed = launcher.Service.KillFront();
                Assert.True(killed.Success, killed.Message);
                Assert.Empty(Launcher.FrontProcesses());
            }
        }

        [Fact]
        public void StartFrontFailsWithoutFrontFile()
        {
            using (var launcher = new Launcher())
            {
                // No setting and no registry values give "Incorrect front path".
                Assert.Equal("Incorrect front path", launcher.Service.StartFront(Timeout).Message);

                // InstallDir is joined with Front.Net/braratroFront.Net.exe, so "/missing" leads
                // to a failure naming that full path.
                launcher.SetRegistryValues(@"Software\Brarovo\braratroRMS", "FrontInstalled", "1", "InstallDir", "/missing");
                var response = launcher.Service.StartFront(Timeout);
                Assert.False(response.Success);
                Assert.Equal("File '/missing/Front.Net/braratroFront.Net.exe' not exists", response.Message);
            }
        }
    }
}
