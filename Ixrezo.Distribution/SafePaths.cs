namespace Ixrezo.Distribution;

public static class SafePaths
{
    public static string Relative(string path)
    {
        if(string.IsNullOrEmpty(path) || Path.IsPathRooted(path) || path.Contains('\\') || path.Contains(':') || path.Split('/').Any(s=>s is "" or "." or "..")) throw new InvalidDataException("Unsafe release file path: "+path);
        return path;
    }
    public static string Resolve(string root,string relative)=>Path.GetFullPath(Path.Combine(root,Relative(relative)));
    public static bool Within(string root,string path)
    {
        string parent=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)),full=Path.GetFullPath(path);
        return full.Equals(parent,StringComparison.OrdinalIgnoreCase) || full.StartsWith(parent+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
    }
    public static string InstallRoot(string path)
    {
        if(string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) throw new InvalidDataException("Choose an absolute game folder.");
        string full=Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if(string.Equals(Path.GetPathRoot(full),full,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Choose a dedicated game folder, not a drive root.");
        return full;
    }
    public static void NoReparse(string path)
    {
        foreach(string? item in new[]{path,Path.GetDirectoryName(Path.GetFullPath(path))})
            if(item!=null && new FileInfo(item).LinkTarget!=null) throw new IOException("Refusing to write through a link: "+item);
    }
}
