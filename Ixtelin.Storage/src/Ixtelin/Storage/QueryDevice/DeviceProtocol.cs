/*
 * Finds attached USB devices by vendor and product ID text and reads firmware version numbers from
 * a device through native helpers. Each version query sends a fixed request buffer with
 * NativeMethods.SendRequest on this instance, then reads the reply with NativeMethods.ReadVersion
 * on the same instance, so the send must come first. Device lookup starts in GetAttachedRzDevices,
 * which turns each enumerated device record into a hub object and lets NativeMethods.AddDevice
 * fill a DeviceInfoList. GetAttachedRzDevice and GetBootloaderDevicePID then search that list. Log
 * messages and format patterns come from the static StringResolver delegate.
 */
namespace Ixtelin.Storage.QueryDevice
{
    using DeviceInterop;
    using Ixtelin.Emily.Common;
    using SmartAssembly.Delegates;
    using System;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Reflection;

    public class DeviceProtocol
    {
        /// <summary>
        /// Fixed request buffers that the query methods send as-is: GetFirmwareVersionEx sends
        /// _getFirmwareVersionEx and GetDockFirmwareVersionEx sends _readDockVersion. No code in
        /// this class writes to any of these arrays.
        /// </summary>
        private byte[] _getFirmwareVersionEx = new byte[] { 0, 0, 0, 0, 0, 0, 2, 0, 0x83 };
        private byte[] _queryDeviceInfo = new byte[] { 0, 0, 0, 0, 0, 0, 2, 0, 0x81 };
        private byte[] _getSoundbarDriverVersion = new byte[] { 0, 0, 0, 0, 0, 0, 0x16, 0, 130 };
        private byte[] _getVolume = new byte[] { 0, 0, 0, 0, 0, 0, 4, 0, 0x87 };
        private byte[] _readBySeqWithErrorHandling = new byte[] { 0, 0, 0, 0, 0, 0, 4, 0, 0x93 };
        private byte[] _readDockVersion = new byte[] { 0, 0, 0, 0, 0, 0, 2, 0, 0x91 };
        private byte[] _readPPPower = new byte[] { 0, 0, 0, 0, 0, 0, 2, 0, 0x86 };
        internal static readonly ILogger Logger;
        internal static readonly string ErrorText;
        internal static GetString StringResolver;
        /// <summary>
        /// 0x5b (91) bytes, allocated once per instance and reachable only through internal access.
        /// </summary>
        internal byte[] ResponseBuffer = new byte[0x5b];
        /// <summary>
        /// Starts as IntPtr.Zero in the constructor and is exposed read-only through DeviceHandle;
        /// no other member of this class assigns it.
        /// </summary>
        internal IntPtr CurrentHandle;

        static DeviceProtocol()
        {
            // The next lines call StringResolver, so this call has to run before them.
            SmartAssembly.HouseOfCards.Strings.CreateGetStringDelegate(typeof(DeviceProtocol));
            Logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);
            ErrorText = StringResolver(34922);
        }

        public DeviceProtocol()
        {
            this.CurrentHandle = IntPtr.Zero;
        }

        public IntPtr DeviceHandle
        {
            get
            {
                return this.CurrentHandle;
            }
        }

        /// <summary>
        /// Returns uint.MaxValue with all four version bytes at 0, without sending anything, when
        /// strVid or strPid is null or empty. Otherwise it returns whatever ReadVersion reports.
        /// strMINum is not checked and may be null or empty.
        /// </summary>
        public uint GetFirmwareVersionEx(string strVid, string strPid, string strMINum, out byte major, out byte minor, out byte build, out byte revision)
        {
            uint result = uint.MaxValue;
            // Out parameters must be assigned on every path, including the early failure path, so
            // each one is zeroed first.
            revision = 0;
            build = 0;
            minor = 0;
            major = 0;
            if (!string.IsNullOrEmpty(strVid) && !string.IsNullOrEmpty(strPid))
            {
                Logger.Info(StringResolver(34730), new object[0]);
                // The outcome of SendRequest is not checked; ReadVersion runs either way.
                NativeMethods.SendRequest(null, this, this._getFirmwareVersionEx);
                // Arguments follow ReadVersion's parameter order, not this method's. revision goes
                // by ref and keeps its 0 unless ReadVersion writes it; minor, build and major are
                // out.
                result = NativeMethods.ReadVersion(strPid, ref revision, strMINum, out minor, this, out build, out major, strVid);
            }
            return result;
        }

