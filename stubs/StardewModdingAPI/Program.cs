// Stand-in for the modding host's start: loads each mod folder as the host does, starts a disposable
// save and plays the validation harness. Usage: <Mods folder> <Content folder> [locale]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using StardewValley;

namespace StardewModdingAPI;

public static class Program
{
    private static readonly string[] Steps = { "Preflight", "Setup", "Update", "Verify", "Cleanup" };

    public static int Main(string[] args)
    {
        Game1.content = new LocalizedContentManager(args[1]);
        List<Mod> mods = LoadMods(args[0], args.Length > 2 ? args[2] : "");
        StartSave();
        bool passed = true;
        foreach (Mod mod in mods)
            passed &= RunSuites(mod);
        return passed ? 0 : 1;
    }

    /// <summary>Loads every mod folder whose manifest names an EntryDll that is there, then calls each Entry.</summary>
    public static List<Mod> LoadMods(string modsFolder, string locale)
    {
        var registry = new Dictionary<string, ModInfo>(StringComparer.OrdinalIgnoreCase);
        var mods = new List<Mod>();
        foreach (string folder in Directory.GetDirectories(Path.GetFullPath(modsFolder)).OrderBy(folder => folder))
        {
            string manifestFile = Path.Combine(folder, "manifest.json");
            if (!File.Exists(manifestFile))
                continue;
            var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifestFile), ModHelper.JsonOptions)!;
            if (manifest.EntryDll is null || !File.Exists(Path.Combine(folder, manifest.EntryDll)))
                continue;
            Type type = Assembly.LoadFrom(Path.Combine(folder, manifest.EntryDll)).GetTypes()
                .Single(type => !type.IsAbstract && typeof(Mod).IsAssignableFrom(type));
            var mod = (Mod)Activator.CreateInstance(type)!;
            mod.Helper = new ModHelper(folder, manifest.UniqueID, locale, registry);
            mod.Monitor = new ConsoleMonitor(manifest.Name);
            mod.ModManifest = manifest;
            registry[manifest.UniqueID] = new ModInfo(manifest, mod);
            mods.Add(mod);
        }
        foreach (Mod mod in mods)
            mod.Entry(mod.Helper);
        return mods;
    }

    public static void StartSave()
    {
        Game1.player = new Farmer();
        Context.IsWorldReady = true;
        Context.IsMainPlayer = true;
    }

    /// <summary>Runs each suite of a mod whose API offers GetTestSuiteIds; false when a Verify is not PASSED.</summary>
    private static bool RunSuites(Mod mod)
    {
        object? api = mod.GetApi();
        if (api?.GetType().GetMethod("GetTestSuiteIds") is not MethodInfo suites)
            return true;
        bool passed = true;
        foreach (string suite in (IEnumerable<string>)suites.Invoke(api, null)!)
        {
            foreach (string step in Steps)
            {
                var result = api.GetType().GetMethod(step)!.Invoke(api, new object[] { suite }) as IDictionary<string, string>;
                Console.WriteLine($"[{mod.ModManifest.Name}] {suite} {step}: {(result is null ? "done" : string.Join(" ", result.Select(pair => $"{pair.Key}={pair.Value}")))}");
                if (step == "Verify")
                    passed &= result?["State"] == "PASSED";
            }
        }
        return passed;
    }
}
