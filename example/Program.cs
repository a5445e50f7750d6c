/*
 * Hosts a vault application against a vault loaded from one JSON file and a configuration read as
 * text from another, then plays the remaining arguments as actions against that host. Each action
 * is split into a verb and an argument and passed to the matching host call. After each action,
 * and once before the first, the host's queued tasks run and each result is printed, so every ">
 * action" line is followed by the task lines it caused. The exit code is 2 for too few arguments
 * or an unknown verb, and 0 once all actions are handled.
 */
using System;
using System.IO;
using System.Linq;
using MFiles.VAF.Extensions;
using MFiles.VAF.Hosting;
using MFilesAPI;

namespace GraphConnector.Example
{
    /// <summary>
    /// The start: does the M-Files server's part for the vault application in an in-memory vault.
    /// Usage: VAULT.json CONFIG.json ACTION... with the actions command:ID, save:FILE, checkin:TYPE-ID,
    /// delete:TYPE-ID, destroy:TYPE-ID, run:TASKTYPE, wait:SECONDS and dashboard.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args) => Run(new VaultApplication(), args, Console.Out);

        /// <summary>Hosts the application and runs the actions in order; after each, the queued tasks finish and are printed.</summary>
        public static int Run(VaultApplicationBase application, string[] args, TextWriter output)
        {
            // The two file paths are required; with exactly two, the host starts, its startup
            // tasks are printed, and the run ends with 0.
            if (args.Length < 2)
            {
                output.WriteLine("Usage: VAULT.json CONFIG.json ACTION...");
                return 2;
            }

            var host = new VaultApplicationHost(application, Vault.Load(args[0]), File.ReadAllText(args[1]));
            Print(host, output);
            foreach (var action in args.Skip(2))
            {
                // Splits at the first colon only: "command:a:b" gives verb "command" and argument
                // "a:b", while "dashboard" gives verb "dashboard" with an empty argument.
                var (verb, argument) = action.IndexOf(':') is var colon and >= 0 ? (action.Substring(0, colon), action.Substring(colon + 1)) : (action, "");
                output.WriteLine($"> {action}");
                switch (verb)
                {
                    case "command":
                        var (succeeded, message) = host.RunCommand(argument);
                        output.WriteLine(succeeded ? $"message: {message}" : $"error: {message}");
                        break;
                    case "save":
                        var errors = host.SaveConfiguration(File.ReadAllText(argument));
                        output.WriteLine(errors.Any() ? "rejected: " + string.Join(" | ", errors) : "saved");
                        break;
                    case "checkin":
                        host.CheckIn(ObjectType(argument), ObjectId(argument));
                        break;
                    case "delete":
                        host.Delete(ObjectType(argument), ObjectId(argument));
                        break;
                    case "destroy":
                        host.Destroy(ObjectType(argument), ObjectId(argument));
                        break;
                    case "run":
                        host.RunNow(argument);
                        break;
                    case "wait":
                        // Seconds are parsed with the invariant culture, so "1.5" means one and a
                        // half seconds on any machine's locale.
                        host.Wait(TimeSpan.FromSeconds(double.Parse(argument, System.Globalization.CultureInfo.InvariantCulture))).ForEach(o => output.WriteLine($"task: {o}"));
                        break;
                    case "dashboard":
                        output.WriteLine(host.DashboardHtml());
                        break;
                    default:
                        output.WriteLine($"unknown action: {action}");
                        // Stops at once, so the actions after an unknown one never run.
                        return 2;
                }
                Print(host, output);
            }
            return 0;
        }

        private static void Print(VaultApplicationHost host, TextWriter output) =>
            host.RunTasks().ForEach(o => output.WriteLine($"task: {o}"));

        /// <summary>
        /// "0-12" gives type 0 here and id 12 in ObjectId; an argument without a dash makes
        /// ObjectId throw, which ends the run.
        /// </summary>
        private static int ObjectType(string typeAndId) => int.Parse(typeAndId.Split('-')[0]);
        private static int ObjectId(string typeAndId) => int.Parse(typeAndId.Split('-')[1]);
    }
}
