using System.Text.Json;
namespace Ixrezo.Distribution;

public enum ReleaseTransport{Static,LegacyPrivate}
public sealed record ReleaseFile(string Path,long Size,string Sha256);
public sealed record ReleaseManifest(string Channel,string Version,string ReleaseId,string Executable,List<ReleaseFile> Files);
public static class Protocol
{
    public static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase};
    public static string Identifier(string value)=>value is {Length:>0 and <=64} && char.IsAsciiLetterOrDigit(value[0]) && value.All(c=>char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-')?value:throw new InvalidDataException("Invalid channel or version name: "+value);
    public static void AtomicJson<T>(string path,T value)
    {
        string temporary=path+".tmp";
        File.WriteAllBytes(temporary,JsonSerializer.SerializeToUtf8Bytes(value,Json));
        File.Move(temporary,path,true);
    }
}
