/*
 * Keeps two settings objects that save themselves through the storage base class under one project
 * folder but separate file names. One is an account list, kept in local storage only. The other
 * maps a relative file path to stored file data and loads whichever copy the MostRecent preference
 * picks. A failed load yields a new empty object that is saved at once, and the path map is saved
 * back after every load.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Ixtelin.Storage;
using Ixtelin.Emily.Common;

namespace Ixtelin.WoWAddOnSyncing
{
	[DataContract( Name = "WoWSyncSettings", Namespace = "" )]
	public class WoWSyncSettings : IxtelinStorable
	{
		[DataMember( Name = "AccountList" )]
		public string[] AccountList { get; set; }

		public WoWSyncSettings()
		{
			AccountList = new string[] {};
		}

		/// <summary>
		/// Returns a separate instance and ignores this object's state. LoadResultLocal is read
		/// from the shared spec after LoadObject, so a copy that did not load locally with Success
		/// is saved locally at once.
		/// </summary>
		public WoWSyncSettings Load()
		{
			WoWSyncSettings loadedObject = LoadObject( typeof( WoWSyncSettings ), storageSpec, defaultSettingName ) as WoWSyncSettings;

			if( loadedObject != null )
			{
				if( storageSpec.LoadResultLocal != Storage_LoadResult.Success )
					loadedObject.SaveStorage( storageSpec, defaultSettingName );

				return loadedObject;
			}
			else
			{
				// Create new settings
				loadedObject = new WoWSyncSettings();
				loadedObject.SaveStorage( storageSpec, defaultSettingName );

				return loadedObject;
			}
		}

		public void Save()
		{
			SaveStorage( storageSpec, defaultSettingName );
		}

		private static string defaultSettingName = "WoWSyncSettings.xml";
		public static StorageSpecification storageSpec = new StorageSpecification()
        {
            UserPreference = Storage_UserPreference.PerUser,
            Project = Storage_Project.Emily,
            ProjectFolder = @"WoWSync\Naga",
            LoadPreference = Storage_LoadPreference.LocalOnly,
            SavePreference = Storage_SavePreference.LocalOnly,
        };
	}

	[DataContract( Name = "NagaSettings", Namespace = "" )]
	public class NagaSettings : IxtelinStorable
	{
		[DataMember( Name = "SettingData" )]
		public Dictionary<string, WoWSyncFileStorage> SettingData { get; set; }

		public NagaSettings()
		{
			SettingData = new Dictionary<string, WoWSyncFileStorage>();
		}

		/// <summary>
		/// Each successful set or removal saves the whole dictionary immediately, so N changes
		/// write the file N times.
		/// </summary>
		public WoWSyncFileStorage this[string keyValue]
		{
			get
			{
				// A missing key gives null, as a key stored without a value does.
				if( SettingData.ContainsKey( keyValue ) && SettingData[keyValue] != null )
				{
					return SettingData[keyValue];
				}
				return null;
			}
			set
			{
				if( String.IsNullOrEmpty( keyValue ) )
				{
					throw new InvalidOperationException( "Hash key cannot be empty" );
				}

				if( value == null )
				{
					// Removing a key that is not present is ignored.
					if( SettingData.ContainsKey( keyValue ) && SettingData[keyValue] != null )
					{
						SettingData.Remove( keyValue );
						Save();
					}
				}
				else
				{
					SettingData[keyValue] = value;
					Save();
				}
			}
		}

		public void Save()
		{
			SaveStorage( storageSpec, defaultSettingName );
		}

		/// <summary>
		/// Writes under another file name with the same spec; later Save calls still use the
		/// default name.
		/// </summary>
		public void SaveAs( string settingName )
		{
			SaveStorage( storageSpec, settingName );
		}

		/// <summary>
		/// Saving follows every load, including a new empty object when nothing loaded. Because
		/// saving is local only, this leaves a local copy of whichever version was picked.
		/// </summary>
		public static NagaSettings LoadLatest( string settingName )
		{
			NagaSettings loadedObject = LoadObject( typeof( NagaSettings ), storageSpec, settingName ) as NagaSettings;

			if( loadedObject == null )
			{
				// Create new settings
				loadedObject = new NagaSettings();
			}

			loadedObject.SaveStorage( storageSpec, settingName );

			return loadedObject;
		}

		public static NagaSettings LoadLatest()
		{
			return LoadLatest( defaultSettingName );
		}

		private static string defaultSettingName = "NagaSettings.xml";
		private static StorageSpecification storageSpec = new StorageSpecification()
        {
            UserPreference = Storage_UserPreference.PerUser,
            Project = Storage_Project.Emily,
            ProjectFolder = @"WoWSync\Naga",
            LoadPreference = Storage_LoadPreference.MostRecent,
            SavePreference = Storage_SavePreference.LocalOnly,
        };
	}
}
