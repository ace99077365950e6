using System.Net.Http.Json;
namespace Ixrezo.Distribution;

// Reads a static release host laid out as ReleaseLayout describes; the transport picks only the URL check and the client.
public sealed class ReleaseClient:IDisposable
{
    private readonly Uri endpoint;
    private readonly HttpClient http;
    public ReleaseClient(string serverUrl,ReleaseTransport transport){endpoint=DistributionSource.Endpoint(serverUrl,transport);http=DistributionSource.Client(endpoint,transport);}
    public async Task<ReleaseManifest> LatestAsync(string channel,CancellationToken ct)
    {
        ReleaseManifest current=await ReadAsync(ReleaseLayout.Channel(channel),ct);
        ReleaseManifest release=await ReadAsync(ReleaseLayout.Manifest(current),ct);
        if(release.Channel!=channel || release.Version!=current.Version || release.ReleaseId!=current.ReleaseId || release.Files==null) throw new InvalidDataException("The release manifest does not match the channel's current release.");
        SafePaths.Relative(release.Executable);
        foreach(ReleaseFile file in release.Files) ReleaseLayout.File(release,file);
        return release;
    }
    public async Task<Stream> DownloadAsync(ReleaseManifest manifest,ReleaseFile file,CancellationToken ct)=>await (await SendAsync(ReleaseLayout.File(manifest,file),ct)).Content.ReadAsStreamAsync(ct);
    private async Task<ReleaseManifest> ReadAsync(string resource,CancellationToken ct)
    {
        using HttpResponseMessage response=await SendAsync(resource,ct);
        return await response.Content.ReadFromJsonAsync<ReleaseManifest>(Protocol.Json,ct)??throw new InvalidDataException(resource+": the manifest is empty.");
    }
    private async Task<HttpResponseMessage> SendAsync(string resource,CancellationToken ct)
    {
        HttpResponseMessage response=await http.GetAsync(new Uri(endpoint,string.Join('/',resource.Split('/').Select(Uri.EscapeDataString))),HttpCompletionOption.ResponseHeadersRead,ct);
        if(response.IsSuccessStatusCode) return response;
        response.Dispose();
        throw new ReleaseHttpException(response.StatusCode,resource);
    }
    public void Dispose()=>http.Dispose();
}
