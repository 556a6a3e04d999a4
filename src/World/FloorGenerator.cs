/*
 * Builds one dungeon floor as child nodes of this node. It generates a random self-avoiding walk
 * on an integer grid, one cell per room, and records which sides each room opens onto. It then
 * spawns each room with floor, walls, optional template obstacles and an entry trigger, plus a
 * corridor and gate toward the next room. Every wall and obstacle rectangle is also stamped into
 * the shared PathGrid in world coordinates. Generate must run first; OpenGatesForRoom then opens
 * the gate standing in front of a given room.
 */
using Godot;
using System;
using System.Collections.Generic;
using AshesOfGrace.Core;

namespace AshesOfGrace.World;

/// <summary>
/// Maze-like floor generator. Instead of a linear left→right corridor, rooms
/// are arranged on a 2D GRID along a winding path and connected with openings
/// only between consecutive, orthogonally adjacent rooms. Corridors are short,
/// and the path twists and turns — you can't see the whole floor at once.
/// </summary>
public partial class FloorGenerator : Node2D
{
    /// <summary>
    /// Rooms are square and centered on their position; interior spans -250..250 on each axis.
    /// </summary>
    public const float RoomSize = 500f;
    public const float CorridorWidth = 100f;
    /// <summary>
    /// Room centers are RoomSize + CorridorLength = 650 apart, so exactly 150 units of corridor
    /// remain between facing room edges.
    /// </summary>
    public const float CorridorLength = 150f; // interior distance between adjacent rooms (thin wall between them)
    public const float HalfRoom = RoomSize / 2f;
    /// <summary>
    /// Also used as the template cell size, so a 500-unit room holds 20 x 20 template cells.
    /// </summary>
    private const float WallThickness = 25f;

    /// <summary>
    /// One grid is shared with every room and receives all wall, corridor and obstacle rectangles.
    /// </summary>
    public PathGrid PathGrid { get; } = new PathGrid();

    private readonly List<Room> _rooms = new();
    public IReadOnlyList<Room> Rooms => _rooms;

    /// <summary>
    /// Each gate is tagged with the index of the room it leads into; OpenGatesForRoom searches this
    /// list.
    /// </summary>
    private readonly List<Gate> _gates = new();

    // ===== ENTRY POINT =====
    public Vector2 Generate(List<RoomType> roomSequence, PackedScene enemyScene, int floorNumber)
    {
        // Element i is the grid cell of room i; consecutive cells differ by one orthogonal step.
        var gridPositions = CalculateSnakingPath(roomSequence.Count);
        var roomOpenings = new List<HashSet<Direction>>();
        for (int i = 0; i < roomSequence.Count; i++)
            roomOpenings.Add(new HashSet<Direction>());

        for (int i = 0; i < roomSequence.Count - 1; i++)
        {
            // The step is a unit vector, so exactly one branch matches. Positive Y is downward in
            // Godot, hence Bottom.
            var dir = gridPositions[i + 1] - gridPositions[i];
            if (dir.X > 0) { roomOpenings[i].Add(Direction.Right); roomOpenings[i + 1].Add(Direction.Left); }
            else if (dir.X < 0) { roomOpenings[i].Add(Direction.Left); roomOpenings[i + 1].Add(Direction.Right); }
            else if (dir.Y > 0) { roomOpenings[i].Add(Direction.Bottom); roomOpenings[i + 1].Add(Direction.Top); }
            else if (dir.Y < 0) { roomOpenings[i].Add(Direction.Top); roomOpenings[i + 1].Add(Direction.Bottom); }
        }

        for (int i = 0; i < roomSequence.Count; i++)
        {
            var worldPos = GridToWorld(gridPositions[i]);
            // Openings must be known before CreateRoom, because walls are built with gaps only on
            // those sides.
            var room = CreateRoom(roomSequence[i], worldPos, enemyScene, floorNumber, i, roomOpenings[i]);
            _rooms.Add(room);
            AddChild(room);

            if (i < roomSequence.Count - 1)
            {
                var nextPos = GridToWorld(gridPositions[i + 1]);
                CreateCorridor(worldPos, nextPos, i);
            }
        }

        // Returns a point 210 units below the first room's center, in global coordinates.
        return _rooms[0].GlobalPosition + new Vector2(0, 210);
    }

    // ===== MAZE GENERATION =====
    // Random self-avoiding walk on a grid. At each step, picks a random unvisited neighbor,
    // biasing toward continuing in the same direction (to avoid chaotic jitter).
    // Backs out of dead ends and tries again from the previous room.

