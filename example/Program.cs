/*
 * Runs the patch monitor once from the command line: the first argument is the task id, every
 * later Name=Value argument becomes a task parameter, and the values of the response are printed
 * one per line to standard output.
 */
using System;
using System.Collections;
using dradaria.agent.framework;
using dradaria.agent.module.PatchMonitoringModule;

namespace RunPatchMonitor
{
    /// <summary>
    /// Does the agent's part for one task: RunPatchMonitor.exe TASK_ID [Name=Value ...]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: RunPatchMonitor.exe TASK_ID [Name=Value ...]");
                return 2;
            }

            var parameters = new Hashtable();
            for (int i = 1; i < args.Length; i++)
            {
                // Only the first '=' splits the pair, so a value may itself contain '='; a name
                // with no '=' gets an empty value, and a repeated name keeps its last value.
                var pair = args[i].Split(new[] { '=' }, 2);
                parameters[pair[0]] = pair.Length > 1 ? pair[1] : string.Empty;
            }

            var module = new PatchMonitorV2();
            var response = module.Execute(new DTORequest(int.Parse(args[0]), parameters));
            Console.WriteLine(response.dumpToString2());
            return 0;
        }
    }
}
