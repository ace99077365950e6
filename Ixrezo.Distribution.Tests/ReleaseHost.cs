using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Ixrezo.Distribution.Tests;

// A static release host for the tests: HttpListener on a free loopback port, serving a folder that the test writes.
sealed class ReleaseHost:IDisposable
{
    public readonly string Root=Directory.CreateTempSubdirectory().FullName,Url;
    private readonly HttpListener listener=new();
    public ReleaseHost()
    {
        TcpListener probe=new(IPAddress.Loopback,0);probe.Start();int port=((IPEndPoint)probe.LocalEndpoint).Port;probe.Stop();
        Url=$"http://127.0.0.1:{port}/";listener.Prefixes.Add(Url);listener.Start();
        _=Task.Run(Serve);
    }
    private async Task Serve()
    {
        while(true)
        {
            HttpListenerContext context;
            try{context=await listener.GetContextAsync();}catch(Exception){return;}
            string path=Path.Combine(Root,Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/')));
            if(File.Exists(path)){byte[] body=File.ReadAllBytes(path);context.Response.ContentLength64=body.Length;await context.Response.OutputStream.WriteAsync(body);}
            else context.Response.StatusCode=404;
            context.Response.Close();
        }
    }
    public ReleaseManifest Publish(string version,Dictionary<string,string> files,string channel="test")
    {
        List<ReleaseFile> list=files.Select(f=>new ReleaseFile(f.Key,Encoding.UTF8.GetByteCount(f.Value),Hash(f.Value))).ToList();
        ReleaseManifest manifest=new(channel,version,Hash(version+string.Concat(list.Select(f=>f.Sha256))),"game.sh",list);
        foreach(var file in files) Write(Path.Combine(Root,ReleaseLayout.File(manifest,list.First(f=>f.Path==file.Key))),file.Value);
        Write(Path.Combine(Root,ReleaseLayout.Manifest(manifest)),JsonSerializer.Serialize(manifest,Protocol.Json));
        Write(Path.Combine(Root,ReleaseLayout.Channel(channel)),JsonSerializer.Serialize(new{channel,version,releaseId=manifest.ReleaseId},Protocol.Json));
        return manifest;
    }
    public static string Hash(string text)=>Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    public static void Write(string path,string text){Directory.CreateDirectory(Path.GetDirectoryName(path)!);File.WriteAllText(path,text);}
    public void Dispose(){listener.Close();Directory.Delete(Root,true);}
}
