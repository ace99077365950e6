/*
 * Validates a release base URL entered by the user and builds the HttpClient used to fetch from
 * it. Endpoint returns the accepted URL ending in exactly one slash and hands legacy private
 * transports and plain-HTTP hosts to PrivateNetwork's checks. Client chooses its client from the
 * same transport and scheme, so it should be given the Uri that Endpoint returned.
 */
using System.Net;
namespace Ixrezo.Distribution;

public static class DistributionSource
{
    public const string OfficialEndpoint = "https://updates.game.example/";
    public static Uri Endpoint(string address,ReleaseTransport transport=ReleaseTransport.Static)
    {
        if(!Enum.IsDefined(transport)) throw new InvalidDataException("Unsupported release source format.");
        if(transport==ReleaseTransport.LegacyPrivate) return PrivateNetwork.Endpoint(address);
        // Backslashes and any ".." text are refused before parsing. Userinfo, query and fragment
        // are refused too, leaving only scheme, host, port and path.
        if(string.IsNullOrWhiteSpace(address) || address.Contains('\\') || address.Contains("..",StringComparison.Ordinal) || !Uri.TryCreate(address,UriKind.Absolute,out Uri? endpoint) || (endpoint.Scheme!="https" && endpoint.Scheme!="http") || endpoint.UserInfo.Length>0 || endpoint.Query.Length>0 || endpoint.Fragment.Length>0) throw new InvalidDataException("Enter an HTTPS base URL without credentials, query or fragment.");
        if(endpoint.AbsolutePath.EndsWith(".json",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Enter the release base URL, not a manifest URL.");
        string path=endpoint.AbsolutePath.Trim('/');
        // The call is made only for its validation of the unescaped path, and its result is
        // discarded.
        if(path.Length>0) SafePaths.Relative(Uri.UnescapeDataString(path));
        if(endpoint.Scheme=="http")
        {
            // Plain HTTP is accepted only for an IP literal that PrivateNetwork.IsPrivate
            // approves, or for the host name localhost. The authority is then also passed through
            // PrivateNetwork.Endpoint.
            if(!IPAddress.TryParse(endpoint.Host,out IPAddress? ip) && !endpoint.Host.Equals("localhost",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Public release sources require HTTPS. HTTP is only for explicit private/loopback development addresses.");
            if(ip!=null && !PrivateNetwork.IsPrivate(ip)) throw new InvalidDataException("Public release sources require HTTPS.");
            PrivateNetwork.Endpoint(endpoint.GetLeftPart(UriPartial.Authority)+"/");
        }
        // A path of /a/b or /a/b/ both come out as /a/b/, so relative keys resolve beneath the
        // last segment.
        return new(endpoint.AbsoluteUri.TrimEnd('/')+"/");
    }
    // Disable proxy lookup and redirects entirely; an attacker who can redirect the update origin must not be able to trigger ambient proxy authentication or leave the configured host/path.
    public static HttpClient Client(Uri endpoint,ReleaseTransport transport)
    {
        if(transport==ReleaseTransport.LegacyPrivate || endpoint.Scheme=="http") return PrivateNetwork.CreateClient();
        // The client's overall timeout is disabled, which leaves the 10-second connect limit.
        // Pooled connections are recycled every two minutes, and response bodies are not
        // decompressed.
        return new(new SocketsHttpHandler{AllowAutoRedirect=false,UseProxy=false,ConnectTimeout=TimeSpan.FromSeconds(10),PooledConnectionLifetime=TimeSpan.FromMinutes(2),AutomaticDecompression=DecompressionMethods.None}){Timeout=System.Threading.Timeout.InfiniteTimeSpan};
    }
}
