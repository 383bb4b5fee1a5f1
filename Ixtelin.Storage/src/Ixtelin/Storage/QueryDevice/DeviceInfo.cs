namespace Ixtelin.Storage.QueryDevice
{
    using System.Collections.ObjectModel;
    using System.Globalization;

    /// <summary>
    /// One attached HID device. VID and PID are four upper-case hex digits, as in the device path
    /// ("1532", "0040").
    /// </summary>
    public class DeviceInfo
    {
        internal DeviceInfo(ushort vendorId, ushort productId, ushort bcdDevice)
        {
            this.VID = vendorId.ToString("X4", CultureInfo.InvariantCulture);
            this.PID = productId.ToString("X4", CultureInfo.InvariantCulture);
            this.DeviceDescriptor.bcdDevice = bcdDevice;
        }

        public string VID { get; private set; }

        public string PID { get; private set; }

        public USB_DEVICE_DESCRIPTOR DeviceDescriptor;
    }

    /// <summary>
    /// The part of the USB device descriptor that the device reports through HID. A device in
    /// bootloader mode puts the product id of its firmware in bcdDevice.
    /// </summary>
    public struct USB_DEVICE_DESCRIPTOR
    {
        public ushort bcdDevice;
    }

    public class DeviceInfoList : Collection<DeviceInfo>
    {
    }
}
