/*
 * Adds a fill-level-driven on/off control to machines whose prototype id contains "Flare", plus an
 * inspector panel to configure it. The panel lists nearby fluid storages and a two-handle slider;
 * choices go through FlareSettingsManager, which keeps one settings object per machine id and
 * writes every flare's settings as one delimited string into the mod's JSON config. On each
 * simulation update the control patch resolves the chosen storage, rechecks pipe connectivity only
 * periodically, and pauses or resumes the flare by comparing the tank's fill percentage against
 * the two thresholds. Saving does nothing until ConfigureSaveGamePersistence has supplied a
 * config.
 */
using HarmonyLib;
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Unity.UiToolkit.Component;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace SmartFlareMod {

/// <summary>
/// Per-flare state. Only the two thresholds and SelectedStorageId are serialized; the other
/// properties are runtime caches rebuilt after loading.
/// </summary>
public sealed class FlareSettings {
    public int MinThresholdPercent { get; set; } = 30;
    public int MaxThresholdPercent { get; set; } = 90;
    /// <summary>
    /// -1 means no storage chosen; GetSelectedStorage also resets it to -1 when the id no longer
    /// matches any storage.
    /// </summary>
    public int SelectedStorageId { get; set; } = -1;
    /// <summary>
    /// Cached entity reference, trusted only while its id equals SelectedStorageId; it is null
    /// after loading until the first lookup.
    /// </summary>
    public Storage? SelectedStorage { get; set; }
    public bool IsPipeNetworkValid { get; set; }
    public int PipeNetworkRecheckCountdown { get; set; }
}

/// <summary>
/// Static store shared by all flares, keyed by machine Id.Value, so settings outlive any inspector
/// panel.
/// </summary>
public static class FlareSettingsManager {
    private const string SaveKey = "smart_flare_state";
    private static ModJsonConfig? s_jsonConfig;
    private static readonly Dictionary<int, FlareSettings> s_settings = new Dictionary<int, FlareSettings>();

    /// <summary>
    /// Creates and registers default settings (30/90, no storage) on first access, so callers never
    /// get null; this alone does not trigger a save.
    /// </summary>
    public static FlareSettings GetSettings(Machine machine) {
        int id = machine.Id.Value;
        if (!s_settings.TryGetValue(id, out var settings)) {
            settings = new FlareSettings();
            s_settings.Add(id, settings);
        }
        return settings;
    }

    /// <summary>
    /// Clearing IsPipeNetworkValid and zeroing the countdown makes the next simulation update
    /// recheck connectivity at once, and keeps the flare uncontrolled until that check passes.
    /// </summary>
    public static void SelectStorage(Machine flare, Storage storage) {
        var s = GetSettings(flare);
        s.SelectedStorageId = storage.Id.Value;
        s.SelectedStorage = storage;
        s.IsPipeNetworkValid = false;
        s.PipeNetworkRecheckCountdown = 0;
        SaveToGame();
    }

    /// <summary>
    /// Clamps so min is within 0..99 and max is at least min+1 and at most 100. Example: (95, 50)
    /// gives min 95, max max(96, 50) = 96; (-5, 120) gives 0 and 100.
    /// </summary>
    public static void SetThresholds(Machine flare, int minimum, int maximum) {
        var s = GetSettings(flare);
        s.MinThresholdPercent = Math.Max(0, Math.Min(99, minimum));
        s.MaxThresholdPercent = Math.Max(s.MinThresholdPercent + 1, Math.Min(100, maximum));
        SaveToGame();
    }

    /// <summary>
    /// Resolves the stored id to a live Storage, scanning all storages only when the cache is
    /// missing or stale.
    /// </summary>
    public static Storage? GetSelectedStorage(Machine flare) {
        var s = GetSettings(flare);
        if (s.SelectedStorage != null && s.SelectedStorage.Id.Value == s.SelectedStorageId)
            return s.SelectedStorage;
        if (s.SelectedStorageId < 0) return null;

        foreach (var storage in flare.Context.EntitiesManager.GetAllEntitiesOfType<Storage>()) {
            if (storage.Id.Value != s.SelectedStorageId) continue;
            s.SelectedStorage = storage;
            return storage;
        }

        // Reaching here means the id matched nothing, for example when the tank was removed; the
        // selection is dropped and persisted so later calls return early at the < 0 check.
        s.SelectedStorageId = -1;
        s.SelectedStorage = null;
        SaveToGame();
        return null;
    }

    /// <summary>
    /// Besides storing the config, this immediately writes whatever s_settings holds at that
    /// moment, including anything loaded earlier.
    /// </summary>
    public static void ConfigureSaveGamePersistence(ModJsonConfig jsonConfig) {
        s_jsonConfig = jsonConfig;
        SaveToGame();
    }

    /// <summary>
    /// Replaces all settings with the saved string. A missing key or a non-string value leaves no
    /// settings at all, so every flare falls back to defaults.
    /// </summary>
    public static void LoadFromSaveGame(Dict<string, object> savedValues) {
        s_settings.Clear();
        if (!savedValues.TryGetValue(SaveKey, out var value) || !(value is string encoded)) return;

        var entries = encoded.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var entry in entries) {
            var fields = entry.Split('|');
            // Each entry is machineId|min|max|storageId; any entry with a different field count or
            // a non-integer field is skipped silently.
            if (fields.Length != 4 ||
                !int.TryParse(fields[0], out int machineId) ||
                !int.TryParse(fields[1], out int minimum) ||
                !int.TryParse(fields[2], out int maximum) ||
                !int.TryParse(fields[3], out int storageId)) {
                continue;
            }

            // Applies the same clamping as SetThresholds, so edited or corrupted values still
            // satisfy 0 <= min < max <= 100.
            minimum = Math.Max(0, Math.Min(99, minimum));
            maximum = Math.Max(minimum + 1, Math.Min(100, maximum));
            // The indexer lets a later entry for the same machine id overwrite an earlier one.
            s_settings[machineId] = new FlareSettings {
                MinThresholdPercent = minimum,
                MaxThresholdPercent = maximum,
                SelectedStorageId = storageId
            };
        }
    }

    /// <summary>
    /// A rejected value and a thrown exception both end as a log warning; the in-memory settings
    /// are never rolled back.
    /// </summary>
    private static void SaveToGame() {
        if (s_jsonConfig == null) return;
        try {
            if (!s_jsonConfig.TrySetValue(SaveKey, SerializeSettings(), out string? error))
                Log.Warning("[SmartFlare] Spielstanddaten konnten nicht gespeichert werden: " + error);
        } catch (Exception exception) {
            Log.Warning("[SmartFlare] Spielstanddaten konnten nicht gespeichert werden: " + exception.Message);
        }
    }

    /// <summary>
    /// Example: flares 7 and 9 produce "7|30|90|12;9|20|80|-1". Entry order follows dictionary
    /// enumeration.
    /// </summary>
    private static string SerializeSettings() {
        var entries = new List<string>(s_settings.Count);
        foreach (var pair in s_settings) {
            var settings = pair.Value;
            entries.Add(pair.Key + "|" +
                        settings.MinThresholdPercent + "|" +
                        settings.MaxThresholdPercent + "|" +
                        settings.SelectedStorageId);
        }
        return string.Join(";", entries);
    }
}

