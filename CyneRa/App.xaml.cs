/*
 * Starts the WPF launcher and picks its data directory: per-user local application data normally,
 * or a "launcher-settings" folder beside the given config file when run as "--ui-smoke <path>". A
 * named mutex allows one instance per data directory, and unhandled UI exceptions go to a log
 * capped at about 1 MiB. LauncherSettings reads settings.json from that directory, resolves
 * endpoint migration, validates, and falls back to defaults or the official endpoint on bad input.
 * DataDirectory must be set in OnStartup before AppLog or LauncherSettings run.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Threading;
using Ixrezo.Distribution;

namespace CyneRa;

public partial class App : Application
{
    public static string DataDirectory { get; private set; } = "";
    public static string? SmokeConfig { get; private set; }
    private Mutex? instance;

    protected override void OnStartup(StartupEventArgs e){
        base.OnStartup(e);
        try{
            // Only the exact pair "--ui-smoke <path>" is accepted; any other non-empty argument
            // list throws, and the catch below reports it and exits with code 1.
            if(e.Args.Length==2 && e.Args[0]=="--ui-smoke") SmokeConfig=Path.GetFullPath(e.Args[1]);
            else if(e.Args.Length!=0) throw new ArgumentException("Unknown launcher arguments.");
            DataDirectory=SmokeConfig is null ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CyneRa") : Path.Combine(Path.GetDirectoryName(SmokeConfig)!,"launcher-settings");
            Directory.CreateDirectory(DataDirectory);
            // Hashing the data directory gives each directory its own mutex name, so smoke runs in
            // other folders don't block a normal instance; 20 hex characters keep 80 bits of the
            // hash.
            var key=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(DataDirectory)))[..20];
            instance=new(true,"Local\\CyneRa-"+key,out bool owns);
            // If another process already holds the mutex, this one exits with code 0 before any
            // window is built.
            if(!owns){ MessageBox.Show("CyneRa is already open.","IXREZO"); Shutdown(0); return; }
            DispatcherUnhandledException+=(_,args)=>{
                // Setting Handled keeps the launcher running after the error is logged and shown.
                AppLog.Write(args.Exception); MessageBox.Show("The launcher encountered an error. Your installed game was not removed.\n"+args.Exception.Message,"IXREZO"); args.Handled=true; };
            if(SmokeConfig is not null) RenderOptions.ProcessRenderMode=System.Windows.Interop.RenderMode.SoftwareOnly;
            var window=new MainWindow(); MainWindow=window;
            // Smoke mode renders in software and places the window far off-screen, unactivated and
            // out of the taskbar.
            if(SmokeConfig is not null){ window.ShowActivated=false; window.ShowInTaskbar=false; window.Left=-10000; window.Top=-10000; }
            window.Show();
        }catch(Exception error){ MessageBox.Show(error.Message,"CyneRa"); Shutdown(1); }
    }
    protected override void OnExit(ExitEventArgs e){ instance?.Dispose(); base.OnExit(e); }
}

public static class AppLog{
    /// <summary>
    /// Over 1,048,576 bytes, the log replaces any earlier ".previous" file; IO and access errors
    /// are swallowed so logging never throws from the error handler.
    /// </summary>
    public static void Write(Exception error){ try{ var path=Path.Combine(App.DataDirectory,"launcher.log"); if(File.Exists(path) && new FileInfo(path).Length>1_048_576) File.Move(path,path+".previous",true); File.AppendAllText(path,DateTimeOffset.UtcNow+" "+error+"\n"); }catch(IOException){}catch(UnauthorizedAccessException){} }
}

public sealed record LauncherSettings{
    public string ServerUrl {get;init;} = DistributionSource.OfficialEndpoint;
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<ReleaseTransport>))]
    public ReleaseTransport Transport {get;init;} = ReleaseTransport.Static;
    public string InstallPath {get;init;} = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Ixrezo","Game");
    public string Channel {get;init;} = "test";
    public bool AutomaticChecks {get;init;} = true;
    public bool MinimizeOnPlay {get;init;} = true;
    public void Validate(){ DistributionSource.Endpoint(ServerUrl,Transport); SafePaths.InstallRoot(InstallPath); Protocol.Identifier(Channel); }
    public static LauncherSettings Load(out string? notice){
        notice=null; var path=Path.Combine(App.DataDirectory,"settings.json");
        if(!File.Exists(path)) return new LauncherSettings();
        try{
            // The raw bytes are kept so an untouched copy of the original file can be written as a
            // backup if migration saves.
            var bytes=File.ReadAllBytes(path); using var document=JsonDocument.Parse(File.ReadAllText(path));
            var settings=JsonSerializer.Deserialize<LauncherSettings>(document.RootElement,Protocol.Json)??throw new InvalidDataException("Empty settings.");
            // Whether "transport" appears in the raw JSON is passed separately, because a missing
            // key deserializes to Static and can't be told apart from an explicit Static.
            EndpointMigration migrated; try{ migrated=SettingsMigration.Resolve(settings.ServerUrl,document.RootElement.TryGetProperty("transport",out _),settings.Transport); }
            catch(InvalidDataException error){ AppLog.Write(error); settings=settings with{ServerUrl=DistributionSource.OfficialEndpoint,Transport=ReleaseTransport.Static}; settings.Validate(); notice="Invalid update source reset for this session. Your game folder/preferences and original settings file were retained."; return settings; }
            settings=settings with{ServerUrl=migrated.ServerUrl,Transport=migrated.Transport}; settings.Validate(); notice=migrated.Notice;
            // The backup is written only if none exists, so repeated migrations keep the first
            // original file.
            if(migrated.Save) try{ var backup=path+".v0.1-backup"; SafePaths.NoReparse(backup); if(!File.Exists(backup)) File.WriteAllBytes(backup,bytes); settings.Save(); }
            catch(Exception error) when(error is IOException or UnauthorizedAccessException){ AppLog.Write(error); notice+=" Migrated for this session; the settings file could not be saved."; }
            return settings;
        }catch(Exception error) when(error is IOException or InvalidDataException or JsonException or ArgumentException or UnauthorizedAccessException){ notice="Settings could not be read. Defaults loaded; the original settings file was kept."; AppLog.Write(error); return new LauncherSettings(); }
    }
    /// <summary>
    /// Validation runs before writing, so a settings object that fails Validate never reaches
    /// settings.json.
    /// </summary>
    public void Save(){ Validate(); Protocol.AtomicJson(Path.Combine(App.DataDirectory,"settings.json"),this); }
}
