using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
namespace Ixrezo.Distribution;

public sealed record InstallResult(ReleaseManifest Manifest,int DownloadedFiles,string? BackupPath);
// Under the install root: content/ (the game folder), installed.json (written last), staging/<releaseId>/ (verified downloads, kept to resume) and previous/ (the files the last update replaced or removed, laid out like the root).
public sealed class Installer(string installPath)
{
    private readonly string root=SafePaths.InstallRoot(installPath);
    public string Content=>Path.Combine(root,"content");
    private string Previous=>Path.Combine(root,"previous");
    public async Task<LocalInstallation> InspectAsync(bool verify,CancellationToken ct)
    {
        ReleaseManifest? manifest=await InstalledAsync(ct);
        if(manifest==null) return new(null,false,[]);
        List<ReleaseFile> damaged=[];
        foreach(ReleaseFile file in manifest.Files) if(!await MatchesAsync(SafePaths.Resolve(Content,file.Path),file,verify,ct)) damaged.Add(file);
        return new(manifest,damaged.Count==0,damaged);
    }
    public async Task<InstallResult> ApplyAsync(ReleaseManifest manifest,ReleaseClient client,IProgress<InstallProgress> progress,CancellationToken ct)
    {
        ReleaseLayout.Prefix(manifest);
        string staging=Path.Combine(root,"staging",manifest.ReleaseId);
        long total=manifest.Files.Sum(f=>f.Size),completed=0,network=0,reported=0;int downloaded=0;
        Stopwatch clock=Stopwatch.StartNew();
        void Report(string operation,bool canCancel=true){reported=clock.ElapsedMilliseconds;progress.Report(new(operation,completed,total,network,network/Math.Max(clock.Elapsed.TotalSeconds,0.001),canCancel));}
        List<ReleaseFile> staged=[];
        foreach(ReleaseFile file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            Report("Verifying "+file.Path);
            string target=SafePaths.Resolve(staging,file.Path);
            if(await MatchesAsync(SafePaths.Resolve(Content,file.Path),file,true,ct)){completed+=file.Size;continue;}
            staged.Add(file);
            if(await MatchesAsync(target,file,true,ct)){completed+=file.Size;continue;}
            Report("Downloading "+file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            string partial=target+".partial";
            using IncrementalHash hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long length=0;
            await using(Stream source=await client.DownloadAsync(manifest,file,ct))
            await using(FileStream output=File.Create(partial))
            {
                byte[] buffer=new byte[81920];
                for(int read;(read=await source.ReadAsync(buffer,ct))>0 && (length+=read)<=file.Size;)
                {
                    hash.AppendData(buffer,0,read);await output.WriteAsync(buffer.AsMemory(0,read),ct);
                    completed+=read;network+=read;
                    if(clock.ElapsedMilliseconds-reported>=100) Report("Downloading "+file.Path);
                }
            }
            if(length!=file.Size || !Same(hash.GetHashAndReset(),file)){File.Delete(partial);throw new InvalidDataException(file.Path+": the download does not match the release manifest (size or SHA-256). The installed game was retained.");}
            File.Move(partial,target,true);downloaded++;
        }
        Report("Installing",false);
        ReleaseManifest? old=await InstalledAsync(CancellationToken.None);
        string? backup=null;
        if(old!=null && old.ReleaseId!=manifest.ReleaseId)
        {
            if(Directory.Exists(Previous)) Directory.Delete(Previous,true);
            Directory.CreateDirectory(Previous);
            HashSet<string> kept=manifest.Files.Except(staged).Select(f=>f.Path).ToHashSet();
            foreach(ReleaseFile file in old.Files.Where(f=>!kept.Contains(f.Path)))
            {
                string source=SafePaths.Resolve(Content,file.Path);
                if(!File.Exists(source)) continue;
                string target=SafePaths.Resolve(Path.Combine(Previous,"content"),file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(source,target,true);backup=Previous;
            }
            Protocol.AtomicJson(Path.Combine(Previous,"installed.json"),old);
        }
        foreach(ReleaseFile file in staged)
        {
            string target=SafePaths.Resolve(Content,file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(SafePaths.Resolve(staging,file.Path),target,true);
        }
        Directory.CreateDirectory(Content);
        Protocol.AtomicJson(Path.Combine(root,"installed.json"),manifest);
        string stagingRoot=Path.GetDirectoryName(staging)!;
        if(Directory.Exists(stagingRoot)) Directory.Delete(stagingRoot,true);
        return new(manifest,downloaded,backup);
    }
    public async Task<Process> LaunchAsync(CancellationToken ct)=>GameProcess.Launch(Content,await InstalledAsync(ct)??throw new IOException("Ixrezo is not installed."));
    private async Task<ReleaseManifest?> InstalledAsync(CancellationToken ct)
    {
        string path=Path.Combine(root,"installed.json");
        if(!File.Exists(path)) return null;
        await using FileStream stream=File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<ReleaseManifest>(stream,Protocol.Json,ct);
    }
    private static async Task<bool> MatchesAsync(string path,ReleaseFile file,bool verify,CancellationToken ct)
    {
        FileInfo info=new(path);
        if(!info.Exists || info.Length!=file.Size) return false;
        if(!verify) return true;
        await using FileStream stream=info.OpenRead();
        return Same(await SHA256.HashDataAsync(stream,ct),file);
    }
    private static bool Same(byte[] hash,ReleaseFile file)=>Convert.ToHexStringLower(hash).Equals(file.Sha256,StringComparison.OrdinalIgnoreCase);
}
