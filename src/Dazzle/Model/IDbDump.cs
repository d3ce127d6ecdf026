/*
 * Lets an object write itself into XML, either under a parent element or into a given element.
 */
using System.Xml;

namespace Dazzle.Model {
	public interface IDbDump {
		void DbDumpChild(XmlElement parent, string options);
		void DbDumpSelf(XmlElement e, string options);
	}
}
