/*
 * Shapes XML for XmlSerializer: a SqlVersion root holding SqlVersionRow elements, each with child
 * elements named after its five properties.
 */
using System.Xml.Serialization;

namespace Brironix.ERPAnalyser.Probe
{
    [XmlTypeAttribute( AnonymousType = true )]
    [XmlRootAttribute( Namespace = "", IsNullable = false )]
    public class SqlVersion
    {
        /// <summary>
        /// Each array item becomes its own SqlVersionRow child of the root, with no wrapping
        /// element.
        /// </summary>
        [XmlElementAttribute( "SqlVersionRow" )]
        public SqlVersionRow[] SqlVersionRow { get; set; }
    }

    [XmlTypeAttribute( AnonymousType = true )]
    public class SqlVersionRow
    {
        public string SQLServerName { get; set; }

        public string SQLVersionNumber { get; set; }

        public string SQLVersion { get; set; }

        public string SQLServicePack { get; set; }

        public string SQLEdition { get; set; }
    }
}
