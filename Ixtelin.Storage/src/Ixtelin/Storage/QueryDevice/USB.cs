/*
 * Declares Windows interop for USB and HID access: P/Invoke signatures for kernel32 WOW64
 * file-system redirection, WinUSB descriptor reads and HID capability queries, plus the marshalled
 * structs and enums used with them. The HID calls form a sequence. HidD_GetPreparsedData yields a
 * pointer, HidP_GetCaps reads it into HIDP_CAPS and returns a status to compare with
 * HIDP_STATUS_SUCCESS, and HidD_FreePreparsedData must release the pointer afterwards. Disabling
 * WOW64 redirection likewise returns a value that must be passed back to the revert call on the
 * same thread. The static key strings are filled from StringResolver when the class is first used.
 */
namespace Ixtelin.Storage.QueryDevice
{
    using SmartAssembly.Delegates;
    using System;
    using System.Runtime.InteropServices;

    public class USB
    {
        internal static readonly string DeviceVidKey;
        internal static readonly string InterfaceKey;
        internal static readonly string MiNumKey;
        internal static readonly string BootloaderKey;
        internal static readonly string FirmwareKey;
        internal static readonly string DockKey;
        internal static readonly string ExtraKey;
        internal static readonly string ResultText;
        /// <summary>
        /// HidP_GetCaps returns this status code rather than a bool, so success means equality with
        /// 0x110000, not a nonzero result.
        /// </summary>
        public const int HIDP_STATUS_SUCCESS = 0x110000;
        internal static GetString StringResolver;

        /// <summary>
        /// On 64-bit Windows this affects only the calling thread. oldValue receives the state that
        /// Wow64RevertWow64FsRedirection needs to restore it.
        /// </summary>
        [DllImport("kernel32", EntryPoint="Wow64DisableWow64FsRedirection", CharSet=CharSet.Auto, SetLastError=true)]
        public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr oldValue);

        [DllImport("kernel32", EntryPoint="Wow64RevertWow64FsRedirection", CharSet=CharSet.Auto, SetLastError=true)]
        public static extern bool Wow64RevertWow64FsRedirection(IntPtr oldValue);

        /// <summary>
        /// Buffer must hold at least BufferLength bytes, and LengthTransferred reports how many
        /// were written. On false, SetLastError=true makes the error code available through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("winusb.dll", EntryPoint="WinUsb_GetDescriptor", SetLastError=true)]
        public static extern bool WinUsb_GetDescriptor([In] IntPtr InterfaceHandle, byte DescriptorType, byte Index, ushort LanguageID, byte[] Buffer, int BufferLength, out int LengthTransferred);

        /// <summary>
        /// The pointer it returns stays allocated until HidD_FreePreparsedData is called with it.
        /// </summary>
        [DllImport("hid.dll", EntryPoint="HidD_GetPreparsedData", SetLastError=true)]
        public static extern bool HidD_GetPreparsedData([In] IntPtr DeviceHandle, [In, Out] ref IntPtr preparsedData);

        [DllImport("hid.dll", EntryPoint="HidP_GetCaps", SetLastError=true)]
        public static extern int HidP_GetCaps([In] IntPtr preparsedData, [In, Out] ref USB.HIDP_CAPS caps);

        [DllImport("hid.dll", EntryPoint="HidD_FreePreparsedData", SetLastError=true)]
        public static extern bool HidD_FreePreparsedData(IntPtr preparsedData);

        static USB()
        {
            // Every following assignment calls StringResolver, so this call has to come first.
            // InterfaceKey and MiNumKey are resolved from the same number, 34342, so they hold
            // equal text.
            SmartAssembly.HouseOfCards.Strings.CreateGetStringDelegate(typeof(USB));
            DeviceVidKey = StringResolver(29103);
            InterfaceKey = StringResolver(34342);
            MiNumKey = StringResolver(34342);
            BootloaderKey = StringResolver(34347);
            FirmwareKey = StringResolver(34396);
            DockKey = StringResolver(34445);
            ExtraKey = StringResolver(34494);
            ResultText = StringResolver(34543);
        }

