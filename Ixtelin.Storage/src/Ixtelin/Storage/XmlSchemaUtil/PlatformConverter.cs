using System.Xml.Linq;
using Ixtelin.Emily.Common;

namespace Ixtelin.Storage.XmlSchemaUtil
{
    /// <summary>
    /// Turns a Platform into the element that cloud requests carry.
    /// </summary>
    public static class PlatformConverter
    {
        public static XElement ToXElement(Platform platform)
        {
            return platform.toFullXmlNode();
        }
    }
}
