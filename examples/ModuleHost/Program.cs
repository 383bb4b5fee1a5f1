/*
 * Hosts one module the way an application would. It prints the registered device plug-ins, loads
 * the module's assembly from the path and class name in the module XML, calls Init, and then logs
 * in while a LoginComplete handler is attached to the storage instance. After sleeping for the
 * given seconds (15 by default), it logs out if a user is still current and calls Shutdown. The
 * exit code is 0 only for a successful login.
 */
using System;
using System.Reflection;
using System.Text;
using System.Threading;
using Ixtelin.Emily.Common;
using Ixtelin.Emily.UISDK;
using Ixtelin.Storage;

namespace ModuleHost
{
    /// <summary>
    /// The host's part: ModuleHost.exe Module.xml user password [seconds]
    /// Lists the device plug-ins, loads the module that Module.xml names, calls Init, logs in
    /// against the cloud (the stand-in) so LoginComplete fires, waits, logs out, calls Shutdown.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Passed to Init as the module's controller; it adds no members of its own.
        /// </summary>
        private sealed class Controller : IModuleController
        {
        }

        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: ModuleHost.exe Module.xml user password [seconds]");
                return 2;
            }
            Log4netLogger.Configure("ModuleHost", "log4net.config");

            foreach (PluginInfo plugin in UIConfigStorage.Load().Plugins)
                Console.WriteLine("Plug-in {0} ({1}): {2}, {3} device(s)", plugin.ConfiguratorName, plugin.Description, plugin.DLLLoadPath, plugin.Devices == null ? 0 : plugin.Devices.Count);

            ModuleInfo info = ModuleInfo.Load(args[0]);
            // The class name is matched case-sensitively because ignoreCase is false, and the
            // created type must derive from ModuleBase for the cast to succeed.
            ModuleBase module = (ModuleBase)Assembly.LoadFrom(info.DLLLoadPath).CreateInstance(info.ClassName, false);
            Console.WriteLine("Module {0}: {1} from {2}", info.Name, module.GetType().FullName, info.DLLLoadPath);
            module.Init(new Controller(), info);

            MainStorage storage = Singleton<MainStorage>.Instance;
            storage.LoginComplete += user => Console.WriteLine("LoginComplete: {0}", user.NickName);
            // The user name is sent as the Base64 of its UTF-8 bytes (for example "ab" becomes
            // "YWI="), while the password is passed to Login as given.
            LoginResponse response = new RzLogin(Convert.ToBase64String(Encoding.UTF8.GetBytes(args[1]))).Login(args[2]);
            Console.WriteLine("Login {0}: {1}", args[1], response.Status);

            // The optional fourth argument is a number of seconds, and `int.Parse` throws if it is
            // not a number.
            Thread.Sleep(1000 * (args.Length > 3 ? int.Parse(args[3]) : 15));
            if (storage.CurrentUser != null)
                storage.Logout();
            module.Shutdown();
            Console.WriteLine("Module shut down");
            return response.Status == LoginStatus.Success ? 0 : 1;
        }
    }
}
