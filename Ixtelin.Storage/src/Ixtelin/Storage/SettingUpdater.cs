/*
 * Decides whether a server setting should replace the local copy by comparing its time with the
 * local file's last write time, treating a missing local file as out of date.
 */
using System;
using Ixtelin.Emily.Common;
using System.IO;

namespace Ixtelin.Storage
{
    public partial class SettingUpdater
    {
        private static readonly ILogger Logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public SettingDefinition ServerSetting;
        public StorageSpecification LocalSetting;

        public string LocalFolder;
        public string LocalFilename;
        public FileInfo LocalFileInfo;

        public SettingUpdater(SettingDefinition serverSetting)
        {
            ServerSetting = serverSetting;
            Init();
        }

        public bool ServerIsNewer()
        {
            // With no local file info there is nothing to compare, so the server copy wins.
            if (LocalFileInfo == null)
            {
                return true;
            }

            DateTime serverTime = ServerSetting.LocalTime;
            DateTime localTime = LocalFileInfo.LastWriteTime;

            // The cast truncates toward zero, so a 10.9-second lead becomes 10 and returns false;
            // a newer local file gives a negative value.
            int totalSec = (int)(serverTime.Subtract(localTime).TotalSeconds);
            if (totalSec > 10)
            {
                Logger.Info("Remote file {0} seconds newer than local (server={1}, local={2})", totalSec, serverTime, localTime);
                return true;
            }
            else
            {
                return false;
            }			
        }
    }
}
