// Stand-in for Unity's UI Toolkit and the game's UI on top of it (Mafi.Unity), written from the mod's calls alone.
using System.Runtime.CompilerServices;
using Mafi.Core.Factory.Machines;
using UnityEngine;
using UnityEngine.UIElements;

namespace UnityEngine {
public readonly record struct Vector2(float x, float y);
public readonly record struct Color(float r, float g, float b);
}

namespace UnityEngine.UIElements {
public enum Position { Relative, Absolute }
public enum DisplayStyle { Flex, None }
public enum TrickleDown { NoTrickleDown, TrickleDown }

public sealed class Style {
    public Position position;
    public DisplayStyle display;
    public float left, right, top, width, height, borderTopWidth, borderBottomWidth, borderLeftWidth, borderRightWidth;
    public Color backgroundColor, borderTopColor, borderBottomColor, borderLeftColor, borderRightColor;
}

public sealed record ChangeEvent<T>(T newValue);

public sealed class MouseDownEvent {
    public object? target;
    public void StopImmediatePropagation() { }
}

public class VisualElement(string? className = null) {
    private readonly List<VisualElement> m_children = new List<VisualElement>();
    private readonly Dictionary<Type, Delegate?> m_callbacks = new Dictionary<Type, Delegate?>();

    public Style style { get; } = new Style();
    public IEnumerable<VisualElement> Children() => m_children;
    public void Add(VisualElement child) => m_children.Add(child);
    public void Clear() => m_children.Clear();

    public void RegisterCallback<T>(Action<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) =>
        m_callbacks[typeof(T)] = Delegate.Combine(m_callbacks.GetValueOrDefault(typeof(T)), callback);

    protected void SendEvent<T>(T evt) => (m_callbacks.GetValueOrDefault(typeof(T)) as Action<T>)?.Invoke(evt);

    /// <summary>
    /// Ignores name, unlike Unity's Q, which also filters by element name.
    /// </summary>
    public T? Q<T>(string? name, string className) where T : VisualElement {
        foreach (var child in m_children)
            if ((child.ClassName == className ? child : child.Q<T>(name, className)) is T found) return found;
        return null;
    }

    private string? ClassName => className;
}

public class TextElement : VisualElement {
    public string text = "";
}

public sealed class Label : TextElement {
    public Label(string text) => this.text = text;
}

public sealed class Button(Action clickEvent) : TextElement {
    public void Click() => clickEvent();
}

public sealed class MinMaxSlider : VisualElement {
    public const string labelUssClassName = "label", trackerUssClassName = "tracker", draggerUssClassName = "dragger";
    public const string minThumbUssClassName = "min-thumb", maxThumbUssClassName = "max-thumb";
    private Vector2 m_value;

    /// <summary>
    /// The limits are ignored and the value is never clamped here, unlike Unity's MinMaxSlider,
    /// which keeps it within its low and high limits.
    /// </summary>
    public MinMaxSlider(float minValue, float maxValue, float minLimit, float maxLimit) {
        m_value = new Vector2(minValue, maxValue);
        var tracker = new VisualElement(trackerUssClassName);
        Add(new VisualElement(labelUssClassName));
        Add(tracker);
        tracker.Add(new VisualElement(draggerUssClassName));
        tracker.Add(new VisualElement(minThumbUssClassName));
        tracker.Add(new VisualElement(maxThumbUssClassName));
    }

    public Vector2 value {
        get => m_value;
        // Sends a change event even when the value is unchanged; Unity sends one only on a real
        // change.
        set {
            m_value = value;
            SendEvent(new ChangeEvent<Vector2>(value));
        }
    }

    public void SetValueWithoutNotify(Vector2 newValue) => m_value = newValue;
}
}

namespace Mafi.Unity.UiToolkit.Component {
public class UiComponent(VisualElement rootElement) {
    public VisualElement RootElement => rootElement;
}

public sealed class MachineInspector() : UiComponent(new VisualElement()) {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEntity(Machine machine) => RootElement.Clear();
}
}
