using Brironix.ERPAnalyser.Schema;

namespace Brironix.ERPAnalyser.Core
{
    /// <summary>
    /// A probe fills its part of the report. The start creates every subclass by reflection, so
    /// their constructors may stay private.
    /// </summary>
    public abstract class ProbeBase
    {
        public abstract string ProbeName { get; }

        protected abstract void RunInternal(ReportAnalysis reportAnalysis);

        public void Run(ReportAnalysis reportAnalysis)
        {
            Logger.LogInformation($"{ProbeName} : started");
            RunInternal(reportAnalysis);
            Logger.LogInformation($"{ProbeName} : finished");
        }
    }
}