/// <summary>
/// Discovery, connectivity and labelling helpers used by both the panel and the simulation patch.
/// </summary>
public static class FluidStorageFinder {
    public const int SearchRadius = 100;

    public static IEnumerable<Storage> FindNearbyLiquidStorages(Machine flare) {
        foreach (var storage in flare.Context.EntitiesManager.GetAllEntitiesOfType<Storage>()) {
            // Manhattan distance in tiles between centres; a storage 60 tiles along one axis and
            // 50 along the other is 110 away and skipped.
            if (flare.CenterTile.ManhattanDistanceTo(storage.CenterTile) > SearchRadius) continue;
            if (!IsLiquidStorage(storage)) continue;
            yield return storage;
        }
    }

    /// <summary>
    /// A storage with no product assigned yet counts as non-liquid, so an empty, unassigned tank
    /// never appears in the list.
    /// </summary>
    public static bool IsLiquidStorage(Storage storage) =>
        storage.StoredProduct.HasValue && storage.StoredProduct.Value is FluidProductProto;

    /// <summary>
    /// Breadth-first search over ports, starting from every flare port. From each port it moves to
    /// the owner's other ports and across the pipe connection, but only when the allowed product
    /// type matches. It succeeds as soon as any reached port belongs to the storage.
    /// </summary>
    public static bool AreOnSameFluidNetwork(Machine flare, Storage storage) {
        var flareEntity = flare as IEntityWithPorts;
        if (flareEntity == null) return false;

        var queue = new Queue<IoPort>();
        var visited = new HashSet<IoPort>();
        foreach (var port in flareEntity.Ports) queue.Enqueue(port);

        while (queue.Count > 0) {
            var port = queue.Dequeue();
            // The visited set stops the search from looping forever on cyclic pipe networks and on
            // a port re-enqueued by its own owner.
            if (!visited.Add(port)) continue;
            if (port.OwnerEntity == storage) return true;

            // Hopping between ports of the same entity lets the search pass through pipes and
            // other intermediate entities that carry the fluid onward.
            foreach (var internalNeighbor in port.OwnerEntity.Ports)
                if (HaveSameProductKind(port, internalNeighbor)) queue.Enqueue(internalNeighbor);

            if (port.ConnectedPort.HasValue) {
                var connectedPort = port.ConnectedPort.Value;
                if (HaveSameProductKind(port, connectedPort)) queue.Enqueue(connectedPort);
            }
        }

        return false;
    }

