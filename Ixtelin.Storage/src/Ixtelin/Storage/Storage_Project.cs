namespace Ixtelin.Storage
{
    /// <summary>
    /// The program a storage folder belongs to; its name is the folder name.
    /// </summary>
    public enum Storage_Project
    {
        Emily,
        RzEndpointPicker,
        VirtualStoreFolder
    }
}
