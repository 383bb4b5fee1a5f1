/*
 * Holds one module's update entry (versions, action, description, release notes, restart flag,
 * size) in public fields that both constructors fill through one initializer, and formats byte
 * counts as text.
 */
using System;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;

namespace Ixtelin.UpdateClient
{
    public sealed class SyroTixItem
    {
        private static readonly ILogger _logger = new Log4netLogger(
            System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string moduleName;
        public string oldVersion;
        public string newVersion;
        public UpdaterWorkAction
                    action;
        public string description;
        public string releaseNotes;
        public bool restartRequired;
        public UInt64 fileSize;

        public SyroTixItem(string name, string ov, string nv, UpdaterWorkAction updateAction)
        {
            // Short form: description and release notes default to empty strings, no restart, size
            // zero.
            this.Initialize(name, ov, nv, updateAction, "", "", false, 0 );
        }

        public SyroTixItem(string name, string ov, string nv, UpdaterWorkAction updateAction,
                            string desc, string rn, bool restart, UInt64 fs)
        {
            this.Initialize(name, ov, nv, updateAction, desc, rn, restart, fs);
        }

        private void Initialize(string name, string ov, string nv, UpdaterWorkAction updateAction,
                                string desc, string rn, bool restart, UInt64 fs)
        {
            moduleName = name;
            oldVersion = ov;
            newVersion = nv;
            action = updateAction;
            this.description = desc;
            this.releaseNotes = rn;
            this.restartRequired = restart;
            fileSize = fs;
        }

        public static String humanReadableByteCount( UInt64 bytes, bool si )
        {
            UInt64 unit = si ? (UInt64)1000 : 1024;
            if ( bytes < unit ) return bytes + " B";
            // Whole count of unit steps: 1536 bytes in binary mode gives log(1536)/log(1024) ≈
            // 1.06, so exp is 1.
            int exp = (int)( Math.Log( bytes ) / Math.Log( unit ) );
            // exp - 1 picks the prefix letter; binary mode adds i, so exp 1 becomes Ki, or k in SI
            // mode.
            string pre = ( si ? "kMGTPE" : "KMGTPE" )[exp - 1] + ( si ? "" : "i" );
            // 1536 / 1024 = 1.5, formatted with one decimal as 1.5 KiB.
            return String.Format( "{0:0.0} {1}B", bytes / Math.Pow( unit, exp ), pre );
        }
    }

}
