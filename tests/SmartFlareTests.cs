/*
 * Checks the mod through the stubs. One static mod instance goes through EarlyInit and Initialize
 * once. Each test builds its own entities in a fresh EntityContext, opens a MachineInspector to
 * reach the mod's panel, and reads results through the static helpers of FlareSettingsManager and
 * FluidStorageFinder. Patches and per-flare settings outlive a test, so each test works on new
 * entities, whose ids come from a counter shared by the process.
 */
using HarmonyLib;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static SmartFlareMod.FlareSettingsManager;
using static SmartFlareMod.FluidStorageFinder;

// Patches and settings are process-wide: the mod is loaded once, the tests run one by one.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartFlareMod.Tests;

public class SmartFlareTests {
    private static readonly SmartFlareMod s_mod = new SmartFlareMod(new ModManifest());
    private static readonly FluidProductProto s_water = new FluidProductProto("Water", "Wasser");
    private readonly EntityContext m_world = new EntityContext();

    /// <summary>
    /// Runs once for the whole class, so the patches are applied a single time; the first test
    /// counts them.
    /// </summary>
    static SmartFlareTests() {
        s_mod.EarlyInit(new DependencyResolver());
        s_mod.Initialize(new DependencyResolver(), false);
    }

    /// <summary>
    /// The id doubles as the name; in these tests only FlareLiquid gets the panel, and a Pump shows
    /// nothing.
    /// </summary>
    private Machine Machine(string id, int x = 0) => new Machine(m_world, new Tile2i(x, 0), new MachineProto(id, id));

    /// <summary>
    /// Capacity 1000 makes every 10 units one percent, and each tank's default title is Lager.
    /// </summary>
    private Storage Tank(int x, ProductProto? product, StorageTierData? tier = null) =>
        new Storage(m_world, new Tile2i(x, 0), new StorageProto("Tank", "Lager", 1000, tier)) { StoredProduct = product };

    private static void Pipe(StaticEntity a, StaticEntity b, ProductType type = ProductType.Fluid) =>
        a.AddPort(type).ConnectTo(b.AddPort(type));

    private static (int, int) Levels(Machine flare) =>
        (GetSettings(flare).MinThresholdPercent, GetSettings(flare).MaxThresholdPercent);

    /// <summary>
    /// SetEntity is patched, so whatever the root holds after the call was put there by the mod.
    /// </summary>
    private static IEnumerable<VisualElement> Inspect(Machine machine) {
        var inspector = new MachineInspector();
        inspector.SetEntity(machine);
        return All(inspector.RootElement);
    }

    private static IEnumerable<VisualElement> All(VisualElement element) =>
        element.Children().SelectMany(child => All(child).Prepend(child));

