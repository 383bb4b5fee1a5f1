/*
 * Moves one file between disk and the byte array in data, gzip-compressing it on the way in and
 * decompressing it on the way out when type is zip, and keeps a sidecar .ver file holding its
 * version. readData and writeData pick the plain or gzip path by type and touch the sidecar only
 * after the data step succeeds. Failures are logged and reported as false rather than thrown.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
using System.Reflection;
using System.Diagnostics;
using Ixtelin.Emily.UISDK;
using Ixtelin.Storage;
using Ixtelin.Emily;
using Ixtelin.Emily.Common;
using Ixtelin.WoWAddOnSyncing.Properties;

using Ionic.Zip;

namespace Ixtelin.WoWAddOnSyncing {
	[Serializable]
	public class WoWSyncFileStorage {
		protected static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Filled from the sidecar by readData and written to it by writeData; a missing sidecar
		/// leaves it unchanged.
		/// </summary>
		public WoWSyncVersion		version			{ get; set; }
		public WoWSyncFileStorageType	type			{ get; set; }
		public string			relativePath	{ get; set; }
		/// <summary>
		/// Holds the file as read: raw bytes for the plain type, gzip-compressed bytes for the zip
		/// type.
		/// </summary>
		public byte[]			data			{ get; set; }

		public WoWSyncFileStorage() {
		}
		
		/// Disk Access Functions
		
		#region Disk Access
		public bool readData() {
			bool rc	= false;
			// Any type other than plain or zip, such as unspecified, leaves rc false and reads
			// nothing.
			switch (type) {
			case WoWSyncFileStorageType.WoWFileStorageType_Plain:{
				rc = readPlainData();
			} break;
			case WoWSyncFileStorageType.WoWFileStorageType_Zip:{
				rc	= readGzipData();
			} break;
			}

			if (rc) {
				readVersion();
			}
			
			return rc;
		}

		private bool readPlainData() {
			bool rc	= false;
			try {
				// The install path and relativePath are joined by plain concatenation, so one of
				// them must supply the separator.
				string		path	= WoWUtilities.GetWoWInstallPath() + relativePath;
				data	= File.ReadAllBytes(path);
				rc		= true;
			}
			catch (Exception e) {
				_logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
				rc		= false;
			}
			
			return rc;
		}

		private bool readGzipData() {
			bool rc	= false;
			string		path	= WoWUtilities.GetWoWInstallPath() + relativePath;

			FileStream		sourceFile			= null;
			MemoryStream	memoryStream		= new MemoryStream();
			// leaveOpen is true so the memory stream survives closing the gzip stream and can
			// still be copied out.
			GZipStream		gzipStream			= new GZipStream(memoryStream, CompressionMode.Compress, true);
			
			try {
				sourceFile	= new FileStream(path, FileMode.Open);
				sourceFile.CopyTo(gzipStream);
				// Closing here flushes the last compressed block, so ToArray afterwards sees the
				// complete gzip stream.
				gzipStream.Close();
				memoryStream.Position	= 0;
				data = memoryStream.ToArray();
				rc	= true;
			}
			catch (Exception e) {
				_logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
				// Any failure on the compressed path falls back to reading the file as plain
				// bytes, which fails too when the file is missing or locked.
				rc	= readPlainData();
			}
			finally {
				gzipStream.Close();
				memoryStream.Close();
				if (sourceFile != null) {
					sourceFile.Close();
				}
			}
			
			return rc;
		}

		public WoWSyncVersion GetCurrentVersion() {
			WoWSyncVersion	rc		= null;
			try {
				string			verFile	= WoWUtilities.GetWoWInstallPath() + relativePath + ".ver";
				byte[]			verRawData;
				verRawData	= File.ReadAllBytes(verFile);
				rc = new WoWSyncVersion(System.Text.Encoding.UTF8.GetString(verRawData));
			}
			catch (Exception e) {
				// A missing sidecar or folder is an expected case and returns null without
				// logging; other errors are logged and also return null.
				if (!(e is DirectoryNotFoundException) && !(e is FileNotFoundException)) {
					_logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
				}
			}
			return rc;
		}
		private bool readVersion() {
			bool			rc		= false;
			WoWSyncVersion	verInfo	= GetCurrentVersion();
			if (verInfo != null) {
				version	= verInfo;
				rc		= true;
			}
			return rc;
		}
		
		public bool writeData() {
			bool rc	= false;
			switch (type) {
			case WoWSyncFileStorageType.WoWFileStorageType_Plain:{
				rc = writePlainData();
			} break;
			case WoWSyncFileStorageType.WoWFileStorageType_Zip:{
				rc	= writeGzipData();
			} break;
			}

			// The sidecar result is not checked, so writeData reports success once the data is
			// written even if the version write fails.
			if (rc) {
				writeVersion();
			}
			
			return rc;
		}

		private bool writePlainData() {
			bool rc	= false;
			try {
				string		path	= WoWUtilities.GetWoWInstallPath() + relativePath;
				File.WriteAllBytes(path, data);
				rc		= true;
			}
			catch (Exception e) {
				_logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
				rc		= false;
			}
			
			return rc;
		}

		private bool writeGzipData() {
			bool rc	= false;
			try {
				string		path	= WoWUtilities.GetWoWInstallPath() + relativePath;

				MemoryStream	memStream	= new MemoryStream(data);
				MemoryStream	outStream	= new MemoryStream();
				// Reverses readGzipData: data is taken as gzip bytes and decompressed into
				// outStream before the file is opened.
				GZipStream gzip				= new GZipStream(memStream, CompressionMode.Decompress);

				FileStream		targetFile	= null;

				try {
					gzip.CopyTo(outStream);
					targetFile		= new FileStream(path, FileMode.OpenOrCreate);
					if (!outStream.Equals(targetFile)) {
						targetFile.Close();
						// Reopening with Create truncates any longer existing file before the
						// decompressed bytes are copied in.
						targetFile			= new FileStream(path, FileMode.Create);
						outStream.Position	= 0;	// ensure the Read pointer is at the start of the new stream
						outStream.CopyTo(targetFile);
					}

					rc	= true;
				}
				catch (Exception e) {
					_logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
					// If decompression or writing fails, the stored bytes are written unchanged
					// through the plain path.
					rc	= writePlainData();
				}
				finally {
					gzip.Close();
					outStream.Close();
					memStream.Close();

					if (targetFile != null) {
						targetFile.Close();
					}
				}
			}
			catch (Exception e) {
				_logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
			}
			
			return rc;
		}

		private bool writeVersion() {
			bool rc = false;
			try {
				// A null version throws here and is caught, so the sidecar is left as it was.
				string versionData = this.version.ToString();
				string		verFile		= WoWUtilities.GetWoWInstallPath() + relativePath + ".ver";

				File.WriteAllBytes(verFile, System.Text.Encoding.UTF8.GetBytes(versionData));
				rc = true;
			}
			catch (Exception e) {
				_logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
				rc		= false;
			}
			return rc;
		}

		#endregion
	}
}
