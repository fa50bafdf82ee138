// Does the game's part for the mod, on the stand-in game of stubs/.
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Unity.UiToolkit.Component;
using SmartFlareMod;
using UnityEngine;
using UnityEngine.UIElements;

// Builds a flare with a water tank piped to it and an unpiped ore silo, then runs the mod's load
// steps in order and drives the flare's inspector panel. It then moves the tank level up and down
// over eleven ticks and prints whether the flare runs. Last, it feeds the saved config into a
// second mod instance and prints the settings that instance restores.
var world = new EntityContext();
var flare = new Machine(world, new Tile2i(0, 0), new MachineProto("FlareLiquid", "Fackel"));
var tank = new Storage(world, new Tile2i(8, 3), new StorageProto("Tank", "Wassertank", 1000, new StorageTierData(2))) {
    StoredProduct = new FluidProductProto("Water", "Wasser")
};
new Storage(world, new Tile2i(4, 0), new StorageProto("Silo", "Erzsilo", 1000, null)) {
    StoredProduct = new ProductProto("IronOre", "Eisenerz")
};
flare.AddPort(ProductType.Fluid).ConnectTo(tank.AddPort(ProductType.Fluid));

var mod = new SmartFlareMod.SmartFlareMod(new ModManifest());
mod.RegisterPrototypes(new ProtoRegistrator());
mod.RegisterDependencies(new DependencyResolverBuilder(), new ProtosDb(), false);
mod.EarlyInit(new DependencyResolver());
mod.Initialize(new DependencyResolver(), false);

var inspector = new MachineInspector();
inspector.SetEntity(flare);
Show("Inspektor der Fackel:");
All(inspector.RootElement).OfType<Button>().First().Click();
All(inspector.RootElement).OfType<MinMaxSlider>().Single().value = new Vector2(20f, 80f);
Show("Nach Klick auf den Tank und Regler auf 20–80 %:");

for (int tick = 0; tick <= 10; tick++) {
    // Quantity climbs 0, 200 … 1000 at tick 5 and falls back to 0. With levels 20–80 and the rule
    // the tests check, the flare pauses at tick 0, runs from tick 4 (800, 80 %) and pauses again
    // at tick 9 (200, 20 %).
    tank.CurrentQuantity = 1000 - Math.Abs(5 - tick) * 200;
    flare.SimUpdate();
    Console.WriteLine($"Tank {tank.CurrentQuantity}/{tank.Capacity}, Fackel {(flare.IsPaused ? "aus" : "an")}");
}

var loaded = new SmartFlareMod.SmartFlareMod(new ModManifest());
loaded.MigrateJsonConfig(default, mod.JsonConfig.Values);
loaded.Initialize(new DependencyResolver(), true);
var settings = FlareSettingsManager.GetSettings(flare);
Console.WriteLine($"Geladen: {settings.MinThresholdPercent}–{settings.MaxThresholdPercent} %, Tank " +
                  FluidStorageFinder.StorageTitle(FlareSettingsManager.GetSelectedStorage(flare)!));

void Show(string title) {
    Console.WriteLine(title);
    foreach (var element in All(inspector.RootElement))
        if (element is TextElement text) Console.WriteLine("  " + text.text);
        else if (element is MinMaxSlider slider) Console.WriteLine($"  Regler: {slider.value.x}–{slider.value.y} %");
}

// Yields the descendants depth-first, each child ahead of its own subtree, so Show prints the
// panel top-down.
static IEnumerable<VisualElement> All(VisualElement element) =>
    element.Children().SelectMany(child => All(child).Prepend(child));
