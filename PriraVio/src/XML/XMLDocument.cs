/*
 * Wraps a root XMLTag whose name is the file the document came from.
 */
namespace PriraVio.XML
{
	public class XMLDocument
	{
		public XMLTag parent;

		public string File { get { return parent.name; } }

		public XMLDocument(string name) { parent = new XMLTag(name); }
		public XMLDocument(XMLTag parent) { this.parent = parent; }
	}
}
