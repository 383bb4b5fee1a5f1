/*
 * Describes the machine for requests. A Platform copies the operating system and hardware fields
 * of a SystemInfo once, at construction, and toFullXmlNode writes them as child elements of a
 * platform element. The public constructor reads the shared SystemInfo singleton; the internal one
 * accepts any SystemInfo.
 */
using System.Xml.Linq;

namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// The operating systems a platform can name.
    /// </summary>
    public enum Platforms
    {
        /// <summary>
        /// Windows is the only member, so OS can hold no other value.
        /// </summary>
        Windows
    }

    /// <summary>
    /// The machine a request speaks for: its operating system and the hardware SystemInfo reads.
    /// </summary>
    public class Platform
    {
        /// <summary>
        /// OS is kept for callers but is not written by toFullXmlNode.
        /// </summary>
        public Platforms OS { get; private set; }
        public string OSName { get; private set; }
        public string OSVersion { get; private set; }
        public string Locale { get; private set; }
        public string Architecture { get; private set; }
        public string Manufacturer { get; private set; }
        public string Model { get; private set; }
        public string SKUNumber { get; private set; }
        public string SystemSN { get; private set; }

        /// <summary>
        /// The values are copied at construction, so a later change in SystemInfo does not reach an
        /// existing Platform.
        /// </summary>
        public Platform(Platforms os)
            : this(os, Singleton<SystemInfo>.Instance)
        {
        }

        internal Platform(Platforms os, SystemInfo info)
        {
            OS = os;
            OSName = info.OSName;
            OSVersion = info.OSVersion;
            Locale = info.Locale;
            Architecture = info.Architecture;
            Manufacturer = info.Manufacturer;
            Model = info.Model;
            SKUNumber = info.SKUNumber;
            SystemSN = info.SystemSN;
        }

        /// <summary>
        /// The platform element, laid out as SystemInfo.PlatForm.
        /// </summary>
        public XElement toFullXmlNode()
        {
            // A null property gives an empty element, because XElement ignores null content; the
            // child order is fixed as written.
            return new XElement(@"platform",
                        new XElement(@"osname", OSName),
                        new XElement(@"osversion", OSVersion),
                        new XElement(@"locale", Locale),
                        new XElement(@"architecture", Architecture),
                        new XElement(@"manufacturer", Manufacturer),
                        new XElement(@"model", Model),
                        new XElement(@"skunumber", SKUNumber),
                        new XElement(@"systemsn", SystemSN));
        }
    }
}
