using System;
using System.IO;

namespace Ixtelin.Storage
{
    /// <summary>
    /// Names where a stored object lives: for the current user or all users, the project, and a
    /// folder inside the project; and how it is loaded and saved.
    /// </summary>
    public class StorageSpecification
    {
        public Storage_UserPreference UserPreference { get; set; }
        public Storage_Project Project { get; set; }
        public string ProjectFolder { get; set; }
        public Storage_LoadPreference LoadPreference { get; set; }
        public Storage_SavePreference SavePreference { get; set; }
        public Storage_LoadResult LoadResultLocal { get; set; }

        /// <summary>
        /// The folder's name on the server: project and project folder.
        /// </summary>
        public string ServerName
        {
            get { return Project + "\\" + (ProjectFolder ?? string.Empty); }
        }

        /// <summary>
        /// The local folder: the user's or the machine's application data, the storage root, the
        /// project and the project folder. Both separators are accepted in ProjectFolder.
        /// </summary>
        public string FolderName
        {
            get
            {
                Environment.SpecialFolder root = UserPreference == Storage_UserPreference.AllUsers
                    ? Environment.SpecialFolder.CommonApplicationData
                    : Environment.SpecialFolder.ApplicationData;
                string folder = Path.Combine(Environment.GetFolderPath(root), MainStorage.StorageRootFolder, Project.ToString());
                if (!string.IsNullOrEmpty(ProjectFolder))
                    folder = Path.Combine(folder, ProjectFolder.Replace('\\', Path.DirectorySeparatorChar));
                return folder;
            }
        }
    }
}
