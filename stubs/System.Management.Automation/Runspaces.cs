// Stand-in for the runspace part of the PowerShell hosting API (System.Management.Automation),
// which no package served here loads in a net48 Mono process. Only the members the launcher calls;
// each command runs in a new `pwsh` process after the runspace's variables are set.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace System.Management.Automation.Runspaces
{
    public enum PSThreadOptions
    {
        UseCurrentThread
    }

    public sealed class SessionStateVariableEntry
    {
        /// <summary>
        /// The description is dropped, unlike the real entry, which exposes it as Description.
        /// </summary>
        public SessionStateVariableEntry(string name, object value, string description)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    public sealed class InitialSessionState
    {
        public List<SessionStateVariableEntry> Variables { get; } = new List<SessionStateVariableEntry>();

        public PSThreadOptions ThreadOptions { get; set; }

        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState initialSessionState)
        {
            return new Runspace(initialSessionState);
        }
    }

    public sealed class Runspace : IDisposable
    {
        private readonly InitialSessionState initialSessionState;
        private string setup;

        internal Runspace(InitialSessionState initialSessionState)
        {
            this.initialSessionState = initialSessionState;
        }

        public void Open()
        {
            // Values are turned into strings here, while the real runspace keeps each variable's
            // object and its type.
            setup = string.Concat(initialSessionState.Variables.Select(v =>
                $"Set-Variable -Name {Quote(v.Name)} -Value {Quote(Convert.ToString(v.Value))}; "));
        }

        internal static string Quote(string text)
        {
            return "'" + (text ?? string.Empty).Replace("'", "''") + "'";
        }

        // Runs the command in pwsh; each output line is one object, a terminating error throws.
        internal Collection<PSObject> Invoke(string command)
        {
            var script = setup + command + Environment.NewLine + "exit 0";
            var startInfo = new ProcessStartInfo("pwsh",
                "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(error.Result.Trim());
                }

                var lines = output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
                if (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
                {
                    lines.RemoveAt(lines.Count - 1);
                }

                return new Collection<PSObject>(lines.Select(l => new PSObject(l)).ToList());
            }
        }

        public void Dispose()
        {
        }
    }
}
