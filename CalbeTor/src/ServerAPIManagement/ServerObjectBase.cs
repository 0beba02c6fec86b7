/*
 * Keeps an identifier string as given and, when it parses as a GUID, also as AppId; a failed parse
 * leaves AppId unchanged.
 */
namespace CalbeTor.ServerAPIManagement;

public abstract class ServerObjectBase
{
    private Guid _identifier;

    public Guid AppId => _identifier;

    private protected string AppIdentifier;

    private protected void SetAppId(string value)
    {
        if (Guid.TryParse(value, out var identifier))
            _identifier = identifier;

        AppIdentifier = value;
    }
}
