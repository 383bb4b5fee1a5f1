namespace DeviceInterop {
    using Ixtelin.Storage.QueryDevice;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Runtime.InteropServices;
    using System.Threading;
    
    /// <summary>
    /// The HID side of DeviceProtocol: SetupAPI lists the HID device interfaces, the HID class
    /// driver reports their ids, and feature reports carry the requests and replies.
    /// </summary>
    internal sealed partial class NativeMethods
    {
        private const int DIGCF_PRESENT = 0x02;
        private const int DIGCF_DEVICEINTERFACE = 0x10;
        private const int FILE_SHARE_READ_WRITE = 0x03;
        private const int OPEN_EXISTING = 3;
        
        /// <summary>
        /// Fills a 12-byte HID_COLLECTION_INFORMATION: VendorID at offset 6, ProductID at 8 and
        /// VersionNumber, the device descriptor's bcdDevice, at 10.
        /// </summary>
        private const int IOCTL_HID_GET_COLLECTION_INFORMATION = 0xB01A8;
        private const int HidCollectionInformationSize = 12;
        
        private const uint ERROR_SUCCESS = 0;
        private const uint ERROR_GEN_FAILURE = 31;
        private const uint ERROR_DEVICE_NOT_CONNECTED = 1167;
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        
        /// <summary>
        /// A report is the report ID, then status, transaction id, two bytes of remaining packets,
        /// protocol type, data size, command class and command id; the arguments start at index 9
        /// and the checksum sits at index 89.
        /// </summary>
        private const int StatusIndex = 1;
        private const int ArgumentIndex = 9;
        private const int ChecksumIndex = 89;
        private const byte StatusSuccess = 2;
        
        /// <summary>
        /// Milliseconds the device is given to prepare its reply before it is read.
        /// </summary>
        private const int ReplyDelay = 20;
        
        /// <summary>
        /// One record for each HID device interface present.
        /// </summary>
        internal static ReadOnlyCollection<DeviceProtocol.DeviceRecord> EnumerateDevices()
        {
            List<DeviceProtocol.DeviceRecord> records = new List<DeviceProtocol.DeviceRecord>();
            foreach (string path in GetHidDevicePaths())
            {
                DeviceProtocol.DeviceRecord record = new DeviceProtocol.DeviceRecord();
                record.SetDevicePath(path);
                records.Add(record);
            }
            return records.AsReadOnly();
        }
        
        internal static DeviceProtocol.USBHub CreateHub(DeviceProtocol.DeviceRecord record)
        {
            DeviceProtocol.USBHub hub = new DeviceProtocol.USBHub();
            hub.SetHubPath(record.GetDevicePath());
            return hub;
        }
        
        /// <summary>
        /// Adds the device at the hub's path when the HID class driver reports its ids. The handle
        /// asks for no access, so mice and keyboards that the system holds open are listed too.
        /// </summary>
        internal static void AddDevice(DeviceProtocol.USBHub hub, DeviceInfoList devices)
        {
            IntPtr handle = OpenDevice(hub.GetHubPath());
            if (handle == IntPtr.Zero)
            {
                return;
            }
            IntPtr information = Marshal.AllocHGlobal(HidCollectionInformationSize);
            try
            {
                int bytesReturned;
                if (DeviceIoControl(handle, IOCTL_HID_GET_COLLECTION_INFORMATION, IntPtr.Zero, 0, information, HidCollectionInformationSize, out bytesReturned, IntPtr.Zero))
                {
                    devices.Add(new DeviceInfo((ushort)Marshal.ReadInt16(information, 6), (ushort)Marshal.ReadInt16(information, 8), (ushort)Marshal.ReadInt16(information, 10)));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(information);
                CloseHandle(handle);
            }
        }
        
        /// <summary>
        /// Writes the request into protocol.ResponseBuffer as a feature report with its checksum.
        /// Given a device path, sends it there at once and keeps the handle in
        /// protocol.CurrentHandle; given null, ReadVersion sends it to the device it finds.
        /// </summary>
        internal static bool SendRequest(string devicePath, DeviceProtocol protocol, byte[] request)
        {
            byte[] report = protocol.ResponseBuffer;
            Array.Clear(report, 0, report.Length);
            Array.Copy(request, report, request.Length);
            // The checksum is the XOR of everything from the remaining packets to the last argument.
            for (int i = 3; i < ChecksumIndex; i++)
            {
                report[ChecksumIndex] ^= report[i];
            }
            if (devicePath == null)
            {
                return true;
            }
            protocol.CurrentHandle = OpenDevice(devicePath);
            return protocol.CurrentHandle != IntPtr.Zero && SetFeature(protocol.CurrentHandle, report, report.Length);
        }
        
        /// <summary>
        /// Unless SendRequest already sent the report, sends it to the first HID interface that
        /// matches the ids and takes feature reports of ResponseBuffer's length. Then reads the
        /// reply; its first four arguments are the version. Returns 0 on success, else a Win32
        /// error code (ERROR_DEVICE_NOT_CONNECTED when no interface matches) with the outputs at 0.
        /// The handle is closed before returning.
        /// </summary>
        internal static uint ReadVersion(string strPid, ref byte revision, string strMINum, out byte minor, DeviceProtocol protocol, out byte build, out byte major, string strVid)
        {
            major = 0;
            minor = 0;
            build = 0;
            revision = 0;
            byte[] report = protocol.ResponseBuffer;
            bool sent = protocol.CurrentHandle != IntPtr.Zero;
            if (!sent)
            {
                protocol.CurrentHandle = OpenMatchingDevice(strVid, strPid, strMINum, report.Length);
                if (protocol.CurrentHandle == IntPtr.Zero)
                {
                    return ERROR_DEVICE_NOT_CONNECTED;
                }
            }
            try
            {
                if (!sent && !SetFeature(protocol.CurrentHandle, report, report.Length))
                {
                    return (uint)Marshal.GetLastWin32Error();
                }
                Thread.Sleep(ReplyDelay);
                if (!GetFeature(protocol.CurrentHandle, report, report.Length))
                {
                    return (uint)Marshal.GetLastWin32Error();
                }
                if (report[StatusIndex] != StatusSuccess)
                {
                    return ERROR_GEN_FAILURE;
                }
                major = report[ArgumentIndex];
                minor = report[ArgumentIndex + 1];
                build = report[ArgumentIndex + 2];
                revision = report[ArgumentIndex + 3];
                return ERROR_SUCCESS;
            }
            finally
            {
                CloseHandle(protocol.CurrentHandle);
                protocol.CurrentHandle = IntPtr.Zero;
            }
        }
        
        /// <summary>
        /// Empty where setupapi.dll and hid.dll are missing, as under Mono on Linux.
        /// </summary>
        private static List<string> GetHidDevicePaths()
        {
            List<string> paths = new List<string>();
            try
            {
                Guid hidGuid;
                GetHidGuid(out hidGuid);
                IntPtr deviceInfoSet = GetClassDevs(ref hidGuid, 0, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
                if (deviceInfoSet == INVALID_HANDLE_VALUE)
                {
                    return paths;
                }
                try
                {
                    USB.DeviceInterfaceData interfaceData = new USB.DeviceInterfaceData();
                    interfaceData.Size = Marshal.SizeOf(interfaceData);
                    for (int index = 0; EnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref hidGuid, index, ref interfaceData); index++)
                    {
                        USB.DeviceInterfaceDetailData detail = new USB.DeviceInterfaceDetailData();
                        // The size field counts the fixed part only: 8 in a 64-bit process, the field
                        // itself and one character in a 32-bit one.
                        detail.Size = IntPtr.Size == 8 ? 8 : 4 + Marshal.SystemDefaultCharSize;
                        USB.DeviceInfoData infoData = new USB.DeviceInfoData();
                        infoData.Size = Marshal.SizeOf(infoData);
                        int requiredSize = 0;
                        if (GetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, ref detail, Marshal.SizeOf(detail), ref requiredSize, ref infoData))
                        {
                            paths.Add(detail.DevicePath);
                        }
                    }
                }
                finally
                {
                    DestroyDeviceInfoList(deviceInfoSet);
                }
            }
            catch (DllNotFoundException ex)
            {
                DeviceProtocol.Logger.Debug("No HID on this system: {0}", ex.Message);
            }
            return paths;
        }
        
        private static IntPtr OpenMatchingDevice(string strVid, string strPid, string strMINum, int reportLength)
        {
            foreach (string path in GetHidDevicePaths())
            {
                if (DeviceProtocol.IsMatchedDeviceId(path, strVid, strPid, strMINum))
                {
                    IntPtr handle = OpenDevice(path);
                    if (handle != IntPtr.Zero)
                    {
                        if (GetFeatureReportLength(handle) == reportLength)
                        {
                            return handle;
                        }
                        CloseHandle(handle);
                    }
                }
            }
            return IntPtr.Zero;
        }
        
        /// <summary>
        /// Asks for no access: feature reports and the HID class queries need none. Returns
        /// IntPtr.Zero when the device cannot be opened.
        /// </summary>
        private static IntPtr OpenDevice(string devicePath)
        {
            IntPtr handle = CreateFile(devicePath, 0, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            return handle == INVALID_HANDLE_VALUE ? IntPtr.Zero : handle;
        }
        
        private static int GetFeatureReportLength(IntPtr handle)
        {
            IntPtr preparsedData = IntPtr.Zero;
            if (!USB.HidD_GetPreparsedData(handle, ref preparsedData))
            {
                return 0;
            }
            try
            {
                USB.HIDP_CAPS caps = new USB.HIDP_CAPS();
                caps.Reserved = new ushort[0x11];
                if (USB.HidP_GetCaps(preparsedData, ref caps) != USB.HIDP_STATUS_SUCCESS)
                {
                    return 0;
                }
                return caps.FeatureReportByteLength;
            }
            finally
            {
                USB.HidD_FreePreparsedData(preparsedData);
            }
        }
    }
}
