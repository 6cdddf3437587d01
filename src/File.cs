using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.StyleSheets;

namespace ValroVan
{
	// Theme info file
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "0.0.0.0")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.elratia.com/ValroVan/xmlschema")]
	[System.Xml.Serialization.XmlRootAttribute("File", Namespace="http://www.elratia.com/ValroVan/xmlschema", IsNullable=true)]
	public class ThemeFile {

		private string valueField;

		[System.Xml.Serialization.XmlTextAttribute()]
		public string Value {
			get {
				return this.valueField;
			}
			set {
				this.valueField = value;
			}
		}
	}
}
