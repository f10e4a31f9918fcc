/*
 * Describes a view with its dates, definition text, file, line count, and a complexity type and
 * score that start from the default rating.
 */
using Brironix.ERPAnalyser.Schema;
using System;

namespace Brironix.ERPAnalyser.Probe
{
    public class DBView : DBObjectInfo
    {
        public ComplexityType ComplexityType { get; set; } = Brironix.ERPAnalyser.Schema.ComplexityRating.Default.Type;
        public int Complexity { get; set; } = Brironix.ERPAnalyser.Schema.ComplexityRating.Default.Score;
        /// <summary>
        /// Builds a new rating from the current type and score on each call, so changes to either
        /// are reflected.
        /// </summary>
        public IComplexityRating ComplexityRating() => new ComplexityRating( ComplexityType, Complexity );

        public DateTime CreatedDate { get; set; }
        public DateTime ModifiedDate { get; set; }
        public String Definition { get; set; }
        public String DefinitionFile { get; set; }
        public int LinesOfCode { get; set; }
    }
}
