// Stand-in for Rewired's controller maps: a player's bindings of a controller's elements to action ids.
using System.Collections.Generic;

namespace Rewired;

public sealed class ControllerMap
{
    private readonly List<ActionElementMap> elementMaps = new List<ActionElementMap>();

    internal ControllerMap(Controller controller, int categoryId, int layoutId)
    {
        this.controller = controller;
        this.categoryId = categoryId;
        this.layoutId = layoutId;
    }

    internal Controller controller { get; }

    public int categoryId { get; }

    public int layoutId { get; }

    public bool enabled { get; set; } = true;

    public int elementMapCount => elementMaps.Count;

    public IEnumerable<ActionElementMap> AllMaps => elementMaps;

    // Binds the element with that id to the action; false when the controller has no such element.
    public bool CreateElementMap(int actionId, Pole axisContribution, int elementIdentifierId, ControllerElementType elementType, AxisRange axisRange, bool invert)
    {
        int elementIndex = controller.ElementIndexById(elementType, elementIdentifierId);
        if (elementIndex < 0) return false;
        elementMaps.Add(new ActionElementMap(actionId, axisContribution, elementIdentifierId, elementIndex, elementType, axisRange, invert));
        return true;
    }
}

public sealed class ActionElementMap
{
    internal ActionElementMap(int actionId, Pole axisContribution, int elementIdentifierId, int elementIndex, ControllerElementType elementType, AxisRange axisRange, bool invert)
    {
        this.actionId = actionId;
        this.axisContribution = axisContribution;
        this.elementIdentifierId = elementIdentifierId;
        this.elementIndex = elementIndex;
        this.elementType = elementType;
        this.axisRange = axisRange;
        this.invert = invert;
    }

    public int actionId { get; }

    public Pole axisContribution { get; }

    internal int elementIdentifierId { get; }

    // Position of the element among its controller's elements of the same type.
    public int elementIndex { get; }

    public ControllerElementType elementType { get; }

    public AxisRange axisRange { get; }

    public bool invert { get; }
}
