/*
 * Answers floor, collision, zone and pathfinding queries for the field scene, picks the floor
 * light for each actor, and drives each physics frame. Most queries forward to _collision, while
 * Path runs its own A* over a grid built from _heights and TileMap. _PhysicsProcess runs every
 * physics frame, but _oddFrame gates events, rain, vibration, effects and scenery, so those
 * advance on every second frame. StepEvent runs actor clips in fixed passes, relights actors,
 * completes finished waits, drives the event runner, then applies at most one pending room
 * transition or starts a chained event.
 */
using System;
using System.Collections.Generic;
using Godot;
using CalnoDex.Flow;
using CalnoDex.World;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Scenes.Field;

public partial class FieldView {
  public short TileFloor(int x, int z) => _collision.TileFloor(x, z);

  public bool Perceived(int x, int z) => _collision.Perceived(x, z);

  /// <summary>
  /// The two callbacks let the collision query also count platform and crate tops, converting
  /// between numerics and Godot vectors on each call.
  /// </summary>
  public float? FloorAt(Vector3 position)
    => _collision.FloorAt(position.ToNumerics(), p => PlatformTop(p.ToGodot()), p => CrateTop(p.ToGodot()));

  public bool Stairs(Vector3 position) => _collision.Stairs(position.ToNumerics());

