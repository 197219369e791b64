/*
 * Runs a remotable service that starts, closes or kills the Front desktop process. It checks,
 * deletes and copies items between a CashServer folder and a TestData folder under the user's
 * application data, and it uploads and runs PowerShell scripts kept in a Scripts folder. The
 * static constructor fixes the folder paths once; Start publishes this instance over an IPC
 * channel and Stop withdraws it. Operations that take names build paths against a base folder and
 * refuse any path IsWithin places outside it. Results go back through the response helpers, which
 * also log the message to the console and a log file, tagged with the calling method's name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Brarovo.Front.Automation.Launcher.Console.Helpers;
using Brarovo.Front.Automation.Launcher.Interfaces;
using Brarovo.Front.Automation.Launcher.Interfaces.Data;

namespace Brarovo.Front.Automation.Launcher.Console
{
    /// <summary>
    /// Derives from MarshalByRefObject so remote clients get a proxy, and each of their calls runs
    /// in this process against this one instance.
    /// </summary>
    internal sealed class FrontLauncher : MarshalByRefObject, IFrontLauncherService
    {
        private const string BraratroFolder = "braratro";
        private const string AutomationFolder = "FrontAutomation";
        private const string TestDataFolder = "TestData";
        private const string ScriptsFolder = "Scripts";
        private const string CashServerFolder = "CashServer";
        private const string LogFile = "FrontLauncher.log";

        /// <summary>
        /// Two install layouts are probed under the local machine hive, the older key first;
        /// GetFrontPathFromRegistry sets the lookup order.
        /// </summary>
        private const string RegKeyBraratroRmsOld = @"Software\Brarovo\braratroRMS";
        private const string RegKeyBraratroRmsNew = @"Software\braratro\RMS\Front";
        private const string RegValueFrontInstalled = "FrontInstalled";
        private const string RegValueInstallDirOld = "InstallDir";
        private const string RegValueInstallDirNew = "Path";
        private const string RegValueFrontInstallDir = "-ps-FrontInstallDir";

        private const string FrontFolder = "Front.Net";

        private const string FrontFileName = "braratroFront.Net.exe";
        private const string FrontProcessName = "braratroFront.Net";
        private const string ApiHostProcessName = "Brarovo.Front.Api.Host";

        private const string PsFileExtension = "ps1";

        /// <summary>
        /// Set once by the static constructor. CashServerPath is only computed and is not created
        /// here, so until that folder exists the item operations report missing items.
        /// </summary>
        private static readonly string CashServerPath;
        private static readonly string LogFilePath;
        private static readonly string TestDataPath;
        private static readonly string ScriptsPath;

        static FrontLauncher()
        {
            CashServerPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                BraratroFolder,
                CashServerFolder);

            var automationPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                BraratroFolder,
                AutomationFolder);

            if (!Directory.Exists(automationPath))
                Directory.CreateDirectory(automationPath);

            LogFilePath = Path.Combine(automationPath, LogFile);

            TestDataPath = Path.Combine(automationPath, TestDataFolder);
            if (!Directory.Exists(TestDataPath))
                Directory.CreateDirectory(TestDataPath);

            ScriptsPath = Path.Combine(automationPath, ScriptsFolder);
            if (!Directory.Exists(ScriptsPath))
                Directory.CreateDirectory(ScriptsPath);
        }

        /// <summary>
        /// Kept so Stop can unregister the same channel that Start registered; it is null until
        /// Start runs.
        /// </summary>
        private System.Runtime.Remoting.Channels.IChannel channel;

        public void Start()
        {
            // Registered before the object is marshaled, so the URI built below is served on this
            // channel.
            channel = RemotingHelper.CreateAndRegisterIpcChannel(Addresses.FrontLauncherChannelName, true);

            // The URI embeds the entry assembly's file version, so a client must build the same
            // URI with the same version to connect. If there is no version attribute, an empty
            // string fills the placeholder.
            var uri = string.Format(Addresses.FrontLauncherServiceUriFormat,
                AssemblyHelper.GetAssemblyVersion(System.Reflection.Assembly.GetEntryAssembly()));

            System.Runtime.Remoting.RemotingServices.Marshal(
                this,
                uri,
                typeof(IFrontLauncherService)
                );

            Log($"Launcher marshaled at '{uri}'");
        }

        public void Stop()
        {
            System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel(channel);
            System.Runtime.Remoting.RemotingServices.Disconnect(this);
            Log("Launcher stopped");
        }

        /// <summary>
        /// Returning null gives the marshaled object an infinite lease, so remoting never drops it
        /// for being idle; it stays published until Stop calls Disconnect.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public Response<bool> IsFrontRunning()
        {
            // Matches by process name without extension, and any one instance counts as running.
            var running = Process.GetProcessesByName(FrontProcessName).Any();

            return SuccessfulResponse(running, $"Front is running : {running}");
        }

        public Response StartFront(TimeSpan timeout)
        {
            Log("Start Front started.");

            // if front path specified in config - use it
            var frontPath = System.Configuration.ConfigurationManager.AppSettings["FrontPath"];

            // else try get front path from registry
            if (string.IsNullOrEmpty(frontPath))
            {
                Log("Front path is empty. Trying to get path from registry.");
                frontPath = GetFrontPathFromRegistry();
            }

            if (string.IsNullOrEmpty(frontPath))
            {
                return ErrorResponse("Incorrect front path");
            }

            if (!File.Exists(frontPath))
            {
                return ErrorResponse("File '" + frontPath + "' not exists");
            }

            // Checked only after the path is validated, so a bad path is reported even when Front
            // is already up.
            if (Process.GetProcessesByName(FrontProcessName).Any())
            {
                return SuccessfulResponse("Front is already running");
            }

            // The watcher is subscribed before Process.Start, so polling is already running when
            // the process appears. The event is set once a poll finds a Front process, and Wait
            // returns false after the timeout. Disposing the subscription stops polling in both
            // cases.
            using (var evt = new ManualResetEventSlim())
            using (SubscribeForCondition(
                () => Process.GetProcessesByName(FrontProcessName).Length > 0,
                evt.Set))
            {
                // Success only means that a process with the expected name exists, not that its
                // window is ready.
                Process.Start(frontPath);

                if (!evt.Wait(timeout))
                {
                    return ErrorResponse("Front not started (timeout)");
                }
            }

            return SuccessfulResponse("Front started");
        }

        public Response CloseFront(TimeSpan timeout)
        {
            Log("Close Front started");

            if (!Process.GetProcessesByName(FrontProcessName).Any())
            {
                return SuccessfulResponse("Front not running");
            }

            // The condition waits for the Front process count to reach zero, so the event fires
            // only when every instance has exited, including any that started after the list below
            // was taken.
            using (var evt = new ManualResetEventSlim())
            using (SubscribeForCondition(
                () => Process.GetProcessesByName(FrontProcessName).Length == 0,
                evt.Set))
            {
                var frontProcesses = Process.GetProcessesByName(FrontProcessName);

                foreach (var frontProcess in frontProcesses)
                {
                    // CloseMainWindow only asks each process to close through its main window. A
                    // process with no window, or one that prompts the user, can keep running until
                    // the timeout.
                    frontProcess.CloseMainWindow();
                }

                if (!evt.Wait(timeout))
                {
                    return ErrorResponse("Front not closed (timeout)");
                }
            }

            return SuccessfulResponse("Front closed");
        }

        public Response KillFront()
        {
            Log("Kill Front started");

            if (!Process.GetProcessesByName(FrontProcessName).Any())
            {
                return SuccessfulResponse("Front not running");
            }

            // Same wait pattern as CloseFront, but with a fixed 15-second limit instead of a
            // caller-supplied timeout. The condition watches only Front processes, so the API host
            // processes killed below are not awaited.
            using (var evt = new ManualResetEventSlim())
            using (SubscribeForCondition(
                () => Process.GetProcessesByName(FrontProcessName).Length == 0,
                evt.Set))
            {
                var frontProcesses = Process.GetProcessesByName(FrontProcessName);
                
                foreach (var frontProcess in frontProcesses)
                {
                    frontProcess.Kill();
                }

                // API host processes are terminated along with Front, but only when at least one
                // Front process was running at the check above.
                var apiHostProcesses = Process.GetProcessesByName(ApiHostProcessName);

                foreach (var apiHostProcess in apiHostProcesses)
                {
                    apiHostProcess.Kill();
                }

                if (!evt.Wait(TimeSpan.FromSeconds(15)))
                {
                    return ErrorResponse("Front not killed (timeout)");
                }
            }

            Log("Front almost killed");


            // Ensure that all front files are released
            Thread.Sleep(TimeSpan.FromSeconds(2.5));
            return SuccessfulResponse("Front killed");
        }

        public Response<bool> CheckItemExists(string itemToCheck)
        {
            if (string.IsNullOrEmpty(itemToCheck))
            {
                return ErrorResponse<bool>("Item to check not specified");
            }

            // itemToCheck is relative to CashServerPath. An absolute path replaces the base in
            // Path.Combine, and IsWithin then refuses it unless it still lies under CashServer.
            // For example, '..\Other' resolves beside CashServer and is refused.
            var itemPath = Path.Combine(CashServerPath, itemToCheck);
            if (!IsWithin(CashServerPath, itemPath))
            {
                return ErrorResponse<bool>("Incorrect item path");
            }

            // True for either a folder or a file of that name; the response does not say which.
            var result = Directory.Exists(itemPath) || File.Exists(itemPath);

            return SuccessfulResponse(result, $"Item exists: {result}");
        }

        public Response DeleteItem(string item)
        {
            if (string.IsNullOrEmpty(item))
            {
                return ErrorResponse("Item not specified");
            }

            var itemPath = Path.Combine(CashServerPath, item);
            if (!IsWithin(CashServerPath, itemPath))
            {
                return ErrorResponse("Incorrect item path");
            }

            try
            {
                // Folders are checked first and removed recursively with all their contents. Any
                // exception during deletion becomes an error response instead of reaching the
                // caller.
                if (Directory.Exists(itemPath))
                {
                    Directory.Delete(itemPath, true);

                    return SuccessfulResponse("Folder '" + itemPath + "' deleted");
                }

                if (File.Exists(itemPath))
                {
                    File.Delete(itemPath);

                    return SuccessfulResponse("File '" + itemPath + "' deleted");
                }

                return ErrorResponse("Item '" + itemPath + "' not exists");
            }
            catch (Exception ex)
            {
                return ErrorResponse($"Item '{itemPath}' not deteled. Exception: {ex}");
            }
        }

        public Response CopyItemFromCashServer(string destinationFolderName, string itemToSave)
        {
            Log("Copying Item '" + itemToSave + "' from CashServer to " + destinationFolderName);

            if (string.IsNullOrEmpty(destinationFolderName))
            {
                return ErrorResponse("Folder name not specified");
            }

            if (string.IsNullOrEmpty(itemToSave))
            {
                return ErrorResponse("Item to save not specified");
            }

            // dest is a caller-named subfolder of TestData, and the item keeps its
            // CashServer-relative name inside it. For example, folder 'Run1' and item
            // 'data.sqlite' copy CashServer\data.sqlite to TestData\Run1\data.sqlite.
            var dest = Path.Combine(TestDataPath, destinationFolderName);
            var sourcePath = Path.Combine(CashServerPath, itemToSave);
            var destinationPath = Path.Combine(dest, itemToSave);

            // All three checks matter: the folder name could climb out of TestData, and the item
            // name could climb out of CashServer on one side or out of dest on the other. A folder
            // name of '.' resolves to TestData itself, which lacks the trailing separator IsWithin
            // requires, so it is refused.
            if (!IsWithin(TestDataPath, dest)
                || !IsWithin(CashServerPath, sourcePath)
                || !IsWithin(dest, destinationPath))
            {
                return ErrorResponse("Incorrect item path");
            }

            if (!Directory.Exists(dest))
            {
                Directory.CreateDirectory(dest);
            }

            // Exceptions from CopyItem are not caught here and propagate to the caller, unlike in
            // CopyItemToCashServer.
            return CopyItem(sourcePath, destinationPath, itemToSave);
        }

        public Response CopyItemToCashServer(string sourceFolderName, string itemToCopy)
        {
            Log("Copying Item '" + itemToCopy + "' from " + sourceFolderName + " to CashServer");

            if (string.IsNullOrEmpty(sourceFolderName))
            {
                return ErrorResponse("Folder name not specified");
            }

            if (string.IsNullOrEmpty(itemToCopy))
            {
                return ErrorResponse("Item to save not specified");
            }
            // Mirror of CopyItemFromCashServer, except that nothing is created on the TestData
            // side, so the source folder must already exist.
            var sourceFolderPath = Path.Combine(TestDataPath, sourceFolderName);
            var sourcePath = Path.Combine(sourceFolderPath, itemToCopy);
            var destinationPath = Path.Combine(CashServerPath, itemToCopy);

            if (!IsWithin(TestDataPath, sourceFolderPath)
                || !IsWithin(sourceFolderPath, sourcePath)
                || !IsWithin(CashServerPath, destinationPath))
            {
                return ErrorResponse("Incorrect item path");
            }

            try
            {
                // Copying a file into a CashServer subfolder that does not exist makes File.Copy
                // throw; that and any other exception is logged and returned as an error.
                return CopyItem(sourcePath, destinationPath, itemToCopy);
            }
            catch (Exception e)
            {
                var errorMessage = $"Copying '{itemToCopy}' from '{sourceFolderName}' to CashServer failed: '{e}'";
                Log(errorMessage);
                return ErrorResponse(errorMessage);
            }
        }

        /// <summary>
        /// Normalizes both paths with GetFullPath, so '..' segments and absolute inputs are
        /// resolved before comparing. It then requires path to start with the base plus one
        /// separator, ignoring case. For base C:\Data, C:\Data\a passes, while C:\DataX\a and
        /// C:\Data itself fail.
        /// </summary>
        private static bool IsWithin(string basePath, string path)
        {
            var root = Path.GetFullPath(basePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Treats sourcePath as a folder first, then as a file, and fails if it is neither. A
        /// folder copy merges into any existing destination: files already there but not in the
        /// source are left alone, and files with the same name are overwritten.
        /// </summary>
        private static Response CopyItem(string sourcePath, string destinationPath, string itemToSave)
        {
            if (Directory.Exists(sourcePath))
            {
                // Rebuilds the folder tree first so every target folder exists before files are
                // copied. Each path is mapped by replacing the source prefix: for source C:\A\x
                // and destination C:\B\x, C:\A\x\s becomes C:\B\x\s.
                foreach (var directory in Directory.EnumerateDirectories(sourcePath, "*", SearchOption.AllDirectories))
                {
                    Directory.CreateDirectory(directory.Replace(sourcePath, destinationPath));
                }

                // Covers a source folder with no subfolders, whose root the loop above never
                // creates.
                if (!Directory.Exists(destinationPath))
                {
                    Directory.CreateDirectory(destinationPath);
                }

                foreach (var file in Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories))
                {
                    File.Copy(file, file.Replace(sourcePath, destinationPath), true);
                }

                return SuccessfulResponse("Directory '" + itemToSave + "' successfully copied");
            }

            if (File.Exists(sourcePath))
            {
                // Overwrites an existing destination file; its parent folder must already exist.
                File.Copy(sourcePath, destinationPath, true);

                return SuccessfulResponse("File '" + itemToSave + "' successfully copied");
            }

            return ErrorResponse("Unknown item to copy (" + itemToSave + ")");
        }

        public Response<string[]> GetScripts()
        {
            // Only the top level of Scripts is searched, and names come back without the
            // extension, which is the form RunScript accepts.
            var scripts = Directory
                .EnumerateFiles(ScriptsPath, "*." + PsFileExtension)
                .Select(Path.GetFileNameWithoutExtension).ToArray();

            return SuccessfulResponse(scripts, $"{scripts.Length} scripts available");
        }

        public Response UploadScript(string name, string data)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return ErrorResponse("Script name not specified");
            }

            // The extension test is case-sensitive, so 'setup' becomes 'setup.ps1' while
            // 'setup.PS1' becomes 'setup.PS1.ps1'.
            var nameWithExt = name.EndsWith("." + PsFileExtension)
                ? name
                : name + "." + PsFileExtension;

            var path = Path.Combine(ScriptsPath, nameWithExt);
            if (!IsWithin(ScriptsPath, path))
            {
                return ErrorResponse("Incorrect script name");
            }

            // Overwrites any script with the same name; a null body writes an empty file.
            File.WriteAllText(path, data ?? string.Empty);

            return SuccessfulResponse($"File {nameWithExt} uploaded");
        }

        public Response<string> RunScript(
            string name,
            System.Collections.Generic.IDictionary<string, string> args = null)
        {
            if (string.IsNullOrEmpty(name))
            {
                return ErrorResponse<string>("Script name not specified");
            }

            // Names map to files exactly as in UploadScript, so a name returned by GetScripts or
            // passed to UploadScript finds the same file.
            var filePath = Path.Combine(ScriptsPath,
                name.EndsWith("." + PsFileExtension)
                    ? name
                    : name + "." + PsFileExtension);

            if (!IsWithin(ScriptsPath, filePath))
            {
                return ErrorResponse<string>("Incorrect script name");
            }

            if (!File.Exists(filePath))
            {
                return ErrorResponse<string>($"Script \"{name}\" not found");
            }
            
            // Each run gets a fresh default session state, so variables set in one call are not
            // visible in the next.
            var iss = System.Management.Automation.Runspaces.InitialSessionState.CreateDefault();

            if (args != null)
            {
                foreach (var arg in args)
                {
                    // An empty key aborts the whole run before any runspace is opened.
                    if (string.IsNullOrEmpty(arg.Key))
                    {
                        return ErrorResponse<string>("Variable name not specified");
                    }

                    // Each entry becomes a session variable with the key as its name and the
                    // string as its value, which the script reads as $Key.
                    iss.Variables.Add(
                        new System.Management.Automation.Runspaces.SessionStateVariableEntry(
                            arg.Key, arg.Value, null));
                }
            }
            // Makes the pipeline execute on the thread that calls Invoke rather than on a separate
            // thread.
            iss.ThreadOptions = System.Management.Automation.Runspaces.PSThreadOptions.UseCurrentThread;

            using (var runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(iss))
            {
                runspace.Open();

                var invoker = new System.Management.Automation.RunspaceInvoke(runspace);
                // Sets the policy at process scope before the script is invoked, so the execution
                // policy of this process does not stop the script file from loading.
                invoker.Invoke("Set-ExecutionPolicy Unrestricted -scope Process");

                using (invoker)
                using (var ps = System.Management.Automation.PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    // The script is added by its full path, so PowerShell runs that file rather
                    // than looking up a command by name.
                    ps.AddCommand(filePath);

                    try
                    {
                        var res = ps.Invoke();
                        // Output objects are joined with newlines using ToString, and a script
                        // with no output yields an empty string. Only an exception thrown by
                        // Invoke becomes an error response.
                        var resultMessage = res.Count == 0
                            ? string.Empty
                            : string.Join(Environment.NewLine, res.Select(p => p.ToString()));
                        return SuccessfulResponse<string>(resultMessage, $"Script \"{name}\" successfully invoked");
                    }
                    catch (Exception e)
                    {
                        return ErrorResponse<string>($"Script \"{name}\" error: {e}");
                    }
                }
            }
        }

        /// <summary>
        /// CallerMemberName fills caller with the invoking method's name, so the log line is tagged
        /// with the operation, for example '[StartFront] Front started'. When called from CopyItem,
        /// the tag is '[CopyItem]'.
        /// </summary>
        private static Response SuccessfulResponse(string message, [CallerMemberName] string caller = null)
        {
            Log(message, caller);

            return new Response(true, message);
        }

        private static Response<T> SuccessfulResponse<T>(T value, string message, [CallerMemberName] string caller = null)
        {
            Log(message, caller);

            return new Response<T>(true, message, value);
        }

        private static Response ErrorResponse(string message, [CallerMemberName] string caller = null)
        {
            LogError(message, caller);

            return new Response(false, message);
        }

        /// <summary>
        /// Failure responses for typed operations carry default(T): false for Response&lt;bool&gt;
        /// and null for Response&lt;string&gt;.
        /// </summary>
        private static Response<T> ErrorResponse<T>(string message, [CallerMemberName] string caller = null)
        {
            LogError(message, caller);

            return new Response<T>(false, message, default(T));
        }

        /// <summary>
        /// Writes each line to the console and appends it to the log file. The timestamp uses the
        /// current culture's long time pattern and includes no date.
        /// </summary>
        private static void Log(string data, [CallerMemberName] string caller = null)
        {
            var message = $"{DateTime.Now:T} [{caller ?? string.Empty}] {data}";
            System.Console.WriteLine(message);
            File.AppendAllText(LogFilePath, message + Environment.NewLine);
        }

        private static void LogError(string data, [CallerMemberName] string caller = null)
        {
            // The colour is set only around this one line and reset afterwards; the file copy of
            // the line carries no error marker.
            System.Console.ForegroundColor = ConsoleColor.Red;
            Log(data, caller);
            System.Console.ResetColor();
        }

        /// <summary>
        /// Polls condition on a thread-pool task every 100 ms until it becomes true, then runs
        /// action once and stops. The returned handle cancels the polling, and the token source is
        /// disposed only after the task finishes, so the loop never reads a disposed source.
        /// </summary>
        private static IDisposable SubscribeForCondition(Func<bool> condition, Action action)
        {
            var cts = new CancellationTokenSource();

            var task = Task.Run(() =>
            {
                while (!cts.IsCancellationRequested)
                {
                    if (condition())
                    {
                        action();
                        cts.Cancel();
                    }
                    else
                    {
                        // Waiting on the token's handle instead of sleeping lets cancellation end
                        // the 100 ms pause at once.
                        cts.Token.WaitHandle.WaitOne(100);
                    }
                }
            }, cts.Token);

            return new Disposable(() => { cts.Cancel(); task.ContinueWith(t => cts.Dispose()); });
        }

        /// <summary>
        /// Runs the given action on Dispose, and runs it again on every further call to Dispose.
        /// </summary>
        private sealed class Disposable : IDisposable
        {
            private readonly Action action;

            public Disposable(Action action)
            {
                if (action == null)
                    throw new ArgumentNullException(nameof(action));

                this.action = action;
            }

            public void Dispose() => action();
        }

        /// <summary>
        /// Uses the older key only when its FrontInstalled value is set. There, the install-dir
        /// value gives the executable's folder directly; otherwise InstallDir is combined with
        /// Front.Net. Next, the newer key's Path value is combined with the executable name.
        /// Returns null when nothing is found, which StartFront reports as an incorrect path.
        /// </summary>
        private static string GetFrontPathFromRegistry()
        {
            if (!string.IsNullOrEmpty(ReadRegistryStringValue(RegKeyBraratroRmsOld, RegValueFrontInstalled)))
            {
                var frontInstallDir = ReadRegistryStringValue(RegKeyBraratroRmsOld, RegValueFrontInstallDir);
                if (!string.IsNullOrEmpty(frontInstallDir))
                {
                    return Path.Combine(frontInstallDir, FrontFileName);
                }

                var installDir = ReadRegistryStringValue(RegKeyBraratroRmsOld, RegValueInstallDirOld);
                if (!string.IsNullOrEmpty(installDir))
                {
                    return Path.Combine(installDir, FrontFolder, FrontFileName);
                }
            }

            if (!string.IsNullOrEmpty(ReadRegistryStringValue(RegKeyBraratroRmsNew, RegValueInstallDirNew)))
            {
                var installDir = ReadRegistryStringValue(RegKeyBraratroRmsNew, RegValueInstallDirNew);
                if (!string.IsNullOrEmpty(installDir))
                {
                    return Path.Combine(installDir, FrontFileName);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns an empty string when the key is missing and null when the value is missing;
        /// callers treat both alike through IsNullOrEmpty. Both registry handles are disposed on
        /// return.
        /// </summary>
        private static string ReadRegistryStringValue(string keyName, string valueName)
        {
            using (var localKey = GetLocalMachineKey())
            using (var key = localKey.OpenSubKey(keyName))
            {
                return key == null ? string.Empty : (string)key.GetValue(valueName);
            }
        }

        /// <summary>
        /// Picks the 64-bit view on a 64-bit OS, so a 32-bit process reads the native hive instead
        /// of being redirected to WOW6432Node. The caller owns and disposes the returned key.
        /// </summary>
        private static RegistryKey GetLocalMachineKey()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem
                    ? RegistryView.Registry64
                    : RegistryView.Registry32);
        }
    }
}
