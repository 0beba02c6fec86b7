/*
 * Platform record from the server, holding only id and required identifier.
 */
namespace CalbeTor.ServerAPIManagement;

public class PlatformResponse : SimpleDataResponseBase
{
}
