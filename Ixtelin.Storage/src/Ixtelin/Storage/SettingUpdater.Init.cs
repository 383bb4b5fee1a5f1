using System.IO;

namespace Ixtelin.Storage
{
    public partial class SettingUpdater
    {
        /// <summary>
        /// Finds the local copy of the server's setting: the same path and name in the user's
        /// storage of this project.
        /// </summary>
        private void Init()
        {
            LocalSetting = new StorageSpecification
            {
                UserPreference = Storage_UserPreference.PerUser,
                Project = Emily.Common.Singleton<MainStorage>.Instance.Project,
                ProjectFolder = ServerSetting.Path
            };
            LocalFolder = LocalSetting.FolderName;
            LocalFilename = Path.Combine(LocalFolder, ServerSetting.Name);
            LocalFileInfo = File.Exists(LocalFilename) ? new FileInfo(LocalFilename) : null;
        }
    }
}
