namespace SecurityAdministrationInterface
{
    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("wsdl", "2.0.50727.1432")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.intel.com/platform/client/SecurityAdministration/2004/01")]
    public class AdminAclEntryExType
    {
        private string usernameField;

        private byte[] digestPasswordField;

        public System.String Username
        {
            get { return this.usernameField; }
            set 
            {
                if (string.IsNullOrEmpty(value) || value.Length > 32)
                    throw (new System.ArgumentException("Argument error - username must be between 1 to 32 chararcters")); 
                this.usernameField = value;
            
            }
        }

        [System.Xml.Serialization.XmlElement(DataType = "base64Binary")]
        public byte[] DigestPassword
        {
            get { return this.digestPasswordField; }
            set { this.digestPasswordField = value; }
        }
    }
}