    public static string DisplayName(Storage storage) =>
        storage.StoredProduct.HasValue
            ? storage.StoredProduct.Value.Strings.Name.ToString()
            : "Unbekannte Flüssigkeit";

    public static string SizeName(Storage storage) {
        // A missing tier counts as tier 1, so it maps to the smallest size word.
        int tier = storage.Prototype.TierData?.TierNumberForUi ?? 1;
        if (tier <= 1) return "Kleiner";
        if (tier == 2) return "Mittlerer";
        return "Großer";
    }

    public static string StorageTitle(Storage storage) =>
        storage.CustomTitle.HasValue && !string.IsNullOrWhiteSpace(storage.CustomTitle.Value)
            ? storage.CustomTitle.Value
            : storage.DefaultTitle.ToString();

    /// <summary>
    /// Ports are compared by the product type their shape allows, not by the product currently
    /// flowing.
    /// </summary>
    private static bool HaveSameProductKind(IoPort first, IoPort second) {
        return first.ShapePrototype.AllowedProductType.Equals(second.ShapePrototype.AllowedProductType);
    }
}

/// <summary>
/// Wraps Unity's MinMaxSlider on a 0..100 scale and reports whole-number pairs with min &lt; max
/// through ValuesChanged.
/// </summary>
public sealed class DualThresholdSlider : UiComponent {
    private readonly MinMaxSlider m_slider;

    public event Action<int, int>? ValuesChanged;

    public DualThresholdSlider(int minimum, int maximum)
        : base(new MinMaxSlider(minimum, maximum, 0f, 100f)) {
        m_slider = (MinMaxSlider)RootElement;
        ApplyCoILikeStyle();
        m_slider.RegisterCallback<ChangeEvent<Vector2>>(OnChanged);
    }

    /// <summary>
    /// Sets the handles without raising ChangeEvent, so programmatic updates never feed back into
    /// SetThresholds.
    /// </summary>
    public DualThresholdSlider Values(int minimum, int maximum) {
        int clampedMinimum = Clamp(minimum, 0, 99);
        int clampedMaximum = Clamp(maximum, clampedMinimum + 1, 100);
        m_slider.SetValueWithoutNotify(new Vector2(clampedMinimum, clampedMaximum));
        return this;
    }

    /// <summary>
    /// Rounds both handles to integers and enforces the same ranges as FlareSettingsManager.
    /// Example: a drag to (99.6, 99.8) rounds to 100/100 and clamps to 99 and 100.
    /// </summary>
    private void OnChanged(ChangeEvent<Vector2> change) {
        int minimum = Clamp((int)Math.Round(change.newValue.x, MidpointRounding.AwayFromZero), 0, 99);
        int maximum = Clamp((int)Math.Round(change.newValue.y, MidpointRounding.AwayFromZero), minimum + 1, 100);
        // The clamped pair is pushed back silently only when it differs, so the handles snap to
        // the values actually reported.
        if (minimum != (int)Math.Round(change.newValue.x) || maximum != (int)Math.Round(change.newValue.y)) {
            m_slider.SetValueWithoutNotify(new Vector2(minimum, maximum));
        }
        ValuesChanged?.Invoke(minimum, maximum);
    }