    private List<Vector2I> CalculateSnakingPath(int count)
    {
        // The walk always starts at cell (0,0).
        var positions = new List<Vector2I>();
        var visited = new HashSet<Vector2I>();
        var rng = new RandomNumberGenerator();
        rng.Randomize();

        var current = Vector2I.Zero;
        positions.Add(current);
        visited.Add(current);

        // Start heading in a random direction
        var directions = new[] { new Vector2I(0, -1), new Vector2I(1, 0), new Vector2I(0, 1), new Vector2I(-1, 0) };
        // The first heading only sets which neighbor gets the forward bonus on the first step.
        var currentDir = directions[(int)(rng.Randi() % 4)];

        // The loop counter tracks rooms placed. On backtracking it effectively drops by one so the
        // removed room gets placed again.
        for (int i = 1; i < count; i++)
        {
            // Gather unvisited neighbors
            var candidates = new List<(Vector2I dir, int weight)>();
            foreach (var d in directions)
            {
                var cell = current + d;
                // Cells abandoned by backtracking stay in visited, so the walk never re-enters
                // them.
                if (visited.Contains(cell)) continue;
                // Example: heading right with up, right and down free gives weights 1, 3, 1, so
                // continuing straight has a 3/5 chance.
                int weight = (d == currentDir) ? 3 : 1; // prefer continuing forward
                candidates.Add((d, weight));
            }

            if (candidates.Count == 0)
            {
                // Dead end — backtrack to previous room and try again there
                if (positions.Count <= 1) break; // stuck, no more unvisited neighbors
                // Removes the stuck cell and resumes from the one before it. The heading is kept.
                positions.RemoveAt(positions.Count - 1);
                current = positions[positions.Count - 1];
                // Subtracting 2 then letting the for-loop add 1 leaves a net decrease of 1,
                // matching the one removed position.
                i -= 2;
                continue;
            }

            // Weighted random pick
            int totalWeight = 0;
            foreach (var c in candidates) totalWeight += c.weight;
            // roll lies in 0..totalWeight-1. Cumulative sums map it to a candidate. With weights
            // 1, 3, 1, rolls 0, 1-3 and 4 pick the first, second and third.
            int roll = (int)(rng.Randi() % totalWeight);
            int acc = 0;
            Vector2I chosenDir = candidates[0].dir;
            foreach (var c in candidates)
            {
                acc += c.weight;
                if (roll < acc) { chosenDir = c.dir; break; }
            }

            current += chosenDir;
            currentDir = chosenDir;
            positions.Add(current);
            visited.Add(current);
        }

        return positions;
    }

    private Vector2 GridToWorld(Vector2I gridPos)
    {
        // Example: cell (1,-2) maps to (650,-1300).
        float gridSpacing = RoomSize + CorridorLength; // 500 + 150 = 650 (centers)
        return new Vector2(gridPos.X * gridSpacing, gridPos.Y * gridSpacing);
    }

    // ===== ROOM CREATION =====

    private Room CreateRoom(RoomType type, Vector2 position, PackedScene enemyScene, int floorNumber, int roomIndex, HashSet<Direction> openings)
    {
        var room = new Room();
        room.Position = position;
        room.RoomType = type;
        room.EnemyScene = enemyScene;
        // Example: floor 2 gives 4 + 2*2 = 8 enemies.
        room.EnemyCount = 4 + floorNumber * 2;
        room.ArenaSize = 210f;
        room.RoomIndex = roomIndex;
        room.Name = $"Room_{roomIndex}";
        // The room shares the generator's grid rather than owning one.
        room.PathGrid = PathGrid;

        var bg = new ColorRect();
        bg.OffsetLeft = -HalfRoom; bg.OffsetTop = -HalfRoom;
        bg.OffsetRight = HalfRoom; bg.OffsetBottom = HalfRoom;
        bg.Color = GetFloorColor(type, floorNumber);
        room.AddChild(bg);

        // Faint grid pattern overlaid on the floor — gives spatial reference for
        // enemy pathfinding and tiles have subtle variation.
        var grid = new GridBackground();
        grid.AreaSize = new Vector2(RoomSize, RoomSize);
        room.AddChild(grid);

        // Walls are built before the template so interior obstacles are added after them in the
        // grid.
        BuildRoomWalls(room, openings);

        // Pick may return null, in which case the room gets no interior obstacles or spawn points
        // from a template.
        var template = RoomTemplateLibrary.Pick(type);
        if (template != null)
            ApplyTemplate(room, template);

        // Layer 0 with mask 1 means this trigger detects bodies on layer 1 but is itself not
        // detected. Its 440 x 440 area sits 30 units inside each wall.
        var entryArea = new Area2D { Name = "EntryTrigger" };
        entryArea.CollisionLayer = 0;
        entryArea.CollisionMask = 1;
        var entryShape = new CollisionShape2D();
        var entryRect = new RectangleShape2D();
        entryRect.Size = new Vector2(RoomSize - 60, RoomSize - 60);
        entryShape.Shape = entryRect;
        entryArea.AddChild(entryShape);
        room.AddChild(entryArea);

        return room;
    }

