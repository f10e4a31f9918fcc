/*
 * Takes the settings path from the single argument and loads it into Settings.Current before any
 * probe runs. It then fills one report with every probe and prints it to standard output as
 * indented JSON, with enum values written as names.
 */
using System;
using System.Linq;
using Brironix.ERPAnalyser.Core;
using Brironix.ERPAnalyser.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brironix.ERPAnalyser
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: Brironix.ERPAnalyser.exe SETTINGS.json");
                return 1;
            }

            Settings.Current = Settings.Load(args[0]);
            Console.WriteLine(JsonConvert.SerializeObject(RunProbes(), Formatting.Indented, new StringEnumConverter()));
            return 0;
        }

        /// <summary>
        /// Creates every probe in this assembly and runs each on one report.
        /// </summary>
        public static ReportAnalysis RunProbes()
        {
            var reportAnalysis = new ReportAnalysis();
            // Probes run in the order GetTypes returns them, and nothing here sorts that order.
            // Passing true to CreateInstance lets private constructors be used.
            foreach (var probeType in typeof(ProbeBase).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ProbeBase)) && !t.IsAbstract))
            {
                ((ProbeBase)Activator.CreateInstance(probeType, true)).Run(reportAnalysis);
            }

            return reportAnalysis;
        }
    }
}