    private void ApplyCoILikeStyle() {
        m_slider.style.position = Position.Relative;
        m_slider.style.height = 28f;

        // Elements are looked up by the slider's USS class names; each style block is skipped if
        // its element is absent.
        var label = m_slider.Q<VisualElement>(null, MinMaxSlider.labelUssClassName);
        if (label != null) label.style.display = DisplayStyle.None;

        var track = m_slider.Q<VisualElement>(null, MinMaxSlider.trackerUssClassName);
        if (track != null) {
            track.style.position = Position.Absolute;
            track.style.left = 2f;
            track.style.right = 2f;
            track.style.top = 8f;
            track.style.height = 6f;
            track.style.backgroundColor = new Color(0.1f, 0.11f, 0.12f);
            track.style.borderTopWidth = 1f;
            track.style.borderBottomWidth = 1f;
            track.style.borderLeftWidth = 1f;
            track.style.borderRightWidth = 1f;
            track.style.borderTopColor = new Color(0.36f, 0.38f, 0.4f);
            track.style.borderBottomColor = new Color(0.02f, 0.02f, 0.02f);
        }

        var range = m_slider.Q<VisualElement>(null, MinMaxSlider.draggerUssClassName);
        if (range != null) {
            range.style.position = Position.Absolute;
            range.style.top = 8f;
            range.style.height = 6f;
            range.style.backgroundColor = new Color(0.29f, 0.62f, 0.29f);
            // In the trickle-down phase a press whose target is the filled band itself is stopped,
            // so dragging the band does not move both values together; presses on a thumb target
            // the thumb and pass through.
            range.RegisterCallback<MouseDownEvent>(evt => {
                if (evt.target == range) evt.StopImmediatePropagation();
            }, TrickleDown.TrickleDown);
        }

        StyleThumb(m_slider.Q<VisualElement>(null, MinMaxSlider.minThumbUssClassName));
        StyleThumb(m_slider.Q<VisualElement>(null, MinMaxSlider.maxThumbUssClassName));
    }

    private static void StyleThumb(VisualElement? thumb) {
        if (thumb == null) return;
        thumb.style.position = Position.Absolute;
        thumb.style.top = -10f;
        thumb.style.width = 15f;
        thumb.style.height = 26f;
        thumb.style.backgroundColor = new Color(0.56f, 0.59f, 0.62f);
        thumb.style.borderTopWidth = 1f;
        thumb.style.borderBottomWidth = 1f;
        thumb.style.borderLeftWidth = 1f;
        thumb.style.borderRightWidth = 1f;
        thumb.style.borderTopColor = new Color(0.78f, 0.8f, 0.82f);
        thumb.style.borderLeftColor = new Color(0.78f, 0.8f, 0.82f);
        thumb.style.borderBottomColor = new Color(0.19f, 0.2f, 0.22f);
        thumb.style.borderRightColor = new Color(0.19f, 0.2f, 0.22f);
    }

    private static int Clamp(int value, int minimum, int maximum) =>
        Math.Max(minimum, Math.Min(maximum, value));
}

/// <summary>
/// Inspector section for one flare: a threshold slider bound directly to FlareSettingsManager and a
/// rebuildable list of storages.
/// </summary>
public sealed class SmartFlarePanel : UiComponent {
    private readonly Machine m_flare;
    private readonly VisualElement m_storages = new VisualElement();

    public SmartFlarePanel(Machine flare) : base(new VisualElement()) {
        m_flare = flare;
        var settings = FlareSettingsManager.GetSettings(flare);
        var slider = new DualThresholdSlider(settings.MinThresholdPercent, settings.MaxThresholdPercent);
        slider.ValuesChanged += (minimum, maximum) => FlareSettingsManager.SetThresholds(flare, minimum, maximum);
        RootElement.Add(new Label("Tankfüllstand in %: Fackel aus / Fackel an"));
        RootElement.Add(slider.RootElement);
        RootElement.Add(m_storages);
        ShowStorages();
    }

    /// <summary>
    /// Rebuilds the whole list from scratch, so the selection label and its connection status
    /// reflect the state at the time of the call.
    /// </summary>
    private void ShowStorages() {
        m_storages.Clear();

        foreach (var storage in FluidStorageFinder.FindNearbyLiquidStorages(m_flare)) {
            // Each button captures its own storage; clicking selects it, saves, and rebuilds the
            // list to show the new selection.
            var button = new Button(() => {
                FlareSettingsManager.SelectStorage(m_flare, storage);
                ShowStorages();
            });
            button.text = FluidStorageFinder.StorageTitle(storage) + ": " + FluidStorageFinder.SizeName(storage) +
                          " Tank, " + FluidStorageFinder.DisplayName(storage);
            m_storages.Add(button);
        }
        // Checked before the selection label is added, so the "none in range" label appears only
        // when no button was added.
        if (!m_storages.Children().Any())
            m_storages.Add(new Label("Kein Flüssigkeitstank in Reichweite."));

        // The chosen storage may lie outside the search radius and still be shown here, because it
        // is resolved by id rather than from the list.
        var selected = FlareSettingsManager.GetSelectedStorage(m_flare);
        if (selected != null)
            m_storages.Add(new Label("Gewählt: " + FluidStorageFinder.StorageTitle(selected) +
                (FluidStorageFinder.AreOnSameFluidNetwork(m_flare, selected)
                    ? " (mit der Fackel verbunden)"
                    : " (nicht mit der Fackel verbunden)")));
    }
}

