using ROAHelper.Logger;
using ROAHelper.Utils;
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace ROAHelper.ConfigHelper
{
    /// <summary>
    /// Main class used by this Module to give QBEnvironment details
    /// </summary>
    public class QBEnvironment
    {
        //constants
        private const string QB_ENVIRONMENT_LOCATION = "Components\\QBEnvironment\\";
        private const string FILENAME = "CloudServices_endpoints.xml";
        //variable
        private static QBEnvironment qbenvObject = null;

        /// <summary>
        /// Variable to determine current Environment info fetch from the qbenvironment file
        /// </summary>
        public ConfigurationsEnvironment currentEnvironment { get; private set; }

        /// <summary>
        /// Find the base url given key i.e service name for the current environemnt object by searching through all the base urls
        /// for the key.
        /// </summary>
        /// <param name="key">Service name</param>
        /// <returns>Gives back base url i.e value for the particular servrice</returns>
        public string ReadBaseURLForKey(string key)
        {
            string value = string.Empty;
            if (currentEnvironment != null)
            {
                foreach (ConfigurationsEnvironmentURL item in currentEnvironment.URL)
                {
                    if (item.ServiceName == key)
                    {
                        value = item.Value;
                        break;
                    }
                }
            }
            return value;
        }
        
        /// <summary>
        /// Static method to create the An environment object
        /// </summary>
        /// <returns>Returns the Qenv object</returns>
        public static QBEnvironment CreateQBEnvironment()
        {
            if (qbenvObject == null)
            {
                qbenvObject = new QBEnvironment();
                string fileText = string.Empty;

                //Get CloudServices_endpoints.xml path
                string path = qbenvObject.GetConfigurationFilePath();

                if (!string.IsNullOrEmpty(path))
                {
                    // Read all text CloudServices_endpoints.xml
                    fileText = qbenvObject.LoadFileAndGetText(path);
                    qbenvObject.SetCurrentEnviroment(fileText);
                    TraceMessageLocal.Info("Found CloudServices_endpoints.xml on machine at: " + path);
                }
            }
            return qbenvObject;
        }
        
        /// <summary>
        /// This Method set the current Environment by Finding environemnt object names which is matching
        /// with the current environment name read in the configuration file
        /// Configuration file is CloudServices_endpoints.xml in QB install Folder
        /// </summary>
        /// <param name="fileText"></param>
        private void SetCurrentEnviroment(string fileText)
        {
            if (!string.IsNullOrEmpty(fileText))
            {
                Configurations configurations = XmlParser.GetXmlDeserializedObject<Configurations>(fileText);

                if (!string.IsNullOrEmpty(configurations.CurrentEnvironment))
                {
                    foreach (ConfigurationsEnvironment environment in configurations.Environments)
                    {
                        if (environment.Name == configurations.CurrentEnvironment)
                        {
                            qbenvObject.currentEnvironment = environment;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Method to get actual file path to the configuration file containing info about QBEnvironemnt
        /// </summary>
        /// <returns>Returns Config file Path, if not returns empty string</returns>
        public string GetConfigurationFilePath()
        {
            string strPath = DRATETIAHelper.ProxyToQbInst.GetDataFolder();
            if (!string.IsNullOrEmpty(strPath))
            {
                strPath += QB_ENVIRONMENT_LOCATION;
                strPath += FILENAME;
            }
            return strPath;
        }

        /// <summary>
        /// Method to Load Config File contents
        /// </summary>
        /// <param name="configFile"></param>
        /// <returns></returns>
        private string LoadFileAndGetText(string configFile)
        {
            string fileText = string.Empty;
            if (File.Exists(configFile))
            {
                fileText = File.ReadAllText(configFile);
            }

            return fileText;
        }

    }

    /// <summary>
    /// class to set encoding standard for xml parsing while deserializing
    /// </summary>
    public class StringWriterWithEncoding : StringWriter
    {
        private Encoding enc;

        public StringWriterWithEncoding(Encoding NewEncoding)
        {
            this.enc = NewEncoding;
        }

        public override Encoding Encoding
        {
            get { return this.enc; }
        }
    }

    /// <summary>
    /// This class  serializes and deserializes an object into, or from an XML.
    /// </summary>
    ///
    public sealed class XmlParser
    {
        Type type;
        string xmlFilePath;

        // constructor
        public XmlParser(Type type, string xmlFilePath)
        {
            this.type = type;
            this.xmlFilePath = xmlFilePath;
        }

        ///<summary>
        /// Deserializes an xml data into a object.
        ///</summary>
        ///
        /// <returns> Returns the deserialized object</returns>
        public object Deserialize()
        {
            if (File.Exists(this.xmlFilePath))
            {
                using (TextReader reader = new StreamReader(this.xmlFilePath))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(this.type);
                    return xmlSerializer.Deserialize(reader);
                }
            }
            else
            {
                throw new FileNotFoundException(xmlFilePath);
            }
        }

        ///<summary>
        /// Deserializes an xml data into a object and closes the reader.
        ///</summary>
        ///
        /// <returns> Returns the deserialized object</returns>
        public object Deserialize(TextReader reader)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(this.type);
            object obj = xmlSerializer.Deserialize(reader);
            reader.Close();

            return obj;
        }

        public object Deserialize(Stream reader)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(this.type);
            object obj = xmlSerializer.Deserialize(reader);
            reader.Close();

            return obj;
        }

        /// <summary>
        /// Serializes Object to a xml file
        /// </summary>
        /// <param name="obj"></param>
        public void Serialize(object obj)
        {
            if (File.Exists(this.xmlFilePath))
            {
                using (TextWriter writer = new StreamWriter(this.xmlFilePath))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(this.type);
                    xmlSerializer.Serialize(writer, obj);
                }
            }
        }

        /// <summary>
        /// Serializes Object into a stream.
        /// </summary>
        /// <param name="stream">The stream to serialize the object into</param>
        /// <param name="obj">The object to set</param>
        public void Serialize(Stream stream, object obj)
        {
            if (obj != null)
            {
                XmlSerializerNamespaces xsn = new XmlSerializerNamespaces();
                xsn.Add("", "");

                XmlSerializer xmlSerializer = new XmlSerializer(obj.GetType());
                xmlSerializer.Serialize(stream, obj, xsn);
            }
        }

        /// <summary>
        /// Serializes Object into a Xml stream without closing it after the operation and
        /// retrieves its equivalent xml data.
        /// </summary>
        /// <param name="stream">The XmlTextWriter to serialize the object into</param>
        /// <param name="obj">The object to set</param>
        public void Serialize(XmlTextWriter stream, object obj)
        {
            if (obj != null)
            {
                XmlSerializerNamespaces xsn = new XmlSerializerNamespaces();
                xsn.Add("", "");

                XmlSerializer xmlSerializer = new XmlSerializer(obj.GetType());
                xmlSerializer.Serialize(stream, obj, xsn);
            }
        }

        /// <summary>
        /// Serializes Object into the StringWriter without closing it after the operation.
        /// </summary>
        /// <param name="stream">The stream to serialize the object into</param>
        /// <param name="obj">The object to set</param>
        public void Serialize(StringWriterWithEncoding stream, object obj)
        {
            if (obj != null)
            {
                XmlSerializerNamespaces xsn = new XmlSerializerNamespaces();
                xsn.Add("", "");

                XmlSerializer xmlSerializer = new XmlSerializer(obj.GetType());
                xmlSerializer.Serialize(stream, obj, xsn);
            }
        }

        /// <summary>
        /// This method gets the deserialized object from the xml data provided.
        /// </summary>
        /// <typeparam name="T">The result object to type cast</typeparam>
        /// <param name="xmlResource">The xml forming the object</param>
        /// <returns> Generic type object</returns>
        public static T GetXmlDeserializedObject<T>(string xmlResource)
        {
            XmlParser xmlParser = new XmlParser(
                typeof(T), null
            );

            TextReader reader = new StringReader(xmlResource);
            return (T)xmlParser.Deserialize(reader);
        }

        /// <summary>
        /// This method gets the equivalent xml data of the Generic type object.
        /// </summary>
        /// <typeparam name="T">Generic type object to serialize into an xml.</typeparam>
        /// <param name="data">
        /// The data object
        /// Remarks
        ///   This object should be the same object which is being used to deserialize the xml data.
        /// </param>
        /// <returns>The equivalent xml data.</returns>
        public static String GetXmlPacket(object data, Type objectType)
        {
            XmlParser xmlParser = new XmlParser(
                objectType, null
                );
            String packet = string.Empty;
            using (StringWriterWithEncoding writer = new StringWriterWithEncoding(Encoding.UTF8))
            {
                xmlParser.Serialize(writer, data);
                packet = writer.ToString();
            }
            return packet;
        }

        public static String GetXmlPacket<T>(T data)
        {
            XmlParser xmlParser = new XmlParser(
                typeof(T), null
                );

            String packet = string.Empty;
            using (StringWriterWithEncoding writer = new StringWriterWithEncoding(Encoding.UTF8))
            {
                xmlParser.Serialize(writer, data);
                packet = writer.ToString();
            }
            return packet;
        }

        public static String GetXmlPacketWithNoHeader<T>(T data)
        {
            String packet = string.Empty;
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");

            using (TextWriter twriter = new StringWriter())
            {
                XmlWriterSettings xmlsettings = new XmlWriterSettings();
                xmlsettings.OmitXmlDeclaration = true;
                using (XmlWriter xwriter = XmlWriter.Create(twriter, xmlsettings))
                {
                    new XmlSerializer(typeof(T)).Serialize(xwriter, data, ns);
                }
                packet = twriter.ToString();
            }
            return packet;
        }
    }

    [System.Serializable()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class NewDataSet
    {

        private Configurations[] itemsField;

        [System.Xml.Serialization.XmlElementAttribute("Configurations")]
        public Configurations[] Items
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

    /// <summary>
    /// Root of CloudServices_endpoints.xml: the environment in use and the endpoints of each.
    /// </summary>
    [System.Serializable()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class Configurations
    {

        private ConfigurationsEnvironment[] environmentsField;

        private string currentEnvironmentField;

        [System.Xml.Serialization.XmlElementAttribute("Environment")]
        public ConfigurationsEnvironment[] Environments
        {
            get
            {
                return this.environmentsField;
            }
            set
            {
                this.environmentsField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string CurrentEnvironment
        {
            get
            {
                return this.currentEnvironmentField;
            }
            set
            {
                this.currentEnvironmentField = value;
            }
        }
    }

    [System.Serializable()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class ConfigurationsEnvironment
    {

        private ConfigurationsEnvironmentURL[] uRLField;

        private string nameField;

        [System.Xml.Serialization.XmlElementAttribute("URL")]
        public ConfigurationsEnvironmentURL[] URL
        {
            get
            {
                return this.uRLField;
            }
            set
            {
                this.uRLField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }
    }

    [System.Serializable()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class ConfigurationsEnvironmentURL
    {

        private string serviceNameField;

        private string valueField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ServiceName
        {
            get
            {
                return this.serviceNameField;
            }
            set
            {
                this.serviceNameField = value;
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
