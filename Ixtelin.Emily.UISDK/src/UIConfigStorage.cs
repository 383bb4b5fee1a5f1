/*
 * Finds installed UI plugins on disk. Load resolves the all-users Devices folder and checks each
 * subfolder with VerifyDeviceFolder. It then loads the subfolder's DeviceInfo.xml as a PluginInfo,
 * records the full DLL path and adds it to a new UIConfigurationInfo. A folder that fails any
 * check is logged and skipped, and the scan goes on. SaveSamplePluginInfo separately writes a
 * sample description through the same storage layer.
 */
using Ixtelin.Storage;
using Ixtelin.Emily.Common;
using System.IO;
using System.Linq;

namespace Ixtelin.Emily.UISDK
{
    static public class UIConfigStorage
    {

        static readonly private ILogger _logger =
           new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Per-user, local-only specification for the Devices folder.
        /// </summary>
        static private StorageSpecification _devicesStorageSpec = new StorageSpecification()
        {
            SavePreference = Storage_SavePreference.LocalOnly,
            Project = Storage_Project.Emily,
            UserPreference = Storage_UserPreference.PerUser,
            ProjectFolder = _devicesFolderName
        };

        /// <summary>
        /// Specification Load uses to find the root Devices folder for all users. Load assumes each
        /// subfolder found there can be reached again through the literal Devices\ prefix it builds
        /// for each device.
        /// </summary>
        static private StorageSpecification _devicesSpec = new StorageSpecification()
        {
            UserPreference = Storage_UserPreference.AllUsers, 
            Project = Storage_Project.Emily,
            ProjectFolder = _devicesFolderName,
        };

        /// <summary>
        /// Builds a sample PluginInfo listing two devices and saves it per user under Devices\Jovi
        /// as Jovi_DeviceInfo.xml.
        /// </summary>
        static private void SaveSamplePluginInfo()
        {
            // create a Jovi_DeviceInfo.xml for testing here. 
            PluginInfo jovi = new PluginInfo()
            {
                ConfiguratorName = "Jovi",
                AssemblyName = "JoviUI_enUS.dll",
                CultureName = "en-US",
                Description = "Jovi Device",
                LatestVersion = "1.0.0.0",
                Devices = new System.Collections.Generic.List<PluginDevice>()
                {
                    new PluginDevice()
                    {
                        Name = "Jovi",
                        PID = 0x14,
                        VID = 0x5fc
                    },

                    new PluginDevice()
                    {
                        Name = "Mary",
                        PID = 0x1b,
                        VID = 0x578
                    }
                }
            };

            StorageSpecification storageSpec = new StorageSpecification()
            {
                SavePreference = Storage_SavePreference.LocalOnly,
                Project = Storage_Project.Emily,
                UserPreference = Storage_UserPreference.PerUser,
                ProjectFolder = @"Devices\Jovi"
            };

            jovi.SaveStorage(storageSpec, "Jovi_DeviceInfo.xml");
        }


        static public UIConfigurationInfo Load()
        {
            UIConfigurationInfo uiConfig = new UIConfigurationInfo();

            // If this folder does not exist, Load returns a configuration with no plugins.
            string devicesFolder = MainStorage.Instance.StorageFolder(_devicesSpec);

            DirectoryInfo devicesDirInfo = new DirectoryInfo(devicesFolder);
            _logger.Debug("Configurator Load, path={0}", devicesDirInfo);
            if (devicesDirInfo.Exists)
            {
                foreach (DirectoryInfo deviceDirInfo in devicesDirInfo.GetDirectories())
                {
                    // Cheap file-system check done before any XML is parsed.
                    if ( !VerifyDeviceFolder(deviceDirInfo))
                    {
                        _logger.Debug("Invalid device folder found - {0}, skipped", deviceDirInfo.Name);
                        continue;
                    }

                    // Specification for this one device folder, so LoadObject reads DeviceInfo.xml
                    // from inside it and FolderName later yields its path.
                    StorageSpecification storageSpec = new StorageSpecification()
                    {
                        SavePreference = Storage_SavePreference.LocalOnly,
                        Project = Storage_Project.Emily,
                        UserPreference = Storage_UserPreference.AllUsers,
                        ProjectFolder = @"Devices\" + deviceDirInfo.Name
                    };

                    // The cast yields null if the loaded object is not a PluginInfo; such a folder, or
                    // one whose description names no assembly, is skipped too.
                    PluginInfo pluginInfo = IxtelinStorable.LoadObject(typeof(PluginInfo), storageSpec, _deviceInfoFileName) as PluginInfo;
                    if (pluginInfo == null || string.IsNullOrEmpty(pluginInfo.AssemblyName))
                    {
                        _logger.Debug("Invalid device folder found - {0}, skipped", deviceDirInfo.Name);
                        continue;
                    }
                    // The DLL is expected beside DeviceInfo.xml. For example, folder Devices\Jovi
                    // with AssemblyName JoviUI_enUS.dll gives that folder's path joined with
                    // JoviUI_enUS.dll.
                    pluginInfo.DLLLoadPath = Path.Combine(storageSpec.FolderName, pluginInfo.AssemblyName);

                    _logger.Debug("Found plugin {0}", pluginInfo.DLLLoadPath);
                    uiConfig.Plugins.Add(pluginInfo);
                }
            }

            return uiConfig;
        }

        /// <summary>
        /// Returns true only if DeviceInfo.xml exists in the folder and the folder holds at least
        /// two files, such as DeviceInfo.xml and the plugin DLL. A folder holding only
        /// DeviceInfo.xml is rejected, and subfolders do not count.
        /// </summary>
        static bool VerifyDeviceFolder(DirectoryInfo deviceDirInfo)
        {
            string deviceInfoFile = deviceDirInfo.FullName + @"\" + _deviceInfoFileName;
            if ( !File.Exists(deviceInfoFile))
            {
                return false;
            }

            if ( deviceDirInfo.GetFiles().Count() < 2)
            {
                return false;
            }

            return true;
        }

        // names of storage
        private const string _devicesFolderName = "Devices";
        /// <summary>
        /// Consts are compile-time values, so the static initializers above can use them even
        /// though they are declared later.
        /// </summary>
        private const string _deviceInfoFileName = "DeviceInfo.xml";
    }
}
