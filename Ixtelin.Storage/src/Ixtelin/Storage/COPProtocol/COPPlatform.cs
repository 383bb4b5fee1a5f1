/*
 * Exposes the platform record held by the SystemInfo singleton as an XML element, converting it on
 * every get.
 */
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Ixtelin.Emily.Common;
using Ixtelin.Storage.XmlSchemaUtil;

namespace Ixtelin.Storage.COPProtocol
{
	public class COPPlatform
	{
		public static XElement ThisMachine
		{
			get
			{
				Platform platform = Singleton<SystemInfo>.Instance.__thisMachine;
				return PlatformConverter.ToXElement(platform);
			}
		}
	}
}
