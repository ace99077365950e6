/*
 * Turns failures from the update pipeline into wording for the player. ReleaseHttpException builds
 * its message from the status code when it is constructed. Describe walks an exception and its
 * inner exceptions and returns the text for the first type it recognises. Only when nothing in the
 * chain matches does it check the outer exception for JSON errors, or else return that exception's
 * own message.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;
namespace Ixrezo.Distribution;
// Keep ordinary update outcomes explanatory, with actionable wording for the player.
public sealed class ReleaseHttpException(HttpStatusCode status,string resource):HttpRequestException(Explain(status,resource),null,status)
{
    /// <summary>
    /// 404 and 403 get their own wording, 500 and above a retry hint, and 300–399 a redirect
    /// refusal. Anything else, e.g. 429, falls to the last arm as "resource: HTTP 429
    /// (TooManyRequests)".
    /// </summary>
    private static string Explain(HttpStatusCode status,string resource)=>status switch
    {
        HttpStatusCode.NotFound=>resource+": not published or no longer available (HTTP 404). The installed game was retained.",
        HttpStatusCode.Forbidden=>resource+": access denied (HTTP 403). Check public read access for the release bucket.",
        >=HttpStatusCode.InternalServerError=>$"{resource}: hosting service error (HTTP {(int)status}). Try again later.",
        >=HttpStatusCode.MultipleChoices and <HttpStatusCode.BadRequest=>resource+": redirects are not permitted. Configure the final trusted HTTPS base URL.",
        _=>$"{resource}: HTTP {(int)status} ({status})."
    };
}
public static class DistributionErrors
{
    public static string Describe(Exception error)
    {
        // The search runs from the outermost exception inward and the first match wins, so a
        // recognised wrapper hides any deeper cause.
        for(Exception? current=error;current!=null;current=current.InnerException)
        {
            if(current is ReleaseHttpException) return current.Message;
            if(current is SocketException socket)return socket.SocketErrorCode switch
            {
                SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData=>"DNS lookup failed for the configured update host.",
                SocketError.NetworkDown or SocketError.NetworkUnreachable=>"No network connection is available.",
                SocketError.ConnectionRefused=>"The update host refused the connection.",
                SocketError.TimedOut=>"The update host timed out.",
                _=>"Cannot connect to the update host: "+socket.SocketErrorCode
            };
            if(current is AuthenticationException)return "HTTPS certificate verification failed. Check the configured host and system clock.";
            if(current is OperationCanceledException)return "The update request timed out.";
            if(current is UnauthorizedAccessException)return "Permission denied. Choose a writable dedicated game folder.";
            if(current is InvalidDataException) return current.Message;
            // The low 16 bits of HResult hold the Windows error code. Only codes 39 and 112 get
            // the disk-space text, and other IO errors keep walking the chain.
            if(current is IOException io && (io.HResult & 0xFFFF) is 39 or 112)return "Not enough disk space to stage the update. The installed game was retained.";
        }
        // Only the outer exception is tested here, after no exception in the chain matched.
        if(error is JsonException)return "The release manifest is invalid JSON.";
        return error.Message;
    }
}
