/*
 * Locates the game's install, AddOns, add-on and account folders from the configured install
 * location, returning an empty string wherever a folder is missing so callers test for "" instead
 * of catching. It also detects a running game by matching process executable paths against the
 * install path, and renders byte arrays as a hex dump.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

using Ixtelin.Emily.Common;
using Ixtelin.Emily.UISDK;
using Ixtelin.Storage;

namespace Ixtelin.WoWAddOnSyncing {
	public class WoWUtilities {
		protected static readonly ILogger _logger					= new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);
		// Built with the platform's separator, so paths below them (and their watchers) work off Windows too.
		private static String kWoWAddOnSubPath						= Path.Combine("Interface", "AddOns");
		private static String kWoWNagaAddOnPrefix					= "IxtelinNaga";

		private static String kWoWAccountSubPath					= Path.Combine("WTF", "Account");

		/// <summary>
		/// True when the configured install location is a non-empty string; whether that folder
		/// exists is not checked here.
		/// </summary>
		public static bool isWoWInstalled {
			get {
				bool rc		= false;
				try {
					rc		= "" != GetWoWInstallPath();
				}
				catch (Exception e) {
					_logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
				}
				return rc;
			}
		}

		public static bool isWoWRunning {
			get {
				bool rc			= false;
				try {
					/// get a list of the proceses while WoW is alive
					Process[]	processList	= Process.GetProcesses();
					// Any process whose executable path contains the install path counts as the
					// game running; with no install path nothing does.
					String		needle		= GetWoWInstallPath();
					foreach (Process p in processList) {
						string fullPath	= "<unknown>";
						// Reading another process's main module can throw, in which case fullPath
						// stays "<unknown>" and that process cannot match.
						try {
							fullPath	= p.MainModule.FileName;
						}
						catch (Exception e) {
							_logger.Debug("{0} is running in 64-bit mode.\n\n{1}", p.ProcessName, e);
						}

						// The loop keeps going after a match so that every process in the list is
						// disposed.
						if (!String.IsNullOrEmpty(needle) && fullPath.Contains(needle)) {
							rc		= true;
						}
						p.Dispose();
					}

				}
				catch (Exception e) {
					_logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
				}
				return rc;
			}
		}

		public static String GetWoWInstallPath() {
			return (WoWSyncAddOnNaga.WoWInstallationLocation);
		}

		public static bool isWoWNagaAddOnInstalled {
			get {
				bool rc		= false;
				try {
					rc		= "" != GetWoWNagaAddOnInstallPath();
				}
				catch (Exception e) {
					_logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
				}
				return rc;
			}
		}

		public static String GetWoWAddOnInstallPath() {
			String path		= "";
			if (isWoWInstalled) {
				path		= Path.Combine(GetWoWInstallPath(), kWoWAddOnSubPath);
				if (!Directory.Exists(path)) {
					path	= "";
				}
			}
			return path;
		}

		public static String GetWoWNagaAddOnInstallPath() {
			String path		= "";
			if (isWoWInstalled) {
				path		= Path.Combine(GetWoWAddOnInstallPath(), (kWoWNagaAddOnPrefix));
				if (!Directory.Exists(path)) {
					path	= "";
				}
			}
			return path;
		}

		public static String GetWoWAccountPath() {
			String path		= "";
			
			// Path.Combine throws on a null or invalid install location; path then stays "" and
			// the existence check below keeps it so.
			try {
				path		= Path.Combine(GetWoWInstallPath(), kWoWAccountSubPath);
			}
			catch (Exception e) {
				_logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
			}

			if (!Directory.Exists(path)) {
				path	= "";
			}
			return path;
		}

		public static String HexDump(byte[] bytes) {
			if (bytes == null) return "<null>";
			int bytesLength = bytes.Length;

			// Each line is an 8-digit hex offset, 3 spaces, 16 bytes as two hex digits and a space
			// with one extra space after the eighth, then 16 text characters: hex starts at column
			// 11, text at column 60, 76 characters plus the newline.
			int firstHexColumn = 
				  8                   // 8 characters for the address
				+ 3;                  // 3 spaces

			int firstCharColumn = firstHexColumn
				+ 16 * 3              // 16 bytes in the hex format, 3 chars each
				+ 1;                  // 1 extra space between the two groups of 8 bytes

			int lineLength = firstCharColumn
				+ 16                  // 16 characters in ascii
				+ Environment.NewLine.Length; // Carriage return and line feed (should normally be 2)

			// One line buffer is reused for every row, so unused cells in a short final row must
			// be blanked rather than left from the previous row.
			char[] line = (new String(' ', lineLength - Environment.NewLine.Length) + Environment.NewLine).ToCharArray();
			// Rounds up, e.g. 20 bytes give (20 + 15) / 16 = 2 lines, the second holding 4 bytes
			// at offset 00000010.
			int expectedLines = (bytesLength + 15) / 16;

			StringBuilder result = new StringBuilder(expectedLines * lineLength);

			for (int i = 0; i < bytesLength; i += 16) {
				line[0] = HexChar(i >> 28);
				line[1] = HexChar(i >> 24);
				line[2] = HexChar(i >> 20);
				line[3] = HexChar(i >> 16);
				line[4] = HexChar(i >> 12);
				line[5] = HexChar(i >>  8);
				line[6] = HexChar(i >>  4);
				line[7] = HexChar(i >>  0);

				int hexColumn = firstHexColumn;
				int charColumn = firstCharColumn;

				for (int j = 0; j < 16; j++) {
					if (i + j >= bytesLength) {
						line[hexColumn] = ' ';
						line[hexColumn + 1] = ' ';
						line[charColumn] = ' ';
					} else {
						byte b = bytes[i + j];
						line[hexColumn] = HexChar(b >> 4);
						line[hexColumn + 1] = HexChar(b);
						// Bytes below 32 show as a middle dot; all others are cast straight to a
						// char.
						line[charColumn] = 
							b < 32 ? 
							'·' :
							(char)b;
					}
					hexColumn += 3;
					if (j == 7) hexColumn++; // another space
					charColumn++;
				}
				result.Append(line);
			}
			return result.ToString();
		}

		private static char HexChar(int value) {
			// Masking keeps the low four bits, so each shifted offset or byte yields one digit,
			// e.g. 0xAB >> 4 gives 10 and so 'A'.
			value &= 0xF;
			if (value >= 0 && value <= 9) {
				return (char)('0' + value);
			}
			return (char)('A' + (value - 10));
		}
	}
}