  // A* over half-tile clearance nodes
  public List<Vector3> Path(Vector3 from, Vector3 to, float maximumRise = 96f) {
    var route = new List<Vector3>();
    if (_heights.Length == 0) return route;
    int nativeColumns = _columns;
    // Nodes are 16 units wide, so each height cell (32 units) splits into 2x2 nodes. That is why
    // halving a node index turns it back into a height index.
    int columns = _columns * 2, rows = _rows * 2, cell = 16;
    var heights = _heights;
    // Eight sample points at 45-degree steps, 53 units from a node centre, used to test how level
    // the ground around a node is.
    var offsets = new Vector3[8];
    for (int at = 0; at < offsets.Length; at++)
      offsets[at] = new Vector3(Mathf.Cos(at * Mathf.Pi / 4), 0, Mathf.Sin(at * Mathf.Pi / 4)) * 53;
    // Caches each node's clearance test. 0 means untested. Area writes 4 for no clearance and 5
    // for clear, and it also reads 1, 2 and 3 as clear.
    var clearance = new sbyte[columns * rows];
    (int, int) Node(Vector3 position) {
      int x = Mathf.Clamp((int)Mathf.Floor(position.X / cell), 0, columns - 1);
      int y = Mathf.Clamp((int)Mathf.Floor(position.Z / cell), 0, rows - 1);
      return (x, y);
    }
    float Height(int x, int y) {
      // When bit 131072 is set in the attributes of tile (x / 8, y / 8), the node reports a fixed
      // height of 8 and the height tables are not read.
      if ((TileAttributes(x / (cell / 2), y / (cell / 2)) & 131072) != 0) return 8;
      // child picks one of the four sub-heights (0 to 3) from the low bits of x and y. A nonzero
      // TileMap entry after the first nativeColumns * _rows slots is a 1-based index into a table
      // of four shorts, each scaled by -1/8.
      int native = y / 2 * nativeColumns + x / 2, child = (y & 1) << 1 | x & 1;
      return TileMap[nativeColumns * _rows + native] is not 0 and var index
        ? (short)TileMap[(index - 1L) * 4 + child] * -0.125f
        : heights[native];
    }
    bool Area(int x, int y) {
      if (x < 0 || y < 0 || x >= columns || y >= rows) return false;
      int at = y * columns + x;
      // Maps the cached byte so that 4 gives 1 (blocked), 5 gives 2 (clear), 1 to 3 give clear,
      // and 0 or any other value gives 6, which means test now.
      var states = clearance[at] switch { 1 => 3, 2 => 4, 3 => 5, 4 => 1, 5 => 2, _ => 6 };
      if (states < 6) return states > 1;
      float center = Height(x, y);
      // Example: for node (10, 10) the centre is at 168, so direction 0 samples (168 + 53) / 16 =
      // 13, giving node (13, 10). A difference of more than 16 from any sample marks the node as
      // having no clearance.
      for (int direction = 0; direction < offsets.Length; direction++)
        if (Mathf.Abs(center - Height(Mathf.Clamp((int)((x * cell + cell / 2 + offsets[direction].X) / cell), 0, columns - 1),
          Mathf.Clamp((int)((y * cell + cell / 2 + offsets[direction].Z) / cell), 0, rows - 1))) > 16) {
          clearance[at] = 4;
          return false;
        }
      clearance[at] = 5;
      return true;
    }
    var start = Node(from);
    var dist = new Dictionary<(int, int), float> { [start] = 0 };
    var parent = new Dictionary<(int, int), (int, int)>();
    var frontier = new PriorityQueue<(int, int), float>();
    frontier.Enqueue(start, 0);
    bool reached = false;
    var settled = new HashSet<(int, int)>();
    while (frontier.Count > 0) {
      // A node can sit in the queue more than once with different priorities; the settled set
      // makes only its first dequeue count.
      var node = frontier.Dequeue(); if (!settled.Add(node)) continue;
      if (node == Node(to)) { reached = true; break; }
      var (x, y) = node;
      for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++) {
        if (dx == 0 && dy == 0) continue;
        var (nx, ny) = (x + dx, y + dy);
        // The neighbour is skipped when the current height minus the neighbour's height is more
        // than maximumRise; a difference in the other direction is not limited here.
        if (nx < 0 || ny < 0 || nx >= columns || ny >= rows || Height(x, y) - Height(nx, ny) > maximumRise) continue;
        // Nodes on a Blocked tile (node index / 8) are skipped unless they lie on the same tile as
        // the target.
        if (Blocked(nx / 8, ny / 8) && !(nx / 8 == Node(to).Item1 / 8 && ny / 8 == Node(to).Item2 / 8)) continue;
        // The target node is exempt from the clearance test, so a goal on uneven ground can still
        // be reached.
        if ((nx, ny) != Node(to) && !Area(nx, ny)) continue;
        // A diagonal step needs both orthogonal neighbours to be clear, which stops the route from
        // cutting corners.
        if (dx != 0 && dy != 0 && (!Area(x + dx, y) || !Area(x, y + dy))) continue;
        float step = dist[node] + (dx == 0 || dy == 0 ? 1 : 1.4142f);
        if (dist.TryGetValue((nx, ny), out float old) && old <= step) continue;
        dist[(nx, ny)] = step; parent[(nx, ny)] = node;
        // The heuristic is the straight-line distance to the target in node units. With step costs
        // of 1 and about 1.414 it never overestimates the remaining cost.
        frontier.Enqueue((nx, ny), step + (new Vector2(Node(to).Item1 - nx, Node(to).Item2 - ny)).Length());
      }
    }
    if (!reached) return route;
    var graph = new List<(int, int)>();
    // Follows parent links back from the target; the start node itself is left out of graph.
    for (var at = Node(to); at != start; at = parent[at]) graph.Add(at);
    graph.Reverse();
    (int, int)? last = null;
    // Only a node where the step direction changes becomes a waypoint. Example: graph (0,0),
    // (1,0), (2,1) has steps (1,0) then (1,1), so node (1,0) is added at (24, height, 8).
    for (int at = 0; at < graph.Count - 1; at++) {
      var step = (graph[at + 1].Item1 - graph[at].Item1, graph[at + 1].Item2 - graph[at].Item2);
      if (step != last && at > 0) route.Add(new Vector3((graph[at].Item1 + .5f) * cell, Height(graph[at].Item1, graph[at].Item2), (graph[at].Item2 + .5f) * cell));
      last = step;
    }
    // The last point is the exact requested position, not the centre of its node.
    route.Add(to);
    return route;
  }

  public bool Solid(Vector3 position) => _collision.Solid(position.ToNumerics());

  /// <summary>
  /// Bits 10 to 12 of the tile attributes equal to 5 mark the tile as blocked.
  /// </summary>
  public bool Blocked(int x, int z) => (TileAttributes(x, z) >> 10 & 7) == 5;
  public int TileZone(int x, int z) => _collision.TileZone(x, z);
  public uint ZoneLink(int to, int from) => _collision.ZoneLink(to, from);

  Vector3 FloorLight(EventActor actor) {
    // Actors in unlit rooms get a flat mid-grey.
    if (!actor.RoomLit) return new Vector3(128, 128, 128);
    var position = actor.Position;
    if (Document.GetValueOrDefault("light_map") is { VariantType: Godot.Variant.Type.Dictionary } list) {
      var table = list.AsGodotDictionary();
      int column = (int)position.X, row = (int)position.Z;
      // Each record holds a bounding box in slots 0 to 3, triangle corners at (4,5), (6,7) and
      // (8,9), and an RGB colour for each corner in slots 10, 13 and 16. The first record whose
      // triangle contains the point wins.
      foreach (var values in table["records"].AsGodotArray()) {
        var record = values.AsGodotArray();
        int V(int index) => record[index].AsInt32();
        if (column < V(0) || column > V(2) || row < V(1) || row > V(3)) continue;
        // Returns twice the signed area of the triangle. whole must be positive, and each partial
        // area non-negative, for the point to count as inside.
        static long Area(long ax, long ay, long bx, long by, long cx, long cy)
          => ax * by + bx * cy + cx * ay - ax * cy - bx * ay - cx * by;
        long whole = Area(V(4), V(5), V(8), V(9), V(6), V(7));
        if (whole <= 0) continue;
        long w0 = Area(column, row, V(8), V(9), V(6), V(7));
        if (w0 < 0) continue;
        long w2 = Area(column, row, V(6), V(7), V(4), V(5));
        if (w2 < 0) continue;
        long w1 = whole - w0 - w2;
        if (w1 < 0) continue;
        // Barycentric blend: w0 is the area opposite corner (4,5), so it weights that corner's
        // colour in slots 10 to 12, and likewise w1 and w2 for the other two corners.
        float Mix(int channel) => (V(10 + channel) * w0 + V(13 + channel) * w1 + V(16 + channel) * w2) / (float)whole;
        return new Vector3(Mix(0), Mix(1), Mix(2));
      }
      // A point outside every record takes the table's flat colour.
      var flat = table["colour"].AsGodotArray();
      return new Vector3(flat[0].AsSingle(), flat[1].AsSingle(), flat[2].AsSingle());
    }
    // A light_map entry that is not a dictionary also gives mid-grey, and floor_light is then not
    // used.
    if (Document.ContainsKey("light_map")) return new Vector3(128, 128, 128);
    // floor_light is parsed once into buckets keyed by 128-unit column and row, each holding a
    // list of levels with their colours.
    if (_floorLight == null) {
      _floorLight = new();
      foreach (var value in Document.GetValueOrDefault("floor_light", new Godot.Collections.Array()).AsGodotArray()) {
        var entry = value.AsGodotArray();
        var key = (entry[0].AsInt32(), entry[1].AsInt32());
        if (!_floorLight.TryGetValue(key, out var entries)) _floorLight[key] = entries = [];
        entries.Add((entry[2].AsInt32(), new Vector3(entry[3].AsSingle(), entry[4].AsSingle(), entry[5].AsSingle())));
      }
    }
    var bucket = ((int)Mathf.Floor(position.X / 128), (int)Mathf.Floor(position.Z / 128));
    // A position with no bucket gets a darker grey of 64.
    if (!_floorLight.TryGetValue(bucket, out var slots)) return new Vector3(64, 64, 64);
    var best = slots[0];
    // Picks the entry whose level is nearest the actor's height; on a tie the earlier entry is
    // kept.
    foreach (var slot in slots) if (Math.Abs(slot.level - position.Y) < Math.Abs(best.level - position.Y)) best = slot;
    return best.rgb; // closest height
  }

  public void PlaceCamera() {
    // Spherical offset around _focus: Heading turns about Y, Pitch raises it, and Distance is the
    // radius. Heading 0 and Pitch 0 place the eye at (0, 0, Distance).
    var offset = new Vector3(Mathf.Sin(Heading) * Mathf.Cos(Pitch), Mathf.Sin(Pitch), Mathf.Cos(Heading) * Mathf.Cos(Pitch)) * Distance;
    Field.SnapCamera(CameraPart.Eye, _focus + offset);
    Field.SnapCamera(CameraPart.Target, _focus);
  }

  public override void _PhysicsProcess(double delta) {
    if (Field == null || Failure.Length > 0) return;
    PlayFrames++;
    // The player can orbit the camera only when no event camera is active and the view is not
    // Controlled; pitch stays within -0.2 to 1.5 radians.
    if (!_eventCamera && !Controlled) {
      float yaw = Input.GetAxis("ps_left", "ps_right"), pitch = Input.GetAxis("ps_down", "ps_up");
      if (yaw != 0 || pitch != 0) {
        Heading += yaw * 0.03f;
        Pitch = Math.Clamp(Pitch + pitch * 0.02f, -0.2f, 1.5f);
        PlaceCamera();
      }
    }
    // Input order: a skip comes first, then an open choice, and only then does circle or start
    // advance dialogue.
    if (_events != null && _skippable && !Controlled &&
        (_skipRequested || Input.IsActionJustPressed("ps_start")))
      Skip();
    else if (_choice.HasValue) StepChoice();
    else if (_events != null)
      if (Input.IsActionJustPressed("ps_circle") || Input.IsActionJustPressed("ps_start")) Field.AdvanceDialogue();
    if (Input.IsActionJustPressed("ps_circle")) _pressedButtons |= 0x20;
    if (Input.IsActionJustPressed("ps_cross")) _pressedButtons |= 0x40;
    // Toggled every frame, so each step gated on _oddFrame below runs on every other physics
    // frame.
    _oddFrame = !_oddFrame;
    if (Input.IsActionJustPressed("ps_select")) _zoomPressed = true;
    foreach (string name in BattleButtons)
      if (Input.IsActionJustPressed(name)) _presses.Add(name);
    if (_events != null && _oddFrame) StepEvent();
    if (_oddFrame) _rain.Step();
    if (_oddFrame) Vibration.Step();
    if (_oddFrame)
      foreach (var effect in _effects.ToArray()) {
        effect.Tick();
        if (effect.Finished) { _effects.Remove(effect); effect.QueueFree(); }
      }
    if (_oddFrame && Field != null) {
      var displacement = Vector4.Zero; // temp shake vector + additive roll accumulator
      foreach (var effect in _effects) displacement += effect.Shake;
      // Shake XYZ is scaled by 1/128 with Y flipped, and W counts 4096 units per full turn, so a W
      // of 1024 rolls the camera a quarter turn.
      Field.NudgeCamera(new Vector3(displacement.X, -displacement.Y, displacement.Z) / 128,
        displacement.W * Mathf.Tau / 4096);
    }
    if (_oddFrame) {
      StepPalettes();
      StepPlatforms();
      StepSwings();
      StepGroupScripts();
      foreach (var actor in Actors.Values) { actor.StepLook(); actor.StepSounds(); }
      if (_trails.Count > 0) StepTrails();
      StepTrapPanels();
      StepCollapses();
    }
    // While Controlled, any camera roll left over from an event is reset to zero.
    if (Controlled && Field.CameraRoll != 0) {
      var rollReceipt = default(PresentationReceipt);
      Field.SetCameraScalar(CameraPart.Roll, 0, 0, false, ref rollReceipt, null, default);
    }
    ApplyCamera();
    ShowRoomGroups();
    Field.AdvancePresentation();
    // The world environment is created on demand, either for enhanced lighting or to keep existing
    // glow updated; the character light below shares the same creation step.
    if (FieldLighting.Enhanced || (Field.FieldEnvironment?.Environment.GlowEnabled ?? false)) {
      if (Field.FieldEnvironment == null) {
        Field.FieldEnvironment = new WorldEnvironment { Environment = new Godot.Environment { BackgroundMode = Godot.Environment.BGMode.ClearColor } };
        Field.AddChild(Field.FieldEnvironment);
      }
      FieldLighting.Apply(Field.FieldEnvironment.Environment);
    }
    if (CharacterQuality.Enhanced || _characterLight != null) {
      if (Field.FieldEnvironment == null) {
        Field.FieldEnvironment = new WorldEnvironment { Environment = new Godot.Environment { BackgroundMode = Godot.Environment.BGMode.ClearColor } };
        Field.AddChild(Field.FieldEnvironment);
      }
      // The character light is rebuilt if it was freed or left the scene tree.
      if (_characterLight == null || !GodotObject.IsInstanceValid(_characterLight) || !_characterLight.IsInsideTree())
        _characterLight = CharacterQuality.Light(Field.Geometry);
      CharacterQuality.Follow(_characterLight, Field.Camera, Field.FieldEnvironment);
    }
    DropNearFaces();
    bool cutscene = _eventCamera && !Controlled;
    foreach (var actor in Actors.Values) {
      if (actor.Parent != null) actor.Apply();
      actor.ProjectAsRetail(Field.Camera,
        cutscene ? EventProjection : Gameplay.Projection, cutscene ? _eventFar : 4096f);
    }
    foreach (var effect in _effects) {
      float projection = cutscene ? EventProjection : Gameplay.Projection;
      // Example: a projection of 256 with a far distance of 4096 gives a near limit of 128; with a
      // far distance of 8192 it gives 64.
      float nearLimit = projection / 2 * 4096f / (cutscene ? _eventFar : 4096f);
      effect.Projection = projection;
      effect.NearLimit = nearLimit;
    }
    PlaceSky();
    _minimap.Set(Controlled && HudShown && !_menu.Open && _shortcutFrames < 0 &&
        Battle?.Paused != true && Battle?.Hud?.Acting != true && !_lookAround,
      Gameplay.Yaw, Battle?.Drawn ?? false);
  }

  void StepEvent() {
    EventFrame++;
    // Every actor runs its clip script before any actor moves.
    foreach (var actor in Actors.Values) RunClipScript(actor);
    foreach (var actor in Actors.Values) RunClipMovement(actor);
    // sounds after movement, in the same actor order
    foreach (var actor in Actors.Values) RunClipSounds(actor);
    Battle?.ShowWeapons();
    if (!Controlled) Battle?.StepNumbers();
    if (!Controlled) Battle?.StepScripted();
    // A tinted actor keeps its tint
    foreach (var actor in Actors.Values) {
      // An actor attached to a parent takes the parent's light; any other actor takes the floor
      // light at its position.
      if (!actor.Tinted) Light(actor, actor.Parent != null ? actor.Parent.Light : FloorLight(actor));
      actor.Apply();
    }
    FadeTheDead();
    StepMaterialising();
    // Each wait is polled once per step; a finished one moves its receipt into _completions so the
    // event runner can resume it.
    foreach (var (receipt, tick) in _waits.ToArray())
      if (tick()) { _waits.Remove((receipt, tick)); _completions.Add(receipt); }
    var events = _events;
    foreach (var receipt in _completions) { var value = receipt; events.Complete(ref value); }
    _completions.Clear();
    Drive(events.AdvanceTick);
    // A failure raised while driving events stops the rest of this step.
    if (Failure.Length > 0) return;
    if (_restarts.Count > 0) {
      // The queue is cleared before Drive runs, so any restart queued during Drive waits for the
      // next step.
      var restarts = _restarts.ToArray();
      _restarts.Clear();
      Drive(() => {
        foreach (int entry in restarts) { events.Cancel(entry); events.Start(entry); }
        events.Drain();
      });
      if (Failure.Length > 0) return;
    }
    foreach (var actor in Actors.Values) actor.Apply();
    StepControl();
    foreach (var actor in Actors.Values) PlaceShadow(actor);
    // A transition is used once. Flag bit 0 sets a half arrival, bit 2 selects a matte load, and
    // zone 0 keeps the current zone. Its receipt is completed here only for matte loads, and
    // returning skips the chain check below.
    if (_pendingTransition is { } transition) {
      _pendingTransition = null;
      var receipt = _transitionReceipt;
      _transitionReceipt = null;
      int toZone = transition["zone"].AsInt32();
      var tile = transition["tile"].AsGodotArray();
      int flags = transition.GetValueOrDefault("flags", 0).AsInt32();
      float face = transition["facing"].AsSingle();
      _arrival = (tile[0].AsInt32(), tile[1].AsInt32(), face, transition.GetValueOrDefault("level", 0).AsInt32());
      _arrivalHalf = (flags & 1) != 0;
      bool matte = (flags & 4) != 0;
      LoadRoom(toZone == 0 ? Zone : toZone, transition["map"].AsInt32(), false, matte, toZone != 0);
      if (matte && receipt is { } completed) _completions.Add(completed);
      return;
    }
    // A chained event starts only once event 0 is no longer active.
    if (_pendingChain.Length > 0 && !Active(0)) {
      string next = _pendingChain; _pendingChain = "";
      StartEvent(next);
    }
  }
}