    private void ApplyTemplate(Room room, RoomTemplate template)
    {
        // Template cells are the same size as wall thickness, so character coordinates map onto a
        // 20 x 20 grid.
        float cellSize = WallThickness;
        float half = cellSize / 2f;

        var obstacleBody = new StaticBody2D { Name = "InteriorObstacles" };
        obstacleBody.CollisionLayer = 2;
        obstacleBody.CollisionMask = 0;
        room.AddChild(obstacleBody);

        var decoHolder = new Node2D { Name = "ObstacleVisuals" };
        room.AddChild(decoHolder);

        var pillarColor = new Color(0.3f, 0.27f, 0.36f);

        foreach (var (cx, cy, ch) in template.Cells())
        {
            // Converts a column to its cell center in room-local space: column 0 gives -237.5,
            // column 19 gives 237.5.
            float worldX = cx * cellSize - HalfRoom + half;
            float worldY = cy * cellSize - HalfRoom + half;
            var cellCenter = new Vector2(worldX, worldY);

            switch (ch)
            {
                case '#':
                    // The room's position is passed so the PathGrid entry lands in world space
                    // while the collision shape stays room-local.
                    AddWallSegment(obstacleBody, cellCenter, new Vector2(cellSize, cellSize), room.Position);
                    var pillar = new ColorRect();
                    pillar.OffsetLeft = worldX - half; pillar.OffsetTop = worldY - half;
                    pillar.OffsetRight = worldX + half; pillar.OffsetBottom = worldY + half;
                    pillar.Color = pillarColor;
                    decoHolder.AddChild(pillar);
                    break;

                case 'S':
                    // 'S' appends spawn points in template order.
                    room.EnemySpawnPoints.Add(cellCenter);
                    break;

                case 'B':
                    // 'B' is inserted at the front, so it is the first entry in the spawn list.
                    room.EnemySpawnPoints.Insert(0, cellCenter);
                    break;

                case 'C':
                // These three characters only add a colored 24 x 24 square and have no collision
                // or grid effect.
                case 'M':
                case '~':
                    var marker = new Polygon2D();
                    marker.Position = cellCenter;
                    marker.Polygon = new[]
                    {
                        new Vector2(-12, -12), new Vector2(12, -12),
                        new Vector2(12, 12), new Vector2(-12, 12)
                    };
                    marker.Color = ch switch
                    {
                        'C' => new Color(1f, 0.85f, 0.2f, 1f),      // gold
                        'M' => new Color(0.4f, 0.9f, 1f, 1f),       // sky blue
                        '~' => new Color(0.7f, 0.5f, 1f, 1f),       // purple
                        _ => new Color(1f, 1f, 1f, 1f)
                    };
                    decoHolder.AddChild(marker);
                    break;
            }
        }
    }

