namespace Ixtelin.Storage
{
    /// <summary>
    /// A device as the update and sync requests name it: vendor id, product id and product group.
    /// </summary>
    public class IxtelinDevice
    {
        public uint VID { get; set; }
        public uint PID { get; set; }
        public uint PGID { get; set; }

        public IxtelinDevice(uint vid, uint pid)
        {
            VID = vid;
            PID = pid;
        }
    }

    /// <summary>
    /// An attached device with its serial number, as the plug-in and sync requests send it.
    /// </summary>
    public class RzDevice : IxtelinDevice
    {
        public string SerialNumber { get; set; }

        public RzDevice(uint vid, uint pid, string serialNumber)
            : base(vid, pid)
        {
            SerialNumber = serialNumber;
        }
    }

    /// <summary>
    /// A device plug-in that reports its device to the cloud.
    /// </summary>
    public class IxtelinPlugin
    {
        /// <summary>
        /// The device whose firmware answers no version query.
        /// </summary>
        public const uint VenusPID = 0x0040;

        public uint VID { get; set; }
        public uint PID { get; set; }
        public string SerialNumber { get; set; }
    }
}
