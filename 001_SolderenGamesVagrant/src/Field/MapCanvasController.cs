/*
 * Runs the room-map screen over a shared overlay by pairing a MapScreenState (camera, cursor and
 * input logic) with a MapCanvasPresenter (drawing). Configure reads the legend, connecting texts
 * and area names from the field content, and Open resets the camera and loads an area's rooms.
 * Step then drives the state once per frame and redraws. Each redraw composes the map and a
 * compass into one OverlayLayer and publishes it under the "map_canvas" key, which hiding the
 * screen clears.
 */
namespace Solderen.Games.Vagrant.Field;

using System.Numerics;
using CalnoDex.Display;
using Solderen.Games.Vagrant.Installation;
using Solderen.Games.Vagrant.Runtime;
using FontSheet = Solderen.Games.Vagrant.Installation.DialogueConversion.FontSheet;

/// <summary>Native room-map screen: owns the camera/cursor state, atlas per-frame work and drawing,
/// and the hide/show of the field's map UI band (slid up while open, like LiveMapMenu.ResizeMapMenu).
/// The field players build the plan from this state and pump Step() while open, sharing the button
/// panel, title and help below the scaled band.</summary>
public sealed class MapCanvasController
{
    private readonly IScreenOverlay _overlay;
    private readonly OverlayLayer _layer;
    private readonly Action<bool> _setVisible;
    private readonly MapScreenState _state = new();
    private readonly MapCanvasPresenter _presenter = new();
    private readonly List<MapCanvasRoom> _rooms = [];
    private string[] _legend = [];
    private string[] _connecting = [];
    /// <summary>
    /// Indices of areas the visited list reaches; recomputed on each load and each Step so the area
    /// picker sees newly visited areas.
    /// </summary>
    private List<int> _areasVisited = [];
    private string[] _areaNames = [];
    /// <summary>
    /// Camera yaw captured at Open; the compass is drawn relative to it.
    /// </summary>
    private float _openedYaw;
    private bool _hasBackdrop;
    private HudLetteringLayout _lettering;
    private FontSheet _systemFont;
    private bool _visible;

    public MapCanvasController(IScreenOverlay overlay, float visibleLines, float pixelAspect,
                               Action<bool> setVisible = null)
    {
        _overlay = overlay;
        _setVisible = setVisible;
        // The layer is laid out in a fixed 320-unit-wide virtual space, and its height follows the
        // caller's visible line count.
        _layer = new OverlayLayer { VirtualWidth = 320, VirtualHeight = visibleLines, PixelAspect = pixelAspect };
    }

    public bool Visible
    {
        get => _visible;
        set
        {
            _visible = value;
            _setVisible?.Invoke(value);
            // Hiding clears the layer at once; showing does not redraw, so the map reappears only
            // on the next Redraw.
            if (!value) _overlay.ClearLayer("map_canvas");
        }
    }

    public int Scene => _state.Scene;

    /// <summary>
    /// An out-of-range cursor, such as one on an empty room list, yields an empty name.
    /// </summary>
    public string RoomName =>
        _state.Chosen >= 0 && _state.Chosen < _rooms.Count ? _rooms[_state.Chosen].Name : "";

    public void Configure(FieldContent content, bool hasBackdrop, HudLetteringLayout lettering,
                          FontSheet systemFont = null)
    {
        _hasBackdrop = hasBackdrop;
        _lettering = lettering;
        _systemFont = systemFont;
        var menu = content.Data("map_menu");
        if (menu is not null)
        {
            var legend = menu["legend"] as System.Text.Json.Nodes.JsonArray;
            // A missing legend array leaves a zero-length legend, and null entries become empty
            // strings.
            _legend = new string[legend?.Count ?? 0];
            for (var i = 0; i < _legend.Length; i++) _legend[i] = legend[i]?.GetValue<string>() ?? "";
            var connecting = menu["connecting"] as System.Text.Json.Nodes.JsonArray;
            _connecting = new string[connecting?.Count ?? 0];
            for (var i = 0; i < _connecting.Length; i++)
                _connecting[i] = (connecting[i] as System.Text.Json.Nodes.JsonObject)?["text"]?.GetValue<string>() ?? "";
        }
        // Without an area_names list, the names from any earlier Configure stay in place.
        if (content.Data("area_names")?["list"] is System.Text.Json.Nodes.JsonArray names)
        {
            _areaNames = new string[names.Count];
            for (var i = 0; i < _areaNames.Length; i++) _areaNames[i] = names[i]?.GetValue<string>() ?? "";
        }
    }

    /// <summary>Reset the camera to the field's (inverted) yaw and load the area's rooms.</summary>
    public void Open(FieldContent content, int ownScene, int zone, int map,
                     ICollection<(int Battle, int Npc)> visited, int enteredMarker, int area, float yaw)
    {
        // Mirrors the state's 0x800 - yaw reset. For example, a field yaw of 512 gives 1536.
        _openedYaw = 2048 - yaw; // the yaw the frame was captured at, to spin the compass back from
        _state.Open(yaw);
        Load(content, ownScene, zone, map, visited, enteredMarker, area);
    }

    private void Load(FieldContent content, int ownScene, int zone, int map,
                      ICollection<(int Battle, int Npc)> visited, int enteredMarker, int area)
    {
        // An area above zero selects a sub-location. Zero or below falls back to the player's own
        // scene.
        var scene = area > 0 ? area : ownScene; // non-zero for sub-locations
        _areasVisited = MapCanvasRoom.VisitedAreas(content, ownScene, visited);
        var rooms = new List<MapRoomNode>();
        var ashley = MapCanvasRoom.LoadAreaFromJson(content, scene, zone, map, visited, _rooms, rooms);
        // The entered marker is only restored in the player's own scene. Other areas get -1.
        _state.LoadArea(scene, rooms, ashley, scene == ownScene ? enteredMarker : -1);
        Redraw();
    }

    /// <summary>Per-frame update and draw; returns 1 when the screen closes.</summary>
    public int Step(FieldContent content, int ownScene, int zone, int map,
                    ICollection<(int Battle, int Npc)> visited, int enteredMarker,
                    Func<string, bool> pressed, Func<string, bool> held, float fieldYaw,
                    Action<int> menuSound)
    {
        _areasVisited = MapCanvasRoom.VisitedAreas(content, ownScene, visited);
        // Picking a different area reloads through Load, which redraws inside this call.
        var closed = _state.Step(pressed, held, _areasVisited, fieldYaw, menuSound,
            area => Load(content, ownScene, zone, map, visited, enteredMarker, area));
        // No redraw happens on the closing frame. The last composed layer stays until Visible is
        // set false.
        if (closed == 0) Redraw();
        return closed;
    }

    private void Redraw()
    {
        _presenter.Compose(_layer, _state, _rooms, _areasVisited, _areaNames,
            _connecting, _legend, _lettering, _hasBackdrop, _systemFont);
        // The compass is composed after the map, onto the same layer.
        MapCanvasPresenter.ComposeCompass(_layer, _state, _openedYaw);
        _overlay.SetLayer("map_canvas", _layer);
    }
}
