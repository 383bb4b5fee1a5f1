/*
 * Holds a four-part version number that round-trips through a dotted string, advances with a carry
 * at 9999 per part, and compares part by part from major down to revision.
 */
using System;

namespace Ixtelin.WoWAddOnSyncing {
	[Serializable]
	public class WoWSyncVersion {

		public WoWSyncVersion(int majorNumber, int minorNumber, int buildNumber, int revisionNumber) {
			major		= majorNumber;
			minor		= minorNumber;
			build		= buildNumber;
			revision	= revisionNumber;
		}

		public WoWSyncVersion(string vString) {
			major		= minor		= build		= revision	= 0;
			try {
				string[]	sNumbers	= vString.Split('.');
				int		value	= 0;
				if (Int32.TryParse(sNumbers[0], out value)) { major = value;	}
				if (Int32.TryParse(sNumbers[1], out value)) { minor = value;	}
				if (Int32.TryParse(sNumbers[2], out value)) { build = value;	}
				if (Int32.TryParse(sNumbers[3], out value)) { revision = value;	}
			}
			catch {
				// do nothing
			}
		}
		
		public int major	{ get; set; }
		public int minor	{ get; set; }
		public int build	{ get; set; }
		public int revision	{ get; set; }

		public override string ToString() {
			return string.Format("{0}.{1}.{2}.{3}", major, minor, build, revision);
		}

		// Increments the version numbers similar to automatic Visual Studio version numbering
		public void bump() {
			if (revision < 9999) {
				++revision;
				return;
			}
			if (build < 9999) {
				revision = 0;
				++build;
				return;
			}
			if (minor < 9999) {
				revision = 0;
				build = 0;
				++minor;
				return;
			}
			revision = 0;
			build = 0;
			minor = 0;
			++major;
		}

		public int Compare(WoWSyncVersion anotherVersion) {
			int	rc		= 0;
			if (0 == (rc = (major.CompareTo(anotherVersion.major)))) {
				if (0 == (rc = (minor.CompareTo(anotherVersion.minor)))) {
					if (0 == (rc = (build.CompareTo(anotherVersion.build)))) {
						rc	= (revision.CompareTo(anotherVersion.revision));
					}
				}
			}
			return rc;
		}
	}

	public enum WoWSyncFileStorageType {
		WoWFileStorageType_Unspecified				= 0,
		WoWFileStorageType_Plain					= 1,
		WoWFileStorageType_Zip						= 2,
	}
}
