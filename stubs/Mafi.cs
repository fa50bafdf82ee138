// Stand-in for Captain of Industry's Mafi*.dll, written from the mod's calls alone: the game can't be had here.
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi {
public static class Log {
    public static void Info(string message) => Console.WriteLine(message);
    public static void Warning(string message) => Console.WriteLine("Warnung: " + message);
}

public readonly record struct Option<T>(T? ValueOrNull) where T : class {
    public static Option<T> None => default;
    public bool HasValue => ValueOrNull != null;
    public T Value => ValueOrNull ?? throw new InvalidOperationException();
    public static implicit operator Option<T>(T? value) => new Option<T>(value);
}

public readonly record struct Tile2i(int X, int Y) {
    public int ManhattanDistanceTo(Tile2i other) => Math.Abs(X - other.X) + Math.Abs(Y - other.Y);
}
}

namespace Mafi.Collections {
public sealed class Dict<TKey, TValue> : Dictionary<TKey, TValue> where TKey : notnull { }
}

namespace Mafi.Core {
public sealed class EntityContext {
    public EntitiesManager EntitiesManager { get; } = new EntitiesManager();
}
}

namespace Mafi.Core.Game {
public sealed class DependencyResolverBuilder { }
public sealed class DependencyResolver { }
public readonly struct VersionSlim { }
}

namespace Mafi.Core.Mods {
public interface IMod { }
public interface IConfig { }
public sealed class ModManifest { }

public sealed class ModJsonConfig {
    public ModJsonConfig(IMod mod) { }

    public Dict<string, object> Values { get; } = new Dict<string, object>();

    public bool TrySetValue(string key, object value, out string? error) {
        Values[key] = value;
        error = null;
        return true;
    }
}
}

namespace Mafi.Core.Prototypes {
public sealed record ProtoStrings(string Name);

public abstract class Proto(string id, string name) {
    public string Id => id;
    public ProtoStrings Strings { get; } = new ProtoStrings(name);
}

public sealed class ProtosDb { }
public sealed class ProtoRegistrator { }
}

namespace Mafi.Core.Products {
public enum ProductType { Loose, Fluid }
public class ProductProto(string id, string name) : Proto(id, name);
public sealed class FluidProductProto(string id, string name) : ProductProto(id, name);
}

namespace Mafi.Core.Entities {
public readonly record struct EntityId(int Value);

public abstract class Entity {
    private static int s_lastId;

    protected Entity(EntityContext context) {
        Context = context;
        context.EntitiesManager.Add(this);
    }

    public EntityId Id { get; } = new EntityId(++s_lastId);
    public EntityContext Context { get; }
}

public sealed class EntitiesManager {
    private readonly List<Entity> m_entities = new List<Entity>();

    public void Add(Entity entity) => m_entities.Add(entity);
    public void Remove(Entity entity) => m_entities.Remove(entity);
    public IEnumerable<T> GetAllEntitiesOfType<T>() => m_entities.OfType<T>();
}
}

namespace Mafi.Core.Entities.Static.Layout {
public sealed record IoPortShapeProto(ProductType AllowedProductType);
}

namespace Mafi.Core.Ports {
public interface IEntityWithPorts {
    IReadOnlyList<IoPort> Ports { get; }
}
}

namespace Mafi.Core.Ports.Io {
public sealed class IoPort(IEntityWithPorts owner, IoPortShapeProto shape) {
    public IEntityWithPorts OwnerEntity => owner;
    public IoPortShapeProto ShapePrototype => shape;
    public Option<IoPort> ConnectedPort { get; private set; }

    public void ConnectTo(IoPort other) {
        ConnectedPort = other;
        other.ConnectedPort = this;
    }
}
}

namespace Mafi.Core.Entities.Static {
public abstract class StaticEntity(EntityContext context, Tile2i centerTile) : Entity(context), IEntityWithPorts {
    private readonly List<IoPort> m_ports = new List<IoPort>();
    public Tile2i CenterTile => centerTile;
    public IReadOnlyList<IoPort> Ports => m_ports;

    public IoPort AddPort(ProductType type) {
        var port = new IoPort(this, new IoPortShapeProto(type));
        m_ports.Add(port);
        return port;
    }
}
}

namespace Mafi.Core.Buildings.Storages {
public sealed record StorageTierData(int TierNumberForUi);

public sealed class StorageProto(string id, string name, int capacity, StorageTierData? tierData) : Proto(id, name) {
    public int Capacity => capacity;
    public StorageTierData? TierData => tierData;
}

public sealed class Storage(EntityContext context, Tile2i centerTile, StorageProto prototype)
    : StaticEntity(context, centerTile) {
    public StorageProto Prototype => prototype;
    public Option<ProductProto> StoredProduct { get; set; }
    public Option<string> CustomTitle { get; set; }
    public string DefaultTitle => prototype.Strings.Name;
    public int CurrentQuantity { get; set; }
    public int Capacity => prototype.Capacity;
}
}

namespace Mafi.Core.Factory.Machines {
public sealed class MachineProto(string id, string name) : Proto(id, name);

public sealed class Machine(EntityContext context, Tile2i centerTile, MachineProto prototype)
    : StaticEntity(context, centerTile) {
    public MachineProto Prototype => prototype;
    public bool IsPaused { get; set; }

    /// <summary>
    /// Empty in this stub, unlike the game, where a machine's update runs its simulation for the
    /// tick; here only the mod's patch on it does anything.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SimUpdate() { }
}
}
