namespace Ixtelin.Storage.QueryDevice
{
    using System.Globalization;

    public static class DeviceInfoUtil
    {
        /// <summary>
        /// A device in bootloader mode reports the product id of its firmware as its bcdDevice;
        /// that id is returned. When no device with these ids is attached, pid itself is.
        /// </summary>
        public static uint GetBootloaderDeviceInfo(uint vid, uint pid)
        {
            uint realPid;
            DeviceProtocol protocol = new DeviceProtocol();
            if (protocol.GetBootloaderDevicePID(vid.ToString("X4", CultureInfo.InvariantCulture), pid.ToString("X4", CultureInfo.InvariantCulture), out realPid))
            {
                return realPid;
            }
            return pid;
        }
    }
}
