using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Ixtelin.Emily.Common;

namespace Ixtelin.Storage
{
    /// <summary>
    /// An object kept as DataContract XML in the folder that a StorageSpecification names.
    /// </summary>
    [DataContract(Namespace = "")]
    public class IxtelinStorable
    {
        private static readonly ILogger _logger = new Log4netLogger(typeof(IxtelinStorable));

        public bool SaveStorage(StorageSpecification spec, string fileName)
        {
            try
            {
                string folder = spec.FolderName;
                Directory.CreateDirectory(folder);
                SafeFile.WriteAllText(Path.Combine(folder, fileName), this.Serialize());
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SaveStorage {0} failed", fileName);
                return false;
            }
        }

        /// <summary>
        /// Null when the file is missing or holds no object of the type; LoadResultLocal says
        /// which.
        /// </summary>
        public static object LoadObject(Type type, StorageSpecification spec, string fileName)
        {
            string path = Path.Combine(spec.FolderName, fileName);
            if (!File.Exists(path))
            {
                spec.LoadResultLocal = Storage_LoadResult.Failed_DataNotFound;
                return null;
            }
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    object result = new DataContractSerializer(type).ReadObject(stream);
                    spec.LoadResultLocal = Storage_LoadResult.Success;
                    return result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "LoadObject {0} failed", path);
                spec.LoadResultLocal = Storage_LoadResult.Failed_Unknown;
                return null;
            }
        }
    }

    /// <summary>
    /// The helpers that the storage classes call on their objects and file names.
    /// </summary>
    public static class StorageExtensions
    {
        /// <summary>
        /// The object as DataContract XML.
        /// </summary>
        public static string Serialize(this object item)
        {
            StringBuilder text = new StringBuilder();
            using (var writer = System.Xml.XmlWriter.Create(text, new System.Xml.XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
            {
                new DataContractSerializer(item.GetType()).WriteObject(writer, item);
            }
            return text.ToString();
        }

        public static string Save(this object item)
        {
            return item.Serialize();
        }

        /// <summary>
        /// Writes text to the named file, creating its folder.
        /// </summary>
        public static void Write(this string fileName, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            SafeFile.WriteAllText(fileName, text);
        }

        /// <summary>
        /// Saves the password of the named user as the saved credentials.
        /// </summary>
        public static void SaveAll(this string userName, string password)
        {
            new SavedCredentials(userName, password).SaveCredentials();
        }

        /// <summary>
        /// The text that a base64 string holds.
        /// </summary>
        public static string Base64ToChar(this string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64 ?? string.Empty));
        }
    }
}
