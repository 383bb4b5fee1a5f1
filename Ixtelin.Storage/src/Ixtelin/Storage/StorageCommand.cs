/*
 * Two storage operations, Write (zero, the default) and Delete.
 */
namespace Ixtelin.Storage
{
    public enum StorageCommand
    {
        Write,
        Delete
    }
}
