/*
 * Builds update or module records from an XML manifest and can start downloading the file each
 * record points to. The XElement constructor walks the children of one module node, matches each
 * lower-cased local name against a fixed set of keys and stores the parsed text in the matching
 * property. Unknown names and values that fail to parse are logged at debug level and skipped, so
 * one bad child does not stop the others. ParseModuleList creates a list and passes it to
 * AddModules, which finds the first module_list element and builds one record per module beneath
 * it. DownloadFile takes the stored DownloadURL, starts an asynchronous WebClient download and
 * returns the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Xml.Linq;
using Ixtelin;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using System.Net;
using System.ComponentModel;
using System.Reflection;

namespace Ixtelin.Storage
{
    public partial class IxtelinUpdate : IxtelinStorable
    {
        /// <summary>
        /// Shared by every instance and set once in the static constructor; the parser writes debug
        /// messages to it and DownloadFile writes warnings to it.
        /// </summary>
        internal static readonly ILogger logger; 
        private bool _adminPrivilegeRequired; 
        private string _checksum;
        private string _checksumAlgorithm;
        private string _compressedType;
        private string _compressedLaunchApp;
        private string _compressedLaunchAppArguments;
        private string _compressedExtractPath;
        private string _deploymentAgent;
        private string _displayName;
        private string _downloadURL;
        private string _fileName;
        private ulong _fileSize;
        private bool _hideUpdateManager;
        private InstallationFlagType _installationFlag;
        private ulong _installationPriority;
        private ulong _installationRetryFrequency;
        private InstallationRetryFrequencyUnitType _installationRetryFrequencyUnit;
        private string _installerArguments;
        private string _installerRebootExitCode;
        private string _installerType;
        private string _locale;
        private string _moduleCategory;
        private string _moduleID;
        private ModuleReleaseStateType _moduleReleaseState;
        private string _moduleType;
        private string _name;
        private string _originalFileName;
        private string _osName;
        private string _packageVersion;
        private bool _postProcessRequired;
        private bool _rebootRequired;
        private string _sku;
        private ulong _usbProductID;
        private ulong _usbVendorID;
        /// <summary>
        /// The parser never assigns this list: a usb_vid_pid_list element is only passed to
        /// LogValueNotTaken, so the list stays null unless a caller sets USBVidPidList.
        /// </summary>
        private List<RzVidPid> _usbVidPidList;
        /// <summary>
        /// Filled from the "version" element; the "version_string" element goes to _versionString
        /// below, and the two are kept separately.
        /// </summary>
        private string _version;
        private string _versionString;
        private bool _hiddenFromUI;
        private bool _alwaysExecute;
        /// <summary>
        /// The original fields hold raw manifest text, which may contain HTML; Description and
        /// ReleaseNotes clean it when read, while the localized fields are returned exactly as
        /// stored.
        /// </summary>
        private string _originalDescription;
        private string _localizedDescription;
        private string _originalReleaseNotes;
        private string _localizedReleaseNotes;

        /// <summary>
        /// Runs once before the type is first used, so logger is never null inside the constructors
        /// or DownloadFile.
        /// </summary>
        static IxtelinUpdate()
        {
            // DeclaringType here is IxtelinUpdate, so the logger takes this class's name without a
            // hard-coded type.
            logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }

        public Boolean AdminPrivilegeRequired
        {
            get
            {
                return _adminPrivilegeRequired;
            }
            set
            {
                _adminPrivilegeRequired = value;
            }
        }
        public String Checksum
        {
            get
            {
                return _checksum;
            }
            set
            {
                _checksum = value;
            }
        }
        public String ChecksumAlgorithm
        {
            get
			{
				return _checksumAlgorithm;
			}
			set
			{
				_checksumAlgorithm = value;
			}
        }
        public String CompressedType
        {
            get
            {
                return _compressedType;
            }
            set
            {
                _compressedType = value;
            }
        }
        public String CompressedLaunchApp
        {
            get
            {
                return _compressedLaunchApp;
            }
            set
            {
                _compressedLaunchApp = value;
            }
        }
        public String CompressedLaunchAppArguments
        {
            get
			{
				return _compressedLaunchAppArguments;
			}
			set
			{
				_compressedLaunchAppArguments = value;
			}
        }
        public String CompressedExtractPath
        {
            get
			{
				return _compressedExtractPath;
			}
			set
			{
				_compressedExtractPath = value;
			}
        }
        public String DeploymentAgent
        {
            get
			{
				return _deploymentAgent;
			}
			set
			{
				_deploymentAgent = value;
			}
        }
        public String DisplayName
        {
            get
			{
				return _displayName;
			}
			set
			{
				_displayName = value;
			}
        }
        public String DownloadURL
        {
            get
            {
                return _downloadURL;
            }
            set
            {
                _downloadURL = value;
            }
        }
        public String FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                _fileName = value;
            }
        }
        /// <summary>
        /// A file_size element that fails UInt64.Parse (a negative or non-numeric value) is caught
        /// in the parser and leaves this at 0, or at the value from an earlier file_size element.
        /// </summary>
        public UInt64 FileSize
        {
            get
            {
                return _fileSize;
            }
            set
            {
                _fileSize = value;
            }
        }
        public Boolean HideUpdateManager
        {
            get
            {
                return _hideUpdateManager;
            }
            set
            {
                _hideUpdateManager = value;
            }
        }
        /// <summary>
        /// The parser sets Forced only when the text is "forced" in any letter case; every other
        /// non-empty text, such as "optional", becomes Normal.
        /// </summary>
        public InstallationFlagType InstallationFlag
        {
            get
            {
                return _installationFlag;
            }
            set
            {
                _installationFlag = value;
            }
        }
        public UInt64 InstallationPriority
        {
            get
            {
                return _installationPriority;
            }
            set
            {
                _installationPriority = value;
            }
        }
        public UInt64 InstallationRetryFrequency
        {
            get
            {
                return _installationRetryFrequency;
            }
            set
            {
                _installationRetryFrequency = value;
            }
        }
        /// <summary>
        /// The parser maps the words days, hours, minutes, months, weeks and years; any other word
        /// is logged and falls back to Hours, so "seconds" gives Hours.
        /// </summary>
        public InstallationRetryFrequencyUnitType InstallationRetryFrequencyUnit
        {
            get
            {
                return _installationRetryFrequencyUnit;
            }
            set
            {
                _installationRetryFrequencyUnit = value;
            }
        }
        public String InstallerArguments
        {
            get
            {
                return _installerArguments;
            }
            set
            {
                _installerArguments = value;
            }
        }
        public String InstallerRebootExitCode
        {
            get
            {
                return _installerRebootExitCode;
            }
            set
            {
                _installerRebootExitCode = value;
            }
        }
        public String InstallerType
        {
            get
            {
                return _installerType;
            }
            set
            {
                _installerType = value;
            }
        }
        public String Locale
        {
            get
            {
                return _locale;
            }
            set
            {
                _locale = value;
            }
        }
        public String ModuleCategory
        {
            get
            {
                return _moduleCategory;
            }
            set
            {
                _moduleCategory = value;
            }
        }
        public String ModuleID
        {
            get
            {
                return _moduleID;
            }
            set
            {
                _moduleID = value;
            }
        }
        /// <summary>
        /// The parser sets Beta only for the text "beta" in any case; anything else, such as "rc",
        /// gives Release.
        /// </summary>
        public ModuleReleaseStateType ModuleReleaseState
        {
            get
            {
                return _moduleReleaseState;
            }
            set
            {
                _moduleReleaseState = value;
            }
        }
        public String ModuleType
        {
            get
            {
                return _moduleType;
            }
            set
            {
                _moduleType = value;
            }
        }
        public String Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }
        public String OriginalFileName
        {
            get
            {
                return _originalFileName;
            }
            set
            {
                _originalFileName = value;
            }
        }
        public String OSName
        {
            get
            {
                return _osName;
            }
            set
            {
                _osName = value;
            }
        }
        public String PackageVersion
        {
            get
            {
                return _packageVersion;
            }
            set
            {
                _packageVersion = value;
            }
        }
        public Boolean PostProcessRequired
        {
            get
            {
                return _postProcessRequired;
            }
            set
            {
                _postProcessRequired = value;
            }
        }
        public Boolean RebootRequired
        {
            get
            {
                return _rebootRequired;
            }
            set
            {
                _rebootRequired = value;
            }
        }
        public String SKU
        {
            get
            {
                return _sku;
            }
            set
            {
                _sku = value;
            }
        }
        public UInt64 USBProductID
        {
            get
            {
                return _usbProductID;
            }
            set
            {
                _usbProductID = value;
            }
        }
        /// <summary>
        /// Unlike USBProductID, a bad usb_vid value is caught by the parser's outer handler, so
        /// this keeps its previous value instead of being reset to 0.
        /// </summary>
        public UInt64 USBVendorID
        {
            get
            {
                return _usbVendorID;
            }
            set
            {
                _usbVendorID = value;
            }
        }
        public List<RzVidPid> USBVidPidList
        {
            get
            {
                return _usbVidPidList;
            }
            set
            {
                _usbVidPidList = value;
            }
        }
        public String Version
        {
            get
            {
                return _version;
            }
            set
            {
                _version = value;
            }
        }
        /// <summary>
        /// Backed by _versionString, which is filled from the "version_string" element; it is not
        /// derived from Version.
        /// </summary>
        public String VersionValue
        {
            get
			{
				return _versionString;
			}
			set
			{
				_versionString = value;
			}
        }
        public Boolean HiddenFromUI
        {
            get
            {
                return _hiddenFromUI;
            }
            set
            {
                _hiddenFromUI = value;
            }
        }
        public Boolean AlwaysExecute
        {
            get
            {
                return _alwaysExecute;
            }
            set
            {
                _alwaysExecute = value;
            }
        }
        /// <summary>
        /// Cleans the raw description on every read: HTML tags are removed first, then
        /// Environment.NewLine, then any lone "\n", each replaced by a space. Replacing the
        /// platform newline first matters: with "\r\n" as the newline, "a\r\nb" becomes "a b",
        /// while replacing only "\n" would leave "a\r b".
        /// </summary>
        public String Description
        {
            get
            {
				return _originalDescription.RemoveHtmlTags().Replace(Environment.NewLine, " ").Replace("\n"," "); //replacing all newline with a space
			}
			set
			{
				// The setter stores the text unchanged through OriginalDescription, so a value
				// written here comes back from the getter cleaned, not as written.
				OriginalDescription = value;
			}
        }
        public String OriginalDescription
        {
            get
            {
                return _originalDescription;
            }
            set
            {
                _originalDescription = value;
            }
        }
		public String LocalizedDescription
		{
			get
			{
				return _localizedDescription;
			}
			set
			{
				_localizedDescription = value;
			}
		}
		/// <summary>
		/// Only removes HTML tags; unlike Description, newlines in the release notes are kept.
		/// </summary>
		public String ReleaseNotes
		{
			get
			{
				return _originalReleaseNotes.RemoveHtmlTags();
			}
			set
			{
				// Stores the raw text through OriginalReleaseNotes; cleaning happens only in the
				// getter.
				OriginalReleaseNotes = value;
			}
		}
		public String OriginalReleaseNotes
		{
			get
			{
				return _originalReleaseNotes;
			}
			set
			{
				_originalReleaseNotes = value;
			}
		}
		public String LocalizedReleaseNotes
		{
			get
			{
				return _localizedReleaseNotes;
			}
			set
			{
				_localizedReleaseNotes = value;
			}
		}
        
        /// <summary>
        /// Leaves every field at its default: null strings, false flags, 0 numbers and each enum at
        /// its zero value.
        /// </summary>
        public IxtelinUpdate() : base()
        {
        }

        /// <summary>
        /// Fills properties from the child elements of one module node in document order. A child
        /// that appears twice overwrites the earlier value, except where parsing the later one
        /// fails.
        /// </summary>
        public IxtelinUpdate(XElement updateItem)
            : base()
        {
            // parse the update item
            foreach (XElement xItem in updateItem.Elements())
            {
                try
                {
                    // Empty elements are skipped, so something like <file_size/> keeps the default
                    // instead of reaching UInt64.Parse and raising an exception.
                    if (string.IsNullOrEmpty(xItem.Value))
                        continue;

                    string itemName = xItem.Name.LocalName;
                    // Lower-casing with the invariant culture makes the key match ignore case and
                    // the current culture, so "Download_URL" and "DOWNLOAD_URL" both reach the
                    // "download_url" case.
                    string lowerItemName = itemName.ToLower(CultureInfo.InvariantCulture);

                    switch (lowerItemName)
                    {
                        #region Parsing
                        case "admin_privilege_required":
                            // Boolean.Parse accepts only "true" or "false" (any case, with
                            // surrounding whitespace); text such as "1" or "yes" throws, the outer
                            // catch logs it and the flag stays false.
                            this.AdminPrivilegeRequired = Boolean.Parse(xItem.Value);
                            break;
                        case "checksum":
                            this.Checksum = xItem.Value;
                            break;
                        case "checksum_algorithm":
                            this.ChecksumAlgorithm = xItem.Value;
                            break;
                        case "compressed_type":
                            this.CompressedType = xItem.Value;
                            break;
                        case "compressed_launch_app":
                            this.CompressedLaunchApp = xItem.Value;
                            break;
                        case "compressed_launch_app_arguments":
                            this.CompressedLaunchAppArguments = xItem.Value;
                            break;
                        case "compressed_extract_path":
                            this.CompressedExtractPath = xItem.Value;
                            break;
                        case "deployment_agent":
                            this.DeploymentAgent = xItem.Value;
                            break;
                        case "display_name":
                            this.DisplayName = xItem.Value;
                            break;
                        case "download_url":
                            this.DownloadURL = xItem.Value;
                            break;
                        case "file_name":
                            this.FileName = xItem.Value;
                            break;
                        case "file_size":
                            this.FileSize = UInt64.Parse(xItem.Value);
                            break;
                        case "hide_update_manager":
                            this.HideUpdateManager = Boolean.Parse(xItem.Value);
                            break;
                        case "installation_flag":
                            // The variable is reused here to hold the lower-cased value, not the
                            // element name; this is safe because the name is no longer needed
                            // after the switch has chosen this case.
                            lowerItemName = xItem.Value.ToLower(CultureInfo.InvariantCulture);
                            if (lowerItemName == "forced")
                                this.InstallationFlag = InstallationFlagType.Forced;
                            else
                                this.InstallationFlag = InstallationFlagType.Normal;
                            break;
                        case "installation_retry_frequency":
                            this.InstallationRetryFrequency = UInt64.Parse(xItem.Value);
                            break;
                        case "installation_retry_frequency_unit":
                            lowerItemName = xItem.Value.ToLower(CultureInfo.InvariantCulture);
                            // Nested switch on the lower-cased unit text, so "Weeks" and "WEEKS"
                            // both map to Weeks.
                            switch (lowerItemName)
                            {
                                case "days":
                                    this.InstallationRetryFrequencyUnit = InstallationRetryFrequencyUnitType.Days;
                                    break;
                                case "hours":
                                    this.InstallationRetryFrequencyUnit = InstallationRetryFrequencyUnitType.Hours;
                                    break;
                                case "minutes":
                                    this.InstallationRetryFrequencyUnit = InstallationRetryFrequencyUnitType.Minutes;
                                    break;
                                case "months":
                                    this.InstallationRetryFrequencyUnit = InstallationRetryFrequencyUnitType.Months;
                                    break;
                                case "weeks":
                                    this.InstallationRetryFrequencyUnit = InstallationRetryFrequencyUnitType.Weeks;
                                    break;
                                case "years":
                                    this.InstallationRetryFrequencyUnit = InstallationRetryFrequencyUnitType.Years;
                                    break;
                                default:
                                    logger.Debug("{0}: Unknown installation_retry_frequency_unit value[{1}]", MethodInfo.GetCurrentMethod().Name, xItem.Value);
                                    // The fallback assigns Hours explicitly, so an unknown unit
                                    // always results in Hours rather than the enum's zero value.
                                    this.InstallationRetryFrequencyUnit = InstallationRetryFrequencyUnitType.Hours;
                                    break;
                            }
                            break;
                        case "installation_priority":
                            // As with file_size, a value that fails to parse is caught by the
                            // outer handler and the priority stays unchanged.
                            this.InstallationPriority = UInt64.Parse(xItem.Value);
                            break;
                        case "installer_arguments":
                            this.InstallerArguments = xItem.Value;
                            break;
                        case "installer_reboot_exit_code":
                            this.InstallerRebootExitCode = xItem.Value;
                            break;
                        case "installer_type":
                            this.InstallerType = xItem.Value;
                            break;
                        case "locale":
                            this.Locale = xItem.Value;
                            break;
                        case "module_category":
                            this.ModuleCategory = xItem.Value;
                            break;
                        case "module_id":
                            this.ModuleID = xItem.Value;
                            break;
                        case "module_release_state":
                            lowerItemName = xItem.Value.ToLower(CultureInfo.InvariantCulture);
                            // The value is lower-cased into the reused variable, in the same way
                            // as installation_flag.
                            if (lowerItemName == "beta")
                                this.ModuleReleaseState = ModuleReleaseStateType.Beta;
                            else
                                this.ModuleReleaseState = ModuleReleaseStateType.Release;
                            break;
                        case "module_type":
                            this.ModuleType = xItem.Value;
                            break;
                        case "name":
                            this.Name = xItem.Value;
                            break;
                        case "original_file_name":
                            this.OriginalFileName = xItem.Value;
                            break;
                        case "os_name":
                            this.OSName = xItem.Value;
                            break;
                        case "post_process_required":
                            this.PostProcessRequired = Boolean.Parse(xItem.Value);
                            break;
                        case "package_version":
                            this.PackageVersion = xItem.Value;
                            break;
                        case "reboot_required":
                            this.RebootRequired = Boolean.Parse(xItem.Value);
                            break;
                        case "sku":
                            this.SKU = xItem.Value;
                            break;
                        case "usb_pid":
                            // usb_pid has its own try, so a bad value such as "0x1A2B" is reported
                            // through LogValueNotTaken and forces USBProductID to 0, even when an
                            // earlier usb_pid element had set a valid number.
                            try
                            {
                                this.USBProductID = UInt64.Parse(xItem.Value);
                            }
                            catch
                            {
                                LogValueNotTaken(xItem.Name.LocalName, xItem.Value);
                                this.USBProductID = 0;
                            }
                            break;
                        case "usb_vid":
                            this.USBVendorID = UInt64.Parse(xItem.Value);
                            break;
                        case "usb_vid_pid_list":
                            // The list text is not parsed; it is only passed to LogValueNotTaken,
                            // and USBVidPidList is left as it was.
                            LogValueNotTaken(xItem.Name.LocalName, xItem.Value);
                            break;
                        case "version":
                            this.Version = xItem.Value;
                            break;
                        case "version_string":
                            this.VersionValue = xItem.Value;
                            break;
                        case "description":
                            // Stored raw; the Description property removes tags and newlines only
                            // when it is read.
                            this.OriginalDescription = xItem.Value;
                            break;
                        case "localized_description":
                            this.LocalizedDescription = xItem.Value;
                            break;
                        case "release_notes":
                            this.OriginalReleaseNotes = xItem.Value;
                            break;
                        case "localized_release_notes":
                            this.LocalizedReleaseNotes = xItem.Value;
                            break;
                        case "hidden_from_ui":
                            this.HiddenFromUI = Boolean.Parse(xItem.Value);
                            break;
                        case "always_execute":
                            this.AlwaysExecute = Boolean.Parse(xItem.Value);
                            break;
                        default:
                            // Unrecognized element names are logged with their name and value and
                            // otherwise ignored, so new manifest fields do not break parsing.
                            logger.Debug("{0}: Unknown value[Name{1}|Value{2}]", MethodInfo.GetCurrentMethod().Name, xItem.Name.LocalName, xItem.Value);
                            break;
                        #endregion
                    }
                }
                catch (Exception pe)
                {
                    // Catches failures from a single child only: properties already set from
                    // earlier children are kept, and the loop moves on to the next child.
                    logger.Debug(pe, "{0}: Exception processing item[{1}]", MethodInfo.GetCurrentMethod().Name, xItem);
                }
            }
            return;
        }
        
        /// <summary>
        /// Starts downloading DownloadURL to the path downloadAs and returns at once, without
        /// waiting for the transfer. It returns the running WebClient, or null if setup failed
        /// before the download could start.
        /// </summary>
        public WebClient DownloadFile(string downloadAs, AsyncCompletedEventHandler downloadComplete, DownloadProgressChangedEventHandler downloadProgress)
        {
			// Created outside the try so the same variable can be returned on success or set to
			// null on failure.
			WebClient webClient = new WebClient();
			try
			{
				// Use the system proxy and credentials.
				webClient.Proxy = RzNetHelper.GetSystemWebProxy();
				// The system credential is set on both the client and its proxy, so servers and
				// proxies that ask for authentication can both be answered.
				webClient.Credentials = RzNetHelper.GetSystemWebCredential();
				webClient.Proxy.Credentials = RzNetHelper.GetSystemWebCredential();
				logger.Debug("STRINGCONVERTED592 {0}", this.DownloadURL);
				// Handlers are attached before DownloadFileAsync is called, so no completion or
				// progress event can fire before they are in place; a null handler is simply not
				// attached.
				if (downloadComplete != null)
				{
					webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(downloadComplete);
				}
				if (downloadProgress != null)
				{
					webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(downloadProgress);
				}
				// A null DownloadURL or a text that is not an absolute URI makes the Uri
				// constructor throw; the catch below then logs a warning and returns null.
				Uri uri = new Uri(this.DownloadURL);
				// Errors that happen during the transfer itself are reported through the Error
				// property of the completed event's arguments, not through this catch block.
				webClient.DownloadFileAsync(uri, downloadAs);
			}
			catch (Exception ex)
			{
				logger.Warn(ex, "DownloadFile failed");
				// Setting the variable to null is how callers learn that setup failed, because the
				// exception is logged and not rethrown.
				webClient = null;
			}
			return webClient;
		}
        
        // Adds the modules listed in the manifest to the result list
        public static void AddModules(List<IxtelinUpdate> result, XDocument manifest)
        {
            // Only the first module_list anywhere in the document is used, and any later ones are
            // ignored. If there is none, the result list is left untouched.
            XElement xElement = manifest.Descendants("module_list").FirstOrDefault();
            if (xElement == null)
                return;

            // Descendants matches module elements at any depth, in document order. The name is
            // matched exactly and without a namespace, so elements that carry a default namespace
            // are not found.
            foreach (XElement xModule in xElement.Descendants("module"))
            {
            
                // The constructor catches errors for each child element, so a malformed module
                // still produces a partly filled record instead of stopping the loop.
                IxtelinUpdate module = new IxtelinUpdate(xModule);

                // Records are appended to the list, and existing entries are kept, so the same
                // list can collect modules from several manifests.
                result.Add(module);
            }

            return;
        }

        /// <summary>
        /// Always returns a new list, which is empty when the manifest has no module_list element.
        /// </summary>
        public static List<IxtelinUpdate> ParseModuleList(XDocument manifest)
        {
			List<IxtelinUpdate> list = new List<IxtelinUpdate>();
			IxtelinUpdate.AddModules(list, manifest);
			return list;
        }
    }
}
