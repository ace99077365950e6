namespace Ixrezo.Distribution.Tests;

public sealed class InstallerTests:IDisposable
{
    private sealed class Observer(Action<InstallProgress> report):IProgress<InstallProgress>{public void Report(InstallProgress value)=>report(value);}
    private readonly ReleaseHost host=new();
    private readonly string folder=Directory.CreateTempSubdirectory().FullName;
    private readonly Installer installer;
    private readonly ReleaseClient client;
    public InstallerTests(){installer=new(folder);client=new(host.Url,ReleaseTransport.Static);}
    public void Dispose(){client.Dispose();host.Dispose();Directory.Delete(folder,true);}
    private Task<InstallResult> Apply(ReleaseManifest manifest,Action<InstallProgress>? report=null,CancellationToken ct=default)=>installer.ApplyAsync(manifest,client,new Observer(report??(_=>{})),ct);
    private string Content(string path)=>File.ReadAllText(Path.Combine(installer.Content,path));

    [Fact]
    public async Task ChecksAndInstallsTheChannelRelease()
    {
        host.Publish("1.0.0",new(){["game.sh"]="v1",["data/a.txt"]="a"});
        ReleaseManifest latest=await client.LatestAsync("test",default);
        Assert.Equal("1.0.0",latest.Version);
        InstallResult result=await Apply(latest);
        Assert.Equal((2,null),(result.DownloadedFiles,result.BackupPath));
        Assert.True((await installer.InspectAsync(true,default)).Valid);
        Assert.Equal("a",Content("data/a.txt"));
    }
    [Fact]
    public async Task UpdateKeepsReplacedFilesAndPlayerFiles()
    {
        await Apply(host.Publish("1.0.0",new(){["game.sh"]="v1",["old.txt"]="old",["same.txt"]="same"}));
        File.WriteAllText(Path.Combine(installer.Content,"player.cfg"),"mine");
        host.Publish("1.1.0",new(){["game.sh"]="v2",["same.txt"]="same"});
        InstallResult result=await Apply(await client.LatestAsync("test",default));
        Assert.Equal((1,Path.Combine(folder,"previous")),(result.DownloadedFiles,result.BackupPath));
        Assert.Equal(("v2","mine"),(Content("game.sh"),Content("player.cfg")));
        Assert.False(File.Exists(Path.Combine(installer.Content,"old.txt")));
        Assert.Equal("old",File.ReadAllText(Path.Combine(folder,"previous","content","old.txt")));
        Assert.Equal("1.1.0",(await installer.InspectAsync(true,default)).Manifest?.Version);
    }
    [Fact]
    public async Task RepairFetchesOnlyDamagedFiles()
    {
        await Apply(host.Publish("1.0.0",new(){["game.sh"]="v1",["data/a.txt"]="a"}));
        File.WriteAllText(Path.Combine(installer.Content,"data/a.txt"),"b");
        Assert.True((await installer.InspectAsync(false,default)).Valid);
        LocalInstallation damaged=await installer.InspectAsync(true,default);
        Assert.Equal(["data/a.txt"],damaged.Damaged.Select(f=>f.Path));
        Assert.Equal(1,(await Apply(damaged.Manifest!)).DownloadedFiles);
        Assert.Equal("a",Content("data/a.txt"));
    }
    [Fact]
    public async Task TamperedDownloadLeavesTheGameInstalled()
    {
        await Apply(host.Publish("1.0.0",new(){["game.sh"]="v1"}));
        ReleaseManifest next=host.Publish("1.1.0",new(){["game.sh"]="v2"});
        ReleaseHost.Write(Path.Combine(host.Root,ReleaseLayout.File(next,next.Files[0])),"v3");
        InvalidDataException error=await Assert.ThrowsAsync<InvalidDataException>(()=>Apply(next));
        Assert.Contains("game.sh",error.Message);
        Assert.Equal("v1",Content("game.sh"));
        Assert.Equal("1.0.0",(await installer.InspectAsync(true,default)).Manifest?.Version);
    }
    [Fact]
    public async Task UnpublishedChannelIsExplained()
    {
        ReleaseHttpException error=await Assert.ThrowsAsync<ReleaseHttpException>(()=>client.LatestAsync("beta",default));
        Assert.Contains("not published",DistributionErrors.Describe(error));
    }
    [Fact]
    public async Task CancelledInstallResumesFromStaging()
    {
        ReleaseManifest release=host.Publish("1.0.0",new(){["game.sh"]="v1",["b.txt"]="b"});
        using CancellationTokenSource cancel=new();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(()=>Apply(release,p=>{if(p.Operation=="Downloading b.txt")cancel.Cancel();},cancel.Token));
        Assert.Null((await installer.InspectAsync(false,default)).Manifest);
        Assert.Equal(1,(await Apply(release)).DownloadedFiles);
        Assert.True((await installer.InspectAsync(true,default)).Valid);
    }
    [Fact,System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task LaunchStartsTheGameInItsFolder()
    {
        await Assert.ThrowsAsync<IOException>(()=>installer.LaunchAsync(default));
        await Apply(host.Publish("1.0.0",new(){["game.sh"]="#!/bin/sh\necho started > started.txt\n"}));
        string game=Path.Combine(installer.Content,"game.sh");
        File.SetUnixFileMode(game,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);
        using(System.Diagnostics.Process process=await installer.LaunchAsync(default)) await process.WaitForExitAsync();
        Assert.Equal("started",Content("started.txt").Trim());
        File.Delete(game);
        Assert.Contains("Use Verify / Repair",(await Assert.ThrowsAsync<FileNotFoundException>(()=>installer.LaunchAsync(default))).Message);
    }
}
