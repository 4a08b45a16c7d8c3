using System.Numerics;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;

namespace Cross_platform.Sim.World;

/// <summary>
/// Chases the nearest live player in aggro range (or whoever hit it lately), strikes it when in
/// reach, and walks home past its leash, healing once there.
/// </summary>
internal sealed class MonsterBrain : IBrain
{
    bool _returning;

    public void Think(SimWorld world, Entity self)
    {
        self.MoveX = self.MoveZ = 0f;
        self.CastSlot = 255;
        self.TargetId = 0;
        if (Archetypes.Get(self.Archetype) is not { } arch) return;

        var fromHome = SimWorld.HorizontalDistance(self.Position, self.HomePosition);
        if (fromHome > arch.LeashRadius) _returning = true;
        // Hit lately: look as far as the leash, so a player can't snipe it from beyond its aggro.
        var hurt = world.Tick - self.LastCombatTick < SimConfig.Ticks(5f);
        Entity target = null;
        var best = hurt ? arch.LeashRadius : arch.AggroRadius;
        if (!_returning)
            foreach (var p in world.Entities)
            {
                if (p.Kind != EntityKind.Player || p.Dead || !world.Hostile(self, p)
                    || SimWorld.HorizontalDistance(p.Position, self.HomePosition) > arch.LeashRadius) continue;
                var d = SimWorld.HorizontalDistance(p.Position, self.Position);
                if (d <= best) { best = d; target = p; }
            }

        if (target != null)
        {
            self.TargetId = target.Id;
            if (best <= arch.AttackRange) self.CastSlot = 0;
            else WalkToward(self, target.Position);
        }
        else if (fromHome > 0.5f) WalkToward(self, self.HomePosition);
        else
        {
            _returning = false;
            if (!hurt) self.Hp = self.MaxHp;
        }
    }

    internal static void WalkToward(Entity self, Vector3 to)
    {
        var d = new Vector2(to.X - self.Position.X, to.Z - self.Position.Z);
        if (d.LengthSquared() < 1e-6f) return;
        d = Vector2.Normalize(d);
        self.MoveX = d.X;
        self.MoveZ = d.Y;
    }
}

/// <summary>The test population: strolls to random spots near home and never fights.</summary>
internal sealed class WandererBrain : IBrain
{
    Vector3 _goal;
    int _nextPick;

    public void Think(SimWorld world, Entity self)
    {
        self.MoveX = self.MoveZ = 0f;
        self.CastSlot = 255;
        if (world.Tick >= _nextPick)
        {
            var angle = world.Rng.Range(0f, MathF.PI * 2f);
            var r = world.Rng.Range(1f, 6f);
            _goal = self.HomePosition + new Vector3(MathF.Sin(angle) * r, 0f, MathF.Cos(angle) * r);
            _nextPick = world.Tick + SimConfig.Ticks(world.Rng.Range(3f, 8f));
        }
        if (SimWorld.HorizontalDistance(self.Position, _goal) > 0.3f) MonsterBrain.WalkToward(self, _goal);
    }
}