        /// <summary>
        /// Value 3 has two names, High and HighAlias. Parsing either gives the same value, and a
        /// switch may list only one of them as a case.
        /// </summary>
        internal enum UsbDescriptorKind
        {
            None = 0,
            Low = 1,
            Medium = 2,
            High = 3,
            HighAlias = 3,
            Max = 4
        }

        /// <summary>
        /// Has no StructLayout attribute, but C# structs default to sequential layout, so
        /// marshalling keeps the declared field order.
        /// </summary>
        internal struct DeviceInfoData
        {
            internal int Size;
            internal Guid InterfaceClass;
            internal int Flags;
            internal IntPtr Reserved2;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct DeviceInterfaceData
        {
            internal int Size;
            internal Guid InterfaceClass;
            internal int Flags;
            internal IntPtr Reserved3;
        }

        /// <summary>
        /// CharSet.Auto marshals DevicePath as an inline buffer of 0x800 (2048) characters, 4096
        /// bytes when Unicode. A longer path is cut to fit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
        internal struct DeviceInterfaceDetailData
        {
            internal int Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=0x800)]
            internal string DevicePath;
        }

        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
        internal struct StringDescriptorData
        {
            internal int Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=0x800)]
            internal string Name;
        }

        /// <summary>
        /// Pack=1 removes padding, which puts Value at offset 3 and Data at offset 7. Data is
        /// always marshalled as 64 (0x40) bytes, so the struct totals 71 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        internal struct UsbControlPacket
        {
            internal byte RequestType;
            internal byte Request;
            internal byte Reserved4;
            internal short Value;
            internal byte Index;
            internal byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=0x40)]
            internal byte[] Data;
        }

        /// <summary>
        /// The packed packet has 1-byte alignment, so Status lands at offset 71 and this struct is
        /// 72 bytes. UsbRequestWrapper then places it after its 4-byte Length, for 76 bytes in all.
        /// </summary>
        internal struct UsbPipeRequest
        {
            internal USB.UsbControlPacket Packet;
            internal byte Status;
        }

        internal struct UsbRequestWrapper
        {
            internal int Length;
            internal USB.UsbPipeRequest Payload;
        }

        /// <summary>
        /// Packed with no gaps: Length takes 0–3, the 18-byte Descriptor 4–21, the three bytes
        /// 22–24, MaxPower 25–26, Reserved1 27–30 and Flags 31–34, for 35 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        internal struct UsbConfigurationInfo
        {
            internal int Length;
            internal USB.UsbDeviceDescriptor Descriptor;
            internal byte DescriptorType;
            internal byte Subtype;
            internal byte Attributes;
            internal short MaxPower;
            internal int Reserved1;
            internal int Flags;
        }

        /// <summary>
        /// Packed to 18 bytes, the size of the standard USB device descriptor. VendorId, ProductId
        /// and BcdDevice are signed shorts, so raw values from 0x8000 up read as negative (0x8000
        /// gives -32768) unless cast to ushort.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        internal struct UsbDeviceDescriptor
        {
            internal byte Length;
            internal byte DescriptorType;
            internal short BcdUsb;
            internal byte DeviceClass;
            internal byte DeviceSubClass;
            internal byte DeviceProto;
            internal byte MaxPacketSize0;
            internal short VendorId;
            internal short ProductId;
            internal short BcdDevice;
            internal byte ManufacturerIndex;
            internal byte ProductIndex;
            internal byte SerialIndex;
            internal byte NumConfigurations;
        }

        /// <summary>
        /// Packed to 9 bytes: seven single bytes plus the 2-byte TotalLength at offset 2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        internal struct UsbInterfaceDescriptor
        {
            internal byte Length;
            internal byte DescriptorType;
            internal short TotalLength;
            internal byte InterfaceNumber;
            internal byte AlternateSetting;
            internal byte NumEndpoints;
            internal byte InterfaceClass;
            internal byte InterfaceSubClass;
        }

        /// <summary>
        /// Every field is a byte, so the struct is 9 bytes and TotalLength can hold only 0–255.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        internal struct UsbConfigDescriptor
        {
            internal byte Length;
            internal byte DescriptorType;
            internal byte TotalLength;
            internal byte NumInterfaces;
            internal byte ConfigurationValue;
            internal byte StringIndex;
            internal byte Attributes;
            internal byte MaxPower;
            internal byte Reserved5;
        }

        /// <summary>
        /// Packed to 9 bytes, with MaxPacketSize at offset 2 and Padding at offset 7.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        internal struct UsbEndpointDescriptor
        {
            internal byte Length;
            internal byte DescriptorType;
            internal short MaxPacketSize;
            internal byte Interval;
            internal byte Refresh;
            internal byte SyncAddress;
            internal short Padding;
        }

        /// <summary>
        /// Packed to 7 bytes, with LanguageId at offsets 4–5.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        internal struct UsbRequestHeader
        {
            internal byte Length;
            internal byte DescriptorType;
            internal byte Index;
            internal byte Type;
            internal short LanguageId;
            internal byte Padding;
        }

        /// <summary>
        /// Name is an inline buffer of 0xff (255) characters after the two leading bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
        internal struct UsbNodeName
        {
            internal byte Length;
            internal byte DescriptorType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=0xff)]
            internal string Name;
        }

        /// <summary>
        /// Default layout puts the shorts on 2-byte boundaries at offsets 2, 4 and 6, so the struct
        /// is 8 bytes. In UsbNodeInfo it follows the 4-byte Count, for 12 bytes.
        /// </summary>
        internal struct UsbHubPortInfo
        {
            internal byte Port;
            internal byte Flags;
            internal short Status;
            internal short Speed;
            internal short Reserved6;
        }

        internal struct UsbNodeInfo
        {
            internal int Count;
            internal USB.UsbHubPortInfo Info;
        }

        /// <summary>
        /// Two ints followed by an inline 0x800-character DriverKey buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
        internal struct UsbDriverKeyData
        {
            internal int Length;
            internal int Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=0x800)]
            internal string DriverKey;
        }

        /// <summary>
        /// Values are implicit, running 0 (NoDeviceConnected) to 8 (DeviceInLegacyHub) in declared
        /// order, so reordering members changes their numbers.
        /// </summary>
        internal enum USB_CONNECTION_STATUS
        {
            NoDeviceConnected,
            DeviceConnected,
            DeviceFailedEnumeration,
            DeviceGeneralFailure,
            DeviceCausedOvercurrent,
            DeviceNotEnoughPower,
            DeviceNotEnoughBandwidth,
            DeviceHubNestedTooDeeply,
            DeviceInLegacyHub
        }

        /// <summary>
        /// The byte base type makes it marshal as one byte, with values 0, 1 and 2.
        /// </summary>
        internal enum USB_DEVICE_SPEED : byte
        {
            UsbLowSpeed,
            UsbFullSpeed,
            UsbHighSpeed
        }

        /// <summary>
        /// Reserved is 17 (0x11) inline ushorts, so the struct is 32 ushorts or 64 bytes.
        /// HidP_GetCaps fills it through a ref parameter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
        public struct HIDP_CAPS
        {
            public ushort Useage;
            public ushort UsagePage;
            public ushort InputReportByteLength;
            public ushort OutputReportByteLength;
            public ushort FeatureReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=0x11)]
            public ushort[] Reserved;
            public ushort NumberLinkCollectionNodes;
            public ushort NumberInputButtonCaps;
            public ushort NumberInputValueCaps;
            public ushort NumberInputDataIndices;
            public ushort NumberOutputButtonCaps;
            public ushort NumberOutputValueCaps;
            public ushort NumberOutputDataIndices;
            public ushort NumberFeatureButtonCaps;
            public ushort NumberFeatureValueCaps;
            public ushort NumberFeatureDataIndices;
        }
    }
}
