using System.IO;
using System.Xml.Linq;

namespace Ixtelin.Emily.UISDK
{
    /// <summary>
    /// A module's description, read from the Module.xml shipped beside its DLL:
    /// &lt;Module&gt;&lt;Name/&gt;&lt;AssemblyName/&gt;&lt;ClassName/&gt;&lt;/Module&gt;.
    /// </summary>
    public class ModuleInfo
    {
        public string Name { get; set; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }

        /// <summary>
        /// The DLL to load: AssemblyName in the folder of the Module.xml.
        /// </summary>
        public string DLLLoadPath { get; set; }

        public static ModuleInfo Load(string moduleXmlPath)
        {
            XElement module = XDocument.Load(moduleXmlPath).Root;
            ModuleInfo info = new ModuleInfo
            {
                Name = (string)module.Element("Name"),
                AssemblyName = (string)module.Element("AssemblyName"),
                ClassName = (string)module.Element("ClassName")
            };
            if (string.IsNullOrEmpty(info.AssemblyName) || string.IsNullOrEmpty(info.ClassName))
                throw new InvalidDataException(moduleXmlPath + " names no AssemblyName or ClassName");
            info.DLLLoadPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(moduleXmlPath)), info.AssemblyName);
            return info;
        }
    }
}
