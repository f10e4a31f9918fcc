using System;
using System.Data.Linq;

namespace Brironix.ERPAnalyser.Core
{
    /// <summary>
    /// Names a probe script so that Utils.RunProbeScript can find it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ProbeScriptAttribute : Attribute
    {
        public string Name { get; }

        public ProbeScriptAttribute(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// A script of LINQ to SQL queries run against the environment's database through Db.
    /// </summary>
    public abstract class ProbeScript<T>
    {
        public DataContext Db { get; set; }

        public abstract T Run();
    }
}
