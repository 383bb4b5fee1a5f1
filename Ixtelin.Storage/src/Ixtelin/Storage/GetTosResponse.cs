/*
 * Holds the result of a terms-of-service lookup: tokens, consent URLs and files, HTML files, the
 * requested format, and an error flag with its message.
 */
using System.Collections.Generic;

namespace Ixtelin.Storage
{
	public class GetTosResponse
	{
		public string ConsentToken
		{
			get;
			set;
		}

		public List<string> ReadTokens
		{
			get;
			set;
		}

		public bool HasException
		{
			get;
			set;
		}

		public string ErrorMessage
		{
			get;
			set;
		}

		public List<string> ConsentUrls
		{
			get;
			set;
		}

		public List<string> ConsentFiles
		{
			get;
			set;
		}

		public TosFormat Format
		{
			get;
			set;
		}

		public List<string> HTMLFiles
		{
			get;
			set;
		}

		/// <summary>
		/// Starts every string empty and every list allocated, so callers can append or read
		/// without null checks; only the format comes from the caller.
		/// </summary>
		public GetTosResponse(TosFormat tosFormat)
		{
			this.ConsentToken = string.Empty;
			this.ReadTokens = new List<string>();
			this.HasException = false;
			this.ErrorMessage = string.Empty;
			this.ConsentUrls = new List<string>();
			this.ConsentFiles = new List<string>();
			this.Format = tosFormat;
			this.HTMLFiles = new List<string>();
		}
	}
}
