/*
 * Holds the plugin descriptions found by Load in an observable collection, which starts empty,
 * plus a shared product id.
 */
using System.Collections.ObjectModel;

namespace Ixtelin.Emily.UISDK
{
    public class UIConfigurationInfo
    {
        public UIConfigurationInfo()
        {
            Plugins = new ObservableCollection<PluginInfo>();
        }

        public ObservableCollection<PluginInfo> Plugins { get; set;  }

        public static short IxtelinPID = 0x1522;
    } 

}
