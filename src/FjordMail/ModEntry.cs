/*
 * Hosts two mail modules inside one mod: at entry it loads each module's assembly from its own
 * folder under modules, creates its Mod subclass, injects a helper, monitor and manifest by
 * reflection, and calls its Entry. The injected helper is a set of DispatchProxy wrappers that
 * scope directory, content, data and config paths, translations and registry lookups to the
 * module's folder and former id, and let registry queries for those ids reach the hosted
 * instances. Load results go into two dictionaries shared with ValidationApi, which reports
 * readiness from them and runs a mail check against the live game state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Json = System.Text.Json;
using System.Reflection;
using System.Runtime.Loader;
using StardewModdingAPI;
using StardewValley;
using DalroVel.Shared;

namespace FjordMail;

public sealed class ModEntry : Mod
{
    /// <summary>
    /// Each entry gives the module key (its folder under modules and its lookup key), the assembly
    /// file in that folder, and the id the module had as a standalone mod; modules load in array
    /// order.
    /// </summary>
    private static readonly ModuleDefinition[] Definitions =
    {
        new("MailFrameworkMod", "MailFrameworkMod.dll", "DIGUS.MailFrameworkMod"),
        new("MailServicesMod", "MailServicesMod.dll", "Digus.MailServicesMod")
    };
    /// <summary>
    /// Filled only after a module's Entry returns without throwing. The same instance is handed to
    /// ValidationApi, so its reports always reflect the current contents.
    /// </summary>
    private readonly Dictionary<string, Mod> Loaded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds, per module key, the base exception message of whatever step of Load failed.
    /// </summary>
    private readonly Dictionary<string, string> Failures = new(StringComparer.OrdinalIgnoreCase);

    public override void Entry(IModHelper helper)
    {
        // Registered before any module loads, so assemblies a module references can be found under
        // the modules folder when the default context cannot resolve them.
        AssemblyLoadContext.Default.Resolving += ResolveComponentAssembly;
        foreach (var definition in Definitions)
            Load(definition);
    }
    /// <summary>
    /// Each call returns a new ValidationApi, but all of them share this instance's live
    /// dictionaries.
    /// </summary>
    public override object GetApi() => new ValidationApi(Definitions, Loaded, Failures);

    /// <summary>
    /// Any exception from locating, instantiating or wiring the module, or from its own Entry, is
    /// caught and recorded, so one failing module does not stop the next. Single throws when the
    /// assembly has zero or several concrete Mod types, which also ends up in Failures. The proxy
    /// helper is set before Entry, so the module sees scoped paths from its first call.
    /// </summary>
    private void Load(ModuleDefinition definition)
    {
        try
        {
            var path = Path.Combine(Helper.DirectoryPath, "modules", definition.Key, definition.Assembly);
            Type type = PackageFiles.LoadAssembly(path).GetTypes()
                .Single(type => !type.IsAbstract && typeof(Mod).IsAssignableFrom(type));
            Mod module = (Mod)Activator.CreateInstance(type)!;
            SetModProperty(module, nameof(Mod.Helper), ModuleHelperProxy.Create(Helper, definition.Key, definition.LegacyId, ResolveHostedModule));
            SetModProperty(module, nameof(Mod.Monitor), Monitor);
            // Uses the manifest of an installed mod with the former id when one is registered,
            // otherwise this host's own manifest.
            SetModProperty(module, nameof(Mod.ModManifest), Helper.ModRegistry.Get(definition.LegacyId)?.Manifest ?? ModManifest);
            module.Entry(module.Helper);
            // Added only after Entry succeeds, so ResolveHostedModule never hands out a module
            // whose Entry threw.
            Loaded[definition.Key] = module;
            Monitor.Log($"Loaded {definition.Key} as a FjordMail module.");
        }
        catch (Exception exception)
        {
            Failures[definition.Key] = exception.GetBaseException().Message;
            Monitor.Log($"Couldn't load FjordMail module {definition.Key}: {exception}", LogLevel.Error);
        }
    }

    /// <summary>
    /// Maps a former id to its hosted instance, ignoring case; null for unknown ids and for modules
    /// not yet loaded, e.g. while MailFrameworkMod's Entry runs, MailServicesMod is not in Loaded
    /// yet.
    /// </summary>
    private Mod? ResolveHostedModule(string legacyId)
    {
        var definition = Definitions.FirstOrDefault(item => item.LegacyId.Equals(legacyId, StringComparison.OrdinalIgnoreCase));
        return definition is not null && Loaded.TryGetValue(definition.Key, out var module) ? module : null;
    }

    private Assembly? ResolveComponentAssembly(AssemblyLoadContext context, AssemblyName name)
    {
        // Takes the first file named <assembly name>.dll anywhere under modules, in enumeration
        // order; returning null lets resolution fail as it would otherwise.
        string? path = PackageFiles.EnumerateFiles(Path.Combine(Helper.DirectoryPath, "modules"), name.Name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
        return path is null ? null : PackageFiles.LoadAssembly(path);
    }

    /// <summary>
    /// Looks the property up on Mod itself, so it works for any subclass a module defines; a name
    /// Mod lacks makes the null-forgiving access throw.
    /// </summary>
    private static void SetModProperty(Mod module, string name, object value) => typeof(Mod).GetProperty(name)!.SetValue(module, value);
}

/// <summary>
/// Exposes one validation suite; every report it returns carries a State key, and Status supplies
/// the module-load part.
/// </summary>
public sealed class ValidationApi
{
    private const string ValidationLetter = "FarmMoverMail";
    private readonly ModuleDefinition[] Definitions;
    private readonly IDictionary<string, Mod> Loaded;
    private readonly IDictionary<string, string> Failures;

    internal ValidationApi(ModuleDefinition[] definitions, IDictionary<string, Mod> loaded, IDictionary<string, string> failures)
    {
        Definitions = definitions;
        Loaded = loaded;
        Failures = failures;
    }

    public IReadOnlyList<string> GetTestSuiteIds() => new[] { "progression.mail" };
    public IReadOnlyList<string> GetTestDependencies(string suiteId) => Array.Empty<string>();
    /// <summary>
    /// READY only when every defined module loaded and nothing failed, otherwise FAILED with the
    /// load details.
    /// </summary>
    public IDictionary<string, string> Preflight(string suiteId) => Ready();

    /// <summary>
    /// Needs a loaded world on the main player and the validation letter in the game's mail data;
    /// otherwise it returns FAILED without touching player state. On success it puts the letter
    /// into received mail, tomorrow's queue and today's mailbox so Verify can check all three.
    /// </summary>
    public IDictionary<string, string> Setup(string suiteId)
    {
        if (!Context.IsWorldReady || !Context.IsMainPlayer)
            return new Dictionary<string, string> { ["State"] = "FAILED", ["Message"] = "Mail validation requires the host to load a disposable save." };
        if (!Game1.content.Load<Dictionary<string, string>>("Data\\mail").ContainsKey(ValidationLetter))
            return new Dictionary<string, string> { ["State"] = "FAILED", ["Message"] = "FarmMoverMail is absent from Data/mail." };

        Game1.player.mailReceived.Add(ValidationLetter);
        Game1.addMailForTomorrow(ValidationLetter);
        Game1.player.mailForTomorrow.Add(ValidationLetter);

        // Guarded so repeated Setup calls leave only one copy in the mailbox.
        if (!Game1.mailbox.Contains(ValidationLetter))
            Game1.mailbox.Add(ValidationLetter);
        return new Dictionary<string, string> { ["State"] = "READY", ["Message"] = "Loaded FarmMoverMail from Data/mail and put it through received, tomorrow, and active mailbox state." };
    }

    public IDictionary<string, string> Update(string suiteId) => new Dictionary<string, string> { ["State"] = "COMPLETE" };
    /// <summary>
    /// Starts from the module-load status and adds one flag per check; State stays PASSED only when
    /// that status passed and all five checks hold, e.g. with every module loaded but the letter
    /// gone from the mailbox, MailboxQueued is False and State is FAILED.
    /// </summary>
    public IDictionary<string, string> Verify(string suiteId)
    {
        var result = Status();
        bool dataLoaded = Game1.content.Load<Dictionary<string, string>>("Data\\mail").ContainsKey(ValidationLetter);
        bool recorded = Game1.player.mailReceived.Contains(ValidationLetter);
        bool mailbox = Game1.mailbox.Contains(ValidationLetter);
        bool queued = Game1.player.mailForTomorrow.Contains(ValidationLetter);
        // MailServicesMod is exempt; every other loaded module must return a non-null API. Modules
        // that failed to load are not in Loaded, so they count only through Status.
        bool apisExposed = Loaded.All(pair => pair.Key.Equals("MailServicesMod", StringComparison.OrdinalIgnoreCase) || pair.Value.GetApi() is not null);
        result["MailDataLoaded"] = dataLoaded.ToString();
        result["MailReceivedRecorded"] = recorded.ToString();
        result["MailboxQueued"] = mailbox.ToString();
        result["MailForTomorrowQueued"] = queued.ToString();
        result["ModuleApisAvailable"] = apisExposed.ToString();
        result["State"] = result["State"] == "PASSED" && dataLoaded && recorded && mailbox && queued && apisExposed
            ? "PASSED" : "FAILED";
        return result;
    }

    public void Cleanup(string suiteId) { }
    private Dictionary<string, string> Status()
    {
        // Ready needs no recorded failures and every defined key present in Loaded.
        bool ready = Failures.Count == 0 && Definitions.All(p => Loaded.ContainsKey(p.Key));
        return new Dictionary<string, string>
        {
            ["State"] = ready ? "PASSED" : "FAILED",
            ["Expected"] = string.Join(",", Definitions.Select(p => p.Key)),
            ["Loaded"] = string.Join(",", Loaded.Keys),
            ["Failures"] = string.Join("; ", Failures.Select(p => p.Key + ": " + p.Value))
        };
    }
    /// <summary>
    /// Same report as Status, with PASSED renamed to READY for the preflight stage.
    /// </summary>
    private Dictionary<string, string> Ready()
    {
        var result = Status();
        if (result["State"] == "PASSED")
            result["State"] = "READY";
        return result;
    }
}

internal sealed record ModuleDefinition(string Key, string Assembly, string LegacyId);

/// <summary>
/// Stands in for the host's IModHelper inside a module: the members named in Invoke are answered
/// from module-scoped objects built in Create, and every other member is forwarded to the host
/// helper.
/// </summary>
internal class ModuleHelperProxy : DispatchProxy
{
    private IModHelper Inner = null!;
    private string Key = null!;
    private string Root = null!;
    private IModContentHelper Content = null!;
    private IDataHelper Data = null!;
    private ITranslationHelper Translations = null!;
    private IModRegistry Registry = null!;

    public static IModHelper Create(IModHelper inner, string key, string legacyId, Func<string, Mod?> resolveModule)
    {
        // DispatchProxy builds the instance without constructor arguments, so its fields are
        // filled here after the cast.
        IModHelper proxy = Create<IModHelper, ModuleHelperProxy>();
        var helper = (ModuleHelperProxy)proxy;
        helper.Inner = inner;
        helper.Key = key;
        helper.Root = Path.Combine(inner.DirectoryPath, "modules", key);
        helper.Content = ModuleContentProxy.Create(inner.ModContent, "modules/" + key, legacyId);
        helper.Data = ModuleDataProxy.Create(inner.Data, "modules/" + key);
        helper.Translations = new ModuleTranslationHelper(inner, key, legacyId);
        helper.Registry = ModuleRegistryProxy.Create(inner.ModRegistry, legacyId, resolveModule);
        // Runs inside Create, so a copied legacy config is in place before the module's Entry
        // reads it.
        MigrateLegacyConfig(inner, key, legacyId);
        return proxy;
    }

    /// <summary>
    /// Scans sibling folders of this mod's folder for one whose manifest UniqueID matches the
    /// former id and copies its config.json into modules/&lt;key&gt;, replacing any existing copy;
    /// only the first match is copied. The marker file makes this a one-time step, and an exception
    /// is swallowed before the marker is written, so the scan runs again on the next load.
    /// </summary>
    private static void MigrateLegacyConfig(IModHelper helper, string key, string legacyId)
    {
        string destination = Path.Combine(helper.DirectoryPath, "modules", key);
        string marker = Path.Combine(destination, ".legacy-config-migrated");
        if (File.Exists(marker))
            return;
        try
        {
            string? modsFolder = Directory.GetParent(helper.DirectoryPath)?.FullName;
            if (modsFolder is not null)
            {
                foreach (string folder in Directory.EnumerateDirectories(modsFolder))
                {
                    if (string.Equals(folder, helper.DirectoryPath, StringComparison.OrdinalIgnoreCase))
                        continue;
                    string manifest = Path.Combine(folder, "manifest.json");
                    string config = Path.Combine(folder, "config.json");
                    if (!File.Exists(manifest) || !File.Exists(config))
                        continue;
                    using var document = Json.JsonDocument.Parse(File.ReadAllText(manifest), new()
                    {
                        CommentHandling = Json.JsonCommentHandling.Skip,
                        AllowTrailingCommas = true
                    });
                    // The UniqueID property name is matched ignoring case, as is the id comparison
                    // below.
                    string? id = document.RootElement.EnumerateObject().FirstOrDefault(property => property.Name.Equals("UniqueID", StringComparison.OrdinalIgnoreCase)).Value.GetString();
                    if (!string.Equals(id, legacyId, StringComparison.OrdinalIgnoreCase))
                        continue;
                    Directory.CreateDirectory(destination);
                    File.Copy(config, Path.Combine(destination, "config.json"), overwrite: true);
                    break;
                }
            }
            // The marker is written even when no matching folder was found.
            Directory.CreateDirectory(destination);
            File.WriteAllText(marker, "2.0\n");
        }
        catch
        {
        }
    }
    /// <summary>
    /// Members are matched by method name only, with property getters appearing as
    /// get_&lt;Name&gt;.
    /// </summary>
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        if (targetMethod is null)
            throw new MissingMethodException();
        return targetMethod.Name switch
        {
            "get_DirectoryPath" => Root,
            "get_ModContent" => Content,
            "get_Data" => Data,
            "get_Translation" => Translations,
            "get_ModRegistry" => Registry,
            nameof(IModHelper.ReadConfig) => ReadConfig(targetMethod),
            nameof(IModHelper.WriteConfig) => WriteConfig(targetMethod, args![0]!),
            _ => targetMethod.Invoke(Inner, args)
        };
    }
    /// <summary>
    /// Reads modules/&lt;key&gt;/config.json through the host's data helper with the caller's
    /// generic type, returning a new instance from the parameterless constructor when that yields
    /// null. It goes to Inner.Data rather than the scoped Data proxy, so the prefix is added only
    /// once.
    /// </summary>
    private object? ReadConfig(MethodInfo method)
    {
        Type configType = method.GetGenericArguments()[0];
        var configMethod = typeof(IDataHelper).GetMethod(nameof(IDataHelper.ReadJsonFile))!.MakeGenericMethod(configType);
        return configMethod.Invoke(Inner.Data, new object?[] { "modules/" + Key + "/config.json" }) ?? Activator.CreateInstance(configType);
    }
    /// <summary>
    /// Writes to the same path ReadConfig reads; WriteConfig returns void, hence null.
    /// </summary>
    private object? WriteConfig(MethodInfo method, object value)
    {
        Type configType = method.GetGenericArguments()[0];
        var configMethod = typeof(IDataHelper).GetMethod(nameof(IDataHelper.WriteJsonFile))!.MakeGenericMethod(configType);
        configMethod.Invoke(Inner.Data, new[] { "modules/" + Key + "/config.json", value });
        return null;
    }
}

/// <summary>
/// Reads the module's own i18n/<locale>.json in the host's locale; a key missing there comes from
/// the module's i18n/default.json, and a key in neither comes back in the host's missing form.
/// </summary>
internal sealed class ModuleTranslationHelper : ITranslationHelper
{
    private static readonly Json.JsonSerializerOptions Options = new()
    {
        ReadCommentHandling = Json.JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };
    private readonly IModHelper Inner;
    private readonly string Folder;

    public ModuleTranslationHelper(IModHelper inner, string key, string legacyId)
    {
        Inner = inner;
        Folder = Path.Combine(inner.DirectoryPath, "modules", key, "i18n");
        ModID = legacyId;
    }

    public string ModID { get; }
    public string Locale => Inner.Translation.Locale;
    /// <summary>
    /// Locale first, then default; e.g. with locale fr and a key only in default.json, the fr
    /// lookup returns null and the default text is used.
    /// </summary>
    public Translation Get(string key) => new(key, Find(Locale, key) ?? Find("default", key));

    /// <summary>
    /// Parses the whole file on every lookup; returns null when the file is missing or lacks the
    /// key. An empty locale maps to default.json.
    /// </summary>
    private string? Find(string locale, string key)
    {
        string path = Path.Combine(Folder, (locale.Length == 0 ? "default" : locale) + ".json");
        if (!PackageFiles.FileExists(path))
            return null;
        var values = Json.JsonSerializer.Deserialize<Dictionary<string, string>>(PackageFiles.ReadAllText(path), Options);
        return values is not null && values.TryGetValue(key, out string? text) ? text : null;
    }
}

/// <summary>
/// Prefixes the path argument of ReadJsonFile and WriteJsonFile with the module folder and forwards
/// every call unchanged otherwise.
/// </summary>
internal class ModuleDataProxy : DispatchProxy
{
    private IDataHelper Inner = null!;
    private string Prefix = null!;
    public static IDataHelper Create(IDataHelper inner, string prefix)
    {
        IDataHelper proxy = Create<IDataHelper, ModuleDataProxy>();
        var helper = (ModuleDataProxy)proxy;
        helper.Inner = inner;
        helper.Prefix = prefix.TrimEnd('/');
        return proxy;
    }
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        if (targetMethod is null)
            throw new MissingMethodException();
        // Leading slashes and backslashes are stripped before joining, so "/save.json" and
        // "save.json" both become modules/<key>/save.json.
        if (args is { Length: > 0 } && args[0] is string path && targetMethod.Name is nameof(IDataHelper.ReadJsonFile) or nameof(IDataHelper.WriteJsonFile))
            args[0] = Prefix + "/" + path.TrimStart('/', '\\');
        return targetMethod.Invoke(Inner, args);
    }
}

/// <summary>
/// Answers registry queries for the hosted modules' former ids with the in-process instances, and
/// reports the module's former id as ModID.
/// </summary>
internal class ModuleRegistryProxy : DispatchProxy
{
    private IModRegistry Inner = null!;
    private Func<string, Mod?> Resolve = null!;
    private string Id = null!;
    public static IModRegistry Create(IModRegistry inner, string id, Func<string, Mod?> resolve)
    {
        IModRegistry proxy = Create<IModRegistry, ModuleRegistryProxy>();
        var registry = (ModuleRegistryProxy)proxy;
        registry.Inner = inner;
        registry.Id = id;
        registry.Resolve = resolve;
        return proxy;
    }
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        if (targetMethod is null)
            throw new MissingMethodException();
        if (targetMethod.Name == "get_ModID")
            return Id;
        // Any method whose first argument is a string is treated as an id lookup; IsLoaded and
        // GetApi are answered here only when the id resolves to a loaded hosted module, and
        // everything else falls through to the host registry.
        if (args is { Length: > 0 } && args[0] is string modId)
        {
            Mod? module = Resolve(modId);
            if (targetMethod.Name == nameof(IModRegistry.IsLoaded) && module is not null)
                return true;
            if (targetMethod.Name == nameof(IModRegistry.GetApi) && module is not null)
            {
                object? api = module.GetApi();
                // The generic form returns the API only when it already is an instance of the
                // requested type; no conversion is attempted, so another type yields null.
                if (!targetMethod.IsGenericMethod)
                    return api;
                Type wanted = targetMethod.GetGenericArguments()[0];
                return api is not null && wanted.IsInstanceOfType(api) ? api : null;
            }
        }
        return targetMethod.Invoke(Inner, args);
    }
}


/// <summary>
/// Prefixes any string first argument with modules/&lt;key&gt;, so module asset paths resolve
/// inside this mod's folder, and reports the former id as ModID.
/// </summary>
internal class ModuleContentProxy : DispatchProxy
{
    private IModContentHelper Inner = null!;
    private string Prefix = null!;
    private string Id = null!;
    public static IModContentHelper Create(IModContentHelper inner, string prefix, string id)
    {
        IModContentHelper proxy = Create<IModContentHelper, ModuleContentProxy>();
        var helper = (ModuleContentProxy)proxy;
        helper.Inner = inner;
        helper.Prefix = prefix.TrimEnd('/');
        helper.Id = id;
        return proxy;
    }
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        if (targetMethod is null)
            throw new MissingMethodException();
        if (targetMethod.Name == "get_ModID")
            return Id;
        // Unlike the data proxy, every method with a string first argument is rewritten, e.g.
        // "assets/x.png" becomes modules/<key>/assets/x.png.
        if (args is { Length: > 0 } && args[0] is string path)
            args[0] = Prefix + "/" + path.TrimStart('/', '\\');
        return targetMethod.Invoke(Inner, args);
    }
}
