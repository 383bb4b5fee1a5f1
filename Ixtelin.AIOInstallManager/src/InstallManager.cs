using Ixtelin.Emily.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Ixtelin.AIOInstallManager {
    /// <summary>
    /// Installs the offline bundle in a folder: its manifest.xml lists the downloaded installers
    /// as a module_list (display_name, file_name, installer_arguments, admin_privilege_required).
    /// </summary>
    public class InstallManager {
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string ManifestFileName = "manifest.xml";
        private readonly string _bundleFolder;
        private List<XElement> _modules = new List<XElement>();

        public InstallManager(string bundleFolder) {
            _bundleFolder = bundleFolder;
            DeviceNames = new List<string>();
        }

        /// <summary>
        /// When the bundle was made: the time its manifest was written.
        /// </summary>
        public string CreationDate { get; private set; }

        public List<string> DeviceNames { get; private set; }

        public AIOInstallCompeletionStatus CompeletionStatus { get; set; }

        /// <summary>
        /// Reads the manifest; false when it is missing, unreadable or lists no installer.
        /// </summary>
        public bool PreInstall() {
            string manifestPath = Path.Combine(_bundleFolder, ManifestFileName);
            try {
                XElement moduleList = XDocument.Load(manifestPath).Descendants("module_list").FirstOrDefault();
                _modules = moduleList == null ? new List<XElement>() : moduleList.Descendants("module").ToList();
                DeviceNames = _modules.Select(m => (string)m.Element("display_name")).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
                CreationDate = File.GetLastWriteTime(manifestPath).ToString("HH:mm MM/dd/yyyy", CultureInfo.InvariantCulture);
            } catch(Exception exception) {
                _logger.Error(exception, "{0}: cannot read [{1}]", MethodBase.GetCurrentMethod().Name, manifestPath);
                _modules.Clear();
            }
            return _modules.Count > 0;
        }

        /// <summary>
        /// Runs the installers in manifest order, admin ones through the elevated helper, and stops
        /// at the first one that fails. Success ends the program; otherwise the error window shows.
        /// </summary>
        public void ProceedInstall() {
            CompeletionStatus = AIOInstallCompeletionStatus.Success;
            if(Environment.OSVersion.Version < new Version(6, 1)) {
                CompeletionStatus = AIOInstallCompeletionStatus.UnsupportedOS;
            }

            foreach(XElement module in _modules) {
                if(CompeletionStatus != AIOInstallCompeletionStatus.Success) {
                    break;
                }
                try {
                    string fileName = Path.Combine(_bundleFolder, (string)module.Element("file_name"));
                    bool runElevated = (bool?)module.Element("admin_privilege_required") ?? false;
                    RzProcess process = Utilities.LaunchApp(fileName, (string)module.Element("installer_arguments") ?? string.Empty, _bundleFolder, runElevated, true);
                    _logger.Info("{0}: installed [{1}]", MethodBase.GetCurrentMethod().Name, process);
                    if(process.ExitCode != 0) {
                        CompeletionStatus = AIOInstallCompeletionStatus.Failed;
                    }
                } catch(Exception exception) {
                    _logger.Error(exception, "{0}: installer failed [{1}]", MethodBase.GetCurrentMethod().Name, module);
                    CompeletionStatus = AIOInstallCompeletionStatus.Failed;
                }
            }

            if(CompeletionStatus == AIOInstallCompeletionStatus.Success) {
                Application.Exit();
            } else {
                new AIOInstallManagerError(this).Show();
            }
        }
    }
}
