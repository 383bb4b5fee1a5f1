/*
 * Extracts the error message text from an XML response into Scope, leaving it null when absent.
 */
using System.Linq;
using System.Xml.Linq;

namespace Ixtelin.Storage
{
	public class CopResponseReader
	{
		private string scope;

		public string Scope
		{
			get
			{
				return this.scope;
			}
			set
			{
				this.scope = value;
			}
		}

		public CopResponseReader()
		{
		}

		public CopResponseReader(XDocument copResponse)
		{
			this.Scope = null;
			// Only the first errors element under any find_location counts, and error_message must
			// be its direct child.
			XElement errors = copResponse.Descendants("find_location").Descendants("errors").FirstOrDefault<XElement>();
			if (errors != null)
			{
				XElement errorMessage = errors.Element("error_message");
				if (errorMessage != null)
				{
					this.Scope = errorMessage.Value;
				}
			}
		}
	}
}
