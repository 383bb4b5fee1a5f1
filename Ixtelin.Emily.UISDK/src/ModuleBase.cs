namespace Ixtelin.Emily.UISDK
{
    /// <summary>
    /// Contract for hosted modules: the host calls Init once after loading the module's DLL, tells
    /// it about devices as they come and go, and calls Shutdown when it ends.
    /// </summary>
    public abstract class ModuleBase
    {
        public abstract void Init(IModuleController controller, ModuleInfo moduleInfo);

        public abstract void Shutdown();

        public abstract void DeviceAdded(uint vid, uint pid, int handle);

        public abstract void DeviceRemoved(uint vid, uint pid, int handle);
    }

    /// <summary>
    /// The host's services handed to a module at Init; the modules here keep it but ask it for
    /// nothing.
    /// </summary>
    public interface IModuleController
    {
    }
}
