/*
 * Declares the Win32 functions from setupapi, hid and kernel32 that are needed to find and talk to
 * HID devices. The usual sequence runs as follows: get the HID class GUID, build a device
 * information set, enumerate its interfaces and read each interface's detail (device path), open
 * that path with CreateFile, exchange feature reports or IOCTLs, then close the handle and destroy
 * the set.
 */
namespace DeviceInterop {
    using System;
    using System.Runtime.InteropServices;
    
    internal sealed partial class NativeMethods
    {
        
        /// <summary>
        /// The returned device information set owns native memory and must be released with
        /// DestroyDeviceInfoList once enumeration is finished.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint="SetupDiGetClassDevs", CharSet=CharSet.Auto)]
        internal static extern System.IntPtr GetClassDevs(ref System.Guid classGuid, int enumerator, System.IntPtr parentWindow, int flags);
        
        /// <summary>
        /// SetLastError lets a false return be diagnosed through Marshal.GetLastWin32Error; by HID
        /// convention the buffer's first byte carries the report ID.
        /// </summary>
        [DllImport("hid.dll", EntryPoint="HidD_SetFeature", CharSet=CharSet.Auto, SetLastError=true)]
        internal static extern bool SetFeature(System.IntPtr deviceHandle, byte[] reportBuffer, int reportBufferLength);
        
        [DllImport("kernel32.dll", EntryPoint="CloseHandle", CharSet=CharSet.Auto, SetLastError=true)]
        internal static extern bool CloseHandle(System.IntPtr handle);
        
        [DllImport("setupapi.dll", EntryPoint="SetupDiDestroyDeviceInfoList", SetLastError=true)]
        internal static extern bool DestroyDeviceInfoList(System.IntPtr deviceInfoSet);
        
        /// <summary>
        /// Typically called twice: first with a zero size to learn requiredSize, then with a detail
        /// structure sized to fit.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint="SetupDiGetDeviceInterfaceDetail", CharSet=CharSet.Auto, SetLastError=true)]
        internal static extern bool GetDeviceInterfaceDetail(System.IntPtr deviceInfoSet, ref Ixtelin.Storage.QueryDevice.USB.DeviceInterfaceData deviceInterfaceData, ref Ixtelin.Storage.QueryDevice.USB.DeviceInterfaceDetailData deviceInterfaceDetailData, int deviceInterfaceDetailDataSize, ref int requiredSize, ref Ixtelin.Storage.QueryDevice.USB.DeviceInfoData deviceInfoData);
        
        [DllImport("kernel32.dll", EntryPoint="DeviceIoControl", CharSet=CharSet.Auto, SetLastError=true)]
        internal static extern bool DeviceIoControl(System.IntPtr deviceHandle, int ioControlCode, System.IntPtr inBuffer, int inBufferSize, System.IntPtr outBuffer, int outBufferSize, out int bytesReturned, System.IntPtr overlapped);
        
        /// <summary>
        /// Returns false once memberIndex passes the last interface, which ends an index loop
        /// counting up from zero.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint="SetupDiEnumDeviceInterfaces", CharSet=CharSet.Auto, SetLastError=true)]
        internal static extern bool EnumDeviceInterfaces(System.IntPtr deviceInfoSet, System.IntPtr deviceInfoData, ref System.Guid interfaceClassGuid, int memberIndex, ref Ixtelin.Storage.QueryDevice.USB.DeviceInterfaceData deviceInterfaceData);
        
        [DllImport("hid.dll", EntryPoint="HidD_GetHidGuid", CharSet=CharSet.Auto)]
        internal static extern void GetHidGuid(out System.Guid hidGuid);
        
        [DllImport("hid.dll", EntryPoint="HidD_GetFeature", CharSet=CharSet.Auto, SetLastError=true)]
        internal static extern bool GetFeature(System.IntPtr deviceHandle, byte[] reportBuffer, int reportBufferLength);
        
        /// <summary>
        /// Failure yields INVALID_HANDLE_VALUE (-1), not zero, and every successful handle must be
        /// passed to CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint="CreateFile", CharSet=CharSet.Auto, SetLastError=true)]
        internal static extern System.IntPtr CreateFile(string fileName, uint desiredAccess, int shareMode, System.IntPtr securityAttributes, int creationDisposition, int flagsAndAttributes, System.IntPtr templateFile);
    }
}
