using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using StardewModdingAPI;
using StardewValley;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FjordMail.Tests;

/// <summary>Plays the host through the stand-in's loader on a temporary copy of the built mod folder.</summary>
public class ModEntryTests
{
    private const string Suite = "progression.mail";
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    private static readonly string Built = Path.Combine(Root, "Mods", "FjordMail");

    /// <summary>Copies the built mod folder as a fresh install, without the state that a run leaves in it.</summary>
    private static string CopyMod()
    {
        string target = Path.Combine(Path.GetTempPath(), "fjordmail-tests", Guid.NewGuid().ToString("N"), "FjordMail");
        foreach (string file in Directory.GetFiles(Built, "*", SearchOption.AllDirectories)
            .Where(file => Path.GetFileName(file) is not ("config.json" or ".legacy-config-migrated")))
        {
            string copy = Path.Combine(target, Path.GetRelativePath(Built, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        return target;
    }

    private static ModEntry Load(string mod, string locale = "") =>
        Program.LoadMods(Path.GetDirectoryName(mod)!, locale).OfType<ModEntry>().Single();

    private static IModHelper ModuleHelper(ModEntry entry, string key) =>
        ((IDictionary<string, Mod>)typeof(ModEntry).GetField("Loaded", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(entry)!)[key].Helper;

    private static ValidationApi Api(ModEntry entry) => (ValidationApi)entry.GetApi();

    [Fact]
    public void Entry_LoadsBothModules()
    {
        var preflight = Api(Load(CopyMod())).Preflight(Suite);

        Assert.Equal("READY", preflight["State"]);
        Assert.Equal("MailFrameworkMod,MailServicesMod", preflight["Loaded"]);
    }

    [Fact]
    public void Entry_KeepsLoadingPastAMissingModule()
    {
        string mod = CopyMod();
        File.Delete(Path.Combine(mod, "modules", "MailServicesMod", "MailServicesMod.dll"));

        var preflight = Api(Load(mod)).Preflight(Suite);

        Assert.Equal("FAILED", preflight["State"]);
        Assert.StartsWith("MailServicesMod: ", preflight["Failures"]);
        Assert.Equal("MailFrameworkMod", preflight["Loaded"]);
    }

    [Fact]
    public void Verify_PassesAfterSetupOnASave()
    {
        var api = Api(Load(CopyMod()));
        Game1.content = new LocalizedContentManager(Path.Combine(Root, "stubs", "Content"));
        Program.StartSave();

        Assert.Equal("READY", api.Setup(Suite)["State"]);
        var verify = api.Verify(Suite);

        Assert.Equal("PASSED", verify["State"]);
        foreach (string check in new[] { "MailDataLoaded", "MailReceivedRecorded", "MailboxQueued", "MailForTomorrowQueued", "ModuleApisAvailable" })
            Assert.Equal("True", verify[check]);
    }

    [Fact]
    public void Setup_FailsWithoutAWorldOrTheLetter()
    {
        var api = Api(Load(CopyMod()));
        string content = Path.Combine(Path.GetTempPath(), "fjordmail-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(content, "Data"));
        File.WriteAllText(Path.Combine(content, "Data", "mail.json"), "{\"WelcomeMail\": \"Hello\"}");
        Game1.content = new LocalizedContentManager(content);

        Context.IsWorldReady = false;
        Assert.Equal("FAILED", api.Setup(Suite)["State"]);

        Program.StartSave();
        var setup = api.Setup(Suite);
        Assert.Equal("FAILED", setup["State"]);
        Assert.Contains("FarmMoverMail", setup["Message"]);
    }

    [Fact]
    public void ModuleHelper_ViewsStayInTheModuleFolder()
    {
        string mod = CopyMod();
        IModHelper helper = ModuleHelper(Load(mod), "MailFrameworkMod");

        helper.Data.WriteJsonFile("data/letters.json", new Dictionary<string, int> { ["sent"] = 2 });
        Assert.Equal(2, helper.Data.ReadJsonFile<Dictionary<string, int>>("data/letters.json")!["sent"]);
        Assert.True(File.Exists(Path.Combine(mod, "modules", "MailFrameworkMod", "data", "letters.json")));
        Assert.Equal(2, helper.ModContent.Load<Dictionary<string, int>>("data/letters.json")["sent"]);

        Assert.Equal("DIGUS.MailFrameworkMod", helper.ModRegistry.ModID);
        Assert.Equal("MailFrameworkModApi", helper.ModRegistry.GetApi("DIGUS.MailFrameworkMod")!.GetType().Name);
        Assert.Null(helper.ModRegistry.GetApi<IDisposable>("DIGUS.MailFrameworkMod"));
    }

    [Fact]
    public void ModuleTranslation_FallsBackToDefaultThenMissing()
    {
        string mod = CopyMod();
        string i18n = Path.Combine(mod, "modules", "MailServicesMod", "i18n");
        File.WriteAllText(Path.Combine(i18n, "de.json"), "{\"greeting\": \"Hallo\"}");
        File.WriteAllText(Path.Combine(i18n, "default.json"), "{\"greeting\": \"Hello\", \"farewell\": \"Bye\"}");

        ITranslationHelper translation = ModuleHelper(Load(mod, "de"), "MailServicesMod").Translation;

        Assert.Equal("Hallo", translation.Get("greeting").ToString());
        Assert.Equal("Bye", translation.Get("farewell").ToString());
        Assert.Equal(new Translation("unknown", null).ToString(), translation.Get("unknown").ToString());
    }

    [Fact]
    public void ModuleConfig_WriteThenReadRoundTrips()
    {
        string mod = CopyMod();
        IModHelper helper = ModuleHelper(Load(mod), "MailFrameworkMod");

        helper.WriteConfig(new Settings { Letters = 7 });

        Assert.Equal(7, helper.ReadConfig<Settings>().Letters);
        Assert.Contains("\"Letters\": 7", File.ReadAllText(Path.Combine(mod, "modules", "MailFrameworkMod", "config.json")));
    }

    [Fact]
    public void LegacyConfig_IsMovedOverOnce()
    {
        string mod = CopyMod();
        string old = Path.Combine(Path.GetDirectoryName(mod)!, "OldMailFramework");
        Directory.CreateDirectory(old);
        File.WriteAllText(Path.Combine(old, "manifest.json"), "{\"UniqueID\": \"digus.mailframeworkmod\"}");
        File.WriteAllText(Path.Combine(old, "config.json"), "{\"MaxLettersPerDay\": 9}");
        string module = Path.Combine(mod, "modules", "MailFrameworkMod");

        Load(mod);
        Assert.True(File.Exists(Path.Combine(module, ".legacy-config-migrated")));
        Assert.Equal(9, LettersPerDay(module));

        File.WriteAllText(Path.Combine(old, "config.json"), "{\"MaxLettersPerDay\": 5}");
        Load(mod);
        Assert.Equal(9, LettersPerDay(module));
    }

    private static int LettersPerDay(string module) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(module, "config.json"))).RootElement.GetProperty("MaxLettersPerDay").GetInt32();

    public sealed class Settings
    {
        public int Letters { get; set; }
    }
}