    private void BuildRoomWalls(Room room, HashSet<Direction> openings)
    {
        var wallsBody = new StaticBody2D { Name = "Walls" };
        wallsBody.CollisionLayer = 2;
        wallsBody.CollisionMask = 0;
        room.AddChild(wallsBody);

        var worldOrigin = room.Position;
        var halfRoom = RoomSize / 2f;
        // Each side with an opening is split into two segments of length halfRoom - segmentSplit =
        // 200. They are centered at ±150, covering 50..250 and -250..-50 and leaving a 100-unit
        // gap that matches CorridorWidth.
        float segmentSplit = 50f;
        float wt = WallThickness;

        if (openings.Contains(Direction.Left))
        {
            // Walls sit just outside the room edge, centered at ±262.5, so they never intrude on
            // the 500-unit interior.
            AddWallSegment(wallsBody, new Vector2(-halfRoom - wt/2, -(halfRoom + segmentSplit)/2), new Vector2(wt, halfRoom - segmentSplit), worldOrigin);
            AddWallSegment(wallsBody, new Vector2(-halfRoom - wt/2,  (halfRoom + segmentSplit)/2), new Vector2(wt, halfRoom - segmentSplit), worldOrigin);
        }
        else
        {
            // A closed side is one solid segment 525 units long.
            AddWallSegment(wallsBody, new Vector2(-halfRoom - wt/2, 0), new Vector2(wt, RoomSize + wt), worldOrigin);
        }

        if (openings.Contains(Direction.Right))
        {
            AddWallSegment(wallsBody, new Vector2(halfRoom + wt/2, -(halfRoom + segmentSplit)/2), new Vector2(wt, halfRoom - segmentSplit), worldOrigin);
            AddWallSegment(wallsBody, new Vector2(halfRoom + wt/2,  (halfRoom + segmentSplit)/2), new Vector2(wt, halfRoom - segmentSplit), worldOrigin);
        }
        else
        {
            AddWallSegment(wallsBody, new Vector2(halfRoom + wt/2, 0), new Vector2(wt, RoomSize + wt), worldOrigin);
        }

        if (openings.Contains(Direction.Top))
        {
            AddWallSegment(wallsBody, new Vector2(-(halfRoom + segmentSplit)/2, -halfRoom - wt/2), new Vector2(halfRoom - segmentSplit, wt), worldOrigin);
            AddWallSegment(wallsBody, new Vector2( (halfRoom + segmentSplit)/2, -halfRoom - wt/2), new Vector2(halfRoom - segmentSplit, wt), worldOrigin);
        }
        else
        {
            AddWallSegment(wallsBody, new Vector2(0, -halfRoom - wt/2), new Vector2(RoomSize + wt, wt), worldOrigin);
        }

        if (openings.Contains(Direction.Bottom))
        {
            AddWallSegment(wallsBody, new Vector2(-(halfRoom + segmentSplit)/2, halfRoom + wt/2), new Vector2(halfRoom - segmentSplit, wt), worldOrigin);
            AddWallSegment(wallsBody, new Vector2( (halfRoom + segmentSplit)/2, halfRoom + wt/2), new Vector2(halfRoom - segmentSplit, wt), worldOrigin);
        }
        else
        {
            AddWallSegment(wallsBody, new Vector2(0, halfRoom + wt/2), new Vector2(RoomSize + wt, wt), worldOrigin);
        }

        // Visuals
        var wallColor = new Color(0.25f, 0.22f, 0.3f);
        // These visual strips are drawn on all four sides whether or not a side has an opening.
        // Only the collision shapes and PathGrid reflect the gaps. The left and right strips are
        // 550 long to cover the corners.
        AddWallVisual(room, -halfRoom - wt, -halfRoom - wt, wt, RoomSize + wt*2, wallColor);
        AddWallVisual(room,  halfRoom,       -halfRoom - wt, wt, RoomSize + wt*2, wallColor);
        AddWallVisual(room, -halfRoom,       -halfRoom - wt, RoomSize, wt, wallColor);
        AddWallVisual(room, -halfRoom,        halfRoom,       RoomSize, wt, wallColor);
    }

    /// <summary>
    /// Adds a collision segment (of a local-space origin anchor) and registers its
    /// world rect as an obstacle in the shared PathGrid. worldOrigin is the
    /// room's world position so the grid uses world coords.
    /// </summary>
    private void AddWallSegment(StaticBody2D parent, Vector2 position, Vector2 size, Vector2 worldOrigin)
    {
        var shape = new CollisionShape2D();
        var rect = new RectangleShape2D();
        rect.Size = size;
        shape.Shape = rect;
        shape.Position = position;
        parent.AddChild(shape);

        // The shape's position is relative to its parent body. Adding worldOrigin gives the world
        // rectangle. Corridors pass zero because their coordinates are already in this node's
        // space.
        PathGrid.MarkRect(worldOrigin + position, size);
    }

    private void AddWallVisual(Node parent, float x, float y, float w, float h, Color color)
    {
        var visual = new ColorRect();
        visual.OffsetLeft = x; visual.OffsetTop = y;
        visual.OffsetRight = x + w; visual.OffsetBottom = y + h;
        visual.Color = color;
        parent.AddChild(visual);
    }

    // ===== CORRIDOR CREATION =====

