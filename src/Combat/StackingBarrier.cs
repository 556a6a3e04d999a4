/*
 * Holds a capped count of charges that follow a party member each frame and are drawn as dots
 * orbiting them. Callers add charges with AddStack and spend them with TryConsumeStack.
 */
using AshesOfGrace.Characters;
using Godot;

namespace AshesOfGrace.Combat;

public partial class StackingBarrier : Node2D
{
    private const float OrbitRadius = 16f;

    public PartyMember? OwnerMember { get; set; }
    public int Stacks { get; private set; }
    public int MaxStacks { get; set; } = 5;

    private float _spinTime;

    public override void _Process(double delta)
    {
        _spinTime += (float)delta;
        if (OwnerMember != null && GodotObject.IsInstanceValid(OwnerMember))
        {
            GlobalPosition = OwnerMember.GlobalPosition;
        }
        QueueRedraw();
    }

    public void AddStack()
    {
        if (Stacks < MaxStacks)
        {
            Stacks++;
        }
    }

    /// <summary>
    /// Returns false when there is nothing to spend. Spending the last stack frees the barrier, but
    /// a barrier that never gained a stack stays in place.
    /// </summary>
    public bool TryConsumeStack()
    {
        if (Stacks <= 0) return false;
        Stacks--;
        if (Stacks <= 0)
        {
            QueueFree();
        }
        return true;
    }

    public override void _Draw()
    {
        if (Stacks <= 0)
        {
            return;
        }
        for (int i = 0; i < Stacks; i++)
        {
            // Spaces the dots evenly, for example four dots 90° apart, all turning at 1.5 rad/s.
            float angle = _spinTime * 1.5f + Mathf.Tau * i / Stacks;
            Vector2 offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * OrbitRadius;
            DrawCircle(offset, 2.5f, new Color(0.85f, 0.9f, 1f, 0.95f));
        }
    }
}
