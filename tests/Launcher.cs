/*
 * Runs the built launcher console under mono in a throwaway home folder and connects a remote
 * client to it. The constructor copies the exe, the PowerShell assembly and a config whose empty
 * setting is filled with the Front path, points XDG_CONFIG_HOME and MONO_REGISTRY_PATH into the
 * home, starts the process and gathers stdout and stderr into one buffer. It then reads the object
 * URI the launcher prints and builds a remoting proxy for IFrontLauncherService. Tests use Send
 * and WaitFor on the console or Service; Dispose stops the process, kills Front processes and
 * deletes the home.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Brarovo.Front.Automation.Launcher.Interfaces;
using Xunit;

// The launcher's IPC channel name is fixed: one launcher at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Front.Automation.Launcher.Tests
{
    // The built launcher run by mono as a user runs it, in a temporary home, with a remote client.
    internal sealed class Launcher : IDisposable
    {
        private const string ExeName = "Brarovo.Front.Automation.Launcher.Console.exe";
        /// <summary>
        /// Four levels up from the test output folder to stubs/braratroFront.Net.exe; tests use it
        /// as Front and as the API host.
        /// </summary>
        public static readonly string FrontStub = Path.GetFullPath(Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "braratroFront.Net.exe"));

        /// <summary>
        /// One client IPC channel for the whole test process, registered before any proxy is made;
        /// registering a second channel under the same name would throw, so it is not done per
        /// Launcher.
        /// </summary>
        static Launcher()
        {
            RemotingHelper.CreateAndRegisterIpcChannel(null, false);
        }

        private readonly Process process;
        /// <summary>
        /// Filled from the reader threads of both streams, so every access locks it.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// Offset in output just past the last matched text; WaitFor searches from here.
        /// </summary>
        private int seen;

        /// <summary>
        /// The default "" leaves the config's empty value, so the launcher has no Front path
        /// setting.
        /// </summary>
        public Launcher(string frontPath = "")
        {
            Home = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
            var bin = Path.Combine(Home, "bin");
            Directory.CreateDirectory(bin);
            foreach (var file in new[] { ExeName, "System.Management.Automation.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(bin, file));
            }
            // Every value="" in the copied config gets frontPath, since Replace changes each
            // occurrence.
            File.WriteAllText(Path.Combine(bin, ExeName + ".config"),
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ExeName + ".config"))
                    .Replace("value=\"\"", "value=\"" + frontPath + "\""));

            var startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, ExeName) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Home
            };
            // BraratroPath and CashServerPath follow from this folder, and Mono reads its emulated
            // registry from the folder SetRegistryValues writes.
            startInfo.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, "config");
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Home, "registry");

            process = new Process { StartInfo = startInfo };
            // Both streams share one buffer, so WaitFor also matches error output; the null sent
            // at stream end adds an empty line.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            var uri = Regex.Match(WaitFor("Launcher marshaled at '"), @"Launcher marshaled at '([^']+)'").Groups[1].Value;
            // The proxy is built only after the launcher reports it has started.
            WaitFor("Launcher started");
            Service = (IFrontLauncherService)Activator.GetObject(typeof(IFrontLauncherService),
                "ipc://" + Addresses.FrontLauncherChannelName + "/" + uri);
        }

        public string Home { get; }

        public IFrontLauncherService Service { get; }

        public string BraratroPath => Path.Combine(Home, "config", "braratro");

        public string CashServerPath => Path.Combine(BraratroPath, "CashServer");

        public void Send(string command)
        {
            // Each command is one line on the launcher's standard input.
            process.StandardInput.WriteLine(command);
        }

        // Waits for the text after what was waited for before; returns the output from there.
        public string WaitFor(string text)
        {
            // Gives up after 60 seconds, polling every 50 ms outside the lock.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                lock (output)
                {
                    var all = output.ToString();
                    // Example: a match ending at offset 40 sets seen to 40, so text before it is
                    // never matched again; the returned text starts at the old seen, not at the
                    // match, so it also covers output printed before the match.
                    var index = all.IndexOf(text, seen, StringComparison.Ordinal);
                    if (index >= 0)
                    {
                        var rest = all.Substring(seen);
                        seen = index + text.Length;
                        return rest;
                    }
                    if (DateTime.UtcNow > deadline)
                    {
                        throw new TimeoutException($"'{text}' not printed; output:{Environment.NewLine}{all}");
                    }
                }
                Thread.Sleep(50);
            }
        }

        public void SetRegistryValues(string key, params string[] namesAndValues)
        {
            // Example: key Software\braratro\RMS\Front with "Path", dir writes
            // registry/LocalMachine/software/braratro/rms/front/values.xml holding one string
            // value named Path. Arguments are read as name, value pairs, so an odd count throws on
            // the last name.
            var folder = Path.Combine(new[] { Home, "registry", "LocalMachine" }
                .Concat(key.ToLowerInvariant().Split('\\')).ToArray());
            Directory.CreateDirectory(folder);
            var values = new StringBuilder("<values>");
            for (var i = 0; i < namesAndValues.Length; i += 2)
            {
                values.Append($"<value name=\"{namesAndValues[i]}\" type=\"string\">{namesAndValues[i + 1]}</value>");
            }
            File.WriteAllText(Path.Combine(folder, "values.xml"), values.Append("</values>").ToString());
        }

        public static Process[] FrontProcesses()
        {
            // Matches by name across the whole machine, not only this launcher's children.
            return Process.GetProcessesByName("braratroFront.Net")
                .Concat(Process.GetProcessesByName("Brarovo.Front.Api.Host")).ToArray();
        }

        public void Dispose()
        {
            // Close is sent and stdin closed, then the launcher has 10 seconds to exit before it
            // is killed.
            if (!process.HasExited)
            {
                Send("Close");
                process.StandardInput.Close();
                if (!process.WaitForExit(10000))
                {
                    process.Kill();
                }
            }
            // Leftover Front and API host processes are killed so the next test starts with none
            // running.
            foreach (var front in FrontProcesses())
            {
                front.Kill();
            }
            // The home is deleted last, after the processes using files in it have ended.
            Directory.Delete(Home, true);
        }
    }
}
