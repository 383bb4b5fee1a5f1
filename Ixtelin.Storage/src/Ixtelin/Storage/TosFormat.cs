/*
 * Three formats: RTF, which is zero and the default, HTML, or FileDownload.
 */
namespace Ixtelin.Storage
{
    public enum TosFormat
    {
        RTF,
        HTML,
        FileDownload
    }
}
