// STAND-IN: the device middleware's COM interop types (rzdevicedllLib), written from what
// 006's Interop.cs calls. It is not the vendor's middleware: the enumerator reports the devices
// listed in rzdevices.xml beside this assembly. Under Mono there is no COM, so Interop's
// Activator.CreateInstance(Type.GetTypeFromCLSID(...)) fails before it reaches these classes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace rzdevicedllLib
{
    [StructLayout(LayoutKind.Sequential)]
    public struct _DEVICEINFOTYPE
    {
        public uint dwVendorId;
        public uint dwProductId;
    }

    [Guid("3A4C1D2E-5B6F-4A70-8E91-A2B3C4D5E6F7")]
    public interface Device
    {
        void GetDeviceInfo(out _DEVICEINFOTYPE pDeviceInfo);
    }

    [Guid("5C2B7E10-9D3A-4F61-B8C2-0E1F2A3B4C5D")]
    public interface DeviceEnumerator
    {
        void EnumDevices(uint dwIndex, out Device ppDevice);
    }

    [Guid("18DEB342-81FC-4A51-8D03-E0230D0298CA")]
    public interface IFirmwareVersion
    {
        void GetFirmwareVersion(out byte major, out byte minor, out byte internalV, out byte extra);
    }

    [Guid("950E3BE6-DFC9-4F98-9576-E1EF7CB2E493")]
    public interface IDockFirmwareVersion
    {
        void GetFirmwareVersion(out byte major, out byte minor, out byte internalV, out byte extra);
    }

    /// <summary>
    /// One device of the data file: &lt;device vid="1532" pid="0040" firmware="1.2.3"
    /// dock="2.0.1" serial="0aff"/&gt; (ids in hex, versions as major.minor.internal).
    /// </summary>
    [ComVisible(true)]
    public class DeviceClass : Device, IFirmwareVersion, IDockFirmwareVersion
    {
        private readonly XElement data;

        public DeviceClass(XElement data)
        {
            this.data = data;
        }

        public void GetDeviceInfo(out _DEVICEINFOTYPE pDeviceInfo)
        {
            pDeviceInfo.dwVendorId = Hex("vid");
            pDeviceInfo.dwProductId = Hex("pid");
        }

        void IFirmwareVersion.GetFirmwareVersion(out byte major, out byte minor, out byte internalV, out byte extra)
        {
            Version("firmware", out major, out minor, out internalV, out extra);
        }

        void IDockFirmwareVersion.GetFirmwareVersion(out byte major, out byte minor, out byte internalV, out byte extra)
        {
            Version("dock", out major, out minor, out internalV, out extra);
        }

        public string SerialNumber
        {
            get { return (string)data.Attribute("serial"); }
        }

        private uint Hex(string name)
        {
            return uint.Parse((string)data.Attribute(name) ?? "0", NumberStyles.HexNumber);
        }

        private void Version(string name, out byte major, out byte minor, out byte internalV, out byte extra)
        {
            string text = (string)data.Attribute(name);
            if (text == null)
                throw new COMException("E_NOINTERFACE", unchecked((int)0x80004002));
            byte[] parts = text.Split('.').Select(byte.Parse).Concat(new byte[4]).ToArray();
            major = parts[0];
            minor = parts[1];
            internalV = parts[2];
            extra = parts[3];
        }
    }

    [ComVisible(true)]
    [Guid("1FF10424-C74E-468A-9F6C-A0D037C89674")]
    public class DeviceEnumeratorClass : DeviceEnumerator
    {
        private readonly List<XElement> devices;

        public DeviceEnumeratorClass()
            : this(Path.Combine(Path.GetDirectoryName(typeof(DeviceEnumeratorClass).Assembly.Location), "rzdevices.xml"))
        {
        }

        public DeviceEnumeratorClass(string dataFile)
        {
            devices = File.Exists(dataFile) ? XDocument.Load(dataFile).Root.Elements("device").ToList() : new List<XElement>();
        }

        /// <summary>
        /// Past the last device the middleware answers with no device.
        /// </summary>
        public void EnumDevices(uint dwIndex, out Device ppDevice)
        {
            ppDevice = dwIndex < devices.Count ? new DeviceClass(devices[(int)dwIndex]) : null;
        }
    }
}
