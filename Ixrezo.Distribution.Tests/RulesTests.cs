using System.Net;
using System.Net.Sockets;
using System.Text.Json;
namespace Ixrezo.Distribution.Tests;

public class RulesTests
{
    [Fact]
    public void EndpointTakesHttpsOrPrivateHttpBases()
    {
        Assert.Equal("https://cdn.example/game/",DistributionSource.Endpoint("https://cdn.example/game").AbsoluteUri);
        Assert.Equal("http://192.168.1.20:8080/",DistributionSource.Endpoint("http://192.168.1.20:8080").AbsoluteUri);
        foreach(string refused in new[]{"http://cdn.example/","http://203.0.113.5/","https://cdn.example/channels/test/manifest.json","https://user:secret@cdn.example/"})
            Assert.Throws<InvalidDataException>(()=>DistributionSource.Endpoint(refused));
    }
    [Fact]
    public void MigrationMovesOnlyTheOldDefault()
    {
        EndpointMigration old=SettingsMigration.Resolve("http://127.0.0.1:47825/",false,ReleaseTransport.Static);
        Assert.Equal((DistributionSource.OfficialEndpoint,ReleaseTransport.Static,true),(old.ServerUrl,old.Transport,old.Save));
        Assert.Equal(ReleaseTransport.LegacyPrivate,SettingsMigration.Resolve("http://192.168.1.20:47825/",false,ReleaseTransport.Static).Transport);
        EndpointMigration https=SettingsMigration.Resolve("https://cdn.example/",false,ReleaseTransport.Static);
        Assert.Equal(("https://cdn.example/",ReleaseTransport.Static,false),(https.ServerUrl,https.Transport,https.Save));
        EndpointMigration explicitMode=SettingsMigration.Resolve("http://127.0.0.1:47825/",true,ReleaseTransport.LegacyPrivate);
        Assert.Equal(("http://127.0.0.1:47825/",ReleaseTransport.LegacyPrivate,false),(explicitMode.ServerUrl,explicitMode.Transport,explicitMode.Save));
    }
    [Fact]
    public void DescribeExplainsFailures()
    {
        Assert.Contains("not published",DistributionErrors.Describe(new ReleaseHttpException(HttpStatusCode.NotFound,"channels/test/manifest.json")));
        Assert.Equal("The update host refused the connection.",DistributionErrors.Describe(new HttpRequestException("refused",new SocketException((int)SocketError.ConnectionRefused))));
        Assert.Equal("The release manifest is invalid JSON.",DistributionErrors.Describe(new JsonException("bad")));
    }
    [Fact]
    public void LayoutBuildsReleasePathsAndRefusesEscapes()
    {
        string id=new('a',64);
        ReleaseManifest manifest=new("test","1.2.0",id,"game.exe",[]);
        Assert.Equal("channels/test/manifest.json",ReleaseLayout.Channel("test"));
        Assert.Equal($"releases/test/1.2.0/{id}/manifest.json",ReleaseLayout.Manifest(manifest));
        Assert.Equal($"releases/test/1.2.0/{id}/files/bin/game.exe",ReleaseLayout.File(manifest,new("bin/game.exe",1,id)));
        Assert.Throws<InvalidDataException>(()=>ReleaseLayout.File(manifest,new("bin/../../x",1,id)));
        Assert.Throws<InvalidDataException>(()=>ReleaseLayout.Manifest(manifest with{ReleaseId=new('A',64)}));
        Assert.Throws<InvalidDataException>(()=>ReleaseLayout.Channel("../test"));
    }
    [Fact]
    public void DowngradeComparesVersionNumbers()
    {
        ReleaseManifest installed=new("test","1.10.0",new('a',64),"game.exe",[]);
        Assert.True(ReleaseTransitions.IsDowngrade(installed,installed with{Version="1.9.2"}));
        Assert.False(ReleaseTransitions.IsDowngrade(installed,installed with{Version="1.10.1-beta"}));
    }
}
