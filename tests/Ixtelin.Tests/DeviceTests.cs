using System;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Ixtelin.Storage.QueryDevice;
using Xunit;

namespace Ixtelin.Tests
{
    public class DeviceTests
    {
        // C5: the stand-in lists 0040 (firmware 1.2.3, serial 0aff10) and 0F00 (dock 2.0.1, serial
        // beef). Mono has no COM: the enumerator's CLSID gives a __ComObject type that cannot be
        // created, so every query gives the code's own "not present" answer, listed PID or not.
        [Fact]
        public void MiddlewareQueriesAnswerNotPresentWithoutCom()
        {
            Type enumerator = Type.GetTypeFromCLSID(new Guid("1FF10424-C74E-468A-9F6C-A0D037C89674"));
            Assert.ThrowsAny<Exception>(() => Activator.CreateInstance(enumerator));

            Assert.False(Interop.NativeIsMiddlewarePresent());
            foreach (ushort pid in new ushort[] { 0x0040, 0x0F00, 0x1234 })
            {
                byte major, minor, internalV;
                Assert.False(Interop.NativeIsDevicePresent(pid));
                Assert.False(Interop.NativeGetFirmwareVersion(pid, out major, out minor, out internalV));
                Assert.Equal(new byte[3], new[] { major, minor, internalV });
                Assert.False(Interop.NativeGetDockFirmwareVersion(pid, out major, out minor, out internalV));
                Assert.Equal(new byte[3], new[] { major, minor, internalV });
                Assert.Null(Interop.NativeGetSerialNumber(pid));
                Assert.Null(Interop.NativeDockGetSerialNumber(pid));
            }
        }

        // S9: this machine has no HID (setupapi.dll and hid.dll are Windows'), so no device is
        // found: the firmware query fails with "0.0.0.0", and a bootloader keeps its own PID.
        [Fact]
        public void DeviceQueriesFindNoDeviceWithoutHid()
        {
            Assert.Empty(DeviceProtocol.GetAttachedRzDevices());

            string version = null;
            Assert.False(UpdaterWorkList.GetFirmwareVersion(0x1532, 0x0040, ref version));
            Assert.Equal("0.0.0.0", version);

            Assert.Equal(0x110Du, DeviceInfoUtil.GetBootloaderDeviceInfo(0x1532, 0x110D));
        }
    }
}
