/*
 * Declares two classes in separate namespaces, each holding only an empty parameterless
 * constructor.
 */
namespace Ixtelin.Storage.COPProtocol
{
public class COPCommon {
    public COPCommon() {}
}

}
namespace Ixtelin.Storage {
public class UserInfoRequest
{
public UserInfoRequest(){}
}
}
