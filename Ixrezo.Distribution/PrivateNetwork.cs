using System.Net;
using System.Net.Sockets;
namespace Ixrezo.Distribution;

public static class PrivateNetwork
{
    public static bool IsPrivate(IPAddress address)
    {
        if(address.IsIPv4MappedToIPv6) address=address.MapToIPv4();
        if(IPAddress.IsLoopback(address)) return true;
        byte[] b=address.GetAddressBytes();
        if(address.AddressFamily==AddressFamily.InterNetwork) return b[0]==10 || (b[0]==172 && (b[1]&0xF0)==16) || (b[0]==192 && b[1]==168) || (b[0]==169 && b[1]==254);
        return (b[0]&0xFE)==0xFC || (b[0]==0xFE && (b[1]&0xC0)==0x80);
    }
    // The legacy private-server mode: only localhost or a private IP literal, never a public host.
    public static Uri Endpoint(string address)
    {
        if(!Uri.TryCreate(address,UriKind.Absolute,out Uri? endpoint) || (endpoint.Scheme!="https" && endpoint.Scheme!="http") || endpoint.UserInfo.Length>0 || endpoint.Query.Length>0 || endpoint.Fragment.Length>0) throw new InvalidDataException("Enter an HTTP or HTTPS base URL without credentials, query or fragment.");
        if(!endpoint.Host.Equals("localhost",StringComparison.OrdinalIgnoreCase) && !(IPAddress.TryParse(endpoint.DnsSafeHost,out IPAddress? ip) && IsPrivate(ip))) throw new InvalidDataException("Legacy private-server mode accepts only localhost or a private network address.");
        return new(endpoint.AbsoluteUri.TrimEnd('/')+"/");
    }
    public static HttpClient CreateClient()=>new(new SocketsHttpHandler{AllowAutoRedirect=false,UseProxy=false,ConnectTimeout=TimeSpan.FromSeconds(10),PooledConnectionLifetime=TimeSpan.FromMinutes(2),AutomaticDecompression=DecompressionMethods.None}){Timeout=System.Threading.Timeout.InfiniteTimeSpan};
}
