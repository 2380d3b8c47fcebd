// Stand-in for Rewired's controllers (Controller, Joystick, Keyboard, Mouse), their elements and the connect/disconnect event arguments.
using System.Collections.Generic;
using UnityEngine;

namespace Rewired;

public enum ControllerType
{
    Keyboard,
    Mouse,
    Joystick
}

public enum ControllerElementType
{
    Axis,
    Button
}

public enum Pole
{
    Positive,
    Negative
}

public enum AxisRange
{
    Full,
    Positive,
    Negative
}

public sealed class ControllerElementIdentifier
{
    internal ControllerElementIdentifier(int id, string name)
    {
        this.id = id;
        this.name = name;
    }

    public int id { get; }

    public string name { get; }
}

public sealed class ControllerStatusChangedEventArgs
{
    internal ControllerStatusChangedEventArgs(int controllerId)
    {
        this.controllerId = controllerId;
    }

    public int controllerId { get; }
}

public abstract class Controller
{
    private readonly List<Element> elements = new List<Element>();

    protected Controller(int id, string name, ControllerType type)
    {
        this.id = id;
        this.name = name;
        this.type = type;
    }

    public int id { get; }

    public string name { get; }

    public ControllerType type { get; }

    public IList<Element> Elements => elements;

    public int elementCount => elements.Count;

    // Element ids are the elements' positions in Elements.
    public ControllerElementIdentifier GetElementIdentifierById(int elementIdentifierId)
    {
        return elements[elementIdentifierId].elementIdentifier;
    }

    protected void AddElement(ControllerElementType elementType, string elementName)
    {
        elements.Add(new Element(elementType, new ControllerElementIdentifier(elements.Count, elementName)));
    }

    // Id of the index-th element of the given type, or -1.
    internal int ElementIdByIndex(ControllerElementType elementType, int index)
    {
        int seen = 0;
        foreach (Element element in elements)
        {
            if (element.type != elementType) continue;
            if (seen == index) return element.elementIdentifier.id;
            seen++;
        }
        return -1;
    }

    // Position of the element among the elements of its type, or -1.
    internal int ElementIndexById(ControllerElementType elementType, int elementIdentifierId)
    {
        int seen = 0;
        foreach (Element element in elements)
        {
            if (element.type != elementType) continue;
            if (element.elementIdentifier.id == elementIdentifierId) return seen;
            seen++;
        }
        return -1;
    }

    public sealed class Element
    {
        internal Element(ControllerElementType type, ControllerElementIdentifier elementIdentifier)
        {
            this.type = type;
            this.elementIdentifier = elementIdentifier;
        }

        public ControllerElementType type { get; }

        public ControllerElementIdentifier elementIdentifier { get; }
    }
}

public sealed class Keyboard : Controller
{
    /// <summary>
    /// Keyboard and Mouse get id 0 and no elements in this stub, whereas Rewired's keyboard and
    /// mouse controllers list their keys, buttons and axes.
    /// </summary>
    internal Keyboard() : base(0, "Keyboard", ControllerType.Keyboard)
    {
    }
}

public sealed class Mouse : Controller
{
    internal Mouse() : base(0, "Mouse", ControllerType.Mouse)
    {
    }
}

public sealed class Joystick : Controller
{
    private readonly float[] values;
    private readonly int[] downFrames;

    // Layout of every joystick: axes 0-1 "Stick X"/"Stick Y" (ids 0-1), buttons 0-11 "Button 1".."Button 12"
    // (ids 2-13), buttons 12-15 "D-Pad Up/Down/Left/Right" (ids 14-17).
    internal Joystick(int id, string name) : base(id, name, ControllerType.Joystick)
    {
        hardwareName = name;
        hardwareIdentifier = name;
        // Every joystick gets this same fixed layout whatever its name, while in Rewired the
        // elements come from the detected hardware's definition.
        AddElement(ControllerElementType.Axis, "Stick X");
        AddElement(ControllerElementType.Axis, "Stick Y");
        for (int i = 1; i <= 12; i++) AddElement(ControllerElementType.Button, "Button " + i);
        AddElement(ControllerElementType.Button, "D-Pad Up");
        AddElement(ControllerElementType.Button, "D-Pad Down");
        AddElement(ControllerElementType.Button, "D-Pad Left");
        AddElement(ControllerElementType.Button, "D-Pad Right");
        values = new float[elementCount];
        downFrames = new int[elementCount];
    }

    public string hardwareName { get; }

    public string hardwareIdentifier { get; }

    /// <summary>
    /// Values change only through the host's SetButton and SetAxis calls; no device is read.
    /// </summary>
    public float GetAxis(int axisIndex)
    {
        int elementId = ElementIdByIndex(ControllerElementType.Axis, axisIndex);
        return elementId < 0 ? 0f : values[elementId];
    }

    public bool GetButtonById(int elementIdentifierId)
    {
        return elementIdentifierId >= 0 && elementIdentifierId < values.Length && values[elementIdentifierId] > 0f;
    }

    public bool GetAnyButtonDown()
    {
        foreach (Element element in Elements)
        {
            if (element.type == ControllerElementType.Button && GetButtonDownById(element.elementIdentifier.id)) return true;
        }
        return false;
    }

    // Host: presses or releases the buttonIndex-th button (0-based, see the layout above).
    public void SetButton(int buttonIndex, bool pressed)
    {
        int elementId = ElementIdByIndex(ControllerElementType.Button, buttonIndex);
        if (elementId < 0) return;
        if (pressed && values[elementId] <= 0f) downFrames[elementId] = Time.frameCount;
        values[elementId] = pressed ? 1f : 0f;
    }

    // Host: sets the axisIndex-th axis (-1..1).
    public void SetAxis(int axisIndex, float value)
    {
        int elementId = ElementIdByIndex(ControllerElementType.Axis, axisIndex);
        if (elementId >= 0) values[elementId] = value;
    }

    internal float GetValueById(int elementIdentifierId)
    {
        return elementIdentifierId >= 0 && elementIdentifierId < values.Length ? values[elementIdentifierId] : 0f;
    }

    // A press counts as "down" in the frame it happened in and the next one.
    internal bool GetButtonDownById(int elementIdentifierId)
    {
        return GetButtonById(elementIdentifierId) && Time.frameCount - downFrames[elementIdentifierId] <= 1;
    }
}
