/*
 * Wraps Win32 window, message and module-loading calls and a COM device enumerator so managed code
 * can load a native library, call its exports through typed delegates, and query attached devices
 * by product id. NativeInitialize loads the library and runs its nativeInitialize export,
 * returning the module handle. The caller passes that handle to NativeUIOpen and finally to
 * NativeTerminate, which frees the module only when nativeTerminate reports success. The Call*
 * helpers instead take an already resolved function pointer and wrap it in a delegate on each
 * call. Each device query creates a fresh enumerator, walks it by index to the first device with
 * the wanted product id, then asks that device for a firmware version or serial number through a
 * COM interface. Most entry points catch exceptions, log them through the shared static logger and
 * return a neutral value such as false, IntPtr.Zero, null or an empty string.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;
using System.Windows;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Interop;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.ConstrainedExecution;
using rzdevicedllLib;


namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// Holds only static members and nested types; the constants mirror Win32 header values so they
    /// can be passed directly to the imported functions.
    /// </summary>
    public class Interop
    {
        #region Structs
        /// <summary>
        /// Sequential layout matching the Win32 SYSTEM_INFO structure so GetNativeSystemInfo can
        /// fill it by reference; field order and widths must not change, and the pointer-sized
        /// fields make its size differ between 32-bit and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SYSTEM_INFO
        {
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            /// <summary>
            /// Pointer-sized bit mask with one bit per processor; UIntPtr keeps the layout right in
            /// both process bitnesses.
            /// </summary>
            public UIntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }
        #endregion

        #region Defines
        /// <summary>
        /// Window style bits, combined with | to form the style argument of CreateWindowEx.
        /// </summary>
        internal const int WS_CHILD = 0x40000000;
        internal const int WS_VISIBLE = 0x10000000;
        internal const int WS_VSCROLL = 0x00200000;
        internal const int WS_BORDER = 0x00800000;

        /// <summary>
        /// Standard Win32 window message ids.
        /// </summary>
        internal const int WM_SIZE = 0x0005;
        internal const int WM_COMMAND = 0x0111;
        internal const int WM_KEYDOWN = 0x0100;
        internal const int WM_LBUTTONDOWN = 0x0201;
        internal const int WM_LBUTTONUP = 0x0202;

        //Defined messages
        public const int WM_USER_SHOWEMILYUI = 0x0400 + 16;
        /// <summary>
        /// Private messages are numbered upward from WM_USER (0x0400). For example, WM_USER_LOGOUT
        /// is 0x0400 + 17 = 0x0411. Sender and receiver must agree on each number, so renumbering
        /// one breaks the pairing.
        /// </summary>
        public const int WM_USER_LOGOUT = 0x0400 + 17;
        public const int WM_USER_SHUTDOWN_EMILY = 0x0400 + 18;
        public const int WM_USER_NETWORK_STATUS = 0x400 + 19;
        public const int WM_USER_LAUNCH_UPDATER = 0x400 + 20;

        //Device Plug & Play events
        public const int WM_USER_DEVICE_CHANGE = 0x0400 + 21;

        /// <summary>
        /// SetWindowPos flags, ORed together. For example, SWP_NOMOVE | SWP_NOZORDER = 0x0006
        /// resizes a window without moving it or changing its z-order.
        /// </summary>
        internal const UInt32 SWP_NOMOVE = 0x0002;
        internal const UInt32 SWP_NOZORDER = 0x0004;
        internal const UInt32 SWP_NOACTIVATE = 0x0010;
        internal const UInt32 SWP_SHOWWINDOW = 0x0040;
        internal const UInt32 SWP_NOOWNERZORDER = 0x0200;

        /// <summary>
        /// Virtual-key codes as carried in the wParam of WM_KEYDOWN.
        /// </summary>
        internal const int VK_TAB = 0x09;
        internal const int VK_SHIFT = 0x10;
        internal const int VK_UP = 0x26;
        internal const int VK_DOWN = 0x28;

        /// <summary>
        /// Value that GetNativeSystemInfo writes to wProcessorArchitecture on x64 hardware.
        /// </summary>
        internal const int PROCESSOR_ARCHITECTURE_AMD64 = 9;
        /// <summary>
        /// Shared by all static members; assigned once in the static constructor before any of them
        /// runs.
        /// </summary>
        private static readonly ILogger _logger;

        /// <summary>
        /// Names the logger after the Interop type, taken from the declaring type of the running
        /// method.
        /// </summary>
        static Interop()
        {
            _logger = new Log4netLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        }
        #endregion

        #region DLL Imports
        /// <summary>
        /// pvParam is marshaled AsAny, so the marshaler picks the native form from the runtime type
        /// of the object passed in.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern IntPtr CreateWindowEx(int exStyle,
                                                     string className,
                                                     string windowName,
                                                     int style,
                                                     int x,
                                                     int y,
                                                     int width,
                                                     int height,
                                                     IntPtr hwndParent,
                                                     IntPtr hMenu,
                                                     IntPtr hInstance,
                                                     [MarshalAs(UnmanagedType.AsAny)] Object pvParam);

        [DllImport("user32.dll")]
        internal static extern bool DestroyWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetFocus();

        /// <summary>
        /// The three SendMessage overloads differ only in how lParam is marshaled: a raw pointer, a
        /// writable UTF-16 buffer the receiver can fill, or a read-only string.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The StringBuilder's capacity sets the native buffer size, and any text the receiver
        /// writes comes back in it after the call.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern int SendMessage(IntPtr hwnd, int message, int wParam, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lParam);


        [DllImport("user32.dll")]
        internal static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wParam, string lParam);

        /// <summary>
        /// PostMessage queues the message and returns at once, whereas SendMessage waits for the
        /// receiving window procedure to handle it.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int PostMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Returns an id in the 0xC000 to 0xFFFF range that is shared by every process registering
        /// the same string. On failure it returns 0 and saves the error code for
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll")]
        internal static extern IntPtr SetFocus(IntPtr hwnd);

        [DllImport("user32.dll")]
        internal static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, uint width, uint height, uint flags);

        /// <summary>
        /// Passing null yields the handle of the process executable; this handle carries no
        /// reference count, so it is not passed to FreeLibrary.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr GetModuleHandle(string lpModuleName);

        /// <summary>
        /// Fills SYSTEM_INFO with the real hardware values, even in a 32-bit process running on
        /// 64-bit Windows.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        /// <summary>
        /// Private: callers reach it through LoadNativeLibrary, which logs failures, or through
        /// VerifyFunctionExists.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Each successful LoadLibrary raises the module's reference count by one and each
        /// FreeLibrary lowers it; the module unloads when the count reaches zero.
        /// </summary>
        [DllImport("kernel32")]
        public extern static bool FreeLibrary(IntPtr hLibModule);

        /// <summary>
        /// GetProcAddress has only an ANSI form, hence CharSet.Ansi; it returns IntPtr.Zero when
        /// the export is absent.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32.dll")]
        public static extern void OutputDebugString(string lpOutputString);

        /// <summary>
        /// The callback delegate must stay referenced until EnumWindows returns; enumeration stops
        /// as soon as the callback returns false.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int EnumWindows(EnumWindowsCallback callPtr, int lPar);

        public delegate bool EnumWindowsCallback(IntPtr hwnd, int lParam);

        #endregion

        #region Delegates
        /// <summary>
        /// Each delegate mirrors the signature of a native export or callback so
        /// Marshal.GetDelegateForFunctionPointer can wrap a raw address. No
        /// UnmanagedFunctionPointer attribute is given, so the platform default calling convention
        /// applies. A mismatch in parameter types or count gives undefined behavior at call time
        /// rather than an exception.
        /// </summary>
        internal delegate void NativeDeviceAddedInvoker(int vid, int pid, int handle);
        internal delegate void NativeDeviceProfileSelectedInvoker(int pid, [MarshalAs(UnmanagedType.LPWStr)] string profilename);
        internal delegate void NativeDeviceRemovedInvoker(int vid, int pid, int handle);
        /// <summary>
        /// The callee writes a UTF-16 string into profileNames; cbBufSize tells it how much room
        /// the buffer has.
        /// </summary>
        internal delegate void NativeGetDeviceProfilesInvoker([MarshalAs(UnmanagedType.LPWStr)] StringBuilder profileNames, uint cbBufSize, int pid);
        internal delegate bool NativeInitializeInvoker(UInt16 vid, UInt16 pid);
        internal delegate bool NativeRequestShutdownInvoker();
        internal delegate bool NativeSetNextDlgTabInvoker(bool next);
        internal delegate bool NativeTerminateInvoker();
        /// <summary>
        /// MSG is passed by reference so the native side can read the message and also change it.
        /// </summary>
        internal delegate bool NativeTranslateAcceleratorInvoker(ref MSG msg);
        internal delegate bool NativeUICloseInvoker();
        internal delegate IntPtr NativeUIOpenInvoker(UInt16 vid, UInt16 pid);
        #endregion

        #region Utilities
        /// <summary>
        /// Returns the upper 16 bits of a message parameter. For example, 0x00050003 gives 5. The
        /// mask drops sign-extended bits when the value is negative.
        /// </summary>
        internal static uint GetHiword(int doubleWord)
        {
            //((DWORD)(l) >> 16) & 0xffff
            return (uint)((doubleWord >> 16) & 0xffff);
        }

        /// <summary>
        /// Keeps the lower 16 bits: 0x00050003 gives 3, and -1 gives 0xFFFF.
        /// </summary>
        internal static uint GetLoword(int doubleWord)
        {
            //((DWORD)(l) & 0xffff)
            return (uint)(doubleWord & 0xffff);
        }

        /// <summary>
        /// Returns the module handle, or IntPtr.Zero on failure. Failures are logged only at debug
        /// level, so callers must test for zero. Each non-zero handle adds one reference that a
        /// single FreeLibrary call later drops.
        /// </summary>
        public static IntPtr LoadNativeLibrary(string dllName)
        {
            IntPtr dllPtr = IntPtr.Zero;
            try
            {
                _logger.Debug("Trying to load native library: {0}", dllName);
                dllPtr = Interop.LoadLibrary(dllName);

                // Check for error return from the call - non zero pointer
                if (dllPtr == IntPtr.Zero)
                {
                    // SetLastError is set on the import, so the runtime saved the error straight
                    // after the failing call, before any other API call could overwrite it.
                    uint lastError = (uint)Marshal.GetLastWin32Error();
                    _logger.Debug("Failed to load library {0} Last error = {1}", dllName, lastError);
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(MethodInfo.GetCurrentMethod().Name, ex);
            }

            return dllPtr;
        }

        /// <summary>
        /// Loads the library, resolves its nativeInitialize export and calls it with the device
        /// ids. nativePtr is set as soon as LoadLibrary succeeds, and it keeps that value even when
        /// the export is missing or returns false. The method returns true only when the export
        /// exists and itself returns true.
        /// </summary>
        public static bool NativeInitialize(UInt16 vid, UInt16 pid, string dllName, out IntPtr nativePtr)
        {
            bool success = false;
            nativePtr = IntPtr.Zero;
            try
            {
                // first load the dll 	
                nativePtr = LoadNativeLibrary(dllName);

                // Get the nativeInitialize proc address from our function pointer
                if (IntPtr.Zero != nativePtr)
                {
                    // The export name is encoded to Windows-1252 and decoded back before lookup;
                    // for a plain ASCII name like this one the text is unchanged, and the
                    // CharSet.Ansi import then passes it as single-byte characters.
                    Encoding encoding = Encoding.GetEncoding(1252);
                    byte[] exportNameBytes = encoding.GetBytes("nativeInitialize");
                    IntPtr initAddress = Interop.GetProcAddress(nativePtr, encoding.GetString(exportNameBytes));
                    if (IntPtr.Zero != initAddress)
                    {
                        // give me a type please
                        NativeInitializeInvoker delInvoker = (NativeInitializeInvoker)Marshal.GetDelegateForFunctionPointer(initAddress, typeof(NativeInitializeInvoker));

                        // ok call!
                        Debug.WriteLine(String.Format("{0}: Calling nativeInitialize for name {1} with VID {2}  and PID {3}.", MethodInfo.GetCurrentMethod().Name, dllName, vid, pid));
                        // The native function's return value decides success; an exception from
                        // marshaling or the call is caught below and leaves success false.
                        success = delInvoker.Invoke(vid, pid);
                    }
                }

                // Reached both when the library failed to load and when the export was missing or
                // returned false.
                if (!success)
                {
                    _logger.Debug("Could not call native function for initialization");
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(MethodInfo.GetCurrentMethod().Name, ex);
            }
            return success;
        }

        /// <summary>
        /// Calls the module's nativeTerminate export and frees the module only when that export
        /// returns true. If it returns false, is missing or throws, the module stays loaded and the
        /// result is false. A zero handle also gives false.
        /// </summary>
        public static bool NativeTerminate(IntPtr nativePtr)
        {
            bool success = false;
            try
            {
                if (IntPtr.Zero != nativePtr)
                {
                    Encoding encoding = Encoding.GetEncoding(1252);
                    byte[] exportNameBytes = encoding.GetBytes("nativeTerminate");
                    IntPtr termAddress = Interop.GetProcAddress(nativePtr, encoding.GetString(exportNameBytes));
                    if (IntPtr.Zero != termAddress)
                    {
                        NativeTerminateInvoker delInvoker = (NativeTerminateInvoker)Marshal.GetDelegateForFunctionPointer(termAddress, typeof(NativeTerminateInvoker));

                        // ok call!
                        Debug.WriteLine(String.Format("{0}: Calling nativeTerminate...", MethodInfo.GetCurrentMethod().Name));
                        success = delInvoker.Invoke();
                        if (success)
                        {
                            // free library
                            Interop.FreeLibrary(nativePtr);
                            nativePtr = IntPtr.Zero;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(MethodInfo.GetCurrentMethod().Name, ex);
            }

            return success;
        }


        /// <summary>
        /// Calls the nativeUIOpen export of an already loaded module and returns the handle it
        /// gives. It returns IntPtr.Zero when the module handle is zero, the export is missing or
        /// the call throws.
        /// </summary>
        public static IntPtr NativeUIOpen(UInt16 vid, UInt16 pid, IntPtr nativePtr)
        {
            IntPtr handle = IntPtr.Zero;
            try
            {
                if (IntPtr.Zero != nativePtr)
                {
                    Encoding encoding = Encoding.GetEncoding(1252);
                    byte[] exportNameBytes = encoding.GetBytes("nativeUIOpen");
                    IntPtr openAddress = Interop.GetProcAddress(nativePtr, encoding.GetString(exportNameBytes));
                    if (IntPtr.Zero != openAddress)
                    {
                        // give me a type please
                        NativeUIOpenInvoker delInvoker = (NativeUIOpenInvoker)Marshal.GetDelegateForFunctionPointer(openAddress, typeof(NativeUIOpenInvoker));

                        // ok call!
                        Debug.WriteLine(String.Format("{0}: Calling nativeUIOpen with VID {1}  and PID {2}.", MethodInfo.GetCurrentMethod().Name, vid, pid));
                        handle = delInvoker.Invoke(vid, pid);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(MethodInfo.GetCurrentMethod().Name, ex);
            }
            return handle;
        }

        /// <summary>
        /// Tests whether the COM class later cast to DeviceEnumerator can be created. If the class
        /// is unregistered, creation throws; the error is logged and the result is false. The
        /// created instance serves only as a probe and is dropped.
        /// </summary>
        public static bool NativeIsMiddlewarePresent()
        {
            bool isPresent = false;  // assume it is not present
            try
            {
                var obj = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("1FF10424-C74E-468A-9F6C-A0D037C89674")));
                if (null != obj)
                {
                    _logger.Debug("Middleware is present");
                    isPresent = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("{0} - middleware not present or not installed properly", MethodInfo.GetCurrentMethod().Name);
                _logger.Debug("{0} - {1}", MethodInfo.GetCurrentMethod().Name, ex.Message);
            }

            return isPresent;
        }

        /// <summary>
        /// Walks the enumerator by index and stops at the first device whose product id equals pid,
        /// then queries only that device; later devices with the same id are never examined. The
        /// out bytes stay 0 and the result stays false when no device matches, the enumerator
        /// cannot be created, or the interface lookup fails.
        /// </summary>
        public static bool NativeGetFirmwareVersion(UInt16 pid, out Byte major, out Byte minor, out Byte internalV)
        {
            bool success = false;
            major = 0;
            minor = 0;
            internalV = 0;

            try
            {
                bool found = false;
                //Create DeviceEnumerator
                DeviceEnumerator pDeviceEnum 
                    = (DeviceEnumerator)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("1FF10424-C74E-468A-9F6C-A0D037C89674")));
                // Post-incremented inside the call, so indices 0, 1, 2 and so on are tried in
                // order.
                UInt32 deviceIndex = 0;
                while (!found)
                {
                    //Create a device object
                    Device pDevice = null;
                    
                    // An exception from EnumDevices is swallowed and leaves pDevice null, which
                    // the next check treats the same as reaching the end of the list.
                    try
                    {
                        pDeviceEnum.EnumDevices(deviceIndex++, out pDevice);
                    }
                    catch (System.Exception)
                    {
                    }

                    //If the current loop is null then that means there
                    //is no more devices that we have yet to iterate
                    if (pDevice == null)
                        break;

                    //Grab the devices device info
                    _DEVICEINFOTYPE sDeviceInfo;
                    pDevice.GetDeviceInfo(out sDeviceInfo);

                    //Make sure it is the mouse we are interested in.
                    if (sDeviceInfo.dwProductId != pid) continue;

                    //Cast the device to the IFirmwareVersion interface
                    var type = Type.GetTypeFromCLSID(new Guid("18DEB342-81FC-4A51-8D03-E0230D0298CA"));

                    // GetIUnknownForObject adds a reference to the native object; the Release call
                    // after the lookup balances it.
                    IntPtr iUnknown = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(pDevice);

                    if (null != type)
                    {

                        // The returned object is cast to IFirmwareVersion; if it does not support
                        // that interface, the cast throws and the outer catch makes the method
                        // return false.
                        var firmwareVersion = (IFirmwareVersion)System.Runtime.InteropServices.Marshal.GetTypedObjectForIUnknown(
                                                          iUnknown, type);
                        //Make sure it is valid (Keyboard, Mouse, and some of our hubs)
                        if (firmwareVersion != null)
                        {

                            // The fourth out value is required by the interface signature but is
                            // discarded here.
                            Byte pointerDPI = 0;

                            firmwareVersion.GetFirmwareVersion(out major, out minor, out internalV, out pointerDPI);
                            success = true;

                        }
                    }

                    System.Runtime.InteropServices.Marshal.Release(iUnknown);
                    // Set after the first product id match whatever the interface lookup gave,
                    // which ends the loop.
                    found = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("{0} - Could not get firmware version for {1:X2}", MethodInfo.GetCurrentMethod().Name, pid);
                _logger.Debug("{0} - {1}", MethodInfo.GetCurrentMethod().Name, ex.Message);
            }
            return success;
        }

        /// <summary>
        /// Returns true as soon as any enumerated device reports the given product id, and false
        /// when the list ends without a match or the enumerator cannot be created. Unlike the
        /// version and serial queries, it needs only the device info, with no extra COM interface.
        /// </summary>
        public static bool NativeIsDevicePresent(UInt16 pid)
        {
            bool success = false;
            try
            {
                bool found = false;
                //Create DeviceEnumerator
                DeviceEnumerator pDeviceEnum
                    = (DeviceEnumerator)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("1FF10424-C74E-468A-9F6C-A0D037C89674")));
                UInt32 deviceIndex = 0;
                while (!found)
                {
                    //Create a device object
                    Device pDevice = null;

                    try
                    {
                        // Same end-of-list handling as the firmware query: a thrown exception
                        // leaves pDevice null and stops the loop.
                        pDeviceEnum.EnumDevices(deviceIndex++, out pDevice);
                    }
                    catch (System.Exception)
                    {
                    }

                    //If the current loop is null then that means there
                    //is no more devices that we have yet to iterate
                    if (pDevice == null)
                        break;

                    //Grab the devices device info
                    _DEVICEINFOTYPE sDeviceInfo;
                    pDevice.GetDeviceInfo(out sDeviceInfo);

                    //Make sure it is the device we are interested in.  
                    if (sDeviceInfo.dwProductId == pid)
                    {
                        success = true;
                        found = true;
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Debug("Could not enumerate for device {0:X2}", pid);
                _logger.Debug("{0} - {1}", MethodInfo.GetCurrentMethod().Name, ex.Message);
            }
            return success;
        }

        /// <summary>
        /// Loads dllPath and looks up functionName, then releases the module in the finally block
        /// before the address is returned. A non-zero result means the export was found. It returns
        /// IntPtr.Zero for a null or empty name or path, a load failure, or a missing export.
        /// </summary>
        public static IntPtr VerifyFunctionExists(string functionName, string dllPath)
        {
            IntPtr funcPtr = IntPtr.Zero;
            if (!string.IsNullOrEmpty(dllPath) && !string.IsNullOrEmpty(functionName))
            {
                IntPtr hLib = IntPtr.Zero;
                try
                {
                    hLib = LoadLibrary(dllPath);
                    if (hLib != IntPtr.Zero)
                    {
                        Encoding encoding = Encoding.GetEncoding(1252);
                        byte[] exportNameBytes = encoding.GetBytes(functionName);
                        // Same Windows-1252 round trip of the export name as in NativeInitialize.
                        funcPtr = Interop.GetProcAddress(hLib, encoding.GetString(exportNameBytes));
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
                finally
                {
                    //unload the lib we had to load just to find out if the function exists
                    FreeLibrary(hLib);
                }
            }
            return funcPtr;
        }

        /// <summary>
        /// Defaults to true: a zero pointer and an exception from the native function both return
        /// true, and only an explicit false from the callee returns false.
        /// </summary>
        public static bool CallNativeRequestShutdown(IntPtr funcPtr)
        {
            bool success = true;
            if (funcPtr != IntPtr.Zero)
            {
                // The delegate is built outside the try block, so an error while creating it
                // reaches the caller instead of being logged.
                NativeRequestShutdownInvoker mmInvoker = (NativeRequestShutdownInvoker)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(NativeRequestShutdownInvoker));
                try
                {
                    success = mmInvoker.Invoke();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }
            return success;
        }

        /// <summary>
        /// Helper functions to handle callbacks
        /// </summary>
        /// <param name="funcPtr">function pointer to call</param>
        /// <param name="vid">another param</param>
        /// <param name="pid">another param</param>
        public static void CallNativeDeviceAdded(IntPtr funcPtr, UInt32 vid, UInt32 pid, int handle)
        {
            if (funcPtr != IntPtr.Zero)
            {
                NativeDeviceAddedInvoker mmInvoker = (NativeDeviceAddedInvoker)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(NativeDeviceAddedInvoker));
                try
                {
                    // The unsigned ids are cast to int to match the native signature. Values up to
                    // 0x7FFFFFFF pass unchanged, while 0xFFFFFFFF, for example, becomes -1.
                    mmInvoker.Invoke((int)vid, (int)pid, handle);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Mirrors CallNativeDeviceAdded for the removal callback, with the same casts and the same
        /// logging of exceptions.
        /// </summary>
        public static void CallNativeDeviceRemoved(IntPtr funcPtr, UInt32 vid, UInt32 pid, int handle)
        {
            if (funcPtr != IntPtr.Zero)
            {
                NativeDeviceRemovedInvoker mmInvoker = (NativeDeviceRemovedInvoker)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(NativeDeviceRemovedInvoker));
                try
                {
                    mmInvoker.Invoke((int)vid, (int)pid, handle);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Returns string.Empty when the pointer is zero or the call throws; otherwise it returns
        /// the text the callee wrote.
        /// </summary>
        public static string CallNativeGetDeviceProfiles(IntPtr funcPtr, UInt32 pid)
        {
            string ret = string.Empty;
            if (funcPtr != IntPtr.Zero)
            {
                NativeGetDeviceProfilesInvoker mmInvoker = (NativeGetDeviceProfilesInvoker)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(NativeGetDeviceProfilesInvoker));
                try
                {
                    // The 4096 capacity is what the callee is told through the second argument;
                    // ToString returns the characters up to the terminating null the callee
                    // writes.
                    StringBuilder profileString = new StringBuilder(4096);
                    mmInvoker.Invoke(profileString, (uint)profileString.Capacity, (int)pid);
                    ret = profileString.ToString();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }
            return ret;
        }

        /// <summary>
        /// The profile string is marshaled as a UTF-16 pointer that stays valid only for the
        /// duration of the call.
        /// </summary>
        public static void CallNativeDeviceProfileSelected(IntPtr funcPtr, UInt32 pid, string profile)
        {
            if (funcPtr != IntPtr.Zero)
            {
                NativeDeviceProfileSelectedInvoker mmInvoker = (NativeDeviceProfileSelectedInvoker)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(NativeDeviceProfileSelectedInvoker));
                try
                {
                    mmInvoker.Invoke((int)pid, profile);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }
        }
        #endregion

        #region COM Interfaces
        /// <summary>
        /// IUnknown-based interface bound by its IID; GetSerialNo fills a caller-supplied byte
        /// array and reports the serial length through pInSize.
        /// </summary>
        [
        Guid("9FDD71C7-1733-48C4-B9DB-C85E0D21A8AF"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)
        ]
        public interface ISerialNumber
        {
            /// <summary>
            /// The array is marshaled in both directions as a native byte pointer, so the bytes the
            /// callee writes come back into it.
            /// </summary>
            void GetSerialNo([In, Out, MarshalAs(UnmanagedType.LPArray)] byte[] pSerialNo, out UInt32 pInSize);
        };
        #endregion

        /// <summary>
        /// Helper function to handle serial number
        /// </summary>
        /// <param name="pid">Device pid</param>
        /// <returns>Device SN as a string</returns>
        public static string NativeGetSerialNumber(UInt16 pid)      
        {
            // Stays null when no device matches, the device reports a zero-length serial, or any
            // step throws.
            string serialNo = null;
            try
            {
                bool found = false;
                DeviceEnumerator pDeviceEnum = (DeviceEnumerator)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("1FF10424-C74E-468A-9F6C-A0D037C89674"))); //create an instance for the enumerator class 
                UInt32 deviceIndex = 0;

                while (!found)
                {
                    //Create a device object
                    Device pDevice = null;
                    try
                    {
                        pDeviceEnum.EnumDevices(deviceIndex++, out pDevice);
                    }
                    catch (System.Exception)
                    {
                    }

                    if (pDevice == null)
                        break;

                    _DEVICEINFOTYPE sDeviceInfo;
                    pDevice.GetDeviceInfo(out sDeviceInfo);

                    if (sDeviceInfo.dwProductId != pid) continue;

                    // The type is looked up by passing ISerialNumber's own IID as the CLSID.
                    var type = Type.GetTypeFromCLSID(new Guid("9FDD71C7-1733-48C4-B9DB-C85E0D21A8AF"));

                    IntPtr iUnknown = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(pDevice);
                    //get the serial number from legacy idevice addl object
                    if (null != type)
                    {
                        var serialNumber = (ISerialNumber)System.Runtime.InteropServices.Marshal.GetTypedObjectForIUnknown(iUnknown, type);

                        if (serialNumber != null)
                        {
                            // The first call uses a one-byte buffer only to learn the length; any
                            // exception from it is ignored and leaves serial_len at 0, which
                            // leaves the result null.
                            byte[] serialArray = new byte[1];
                            UInt32 serial_len = 0;
                            try
                            {
                                serialNumber.GetSerialNo(serialArray, out serial_len);
                            }
                            catch (System.Exception){}

                            if (serial_len > 0)
                            {
                                // The second call fills a buffer sized to the reported length; an
                                // exception here is not ignored and reaches the outer catch.
                                serialArray = new byte[serial_len];
                                serialNumber.GetSerialNo(serialArray, out serial_len);
                                StringBuilder sb = new StringBuilder((int)serial_len * 2);
                                foreach (byte b in serialArray)
                                {
                                    // Each byte becomes two lower-case hex digits, so the bytes
                                    // 0x0A, 0xFF give "0aff".
                                    sb.AppendFormat("{0:x2}", b);
                                }
                                serialNo = sb.ToString();
                            }
                        }
                    }
                    // Balances the reference added by GetIUnknownForObject.
                    System.Runtime.InteropServices.Marshal.Release(iUnknown);
                    found = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("Could not get SN for {0:X2}", pid);
                _logger.Debug("{0} - {1}", MethodInfo.GetCurrentMethod().Name, ex.Message);
                
            }

            return serialNo;
        } 

        #region Docks    
        /// <summary>
        /// Same shape as ISerialNumber under a different IID; NativeDockGetSerialNumber casts to
        /// this interface.
        /// </summary>
        [
        Guid("F1216BD5-F25A-4A4F-920D-B138741B6488"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)
        ]
        public interface IDockSerialNumber
        {
            void GetSerialNo([In, Out, MarshalAs(UnmanagedType.LPArray)] byte[] pSerialNo, out UInt32 pInSize);
        };

        /// <summary>
        /// Get firmware version for Dock
        /// </summary>
        /// <param name="pid">Dock pid</param>
        public static bool NativeGetDockFirmwareVersion(UInt16 pid, out Byte major, out Byte minor, out Byte internalV)
        {
            // Same walk as NativeGetFirmwareVersion, but the first matching device is cast to
            // IDockFirmwareVersion; the outputs stay 0 on any failure.
            bool success = false;
            major = 0;
            minor = 0;
            internalV = 0;

            try
            {
                bool found = false;
                //Create DeviceEnumerator
                DeviceEnumerator pDeviceEnum
                    = (DeviceEnumerator)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("1FF10424-C74E-468A-9F6C-A0D037C89674")));
                UInt32 deviceIndex = 0;
                while (!found)
                {
                    //Create a device object
                    Device pDevice = null;

                    try
                    {
                        pDeviceEnum.EnumDevices(deviceIndex++, out pDevice);
                    }
                    catch (Exception)
                    {
                    }

                    if (pDevice == null)
                        break;

                    //Grab the devices device info
                    _DEVICEINFOTYPE sDeviceInfo;
                    pDevice.GetDeviceInfo(out sDeviceInfo);

                    //Make sure it is the device we are interested in.
                    if (sDeviceInfo.dwProductId != pid)
                        continue;

                    //Cast the device to the IDockFirmwareVersion interface
                    var type = Type.GetTypeFromCLSID(new Guid("950E3BE6-DFC9-4F98-9576-E1EF7CB2E493"));

                    IntPtr iUnknown = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(pDevice);

                    if (null != type)
                    {

                        var dockposVersion =
                            (IDockFirmwareVersion)System.Runtime.InteropServices.Marshal.GetTypedObjectForIUnknown(
                                iUnknown, type);
                        //Make sure it is valid 
                        if (dockposVersion != null)
                        {

                            // The fourth output is required by the call and then ignored.
                            Byte nada = 0;

                            dockposVersion.GetFirmwareVersion(out major, out minor, out internalV, out nada);
                            success = true;

                        }
                    }

                    System.Runtime.InteropServices.Marshal.Release(iUnknown);
                    found = true;

                }
            }
            catch (Exception ex)
            {
                _logger.Debug("Could not get firmware version for {0:X2}", pid);
                _logger.Debug(ex.Message);
                // Also passes the message to an attached debugger, if one is present.
                System.Diagnostics.Debugger.Log(0, "", ex.Message);
            }
            return success;
        }

        /// <summary>
        /// Get serial number for Dock
        /// </summary>
        /// <param name="pid">Dock pid</param>
        public static string NativeDockGetSerialNumber(UInt16 pid)
        {
            // Uses the same two-call length probe and hex formatting as NativeGetSerialNumber, but
            // through IDockSerialNumber. The result is null when nothing matches, the serial is
            // empty or a step throws.
            string serialNo = null;
            try
            {
                bool found = false;
                //Create DeviceEnumerator
                DeviceEnumerator pDeviceEnum
                    = (DeviceEnumerator)Activator.CreateInstance(
                        Type.GetTypeFromCLSID(new Guid("1FF10424-C74E-468A-9F6C-A0D037C89674")));
                UInt32 deviceIndex = 0;
                while (!found)
                {
                    //Create a device object
                    Device pDevice = null;
                    try
                    {
                        pDeviceEnum.EnumDevices(deviceIndex++, out pDevice);
                    }
                    catch (System.Exception)
                    {
                    }


                    if (pDevice == null)
                        break;


                    _DEVICEINFOTYPE sDeviceInfo;
                    pDevice.GetDeviceInfo(out sDeviceInfo);


                    if (sDeviceInfo.dwProductId != pid) continue;

                    var type = Type.GetTypeFromCLSID(new Guid("3DCF7F59-46AD-49B7-9A3A-793C9B479616"));

                    IntPtr iUnknown = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(pDevice);
                    if (null != type)
                    {
                        var serialNumber = (IDockSerialNumber)System.Runtime.InteropServices.Marshal.GetTypedObjectForIUnknown(iUnknown, type);

                        if (serialNumber != null)
                        {
                            byte[] serialArray = new byte[1];
                            UInt32 serial_len = 0;
                            try
                            {
                                serialNumber.GetSerialNo(serialArray, out serial_len);
                            }
                            catch (System.Exception){}

                            if (serial_len > 0)
                            {
                                serialArray = new byte[serial_len];
                                serialNumber.GetSerialNo(serialArray, out serial_len);
                                StringBuilder sb = new StringBuilder((int)serial_len * 2);
                                foreach (byte b in serialArray)
                                {
                                    sb.AppendFormat("{0:x2}", b);
                                }
                                serialNo = sb.ToString();
                            }
                        }
                    }
                    System.Runtime.InteropServices.Marshal.Release(iUnknown);
                    // Only the first device with a matching product id is queried.
                    found = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("Could not get SN for {0:X2}", pid);
                _logger.Debug("{0} - {1}", MethodInfo.GetCurrentMethod().Name, ex.Message);

            }

            return serialNo;
        }  
        #endregion   
    }
}
