/*
 * Runs the uninstaller found in each subfolder of an uninstaller folder and reports whether any
 * asked for a reboot. Uninstall resolves that folder and hands it to LaunchUninstallersInFolder.
 * For each subfolder, ParseUninstallerConfigFile supplies an executable and arguments from an XML
 * file. If that yields no existing file, the first .exe in the subfolder is used instead. Launches
 * go through Utilities.LaunchApp, and a failure in one subfolder is logged while the loop moves
 * on.
 */
namespace Ixtelin.UpdateManager
{
	using System;
    using System.Linq;
    using System.Reflection;
    using System.Diagnostics;
    using System.IO;
	using System.Xml;
	using System.Xml.Linq;

	using Ixtelin.Emily.Common;

    public class UninstallManager
    {
		/// <summary>
		/// Entry point for driving the uninstallations
		/// </summary>
		/// <param name="uninstallPath">Where the folder containing uninstallers are: relative to the current installation</param>
        public void Uninstall(string uninstallPath = "") 
        {
			// Every exception is logged at debug level and not rethrown, so callers get no error
			// signal from this method.
			try
			{
				_logger.Debug("{0} : is starting", MethodInfo.GetCurrentMethod().Name);

				// Locate and construct path names of all pertinent files, folders and resources
				string modulename = Util.GetProcessExeName();
				// Comprehend hardcoded path to uninstaller folder given path to this module; also account for default case
				if ("" == uninstallPath)
				{
					// With no path given, the folder beside the running executable is tried first,
					// and the fixed default location only if that folder is missing.
					uninstallPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(modulename), UpdateManagerTools.folderUninstaller);
					if (!System.IO.Directory.Exists(uninstallPath))
					{
						// Account for default
						uninstallPath = System.IO.Path.Combine(new string[] { "C:\\ProgramData", "Ixtelin", "Synapse", "ProductUpdates", "Uninstallers" });
					}
				}
				// This check covers explicit paths too: a missing folder ends the run with nothing
				// launched.
				if (!System.IO.Directory.Exists(uninstallPath))
				{
					_logger.Debug("{0}: uninstallPath = [{1}] does exist. Exiting.", MethodInfo.GetCurrentMethod().Name, uninstallPath);
					return;
				}
				_logger.Debug("{0}: uninstallPath = [{1}]", MethodInfo.GetCurrentMethod().Name, uninstallPath);

				// Launch uninstallers
				if (LaunchUninstallersInFolder(uninstallPath))
				{
					// The reboot result is only logged, not returned, and the general completion
					// message follows in either case.
					_logger.Debug("{0}: Uninstallation completed, reboot is required", MethodInfo.GetCurrentMethod().Name);
				}
				_logger.Debug("{0}: Uninstallation completed", MethodInfo.GetCurrentMethod().Name);
			}
			catch (Exception exception)
			{
				_logger.Debug("{0}: {1}", MethodInfo.GetCurrentMethod().Name, exception.ToString());
			}
        }

		/// <summary>
		/// Parses the uninstaller configuration file ("RzUninstaller.xml"), retrieving elements for launching the uninstaller.
		/// </summary>
		/// <param name="pathname">The uninstaller filepath in which this configuration file resides</param>
		private void ParseUninstallerConfigFile(string pathname, out string executable, out string arguments)
		{
			// Both outputs start empty, so the caller gets empty strings whenever no file, element
			// or value is found or parsing fails.
			executable = "";
			arguments = "";
			try
			{
				// Locate file
				string filepath = Path.Combine(pathname, uninstallerConfigFile);
				// When the named config file is absent, the first top-level .xml file in the
				// folder is taken, in the order GetFiles returns.
				if (!File.Exists(filepath))
				{
					DirectoryInfo di = new DirectoryInfo(pathname);
					if (di.Exists)
					{
						FileInfo[] fileInfos = di.GetFiles("*.xml", SearchOption.TopDirectoryOnly);
						if (0 < fileInfos.Length)
						{
							// Uninstaller configuration is defined by XML
							filepath = Path.Combine(fileInfos[0].DirectoryName, fileInfos[0].Name);
						}
					}
				}
				// Parse file
				if (File.Exists(filepath))
				{
					_logger.Debug("{0}: Found {1}", MethodInfo.GetCurrentMethod().Name, filepath);
					try
					{
						// DTD processing is ignored and no resolver is set, so external entities
						// and referenced documents are not fetched while loading.
						XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
						XDocument docUninstallerConfigFile;
						using (XmlReader reader = XmlReader.Create(filepath, readerSettings))
						{
							docUninstallerConfigFile = XDocument.Load(reader);
						}
						if (null != docUninstallerConfigFile)
						{
							// Only the first Uninstaller element anywhere in the document is read.
							// Its direct children are matched by local name ignoring case, so
							// Executable and EXECUTABLE both count.
							XElement uninstallerElement = docUninstallerConfigFile.Descendants("Uninstaller").FirstOrDefault();
							if (null != uninstallerElement)
							{
								// Retrieve all the uninstaller's properties
								foreach (XElement element in uninstallerElement.Elements())
								{
									try
									{
										if (string.IsNullOrEmpty(element.Value))
										{
											continue;
										}
										string key = element.Name.LocalName;
										switch (key.ToLower(System.Globalization.CultureInfo.InvariantCulture))
										{
											case "executable":
												_logger.Debug("{0}: Found element: [{1}] = [{2}]", MethodInfo.GetCurrentMethod().Name, key, element.Value);
												// The value is resolved against the uninstaller
												// folder, and a rooted value replaces the folder, as
												// Path.Combine does. A later duplicate element
												// overwrites an earlier one.
												executable = Path.Combine(pathname, element.Value);
												break;
											case "arguments":
												_logger.Debug("{0}: Found element: [{1}] = [{2}]", MethodInfo.GetCurrentMethod().Name, key, element.Value);
												arguments = element.Value;
												break;
											default:
												_logger.Debug("{0}: Found unrecognized element: [{1}] = [{2}]", MethodInfo.GetCurrentMethod().Name, key, element.Value);
												break;
										}
									}
									catch (Exception exception)
									{
										_logger.Debug("{0}: Parse exception: {1}", MethodInfo.GetCurrentMethod().Name, exception.ToString());
									}
								}
							}
						}
					}
					catch (Exception exception)
					{
						_logger.Debug("{0}: Failed to parse {1}: {2}", MethodInfo.GetCurrentMethod().Name, filepath, exception.ToString());
					}
				}
				_logger.Debug("{0}: On exit: executable = {1}; arguments = {2}", MethodInfo.GetCurrentMethod().Name, executable, arguments);
			}
			catch (Exception exception)
			{
				_logger.Debug("{0}: {1}", MethodInfo.GetCurrentMethod().Name, exception.ToString());
			}
		}