/// <summary>
/// Registered explicitly from EarlyInit rather than through PatchAll.
/// </summary>
public static class SmartFlareInspectorPatch {
    public static void Apply(Harmony harmony) =>
        harmony.Patch(AccessTools.Method(typeof(MachineInspector), nameof(MachineInspector.SetEntity)),
            postfix: new HarmonyMethod(typeof(SmartFlareInspectorPatch), nameof(ShowPanel)));

    /// <summary>
    /// Harmony fills __instance and the machine argument by parameter name; the panel is appended
    /// on every SetEntity call for a flare.
    /// </summary>
    private static void ShowPanel(MachineInspector __instance, Machine machine) {
        if (SmartFlareControlPatch.IsFlare(machine))
            __instance.RootElement.Add(new SmartFlarePanel(machine).RootElement);
    }
}

/// <summary>
/// Picked up by harmony.PatchAll(); Postfix runs after every Machine.SimUpdate.
/// </summary>
[HarmonyPatch(typeof(Machine), nameof(Machine.SimUpdate))]
public static class SmartFlareControlPatch {
    /// <summary>
    /// After a check, the next 60 updates only decrement the countdown, so connectivity is
    /// recomputed once every 61 updates.
    /// </summary>
    private const int PipeNetworkRecheckTicks = 60;

    public static bool IsFlare(Machine machine) => machine.Prototype.Id.Contains("Flare");

    private static void Postfix(Machine __instance) {
        if (!IsFlare(__instance)) return;
        var storage = FlareSettingsManager.GetSelectedStorage(__instance);
        if (storage == null) return;

        var settings = FlareSettingsManager.GetSettings(__instance);
        // Between rechecks the previous result is reused, so a pipe cut or joined takes up to 61
        // updates to take effect.
        if (settings.PipeNetworkRecheckCountdown > 0) {
            settings.PipeNetworkRecheckCountdown--;
        } else {
            settings.IsPipeNetworkValid = FluidStorageFinder.AreOnSameFluidNetwork(__instance, storage);
            settings.PipeNetworkRecheckCountdown = PipeNetworkRecheckTicks;
        }
        // With no valid connection the flare's paused state is left as it is.
        if (!settings.IsPipeNetworkValid) return;

        // Hysteresis: at 30/90, a tank at 450 of 1000 is 45%, which matches neither branch, so the
        // flare keeps its current state; 900 reaches 90% and unpauses it, and 300 reaches 30% and
        // pauses it.
        float fillPercent = 100f * storage.CurrentQuantity / storage.Capacity;
        if (fillPercent >= settings.MaxThresholdPercent) __instance.IsPaused = false;
        else if (fillPercent <= settings.MinThresholdPercent) __instance.IsPaused = true;
    }
}

/// <summary>
/// Entry point: installs patches in EarlyInit and connects FlareSettingsManager to the mod's JSON
/// config for loading and saving.
/// </summary>
public sealed class SmartFlareMod : IMod, IDisposable {
    public string Name => "Smart Flare Mod";
    public ModManifest Manifest { get; }
    public bool IsUiOnly => false;
    public Option<IConfig> ModConfig => Option<IConfig>.None;
    public ModJsonConfig JsonConfig { get; }

    public SmartFlareMod(ModManifest manifest) {
        Manifest = manifest;
        JsonConfig = new ModJsonConfig(this);
    }

    public void RegisterDependencies(DependencyResolverBuilder builder, ProtosDb protosDb, bool gameWasLoaded) { }
    public void RegisterPrototypes(ProtoRegistrator registrator) { }

    /// <summary>
    /// The inspector patch is applied by hand because it has no HarmonyPatch attribute; PatchAll
    /// then applies the attributed SmartFlareControlPatch.
    /// </summary>
    public void EarlyInit(DependencyResolver resolver) {
        var harmony = new Harmony("com.ralsaren.smartflaremod");
        SmartFlareInspectorPatch.Apply(harmony);
        harmony.PatchAll();
        Log.Info("[SmartFlare] Mod und UI-Patch geladen.");
    }

    /// <summary>
    /// Until this runs, every SaveToGame call returns without writing.
    /// </summary>
    public void Initialize(DependencyResolver resolver, bool gameWasLoaded) {
        FlareSettingsManager.ConfigureSaveGamePersistence(JsonConfig);
    }

    /// <summary>
    /// Loading happens here from the raw config data, clearing any settings already held in memory.
    /// </summary>
    public void MigrateJsonConfig(VersionSlim configVersion, Dict<string, object> rawConfigData) {
        FlareSettingsManager.LoadFromSaveGame(rawConfigData);
    }

    public void Dispose() { }
}

}
