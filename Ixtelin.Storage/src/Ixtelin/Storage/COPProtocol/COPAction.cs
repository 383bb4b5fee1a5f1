/*
 * Request verbs for the COP protocol: GET, POST, PUT and DELETE.
 */
namespace Ixtelin.Storage.COPProtocol
{
    public enum COPAction
    {
        GET,
        POST,
        PUT,
        DELETE
    }
}
