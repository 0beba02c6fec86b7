/*
 * Architecture record from the server: numeric id plus required identifier string.
 */
namespace CalbeTor.ServerAPIManagement;

public class ArchitectureResponse : SimpleDataResponseBase
{
    
}
