/*
 * Draws a minimap in the bottom-right corner of the control, showing room squares colored by room
 * state, straight lines joining rooms in list order, and dots for living enemies, party members
 * and the commander. Initialize and SetFloor supply the references, and _Draw returns early until
 * both a floor and a commander are set. _Draw first builds a world bounding box from the rooms,
 * then places every shape through WorldToMap using that box and one uniform scale.
 */
using AshesOfGrace.Characters;
using AshesOfGrace.Combat;
using AshesOfGrace.World;
using Godot;
using System.Collections.Generic;

namespace AshesOfGrace.UI;

/// <summary>
/// Minimap showing floor layout with locations of player, party, and enemies.
/// </summary>
public partial class Minimap : Control
{
    // === Configuration ===

    [Export] public float MapSize { get; set; } = 180f;
    /// <summary>
    /// Base alpha for everything drawn; backgrounds and borders use a fraction of it, and the dots
    /// use 1.5 times it so they stand out over the rooms.
    /// </summary>
    [Export] public float Opacity { get; set; } = 0.4f;

    // === References ===

    private Commander _commander;
    /// <summary>
    /// Entries may be null; _Draw skips those.
    /// </summary>
    private List<PartyMember> _members;
    private FloorGenerator _floor;

    /// <summary>
    /// Initializes the minimap with references.
    /// </summary>
    public void Initialize(Commander commander, List<PartyMember> members)
    {
        _commander = commander;
        _members = members;
    }

    /// <summary>
    /// Sets the floor to show.
    /// </summary>
    public void SetFloor(FloorGenerator floor)
    {
        _floor = floor;
    }

    public override void _Process(double delta)
    {
        // Characters move every frame, so a redraw is requested each frame to keep the dots
        // current.
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_floor == null || _commander == null)
            return;

        // Calculate bounds
        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;
        // Each room is treated as a square reaching HalfRoom on each side of its center.
        float roomWorldSize = FloorGenerator.HalfRoom;

        // With no rooms the minimums stay at MaxValue and the maximums at MinValue, so the width
        // comes out negative and the check below returns.
        foreach (var room in _floor.Rooms)
        {
            var pos = room.GlobalPosition;
            minX = Mathf.Min(minX, pos.X - roomWorldSize);
            minY = Mathf.Min(minY, pos.Y - roomWorldSize);
            maxX = Mathf.Max(maxX, pos.X + roomWorldSize);
            maxY = Mathf.Max(maxY, pos.Y + roomWorldSize);
        }

        float worldWidth = maxX - minX;
        float worldHeight = maxY - minY;

        // Stops on an empty or degenerate floor and avoids dividing by a near-zero extent.
        if (worldWidth < 1 || worldHeight < 1)
            return;

        // Scale to fit map size
        float scale = MapSize / Mathf.Max(worldWidth, worldHeight);
        float mapWidth = worldWidth * scale;
        float mapHeight = worldHeight * scale;

        // Position in bottom-right corner
        var mapOrigin = new Vector2(
            Size.X - mapWidth - 8,
            Size.Y - mapHeight - 8
        );

        // Background
        DrawRect(
            new Rect2(mapOrigin - new Vector2(4, 4), new Vector2(mapWidth + 8, mapHeight + 8)),
            new Color(0.05f, 0.05f, 0.08f, Opacity * 0.8f)
        );

        // Draw rooms
        foreach (var room in _floor.Rooms)
        {
            var roomMapPos = WorldToMap(room.GlobalPosition, minX, minY, scale, mapOrigin);
            float roomSize = roomWorldSize * 2 * scale;

            // Room color based on state
            Color roomColor;
            // Cleared is tested first, so a room that is both cleared and activated shows green.
            if (room.Cleared)
                roomColor = new Color(0.2f, 0.5f, 0.2f, Opacity); // Green - cleared
            else if (room.Activated)
                roomColor = new Color(0.7f, 0.3f, 0.2f, Opacity); // Red - has enemies
            else
                roomColor = new Color(0.2f, 0.2f, 0.3f, Opacity); // Dark blue - not visited

            DrawRect(
                new Rect2(roomMapPos - new Vector2(roomSize / 2, roomSize / 2), new Vector2(roomSize, roomSize)),
                roomColor
            );

            // Draw room border
            DrawRect(
                new Rect2(roomMapPos - new Vector2(roomSize / 2, roomSize / 2), new Vector2(roomSize, roomSize)),
                new Color(0.4f, 0.4f, 0.5f, Opacity * 0.6f),
                false,
                1
            );
        }

        // Draw corridors (simple lines between rooms)
        for (int i = 0; i < _floor.Rooms.Count - 1; i++)
        {
            // Lines join consecutive rooms in list order and are drawn after the rooms, so they
            // lie on top of them.
            var from = WorldToMap(_floor.Rooms[i].GlobalPosition, minX, minY, scale, mapOrigin);
            var to = WorldToMap(_floor.Rooms[i + 1].GlobalPosition, minX, minY, scale, mapOrigin);
            DrawLine(from, to, new Color(0.3f, 0.3f, 0.4f, Opacity * 0.8f), 2);
        }

        // Draw enemies (red dots)
        var enemies = GetTree().GetNodesInGroup("enemies");
        foreach (var node in enemies)
        {
            if (node is Node2D enemy)
            {
                // Enemies without a HealthComponent are still drawn; only those reporting dead are
                // hidden.
                var health = enemy.GetNodeOrNull<HealthComponent>("HealthComponent");
                if (health == null || !health.IsDead)
                {
                    var enemyMapPos = WorldToMap(enemy.GlobalPosition, minX, minY, scale, mapOrigin);
                    DrawCircle(enemyMapPos, 2, new Color(1, 0.3f, 0.3f, Opacity));
                }
            }
        }

        // Draw party members (colored by class)
        foreach (var member in _members)
        {
            if (member?.Health == null || member.Health.IsDead)
                continue;

            // Falls back to green when the member has no class or the class has no color.
            var classColor = member.AssignedClass?.ClassColor ?? new Color(0.2f, 0.9f, 0.4f);
            var memberMapPos = WorldToMap(member.GlobalPosition, minX, minY, scale, mapOrigin);
            // Keeps the class RGB but replaces its alpha with the minimap's.
            DrawCircle(memberMapPos, 3, new Color(classColor.R, classColor.G, classColor.B, Opacity * 1.5f));
        }

        // Draw commander (light blue, larger)
        var commanderMapPos = WorldToMap(_commander.GlobalPosition, minX, minY, scale, mapOrigin);
        // Drawn last so the commander sits above every other dot.
        DrawCircle(commanderMapPos, 4, new Color(0.3f, 0.7f, 1, Opacity * 1.5f));
    }

    /// <summary>
    /// Converts world position to minimap position.
    /// </summary>
    private Vector2 WorldToMap(Vector2 worldPos, float minX, float minY, float scale, Vector2 mapOrigin)
    {
        // Offset from the box's minimum corner, scaled, then shifted to the map origin: a point
        // 1000 units right of minX at scale 0.09 lands 90 pixels right of mapOrigin.
        return mapOrigin + new Vector2(
            (worldPos.X - minX) * scale,
            (worldPos.Y - minY) * scale
        );
    }
}
