/*
 * Holds one endpoint account as a data contract with five string members. It loads such objects
 * from XML files and saves them back. LoadObject turns any missing file, read failure or
 * deserialization error into null. SaveStorage turns failures into false.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Ixtelin.Storage
{
    /// <summary>
    /// Endpoint account class
    /// </summary>
    [DataContract(Name = "IxtelinEndpointAccount", Namespace = "")]
    public class IxtelinEndpointAccount
    {
        string _projectName;
        [DataMember(Name = "ProjectName")]
        public string ProjectName { get => _projectName; set => _projectName = value; }

        string _userName;
        [DataMember(Name = "UserName")]
        public string UserName { get => _userName; set => _userName = value; }

        string _accountFile;
        [DataMember(Name = "AccountFile")]
        public string AccountFile { get => _accountFile; set => _accountFile = value; }

        string _endpointName;
        [DataMember(Name = "EndpointName")]
        public string EndpointName { get => _endpointName; set => _endpointName = value; }

        string _endpointHash;
        [DataMember(Name = "EndpointHash")]
        public string EndpointHash { get => _endpointHash; set => _endpointHash = value; }
        /// <summary>
        /// Create a new endpoint account
        /// </summary>
        internal IxtelinEndpointAccount(string projectName, string userName, string accountFile, string endpointName, string endpointHash)
        {
            ProjectName = projectName;
            UserName = userName;
            AccountFile = accountFile;
            EndpointName = endpointName;
            EndpointHash = endpointHash;
        }
        /// <summary>
        /// Load an XML serialized endpoint account file
        /// </summary>
        public static object LoadObject( Type type, string filename )
        {
            // The result is untyped, and the caller casts it to the requested type.
            object ret_obj = null;
            string data_str = null;

            if(!SafeFile.Exists(filename))
                return null;

            try
            {
                var xml_data = SafeFile.ReadAllBytes(filename);

                if (xml_data != null)
                {
                    using( MemoryStream ms = new MemoryStream(xml_data) )
                    {
                        using (StreamReader sr = new StreamReader(ms))
                        {
                            // StreamReader picks the encoding from a byte order mark if there is
                            // one and otherwise reads UTF-8, which matches the bytes written by
                            // SaveStorage.
                            data_str = sr.ReadToEnd();
                        }
                    }
                }

                if (data_str != null)
                {
                    var serializer = new System.Runtime.Serialization.DataContractSerializer(type);
                    using (StringReader sr = new StringReader(data_str))
                    {
                        using (XmlTextReader reader = new XmlTextReader(sr))
                        {
                            // DTD declarations in the file are skipped rather than processed or
                            // rejected.
                            reader.DtdProcessing = DtdProcessing.Ignore;

                            ret_obj = serializer.ReadObject(reader);
                            reader.Close();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, including XML that does not fit the contract of the given type,
                // yields null.
                ret_obj = null;
            }
            return ret_obj;
        }
        /// <summary>
        /// Save the account file
        /// </summary>
        public bool SaveStorage(string filename)
        {
            string xml_str = null;

            try
            {
                xml_str = this.Save();

                // The string is written as UTF-8 without a byte order mark, and LoadObject reads
                // it back as UTF-8.
                var bytes = Encoding.UTF8.GetBytes(xml_str);
                SafeFile.WriteAllBytes(filename, bytes, true);

                return true;
            }
            catch (Exception)
            {
                // Any failure in building the XML or writing the file is reported only as false.
                return false;
            }
        }
    }
}
