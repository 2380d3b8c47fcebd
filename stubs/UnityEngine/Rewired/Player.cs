// Stand-in for Rewired's runtime Player: the controllers it owns, its controller maps and its action input.
using System.Collections.Generic;
using UnityEngine;

namespace Rewired;

public sealed class Player
{
    private readonly Dictionary<int, bool> actionPressed = new Dictionary<int, bool>();
    private readonly Dictionary<int, int> actionDownFrames = new Dictionary<int, int>();

    internal Player(int id)
    {
        this.id = id;
        controllers = new ControllerHelper();
    }

    public int id { get; }

    public ControllerHelper controllers { get; }

    // Host: presses or releases an action (by action id) for this player.
    public void SetButton(int actionId, bool pressed)
    {
        if (pressed && !IsActionPressed(actionId)) actionDownFrames[actionId] = Time.frameCount;
        actionPressed[actionId] = pressed;
    }

    public bool GetButton(int actionId)
    {
        if (IsActionPressed(actionId)) return true;
        foreach ((ActionElementMap binding, Joystick joystick) in MappedElements(actionId))
        {
            if (binding.elementType == ControllerElementType.Button && joystick.GetButtonById(binding.elementIdentifierId)) return true;
        }
        return false;
    }

    /// <summary>
    /// Host actions and joystick buttons both stay down in the frame of the press and the next one,
    /// whereas Rewired's GetButtonDown holds only in the frame of the press.
    /// </summary>
    public bool GetButtonDown(int actionId)
    {
        if (IsActionDown(actionId)) return true;
        foreach ((ActionElementMap binding, Joystick joystick) in MappedElements(actionId))
        {
            if (binding.elementType == ControllerElementType.Button && joystick.GetButtonDownById(binding.elementIdentifierId)) return true;
        }
        return false;
    }

    public bool GetAnyButtonDown()
    {
        foreach (int actionId in actionPressed.Keys)
        {
            if (IsActionDown(actionId)) return true;
        }
        foreach (Joystick joystick in controllers.Joysticks)
        {
            if (joystick.GetAnyButtonDown()) return true;
        }
        return false;
    }

    // A pressed action reads 1; otherwise the mapped joystick axes and buttons are summed into -1..1.
    public float GetAxis(int actionId)
    {
        // A pressed host action reads exactly 1 and hides any joystick input. binding.axisRange is
        // never applied, whereas Rewired lets a Positive or Negative range feed only that half of
        // the axis.
        if (IsActionPressed(actionId)) return 1f;
        float value = 0f;
        foreach ((ActionElementMap binding, Joystick joystick) in MappedElements(actionId))
        {
            float raw = joystick.GetValueById(binding.elementIdentifierId);
            if (binding.elementType == ControllerElementType.Button && binding.axisContribution == Pole.Negative) raw = -raw;
            value += binding.invert ? -raw : raw;
        }
        return Mathf.Clamp(value, -1f, 1f);
    }

    private bool IsActionPressed(int actionId)
    {
        return actionPressed.TryGetValue(actionId, out bool pressed) && pressed;
    }

    // A press counts as "down" in the frame it happened in and the next one.
    private bool IsActionDown(int actionId)
    {
        return IsActionPressed(actionId) && Time.frameCount - actionDownFrames[actionId] <= 1;
    }

    // The bindings of the action in this player's enabled maps of the joysticks it owns.
    private List<(ActionElementMap, Joystick)> MappedElements(int actionId)
    {
        List<(ActionElementMap, Joystick)> bindings = new List<(ActionElementMap, Joystick)>();
        // Only joystick maps are read, so keyboard and mouse maps never feed an action in this
        // stub, unlike in Rewired.
        foreach (ControllerMap map in controllers.maps.allMaps)
        {
            if (!map.enabled || !(map.controller is Joystick joystick) || !controllers.ContainsController(joystick)) continue;
            foreach (ActionElementMap binding in map.AllMaps)
            {
                if (binding.actionId == actionId) bindings.Add((binding, joystick));
            }
        }
        return bindings;
    }

    public sealed class ControllerHelper
    {
        private readonly List<Controller> owned = new List<Controller>();

        internal ControllerHelper()
        {
            maps = new MapHelper(this);
        }

        public MapHelper maps { get; }

        public IList<Joystick> Joysticks
        {
            get
            {
                List<Joystick> joysticks = new List<Joystick>();
                foreach (Controller controller in owned)
                {
                    if (controller is Joystick joystick) joysticks.Add(joystick);
                }
                return joysticks;
            }
        }

        public bool hasKeyboard
        {
            get => owned.Contains(ReInput.controllers.Keyboard);
            set { if (value) AddController(ReInput.controllers.Keyboard, false); else RemoveController(ReInput.controllers.Keyboard); }
        }

        public bool hasMouse
        {
            get => owned.Contains(ReInput.controllers.Mouse);
            set { if (value) AddController(ReInput.controllers.Mouse, false); else RemoveController(ReInput.controllers.Mouse); }
        }

        public bool ContainsController(Controller controller)
        {
            return owned.Contains(controller);
        }

        public void AddController(Controller controller, bool removeFromOtherPlayers)
        {
            if (controller == null) return;
            if (removeFromOtherPlayers)
            {
                for (int i = 0; i < ReInput.players.playerCount; i++)
                {
                    Player other = ReInput.players.GetPlayer(i);
                    if (other.controllers != this) other.controllers.RemoveController(controller);
                }
            }
            if (!owned.Contains(controller)) owned.Add(controller);
        }

        // The controller's maps go with it.
        public void RemoveController(Controller controller)
        {
            if (owned.Remove(controller)) maps.allMaps.RemoveAll(map => map.controller == controller);
        }
    }

    public sealed class MapHelper
    {
        private readonly ControllerHelper owner;
        internal readonly List<ControllerMap> allMaps = new List<ControllerMap>();

        internal MapHelper(ControllerHelper owner)
        {
            this.owner = owner;
        }

        public IList<ControllerMap> GetMaps(Controller controller)
        {
            return allMaps.FindAll(map => map.controller == controller);
        }

        public ControllerMap GetMap(ControllerType controllerType, int controllerId, int categoryId, int layoutId)
        {
            return allMaps.Find(map => map.controller.type == controllerType && map.controller.id == controllerId
                && map.categoryId == categoryId && map.layoutId == layoutId);
        }

        // Adds an empty map (replacing one with the same keys) for a controller this player owns.
        public void AddEmptyMap(ControllerType controllerType, int controllerId, int categoryId, int layoutId)
        {
            Controller controller = ReInput.FindController(controllerType, controllerId);
            if (controller == null || !owner.ContainsController(controller)) return;
            ControllerMap existing = GetMap(controllerType, controllerId, categoryId, layoutId);
            if (existing != null) allMaps.Remove(existing);
            allMaps.Add(new ControllerMap(controller, categoryId, layoutId));
        }

        public void SetAllMapsEnabled(bool state, Controller controller)
        {
            foreach (ControllerMap map in GetMaps(controller)) map.enabled = state;
        }
    }
}