        /// <summary>
        /// Same flow and failure value as GetFirmwareVersionEx; only the log text and the request
        /// buffer (_readDockVersion) differ.
        /// </summary>
        public uint GetDockFirmwareVersionEx(string strVid, string strPid, string strMINum, out byte major, out byte minor, out byte build, out byte revision)
        {
            uint result = uint.MaxValue;
            revision = 0;
            build = 0;
            minor = 0;
            major = 0;
            if (!string.IsNullOrEmpty(strVid) && !string.IsNullOrEmpty(strPid))
            {
                Logger.Info(StringResolver(34779), new object[0]);
                NativeMethods.SendRequest(null, this, this._readDockVersion);
                result = NativeMethods.ReadVersion(strPid, ref revision, strMINum, out minor, this, out build, out major, strVid);
            }
            return result;
        }

        /// <summary>
        /// On a match, copies bcdDevice from the found device's descriptor into real_pid and
        /// returns true. On no match it returns false with real_pid 0. Every call enumerates all
        /// attached devices again.
        /// </summary>
        public bool GetBootloaderDevicePID(string strVid, string strPid, out uint real_pid)
        {
            bool result = false;
            real_pid = 0;
            DeviceInfo device = GetAttachedRzDevice(strVid, strPid);
            if (device != null)
            {
                real_pid = device.DeviceDescriptor.bcdDevice;
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Matches by case-insensitive substring: the path and each ID are upper-cased with the
        /// current culture before Contains. An empty path gives false. strVid and strPid must be
        /// non-null, because ToUpper is called on them.
        /// </summary>
        public static bool IsMatchedDeviceId(string strDevicePath, string strVid, string strPid, string strMINum)
        {
            if (string.IsNullOrEmpty(strDevicePath))
            {
                return false;
            }
            string devicePath = strDevicePath.ToUpper(CultureInfo.CurrentCulture);
            if (!devicePath.Contains(strVid.ToUpper(CultureInfo.CurrentCulture)))
            {
                return false;
            }
            if (!devicePath.Contains(strPid.ToUpper(CultureInfo.CurrentCulture)))
            {
                return false;
            }
            // The interface number matters only when strMINum is non-empty and the path contains
            // the StringResolver(34438) text. For example, a path with the VID and PID but without
            // that text returns true whatever strMINum holds.
            if (string.IsNullOrEmpty(strMINum) || !devicePath.Contains(StringResolver(34438)) || devicePath.Contains(strMINum.ToUpper(CultureInfo.CurrentCulture)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first device in list order that matches, or null when none does or the list
        /// is empty.
        /// </summary>
        public static DeviceInfo GetAttachedRzDevice(string strVid, string strPid)
        {
            DeviceInfoList devices = GetAttachedRzDevices();
            DeviceInfo found = null;
            if (devices != null && devices.Count > 0)
            {
                for (int i = 0; i < devices.Count; i++)
                {
                    // string.Equals here is ordinal and case-sensitive. Both PID and VID must
                    // match in the same form, either raw or both formatted; a raw PID with a
                    // formatted VID passes neither test.
                    if (string.Equals(devices[i].PID, strPid) && string.Equals(devices[i].VID, strVid))
                    {
                        found = devices[i];
                        break;
                    }
                    // Formats the device's PID and VID with the resolved patterns, so callers may
                    // pass IDs in that formatted form instead of the stored form.
                    if (string.Equals(string.Format(StringResolver(34425), devices[i].PID), strPid) && string.Equals(string.Format(StringResolver(34407), devices[i].VID), strVid))
                    {
                        found = devices[i];
                        break;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Builds a new list on each call and returns it empty, never null, when no records are
        /// enumerated.
        /// </summary>
        public static DeviceInfoList GetAttachedRzDevices()
        {
            DeviceInfoList devices = new DeviceInfoList();
            ReadOnlyCollection<DeviceProtocol.DeviceRecord> records = NativeMethods.EnumerateDevices();
            foreach (DeviceProtocol.DeviceRecord record in records)
            {
                DeviceProtocol.USBHub hub = NativeMethods.CreateHub(record);
                NativeMethods.AddDevice(hub, devices);
            }
            return devices;
        }

        /// <summary>
        /// Initialises index to 0 and path, VID and PID to empty. Only the path has accessors here.
        /// </summary>
        internal sealed class DeviceRecord
        {
            private int _DeviceIndex;
            private string _DevicePath;
            private string _VID;
            private string _PID;

            public DeviceRecord()
            {
                this._DeviceIndex = 0;
                this._DevicePath = string.Empty;
                this._PID = string.Empty;
                this._VID = string.Empty;
            }

            internal string GetDevicePath()
            {
                return this._DevicePath;
            }

            internal void SetDevicePath(string value)
            {
                this._DevicePath = value;
            }
        }

        /// <summary>
        /// Created by NativeMethods.CreateHub for each enumerated record. Every field starts as 0,
        /// empty or false, and most fields have only setters; port index and hub path can also be
        /// read back.
        /// </summary>
        public class USBHub
        {
            private int _PortIndex;
            private string _DeviceId;
            private string _HubPath;
            private string _Manufacturer;
            private string _Product;
            private string _Serial;
            private string _Description;
            private string _Location;
            private bool _Connected;
            private bool _IsHub;

            public USBHub()
            {
                this._PortIndex = 0;
                this._HubPath = string.Empty;
                this._Manufacturer = string.Empty;
                this._DeviceId = string.Empty;
                this._Product = string.Empty;
                this._Serial = string.Empty;
                this._Description = string.Empty;
                this._Location = string.Empty;
                this._Connected = false;
                this._IsHub = false;
            }

            internal int GetPortIndex()
            {
                return this._PortIndex;
            }

            internal void SetPortIndex(int value)
            {
                this._PortIndex = value;
            }

            internal void SetDeviceId(string value)
            {
                this._DeviceId = value;
            }

            internal string GetHubPath()
            {
                return this._HubPath;
            }

            internal void SetHubPath(string value)
            {
                this._HubPath = value;
            }

            internal void SetManufacturer(string value)
            {
                this._Manufacturer = value;
            }

            internal void SetProduct(string value)
            {
                this._Product = value;
            }

            internal void SetSerial(string value)
            {
                this._Serial = value;
            }

            internal void SetDescription(string value)
            {
                this._Description = value;
            }

            internal void SetLocation(string value)
            {
                this._Location = value;
            }

            internal void SetConnected(bool value)
            {
                this._Connected = value;
            }

            internal void SetIsHub(bool value)
            {
                this._IsHub = value;
            }
        }

        internal sealed class DeviceDetails
        {
            private int _DeviceID;
            private string _PID;
            private string _VID;
            private string _MI;
            private bool _AvailableDeviceInfo;
            private bool _MasterDevice;
            /// <summary>
            /// A struct, so the constructor leaves it all zero until something assigns it.
            /// </summary>
            internal USB.UsbDeviceDescriptor Descriptor;

            public DeviceDetails()
            {
                this._DeviceID = 0;
                this._PID = string.Empty;
                this._VID = string.Empty;
                this._MI = string.Empty;
                this._AvailableDeviceInfo = false;
                this._MasterDevice = false;
            }
        }
    }
}
