// Stand-in for the command part of the PowerShell hosting API (System.Management.Automation):
// only the members the launcher calls, run through the runspace's pwsh process.
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public sealed class PSObject
    {
        private readonly object value;

        public PSObject(object value)
        {
            this.value = value;
        }

        public override string ToString() => Convert.ToString(value);
    }

    public sealed class RunspaceInvoke : IDisposable
    {
        private readonly Runspace runspace;

        public RunspaceInvoke(Runspace runspace)
        {
            this.runspace = runspace;
        }

        public Collection<PSObject> Invoke(string script)
        {
            return runspace.Invoke(script);
        }

        public void Dispose()
        {
        }
    }

    public sealed class PowerShell : IDisposable
    {
        private string command;

        public Runspace Runspace { get; set; }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        /// <summary>
        /// Each call replaces the stored command, unlike the real AddCommand, which appends to a
        /// pipeline.
        /// </summary>
        public PowerShell AddCommand(string cmdlet)
        {
            command = "& " + Runspace.Quote(cmdlet);
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            return Runspace.Invoke(command);
        }

        public void Dispose()
        {
        }
    }
}
