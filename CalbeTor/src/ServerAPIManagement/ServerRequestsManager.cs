using System.Net.Http;
using System.Text;
using System.Text.Json;
using CalbeTor.Model;

namespace CalbeTor.ServerAPIManagement;

/// <summary>
/// Talks JSON over HTTP to the update server whose base address is in the environment variable
/// named by Constants.UpdateServerVariable. A failed request is logged and gives an empty answer.
/// </summary>
public class ServerRequestsManager : IServerRequestsManager, IDisposable
{
    private const string ApplicationsPath = "applications/";
    private const string VersionsPath = "versions/";
    private const string PlatformsPath = "platforms/";
    private const string ArchitecturesPath = "architectures/";

    private readonly HttpClient _httpClient = new();

    private CancellationTokenSource _cancellationTokenSource = new();

    public async Task<IDictionary<Guid, TransitionalClient>> GetAppsAsync()
    {
        var appsTask = GetListAsync<AppResponse>(ApplicationsPath);
        var versionsTask = GetListAsync<VersionResponse>(VersionsPath);
        await Task.WhenAll(appsTask, versionsTask);

        IDictionary<Guid, TransitionalClient> clients = new Dictionary<Guid, TransitionalClient>();
        var apps = await appsTask;
        var versions = await versionsTask;
        // Without both lists there is nothing to join; a partial answer would look like apps
        // without versions.
        if (apps == null || versions == null)
            return clients;

        var versionsByApp = versions.Where(x => x != null).ToLookup(x => x.AppId);
        foreach (var app in apps)
        {
            if (app == null || app.AppId == Guid.Empty)
                continue;

            clients[app.AppId] = new TransitionalClient
            {
                Name = app.Name,
                Versions = versionsByApp[app.AppId].ToList()
            };
        }

        return clients;
    }

    public async Task<TransitionalClient> GetAppAsync(Guid appId)
    {
        // Entries with an unparsable identifier have an empty AppId, so that id matches nothing.
        if (appId == Guid.Empty)
            return null;

        var app = (await GetAppListAsync()).FirstOrDefault(x => x != null && x.AppId == appId);
        if (app == null)
            return null;

        var versions = await GetListAsync<VersionResponse>(
            $"{VersionsPath}?application={Uri.EscapeDataString(app.Identifier)}");
        if (versions == null)
            return null;

        return new TransitionalClient
        {
            Name = app.Name,
            Versions = versions.Where(x => x != null && x.AppId == appId).ToList()
        };
    }

    public async Task<ICollection<AppResponse>> GetAppListAsync()
    {
        return await GetListAsync<AppResponse>(ApplicationsPath) ?? new List<AppResponse>();
    }

    public async Task<ICollection<PlatformResponse>> GetPlatformListAsync()
    {
        return await GetListAsync<PlatformResponse>(PlatformsPath) ?? new List<PlatformResponse>();
    }

    public async Task<ICollection<ArchitectureResponse>> GetArchitectureListAsync()
    {
        return await GetListAsync<ArchitectureResponse>(ArchitecturesPath) ?? new List<ArchitectureResponse>();
    }

    public async Task<HttpResponseMessage> UploadVersion(AppVersionPostRequest data)
    {
        var uri = GetUri(VersionsPath);
        if (uri == null)
            return null;

        var token = _cancellationTokenSource.Token;
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(uri, content, token);
            // The response is returned whatever its status; the caller checks it.
            if (!response.IsSuccessStatusCode)
                Log.Instance.Error(typeof(ServerRequestsManager), $"POST {uri} answered {(int)response.StatusCode} {response.StatusCode}");
            return response;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Instance.Error(typeof(ServerRequestsManager), $"POST {uri} failed", ex);
            return null;
        }
    }

    /// <summary>
    /// Any HTTP answer counts, whatever its status; only a server that cannot be reached gives
    /// false.
    /// </summary>
    public async Task<bool> IsNetworkAvailableAsync()
    {
        var uri = GetUri(string.Empty);
        if (uri == null)
            return false;

        var token = _cancellationTokenSource.Token;
        try
        {
            using var response = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
            return true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Instance.Error(typeof(ServerRequestsManager), $"GET {uri} failed", ex);
            return false;
        }
    }

    public void CancelAllRequests()
    {
        // Requests started after this call get the new source's token; the old source is not
        // disposed, because requests in flight may still hold its token.
        var previous = Interlocked.Exchange(ref _cancellationTokenSource, new CancellationTokenSource());
        previous.Cancel();
    }

    public void Dispose()
    {
        _cancellationTokenSource.Cancel();
        _httpClient.Dispose();
    }

    /// <summary>
    /// Returns null when the variable is unset or not an absolute address.
    /// </summary>
    private static Uri? GetUri(string relativePath)
    {
        // Without a trailing slash the last segment of the base address would be replaced.
        var baseAddress = Environment.GetEnvironmentVariable(Constants.UpdateServerVariable);
        if (string.IsNullOrWhiteSpace(baseAddress) || !Uri.TryCreate(baseAddress.TrimEnd('/') + "/", UriKind.Absolute, out var baseUri))
        {
            Log.Instance.Error(typeof(ServerRequestsManager), $"{Constants.UpdateServerVariable} is not an address: [{baseAddress}]");
            return null;
        }

        return new Uri(baseUri, relativePath);
    }

    /// <summary>
    /// Returns null on any failure; a cancellation by CancelAllRequests is passed on.
    /// </summary>
    private async Task<List<T>?> GetListAsync<T>(string relativePath)
    {
        var uri = GetUri(relativePath);
        if (uri == null)
            return null;

        var token = _cancellationTokenSource.Token;
        try
        {
            using var response = await _httpClient.GetAsync(uri, token);
            if (!response.IsSuccessStatusCode)
            {
                Log.Instance.Error(typeof(ServerRequestsManager), $"GET {uri} answered {(int)response.StatusCode} {response.StatusCode}");
                return null;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(token);
            // A JSON null counts as an empty list.
            return await JsonSerializer.DeserializeAsync<List<T>>(stream, cancellationToken: token) ?? new List<T>();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Instance.Error(typeof(ServerRequestsManager), $"GET {uri} failed", ex);
            return null;
        }
    }
}
