/*
 * Detects and starts the game executable that a release manifest names, resolved under the content
 * root. Launch refuses to start a second copy by calling IsRunning, which finds processes by file
 * name and then compares full module paths. The two records at the end carry progress figures and
 * the result of a local install check.
 */
namespace Ixrezo.Distribution;

public static class GameProcess
{
    public static bool IsRunning(string contentRoot,ReleaseManifest manifest)
    {
        string executable=SafePaths.Resolve(contentRoot,manifest.Executable);
        foreach(System.Diagnostics.Process candidate in System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))using(candidate)
        {
            try
            {
                string? path=candidate.MainModule?.FileName;
                // A candidate with no readable module path counts as running, and so does one that
                // throws Win32Exception. A candidate that throws InvalidOperationException is
                // skipped.
                if(path==null || string.Equals(Path.GetFullPath(path),executable,StringComparison.OrdinalIgnoreCase))return true;
            }
            catch(System.ComponentModel.Win32Exception){return true;}
            catch(InvalidOperationException){}
        }
        return false;
    }
    public static System.Diagnostics.Process Launch(string contentRoot,ReleaseManifest manifest)
    {
        string executable=SafePaths.Resolve(contentRoot,manifest.Executable);
        if(IsRunning(contentRoot,manifest))throw new IOException("Ixrezo is already running. Close it before starting another copy.");
        if(!File.Exists(executable))throw new FileNotFoundException("Game executable is missing. Use Verify / Repair.");
        System.Diagnostics.ProcessStartInfo info=new(executable){WorkingDirectory=contentRoot,UseShellExecute=false};
        return System.Diagnostics.Process.Start(info)??throw new IOException("Windows could not start Ixrezo.");
    }
}
/// <summary>
/// Percentage is 100 when TotalBytes is 0 and is otherwise clamped to 0–100, e.g. 50 of 200 bytes
/// gives 25.
/// </summary>
public sealed record InstallProgress(string Operation,long CompletedBytes,long TotalBytes,long NetworkBytes,double BytesPerSecond,bool CanCancel=true){public double Percentage=>TotalBytes==0?100:Math.Clamp(CompletedBytes*100d/TotalBytes,0,100);}
public sealed record LocalInstallation(ReleaseManifest? Manifest,bool Valid,List<ReleaseFile> Damaged);
