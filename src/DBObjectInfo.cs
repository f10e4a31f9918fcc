/*
 * Base for database objects, naming each by its schema and name.
 */
namespace Brironix.ERPAnalyser.Probe
{
    public class DBObjectInfo
    {
        public string SchemaName { get; set; }
        public string Name { get; set; }
    }
}
