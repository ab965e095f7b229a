using Calrivan.Client.Game;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Settings.KeyInput;
using Calrivan.Client.Settings.Store;
using Godot;

namespace Client.Tests.Shell;

public sealed class SettingsTests
{
    private sealed class NoEngine : ISettingsEngine
    {
        public void ApplyRunInBackground(bool run) { }
        public void ApplyAudio(AudioSettings audio) { }
        public void ApplyFrameCap(int verticalSyncCount) { }
        public void ApplyVerticalSync(bool enabled, int verticalSyncCount) { }
    }

    private static readonly string Folder = Directory.CreateTempSubdirectory().FullName;

    private static SettingsStore Open(string name) =>
        new(Path.Combine(Folder, name), new SettingsEnvironment("en", "en", ["en", "sv"], () => 0), new LocaleDetector(), new NoEngine());

    [Fact]
    public void Settings_load_change_and_save_back()
    {
        var store = Open("settings.json");
        var changes = new List<SettingsChange>();
        store.Changed += changes.Add;

        store.Update(s => s with { Interface = s.Interface with { InterfaceScale = 9f, PauseOnUrgent = true } });
        store.Save();
        var again = Open("settings.json");

        Assert.False(store.Report.FileFound);
        Assert.Equal([SettingsChange.InterfaceScale, SettingsChange.PauseOnUrgent], changes);
        Assert.True(again.Report.FileFound);
        Assert.Equal((SettingsStore.MaxInterfaceScale, true), (again.Current.Interface.InterfaceScale, again.Current.Interface.PauseOnUrgent));
    }

    [Fact]
    public void A_damaged_settings_file_falls_back_to_the_defaults()
    {
        File.WriteAllText(Path.Combine(Folder, "damaged.json"), "{ \"interface\": ");

        var store = Open("damaged.json");

        Assert.True(store.Report.FileFound);
        Assert.Contains(store.Report.Warnings, w => w.StartsWith("settings: unreadable line skipped", StringComparison.Ordinal));
        Assert.Equal(Open("none.json").Current.Interface, store.Current.Interface);
    }

    private static (KeyMappingRegistry, RebindSession) Keys(SettingsStore store)
    {
        var registry = new KeyMappingRegistry(store, new InputState(() => 0));
        GameKeys.Catalog.RegisterInto(registry, "Linux");
        return (registry, new RebindSession(registry));
    }

    [Fact]
    public void A_key_rebinding_is_kept_and_a_clash_refused()
    {
        var store = Open("keys.json");
        var (registry, session) = Keys(store);

        session.StartListening("combatRune1");
        Assert.True(session.OfferBinding(InputBinding.Of(Key.Z)));
        session.StartListening("combatRune1");
        Assert.False(session.OfferBinding(InputBinding.Of(Key.G)));
        Assert.Equal(new PendingSwap("combatRune1", InputBinding.Of(Key.G), "combatRune2"), session.Pending);
        session.KeepOld();
        session.StartListening("combatRune2");
        Assert.False(session.OfferBinding(InputBinding.Of(Key.Up)));
        Assert.Equal(RebindSession.ReservedNotice, session.Notice);
        store.Save();

        var (reloaded, _) = Keys(Open("keys.json"));
        Assert.Equal(InputBinding.Of(Key.Z), reloaded.Binding("combatRune1"));
        Assert.Equal(InputBinding.Of(Key.G), reloaded.Binding("combatRune2"));
    }
}
