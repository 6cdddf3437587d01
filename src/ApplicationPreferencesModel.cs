namespace ValroVan
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3752.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.elratia.com/ValroVan/xmlschema")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://www.elratia.com/ValroVan/xmlschema", ElementName = "Preferences", DataType = "string", IsNullable = true)]
    public class ApplicationPreferencesModel
    {

        private System.Collections.Generic.List<ApplicationPreferencesItemModel> itemsField;

        [System.Xml.Serialization.XmlElementAttribute("Item", IsNullable = true)]
        public System.Collections.Generic.List<ApplicationPreferencesItemModel> Items
        {
            get
            {
                return this.itemsField;
            }
            set
            {
                this.itemsField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3752.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.elratia.com/ValroVan/xmlschema")]
    public class ApplicationPreferencesItemModel
    {

        private string keyField;

        private string valueField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Key
        {
            get
            {
                return this.keyField;
            }
            set
            {
                this.keyField = value;
            }
        }

        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }
    }
}