		/// <summary>
		/// Launch all uninstallers
		/// </summary>
		/// <param name="pathname">The containing folder for the subfolders holding uninstallers</param>
		private bool LaunchUninstallersInFolder(string pathname) 
        {
			// Starts false and only ever becomes true, so a single uninstaller asking for a reboot
			// marks the whole run.
			bool rebootRequired = false;
			try
			{
				_logger.Debug("{0}: Traversing [{1}]", MethodInfo.GetCurrentMethod().Name, pathname);
				// Only immediate subfolders are visited, so files lying directly in the root
				// folder are never launched.
				string[] uninstallerFolders = Directory.GetDirectories(pathname);
				_logger.Debug("{0}: Found {1} uninstallerFolder folders", MethodInfo.GetCurrentMethod().Name, uninstallerFolders.Length);
				// Identify and launch all installers in this folder
				foreach (string uninstallerFolder in uninstallerFolders)
				{
					_logger.Debug("========== {0}: Working on [{1}]", MethodInfo.GetCurrentMethod().Name, Path.GetFileName(uninstallerFolder));
					try
					{
						string[] files = Directory.GetFiles(uninstallerFolder);
						_logger.Debug("{0}: Found {1} file(s) in [{2}]", MethodInfo.GetCurrentMethod().Name, files.Length, uninstallerFolder);

						// Obtain path of executable
						string uninstallerPath = "";
						string arguments = "";
						ParseUninstallerConfigFile(uninstallerFolder, out uninstallerPath, out arguments);
						// A config naming a missing file counts as no config, but arguments parsed
						// from it still go to the fallback .exe.
						if (string.IsNullOrEmpty(uninstallerPath) || !File.Exists(uninstallerPath))
						{
							// Failure --> look for .EXEs
							uninstallerPath = "";
							foreach (string filepath in files)
							{
								_logger.Debug("{0}: Checking \"launchability\" of [{1}]", MethodInfo.GetCurrentMethod().Name, Path.GetFileName(filepath));
								// The comparison ignores case, so a file named "SETUP.EXE" matches
								// too. The first match in the order Directory.GetFiles returns is
								// used.
								if (string.Equals(Path.GetExtension(filepath), ".exe", StringComparison.OrdinalIgnoreCase))
								{
									_logger.Debug("{0}: [{1}] is launchable; double-check that it exists", MethodInfo.GetCurrentMethod().Name, Path.GetFileName(filepath));
									if (File.Exists(filepath))
									{
										_logger.Debug("{0}: [{1}] exists, so we'll use it", MethodInfo.GetCurrentMethod().Name, Path.GetFileName(filepath));
										uninstallerPath = filepath;
										break;
									}
								}
							}
						}

						if (!string.IsNullOrEmpty(uninstallerPath))
						{
							try
							{
								// Launch uninstaller
								_logger.Debug("{0}: Launch [{1}]", MethodInfo.GetCurrentMethod().Name, uninstallerPath);
								string workingDirectory = Path.GetDirectoryName(uninstallerPath);
								RzProcess uninstallProcess = Utilities.LaunchApp(uninstallerPath, arguments, workingDirectory, true, true);
								_logger.Debug("{0}: Returned from [{1}] with exit code: {2}; ", MethodInfo.GetCurrentMethod().Name, uninstallerPath, uninstallProcess.ExitCode);
								// 45063 is the only exit code that sets the reboot flag; any other
								// code is just logged.
								if (45063 == uninstallProcess.ExitCode)
								{
									rebootRequired = true;
								}
							}
							catch (Exception exception)
							{
								_logger.Debug("{0}: Failed to launch [{1}]; [{2}]", MethodInfo.GetCurrentMethod().Name, uninstallerPath, exception.ToString());
							}
						}
					}
					catch (Exception exception)
					{
						_logger.Debug("{0}: {1}", MethodInfo.GetCurrentMethod().Name, exception.ToString());
					}
				}
			}
			catch (Exception exception) {
				_logger.Debug("{0}: {1}", MethodInfo.GetCurrentMethod().Name, exception.ToString());
			}
			return (rebootRequired);
        }
		
		private static readonly ILogger _logger = new Log4netLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// File name looked for first in each uninstaller subfolder before falling back to any .xml
        /// file.
        /// </summary>
        private static readonly string uninstallerConfigFile = ("RzUninstaller.xml");
    }
}
