/*
 * Defines the contract a UI plugin implements. Init receives a controller, the plugin's
 * description and a device, and the plugin supplies tray menu items and an icon, shows a device,
 * and shuts down; the controller exposes only AlertUser.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Drawing;

namespace Ixtelin.Emily.UISDK
{
    public abstract class PluginBase
    {
        public abstract void Init(IPluginController controller, PluginInfo pluginInfo, PluginDevice plugDevice);

        public abstract void Shutdown();

        public abstract List<MenuItem> GetSysTrayMenu();

        public abstract Icon GetIcon();

        public abstract void Show(PluginDevice pluginDevice);
    }

    public interface IPluginController
    {
        void AlertUser();
    }
}
