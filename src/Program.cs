/*
 * Hosts the launcher in-process and drives it from a console command loop. Main creates and starts
 * the service, which also publishes it over IPC. It then reads lines, splits each into a command
 * name and arguments, and dispatches to a handler from the Actions table until 'Close' or end of
 * input, after which it stops the service. Handlers check argument counts, call the service
 * directly and print any exception; most results appear only through the service's own console
 * log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Automation.Launcher.Interfaces;

namespace Brarovo.Front.Automation.Launcher.Console
{
    internal static class Program
    {
        private const string CloseCommand = "Close";
        /// <summary>
        /// Arguments are separated by ' -', so 'CopyItemToCashServer -Run1 -db.sqlite' yields the
        /// command and two arguments. Spaces without a dash stay inside an argument.
        /// </summary>
        private static readonly string[] ArgsSeparator = { " -" };
        /// <summary>
        /// Passed to StartFront and CloseFront; KillFront uses its own fixed limit in the service.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Main matches these keys ignoring case. Close is handled separately and has no entry
        /// here.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, Action<IFrontLauncherService, string[]>> Actions
            = new Dictionary<string, Action<IFrontLauncherService, string[]>>
            {
                { "Help" , Help },
                { "Clear" , Clear },
                { "IsFrontRunning" , IsFrontRunning },
                { "StartFront" , StartFront },
                { "CloseFront" , CloseFront },
                { "KillFront" , KillFront },
                { "CheckItemExists" , CheckItemExists },
                { "DeleteItem" , DeleteItem },
                { "CopyItemFromCashServer" , CopyItemFromCashServer },
                { "CopyItemToCashServer" , CopyItemToCashServer },
                { "GetScripts" , GetScripts },
                { "UploadScript" , UploadScript },
                { "RunScript" , RunScript }
            };

        private static void Clear(IFrontLauncherService service, string[] args)
        {
            System.Console.Clear();
        }

        private static void IsFrontRunning(IFrontLauncherService service, string[] args)
        {
            var response = service.IsFrontRunning();
            // Prints the response object through its ToString.
            System.Console.WriteLine(response);
        }

        private static void StartFront(IFrontLauncherService service, string[] args)
        {
            try
            {
                service.StartFront(Timeout);
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e);
            }
        }

        private static void CloseFront(IFrontLauncherService service, string[] args)
        {
            try
            {
                service.CloseFront(Timeout);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
            }
        }

        private static void KillFront(IFrontLauncherService service, string[] args)
        {
            try
            {
                service.KillFront();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
            }
        }

        private static void Help(IFrontLauncherService service, string[] args)
        {
            System.Console.WriteLine("Avaliable commands:");
            foreach (var action in Actions.Keys)
            {
                System.Console.WriteLine(" - {0}", action);
            }
            // Close is added by hand because it has no entry in the Actions table.
            System.Console.WriteLine(" - {0}", CloseCommand);
        }

        private static void CheckItemExists(IFrontLauncherService service, string[] args)
        {
            // args holds only the parts after the command name, so one argument is required here.
            if (args.Length < 1)
            {
                System.Console.WriteLine("Incorrect args count");
                return;
            }
            try
            {
                service.CheckItemExists(args[0]);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
            }
        }

        private static void DeleteItem(IFrontLauncherService service, string[] args)
        {
            if (args.Length < 1)
            {
                System.Console.WriteLine("Incorrect args count");
                return;
            }
            try
            {
                service.DeleteItem(args[0]);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
            }
        }

        private static void CopyItemFromCashServer(IFrontLauncherService service, string[] args)
        {
            if (args.Length < 2)
            {
                System.Console.WriteLine("Incorrect args count");
                return;
            }
            try
            {
                service.CopyItemFromCashServer(args[0], args[1]);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
            }
        }

        private static void CopyItemToCashServer(IFrontLauncherService service, string[] args)
        {
            if (args.Length < 2)
            {
                System.Console.WriteLine("Incorrect args count");
                return;
            }
            try
            {
                service.CopyItemToCashServer(args[0], args[1]);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// The only handler that prints a result itself: the count, then each name on its own line.
        /// </summary>
        private static void GetScripts(IFrontLauncherService service, string[] args)
        {
            try
            {
                var response = service.GetScripts();
                System.Console.WriteLine($"{response.Value.Length} scripts found:");

                foreach (var script in response.Value)
                {
                    System.Console.WriteLine("\t" + script);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
            }
        }

        private static void UploadScript(IFrontLauncherService service, string[] args)
        {
            // The script body is the second argument, so from the console it is limited to one
            // line with no ' -' in it.
            if (args.Length < 2)
            {
                System.Console.WriteLine("Incorrect args count");
                return;
            }

            try
            {
                service.UploadScript(args[0], args[1]);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
            }
        }

        private static void RunScript(IFrontLauncherService service, string[] args)
        {
            if (args.Length < 1)
            {
                System.Console.WriteLine("Incorrect args count");
                return;
            }

            try
            {
                // No variables can be passed from the console, so the script runs with the default
                // session only.
                service.RunScript(args[0], null);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
            }
        }

        private static void Main()
        {
            var service = new FrontLauncher();
            service.Start();

            System.Console.WriteLine(@"Launcher started. Enter 'Help' to see avaliable commands.");
            while (true)
            {
                var command = System.Console.ReadLine();
                // ReadLine returns null at end of input, for example when redirected input runs
                // out, which ends the loop just like Close.
                if (command == null) break;

                if (!string.IsNullOrEmpty(command))
                {
                    // A line such as ' -' splits into nothing and is skipped.
                    var args = command.Split(ArgsSeparator, StringSplitOptions.RemoveEmptyEntries);
                    if (args.Length == 0) continue;
                    // Only the command name is lower-cased for matching; arguments keep their
                    // case.
                    command = args[0].ToLowerInvariant();

                    if (command == CloseCommand.ToLowerInvariant()) break;

                    var action = Actions.FirstOrDefault(p => command == p.Key.ToLowerInvariant());
                    // FirstOrDefault on a dictionary returns a default pair with a null key when
                    // nothing matches, which is how an unknown command is detected.
                    if (action.Key != null)
                    {
                        action.Value(service, args.Skip(1).ToArray());
                    }
                    else
                    {
                        System.Console.WriteLine("Command not found");
                    }
                }
            }
            // Runs after the loop, so the IPC channel is unregistered before the process waits for
            // a final key.
            service.Stop();

            System.Console.WriteLine(@"Launcher stopped. Press any key to exit.");
            System.Console.Read();
        }
    }
}
