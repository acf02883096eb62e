/*
 * Routes file, directory and assembly-loading calls either to public static methods of a
 * StardewModdingAPI.ModFiles type, when an assembly of that name is already loaded, or to the
 * matching System.IO and Assembly methods. Each operation is bound once into a static delegate
 * when the class initializes, so every later call goes through the same implementation for the
 * life of the process. ReadAllLines, GetFiles and GetDirectories are built on the bound OpenRead
 * and enumeration delegates, so they use whichever source was chosen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DalroVel.Shared;

internal static class PackageFiles
{
    /// <summary>
    /// Looked up once, only among assemblies already loaded when the class initializes; null when
    /// no such assembly or type exists, which makes every Bind below fall back. It must stay above
    /// the delegate fields because static initializers run in textual order.
    /// </summary>
    private static readonly Type? Api = AppDomain.CurrentDomain.GetAssemblies()
        .FirstOrDefault(assembly => assembly.GetName().Name == "StardewModdingAPI")
        ?.GetType("StardewModdingAPI.ModFiles");
    /// <summary>
    /// Without the host type, no path counts as an archive path.
    /// </summary>
    private static readonly Func<string, bool> ArchiveImpl = Bind("IsArchivePath", (Func<string, bool>)(_ => false));
    private static readonly Func<string, bool> ExistsImpl = Bind("FileExists", (Func<string, bool>)File.Exists);
    private static readonly Func<string, bool> DirectoryImpl = Bind("DirectoryExists", (Func<string, bool>)Directory.Exists);
    private static readonly Func<string, string> TextImpl = Bind("ReadAllText", (Func<string, string>)File.ReadAllText);
    private static readonly Func<string, byte[]> BytesImpl = Bind("ReadAllBytes", (Func<string, byte[]>)File.ReadAllBytes);
    private static readonly Func<string, Stream> StreamImpl = Bind("OpenRead", (Func<string, Stream>)(path => File.OpenRead(path)));
    private static readonly Func<string, string, SearchOption, IEnumerable<string>> FilesImpl = Bind(
        "EnumerateFiles",
        (Func<string, string, SearchOption, IEnumerable<string>>)Directory.EnumerateFiles);
    private static readonly Func<string, string, SearchOption, IEnumerable<string>> DirectoriesImpl = Bind(
        "EnumerateDirectories",
        (Func<string, string, SearchOption, IEnumerable<string>>)Directory.EnumerateDirectories);
    private static readonly Func<string, Assembly> AssemblyImpl = Bind("LoadAssembly", (Func<string, Assembly>)Assembly.LoadFrom);

    public static bool FileExists(string path) => ExistsImpl(path);
    public static bool IsArchivePath(string path) => ArchiveImpl(path);
    public static bool DirectoryExists(string path) => DirectoryImpl(path);
    public static string ReadAllText(string path) => TextImpl(path);

    public static string[] ReadAllLines(string path)
    {
        var lines = new List<string>();
        // Reads through the bound OpenRead rather than File, so lines come from the same source as
        // the other reads; disposing the reader also disposes the stream.
        using (StreamReader reader = new(OpenRead(path)))
        {
            string? line;
            while ((line = reader.ReadLine()) is not null)
                lines.Add(line);
        }

        return lines.ToArray();
    }

    public static byte[] ReadAllBytes(string path) => BytesImpl(path);
    public static Stream OpenRead(string path) => StreamImpl(path);
    public static Assembly LoadAssembly(string path) => AssemblyImpl(path);
    public static IEnumerable<string> EnumerateFiles(
        string path,
        string pattern = "*",
        SearchOption search = SearchOption.TopDirectoryOnly) => FilesImpl(path, pattern, search);
    public static IEnumerable<string> EnumerateDirectories(
        string path,
        string pattern = "*",
        SearchOption search = SearchOption.TopDirectoryOnly) => DirectoriesImpl(path, pattern, search);
    /// <summary>
    /// Copies the lazily enumerated result of the bound delegate into an array.
    /// </summary>
    public static string[] GetFiles(
        string path,
        string pattern = "*",
        SearchOption search = SearchOption.TopDirectoryOnly) => EnumerateFiles(path, pattern, search).ToArray();
    public static string[] GetDirectories(
        string path,
        string pattern = "*",
        SearchOption search = SearchOption.TopDirectoryOnly) => EnumerateDirectories(path, pattern, search).ToArray();

    /// <summary>
    /// Looks up a public static method with the given name on the host type and converts it to
    /// delegate type T; when the type or the method is absent, the fallback is returned. A found
    /// method whose signature does not fit T makes CreateDelegate throw during type initialization.
    /// </summary>
    private static T Bind<T>(string name, T fallback) where T : class =>
        Api?.GetMethod(name, BindingFlags.Public | BindingFlags.Static) is MethodInfo method
            ? (T)(object)method.CreateDelegate(typeof(T))
            : fallback;
}
