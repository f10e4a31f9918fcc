/*
 * Describes a stored procedure: its dates, which only its own assembly can set, its definition
 * text, file and line count.
 */
using System;

namespace Brironix.ERPAnalyser.Probe
{
	public class DBStoredProcedureInfo : DBObjectInfo
	{
        public DateTime CreatedDate { get; internal set; }
        public DateTime ModifiedDate { get; internal set; }
        public String Definition { get; set; }
        public String DefinitionFile { get; set; }
        public int LinesOfCode { get; set; }
    }
}
