// Stand-in for the modding host's API types, which can't be had here: only the members that
// FjordMail and the module stand-ins call.
namespace StardewModdingAPI;

public abstract class Mod
{
    public IModHelper Helper { get; internal set; } = null!;
    public IMonitor Monitor { get; internal set; } = null!;
    public IManifest ModManifest { get; internal set; } = null!;

    public abstract void Entry(IModHelper helper);
    public virtual object? GetApi() => null;
}

public interface IModHelper
{
    string DirectoryPath { get; }
    IModContentHelper ModContent { get; }
    IDataHelper Data { get; }
    ITranslationHelper Translation { get; }
    IModRegistry ModRegistry { get; }
    T ReadConfig<T>() where T : class, new();
    void WriteConfig<T>(T config) where T : class, new();
}

public interface IModContentHelper
{
    string ModID { get; }
    T Load<T>(string relativePath) where T : notnull;
}

public interface IDataHelper
{
    T? ReadJsonFile<T>(string path) where T : class;
    void WriteJsonFile<T>(string path, T? data) where T : class;
}

public interface ITranslationHelper
{
    string ModID { get; }
    string Locale { get; }
    Translation Get(string key);
}

public sealed class Translation
{
    private readonly string Key;
    private readonly string? Text;

    public Translation(string key, string? text)
    {
        Key = key;
        Text = text;
    }

    public override string ToString() => Text ?? $"(no translation:{Key})";
}

public interface IModRegistry
{
    string ModID { get; }
    IModInfo? Get(string uniqueId);
    bool IsLoaded(string uniqueId);
    object? GetApi(string uniqueId);
    T? GetApi<T>(string uniqueId) where T : class;
}

public interface IModInfo
{
    IManifest Manifest { get; }
}

public interface IManifest
{
    string Name { get; }
}

public interface IMonitor
{
    void Log(string message, LogLevel level = LogLevel.Trace);
}

public enum LogLevel
{
    Trace,
    Info,
    Error
}

public static class Context
{
    public static bool IsWorldReady { get; set; }
    public static bool IsMainPlayer { get; set; }
}