    private void CreateCorridor(Vector2 fromPos, Vector2 toPos, int roomIndex)
    {
        // Rooms are one grid step apart on one axis, so the normalized direction is exactly
        // axis-aligned and the horizontal test is unambiguous.
        var direction = (toPos - fromPos).Normalized();
        var midPoint = (fromPos + toPos) / 2f;
        bool horizontal = Mathf.Abs(direction.X) > Mathf.Abs(direction.Y);

        var bg = new ColorRect();
        if (horizontal)
        {
            // Example: centers 650 apart give 650 - 500 = 150, the gap between the two room edges.
            float length = Mathf.Abs(toPos.X - fromPos.X) - RoomSize;
            bg.OffsetLeft = midPoint.X - length/2f; bg.OffsetTop = midPoint.Y - CorridorWidth/2f;
            bg.OffsetRight = midPoint.X + length/2f; bg.OffsetBottom = midPoint.Y + CorridorWidth/2f;
        }
        else
        {
            float length = Mathf.Abs(toPos.Y - fromPos.Y) - RoomSize;
            bg.OffsetLeft = midPoint.X - CorridorWidth/2f; bg.OffsetTop = midPoint.Y - length/2f;
            bg.OffsetRight = midPoint.X + CorridorWidth/2f; bg.OffsetBottom = midPoint.Y + length/2f;
        }
        bg.Color = new Color(0.1f, 0.1f, 0.14f, 1);
        AddChild(bg);

        var corridorBody = new StaticBody2D();
        corridorBody.CollisionLayer = 2;
        corridorBody.CollisionMask = 0;
        AddChild(corridorBody);

        if (horizontal)
        {
            float length = Mathf.Abs(toPos.X - fromPos.X) - RoomSize;
            // Side walls sit at ±(50 + 12.5) = ±62.5 from the corridor centerline, bordering the
            // 100-unit floor strip.
            AddWallSegment(corridorBody, new Vector2(midPoint.X, midPoint.Y - CorridorWidth/2 - WallThickness/2), new Vector2(length, WallThickness), Vector2.Zero);
            AddWallSegment(corridorBody, new Vector2(midPoint.X, midPoint.Y + CorridorWidth/2 + WallThickness/2), new Vector2(length, WallThickness), Vector2.Zero);
        }
        else
        {
            float length = Mathf.Abs(toPos.Y - fromPos.Y) - RoomSize;
            AddWallSegment(corridorBody, new Vector2(midPoint.X - CorridorWidth/2 - WallThickness/2, midPoint.Y), new Vector2(WallThickness, length), Vector2.Zero);
            AddWallSegment(corridorBody, new Vector2(midPoint.X + CorridorWidth/2 + WallThickness/2, midPoint.Y), new Vector2(WallThickness, length), Vector2.Zero);
        }

        var gate = new Gate();
        // The gate belongs to the destination room, so opening room k's gates unblocks the way
        // into room k.
        gate.RoomIndex = roomIndex + 1;
        if (horizontal)
        {
            // The gate is placed in the destination room's wall facing the source. Moving right
            // from x=0 to x=650 gives 650 - 262.5 = 387.5; moving left from 650 to 0 gives 0 +
            // 262.5 = 262.5.
            float gateX = toPos.X - (direction.X > 0 ? RoomSize/2 + WallThickness/2 : -RoomSize/2 - WallThickness/2);
            gate.Position = new Vector2(gateX, toPos.Y);
            // A 25 x 100 gate exactly fills the wall gap left by BuildRoomWalls.
            gate.SetSize(new Vector2(WallThickness, CorridorWidth));
        }
        else
        {
            float gateY = toPos.Y - (direction.Y > 0 ? RoomSize/2 + WallThickness/2 : -RoomSize/2 - WallThickness/2);
            gate.Position = new Vector2(toPos.X, gateY);
            gate.SetSize(new Vector2(CorridorWidth, WallThickness));
        }
        _gates.Add(gate);
        AddChild(gate);
    }

    public void OpenGatesForRoom(int roomIndex)
    {
        // Matches every gate tagged with the room index; an index with no gate opens nothing.
        foreach (var gate in _gates)
        {
            if (gate.RoomIndex == roomIndex)
                gate.Open();
        }
    }

    private Color GetFloorColor(RoomType type, int floor)
    {
        // Floors 1 to 3 have their own tint; any other floor number reuses the floor 1 color.
        Color baseColor = floor switch
        {
            1 => new Color(0.12f, 0.12f, 0.16f, 1),
            2 => new Color(0.14f, 0.10f, 0.14f, 1),
            3 => new Color(0.16f, 0.08f, 0.10f, 1),
            _ => new Color(0.12f, 0.12f, 0.16f, 1)
        };
        // Boss rooms add 0.04 to the red channel of the floor color.
        if (type == RoomType.Boss)
            return new Color(baseColor.R + 0.04f, baseColor.G, baseColor.B, 1);
        return baseColor;
    }
}
