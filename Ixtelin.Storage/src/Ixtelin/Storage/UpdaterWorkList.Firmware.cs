namespace Ixtelin.Storage
{
    using Ixtelin.Storage.QueryDevice;
    using System.Globalization;

    public partial class UpdaterWorkList
    {
        /// <summary>
        /// Asks the device for its firmware version and, when it gives none, for its dock firmware
        /// version. version gets "major.minor.build.revision" either way, so "0.0.0.0" when no
        /// device answers; the result tells whether one did.
        /// </summary>
        public static bool GetFirmwareVersion(uint vid, uint pid, ref string version)
        {
            byte major;
            byte minor;
            byte build;
            byte revision;
            // Device paths name the ids as VID_1532&PID_0040.
            string strVid = string.Format(CultureInfo.InvariantCulture, "VID_{0:X4}", vid);
            string strPid = string.Format(CultureInfo.InvariantCulture, "PID_{0:X4}", pid);
            DeviceProtocol protocol = new DeviceProtocol();
            uint result = protocol.GetFirmwareVersionEx(strVid, strPid, null, out major, out minor, out build, out revision);
            if (result != 0)
            {
                result = protocol.GetDockFirmwareVersionEx(strVid, strPid, null, out major, out minor, out build, out revision);
            }
            version = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}", major, minor, build, revision);
            return result == 0;
        }
    }
}
