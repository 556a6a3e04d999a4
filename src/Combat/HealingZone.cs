/*
 * A timed area effect that, every TickInterval seconds, restores health to the "commander" node
 * and composure to each PartyMember in the "party" group standing within Radius, then frees itself
 * once Duration has passed. _PhysicsProcess advances both timers, triggers the heal and requests a
 * redraw every frame so _Draw can fade the circles from _age.
 */
using Godot;
using AshesOfGrace.Characters;
namespace AshesOfGrace.Combat;

public partial class HealingZone : Node2D
{
    public float Radius { get; set; } = 90f;
    public float HealPerTick { get; set; } = 8f;
    public float TickInterval { get; set; } = 0.4f;
    public float Duration { get; set; } = 3f;

    float _age;
    float _tickTimer;

    public override void _PhysicsProcess(double delta)
    {
        float dt = (float)delta;
        _age += dt;
        _tickTimer += dt;
        if (_tickTimer >= TickInterval)
        {
            // Resetting to zero drops any overshoot, so with a 0.25 s frame step and a 0.4 s
            // interval the ticks land at 0.5 s and 1.0 s, not every 0.4 s.
            _tickTimer = 0f;
            HealInRadius();
        }
        if (_age >= Duration) QueueFree();
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Fades in to full opacity by 0.25 s.
        float fade = Mathf.Min(_age * 4f, 1f);
        // Stays above 1 until the last half second, then drops linearly, e.g. Duration 3 at age
        // 2.75 gives 0.5.
        float fadeOut = Mathf.Max(0f, 1f - (_age - (Duration - 0.5f)) / 0.5f);
        float a = Mathf.Min(fade, fadeOut);
        DrawCircle(Vector2.Zero, Radius, new Color(0.95f, 0.85f, 0.30f, a * 0.18f));
        float pulse = 0.5f + 0.5f * Mathf.Sin(_age * 6f);
        DrawArc(Vector2.Zero, Radius, 0f, Mathf.Tau, 32,
                new Color(1f, 0.95f, 0.50f, a * 0.7f), 2.5f);
        DrawArc(Vector2.Zero, Radius * 0.7f, 0f, Mathf.Tau, 24,
                new Color(1f, 0.95f, 0.50f, a * pulse * 0.4f), 1.5f);
    }

    void HealInRadius()
    {
        if (GetTree().GetFirstNodeInGroup("commander") is Node2D commander)
        {
            if (GlobalPosition.DistanceTo(commander.GlobalPosition) <= Radius)
            {
                var h = commander.GetNodeOrNull<HealthComponent>("HealthComponent");
                h?.Heal(HealPerTick);
            }
        }
        foreach (var n in GetTree().GetNodesInGroup("party"))
        {
            if (n is PartyMember m)
            {
                if (GlobalPosition.DistanceTo(m.GlobalPosition) <= Radius)
                {
                    m.HealComposure(HealPerTick);
                }
            }
        }
    }
}
