/*
 * Builds the relative storage keys for release content. These are a manifest path for each
 * channel, and a releases/channel/version/releaseId prefix that holds a release's own manifest and
 * files. SettingsMigration decides which endpoint and transport a stored URL should use.
 */
namespace Ixrezo.Distribution;

public static class ReleaseLayout
{
    public static string Channel(string channel)=>"channels/"+Protocol.Identifier(channel)+"/manifest.json";
    public static string Prefix(ReleaseManifest m)
    {
        Protocol.Identifier(m.Channel);Protocol.Identifier(m.Version);
        // ReleaseId must be exactly 64 lowercase hex characters, so an uppercase digit such as 'A'
        // is rejected, not normalised.
        if(m.ReleaseId==null || m.ReleaseId.Length!=64 || m.ReleaseId.Any(c=>!char.IsAsciiHexDigit(c) || char.IsUpper(c))) throw new InvalidDataException("Invalid release identity.");
        return $"releases/{m.Channel}/{m.Version}/{m.ReleaseId}";
    }
    public static string Manifest(ReleaseManifest m)=>Prefix(m)+"/manifest.json";
    public static string File(ReleaseManifest m,ReleaseFile f)
    {
        SafePaths.Relative(f.Path);
        return Prefix(m)+"/files/"+f.Path;
    }
}
public sealed record EndpointMigration(string ServerUrl,ReleaseTransport Transport,string? Notice,bool Save);
public static class SettingsMigration
{
    public static EndpointMigration Resolve(string url,bool hadTransport,ReleaseTransport transport)
    {
        bool oldDefault=Uri.TryCreate(url,UriKind.Absolute,out Uri? old) && old.Scheme=="http" && old.Host.Equals("127.0.0.1",StringComparison.OrdinalIgnoreCase) && old.Port==47825 && old.AbsolutePath=="/" && old.Query.Length==0 && old.Fragment.Length==0 && old.UserInfo.Length==0;
        if(!hadTransport && oldDefault) return new(DistributionSource.OfficialEndpoint,ReleaseTransport.Static,"Launcher 0.2 migrated the old localhost default to the official HTTPS release source. Your game folder and preferences were retained.",true);
        if(!hadTransport)
        {
            // A setting with no stored transport tries the private-network check first. If that
            // throws InvalidDataException, the URL must pass static validation instead, and any
            // failure there propagates. Only the old-default case asks for a save.
            try{PrivateNetwork.Endpoint(url);return new(url,ReleaseTransport.LegacyPrivate,"Your custom update source was preserved in legacy private-server mode. Select Static files for an R2 source.",false);}
            catch(InvalidDataException){DistributionSource.Endpoint(url,ReleaseTransport.Static);return new(url,ReleaseTransport.Static,"Your custom HTTPS update source was preserved. Static release files are selected.",false);}
        }
        DistributionSource.Endpoint(url,transport);return new(url,transport,null,false);
    }
}