    [Fact]
    public void EarlyInitPatchesTheInspectorAndTheTickOnceEach() {
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(MachineInspector), "SetEntity")).Postfixes);
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Machine), "SimUpdate")).Postfixes);
    }

    [Fact]
    public void PanelListsLiquidTanksInReachAndAClickChoosesOne() {
        // With the flare at x 0, the piped tank is 10 tiles off and the one at −100 is 100 off, so
        // both are listed; the one at 101 is out of reach and the iron store holds no fluid.
        var flare = Machine("FlareLiquid");
        var piped = Tank(10, s_water, new StorageTierData(2));
        Tank(-100, s_water);
        Tank(101, s_water);
        Tank(5, new ProductProto("Iron", "Eisen"));
        Pipe(flare, piped);

        Assert.Empty(Inspect(Machine("Pump")));
        var buttons = Inspect(flare).OfType<Button>().ToList();
        Assert.Equal(new[] { "Lager: Mittlerer Tank, Wasser", "Lager: Kleiner Tank, Wasser" }, buttons.Select(b => b.text));
        // Clicking the first entry selects the piped tank; a flare at x 500, 399 tiles from the
        // nearest tank, finds none.
        buttons[0].Click();
        Assert.Same(piped, GetSelectedStorage(flare));
        Assert.Contains(Inspect(flare).OfType<Label>(), l => l.text == "Gewählt: Lager (mit der Fackel verbunden)");
        Assert.Contains(Inspect(Machine("FlareLiquid", 500)).OfType<Label>(), l => l.text == "Kein Flüssigkeitstank in Reichweite.");
    }

    [Fact]
    public void SliderClampsItsValuesAndStoresThem() {
        var flare = Machine("FlareLiquid");
        var slider = Inspect(flare).OfType<MinMaxSlider>().Single();
        // −5 and 120 clamp to 0 and 100; 60.4 and 59.6 both round to 60, so the upper level is
        // pushed to 61 and the slider is set back to match.
        slider.value = new Vector2(-5f, 120f);
        Assert.Equal((0, 100), Levels(flare));
        slider.value = new Vector2(60.4f, 59.6f);
        Assert.Equal(new Vector2(60f, 61f), slider.value);
        Assert.Equal((60, 61), Levels(flare));
    }

    [Fact]
    public void SizesFollowTheTierAndNamesFallBack() {
        // No tier gives Kleiner, tier 3 gives Großer, no product gives a placeholder name, and a
        // blank custom title falls back to the default.
        var tank = Tank(0, null);
        Assert.Equal("Kleiner", SizeName(tank));
        Assert.Equal("Großer", SizeName(Tank(0, s_water, new StorageTierData(3))));
        Assert.Equal("Unbekannte Flüssigkeit", DisplayName(tank));
        tank.CustomTitle = " ";
        Assert.Equal("Lager", StorageTitle(tank));
        tank.CustomTitle = "Abwasser";
        Assert.Equal("Abwasser", StorageTitle(tank));
    }

    [Fact]
    public void PipesRunThroughOtherEntitiesButNotThroughAPortOfAnotherProductKind() {
        var flare = Machine("FlareLiquid");
        var pump = Machine("Pump");
        var tank = Tank(0, s_water);
        // The search passes through the pump from one fluid port to the other; the mixer's link to
        // cutOff is a loose port, so the search stops there.
        Pipe(flare, pump);
        Pipe(pump, tank);
        Assert.True(AreOnSameFluidNetwork(flare, tank));

        var mixer = Machine("Mixer");
        var cutOff = Tank(0, s_water);
        Pipe(flare, mixer);
        Pipe(mixer, cutOff, ProductType.Loose);
        Assert.False(AreOnSameFluidNetwork(flare, cutOff));
    }

    [Fact]
    public void FlareRunsAtTheUpperLevelAndStopsAtTheLower() {
        var flare = Machine("FlareLiquid");
        var tank = Tank(5, s_water);
        Pipe(flare, tank);
        SelectStorage(flare, tank);
        SetThresholds(flare, 30, 90);
        flare.IsPaused = true;

        var paused = new List<bool>();
        // From paused at 50 %, reaching 90 % starts the flare, 50 % keeps it running, 30 % pauses
        // it, and it stays paused until 90 % again.
        foreach (int quantity in new[] { 500, 900, 500, 300, 500, 900 }) {
            tank.CurrentQuantity = quantity;
            flare.SimUpdate();
            paused.Add(flare.IsPaused);
        }
        Assert.Equal(new[] { true, false, false, true, true, false }, paused);
    }

    [Fact]
    public void TankOffThePipesLeavesTheFlareAloneUntilTheRecheck() {
        var flare = Machine("FlareLiquid");
        var tank = Tank(5, s_water);
        SelectStorage(flare, tank);
        // The first tick finds the tank off the flare's pipes and leaves the flare running,
        // although the tank is empty.
        flare.SimUpdate();
        Assert.False(flare.IsPaused);

        Pipe(flare, tank);
        // The new pipe goes unseen for these 60 ticks; the next tick rechecks, finds the tank and
        // pauses the flare at 0 %.
        for (int tick = 0; tick < 60; tick++) flare.SimUpdate();
        Assert.False(flare.IsPaused);
        flare.SimUpdate();
        Assert.True(flare.IsPaused);
    }

    [Fact]
    public void SettingsComeBackThroughMigrateJsonConfig() {
        var flare = Machine("FlareLiquid");
        var other = Machine("FlareLiquid");
        var clamped = Machine("FlareLiquid");
        var tank = Tank(5, s_water);
        var removed = Tank(6, s_water);
        SelectStorage(flare, tank);
        SetThresholds(flare, 20, 70);
        SelectStorage(other, removed);

        var saved = s_mod.JsonConfig.Values;
        // Appends hand-written entries: the first two must not stop the rest from loading, and the
        // last one's out-of-range levels must come back as 0–100.
        saved["smart_flare_state"] += ";x|1|2|3;1|5;" + clamped.Id.Value + "|-7|250|-1";
        // Removing the tank before the reload leaves other's saved selection nothing to resolve
        // to.
        m_world.EntitiesManager.Remove(removed);
        var loaded = new SmartFlareMod(new ModManifest());
        loaded.MigrateJsonConfig(default, saved);
        loaded.Initialize(new DependencyResolver(), true);

        Assert.Equal((20, 70), Levels(flare));
        Assert.Same(tank, GetSelectedStorage(flare));
        Assert.Null(GetSelectedStorage(other));
        Assert.Equal((0, 100), Levels(clamped));
    }
}
