using System.Numerics;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.Movement;
using Cross_platform.Sim.World;

namespace Cross_platform.Server;

/// <summary>
/// Заселяет live-мир NPC по спавн-точкам зоны и оживляет их по таймеру.
/// Каждая точка держит заявленное число слотов. Погибший NPC лежит трупом CorpseTicks, потом
/// убирается. Свободный слот ждёт случайный интервал и спавнится заново в случайном месте
/// радиуса, а не в "той же точке".
///
/// Случайность берётся из СИДированного <see cref="SimRng"/>.
/// </summary>
public sealed class Spawner
{
    private readonly SimWorld _world;
    private readonly List<Point> _points = new();
    private readonly SimRng _rng;

    public Action<string>? Log { get; set; }

    /// <summary>
    /// Точка, к которой поворачивается вновь заселённый NPC. Если не задана или NPC стоит
    /// почти на ней, остаётся случайный yaw.
    /// </summary>
    public Vector3? NpcFaceToward { get; set; }

    /// <summary>
    /// Если выключить, погибшие NPC останутся мёртвыми — удобно в тестах, где нужно смотреть на
    /// исходную сцену, а не на то, что уже успело перезаселиться.
    /// </summary>
    public bool Respawns { get; set; } = true;

    public Spawner(SimWorld world, IEnumerable<SpawnPoint> points, uint seed = 0x5A11u)
    {
        _world = world;
        _rng = new SimRng(seed);
        foreach (var def in points)
        {
            var arch = Archetypes.Get(def.Kind);
            var p = new Point { Def = def, Arch = arch };
            // A negative or zero Count gives a point with no slots, and nothing is ever spawned
            // there.
            for (var i = 0; i < Math.Max(0, def.Count); i++) p.Slots.Add(new Slot());
            _points.Add(p);
        }
    }

    public int PointCount => _points.Count;

    /// <summary>Сколько живых NPC сейчас жмётся у точки — для тестов и диагностики.</summary>
    public int Alive(int index)
    {
        var n = 0;
        foreach (var s in _points[index].Slots)
        {
            var e = _world.Get(s.EntityId);
            if (e != null && !e.Dead) n++;
        }
        return n;
    }

    public IEnumerable<uint> Members(int index)
    {
        foreach (var s in _points[index].Slots) yield return s.EntityId;
    }

    /// <summary>Заселить все слоты всех точек с известным видом.</summary>
    public void SpawnAll()
    {
        foreach (var p in _points)
        {
            // Points with an unknown kind keep their slots, but SpawnAll and Tick both skip them.
            if (p.Arch == null)
            {
                Log?.Invoke($"[Spawner] unknown kind '{p.Def.Kind}' at {p.Def.Position}");
                continue;
            }
            foreach (var s in p.Slots) SpawnInto(p, s);
        }
    }

    /// <summary>
    /// Раз в тик. Труп снимается сразу по истечении CorpseTicks, свободный слот заселяется,
    /// как только наступит его RespawnAt.
    /// </summary>
    public void Tick()
    {
        var now = _world.Tick;
        foreach (var p in _points)
        {
            if (p.Arch == null) continue;
            foreach (var s in p.Slots)
            {
                if (s.EntityId != 0)
                {
                    var e = _world.Get(s.EntityId);
                    if (e == null)
                    {
                        // снят не через Spawner — слот всё равно свободен, иначе он навсегда
                        // залипает в точке с "живым" id и никогда не перезаселится.
                        s.EntityId = 0;
                        s.RespawnAt = now + RespawnDelay(p.Arch);
                        continue;
                    }
                    // Only dead entities with DespawnAfterCorpse are cleared here. SpawnInto gives
                    // that mode to mobs only, so a dead NPC (Manual) keeps its slot.
                    if (!e.Dead || e.RespawnMode != RespawnMode.DespawnAfterCorpse)
                    {
                        // живой или не убираемый спавнером: таймер сбрасывается, чтобы не убрать
                        // только что возрождённого по остатку отсчёта от прошлого раза
                        s.DiedTick = -1;
                        continue;
                    }
                    // DiedTick < 0 means this is the first tick the death is seen, so the death
                    // tick and respawn time are fixed once and not pushed back on later ticks.
                    if (s.DiedTick < 0)
                    {
                        s.DiedTick = now;
                        s.RespawnAt = now + RespawnDelay(p.Arch);
                    }
                    // The corpse is removed only once CorpseTicks have passed since DiedTick, but
                    // RespawnAt was set at death, so a short respawn delay still waits for removal
                    // because EntityId stays nonzero until then.
                    if (now >= s.DiedTick + SimWorld.CorpseTicks)
                    {
                        // Despawn: труп снят полностью, иначе он навсегда занимал бы слот
                        _world.Despawn(e.Id);
                        s.EntityId = 0;
                    }
                }

                // A slot that has never been filled has RespawnAt -1, so it fills on the first
                // tick unless SpawnAll already ran. With Respawns off, emptied slots stay empty.
                if (s.EntityId == 0 && Respawns && now >= s.RespawnAt) SpawnInto(p, s);
            }
        }
    }

    private int RespawnDelay(ArchetypeDef a)
        => SimConfig.Ticks(_rng.Range(a.RespawnMin, MathF.Max(a.RespawnMin, a.RespawnMax)));

    private void SpawnInto(Point p, Slot s)
    {
        var pos = PickPosition(p.Def);
        var e = Archetypes.Spawn(_world, p.Arch!.Key, pos, Math.Max(1, p.Def.Level));
        e.RespawnMode = e.Kind == EntityKind.Mob ? RespawnMode.DespawnAfterCorpse : RespawnMode.Manual;
        e.Yaw = _rng.Range(-MathF.PI, MathF.PI);
        if (e.Kind == EntityKind.Npc)
        {
            if (NpcFaceToward is { } face && SimWorld.HorizontalDistance(face, e.Position) > 1f)
            {
                // Atan2(dx, dz) measures yaw from the +Z axis toward +X, the same convention
                // PickPosition uses with Sin for X and Cos for Z.
                e.Yaw = MathF.Atan2(face.X - e.Position.X, face.Z - e.Position.Z);
            }
        }
        // HomeYaw takes the final yaw, so it covers both the random facing and the turn toward
        // NpcFaceToward.
        e.HomeYaw = e.Yaw;
        s.EntityId = e.Id;
        s.DiedTick = -1;
        s.RespawnAt = -1;
    }

    /// <summary>
    /// Где заселить точку прямо сейчас. При radius=0 — строго в sp.Position. Иначе — равномерно
    /// по ДИСКУ радиуса (sqrt, чтобы плотность не жалась к центру), с рейкастом вниз, проверкой
    /// уклона и свободного места. Если за несколько попыток ничего не нашлось — sp.Position.
    /// </summary>
    private Vector3 PickPosition(SpawnPoint sp)
    {
        if (sp.Radius <= 0.05f) return sp.Position;
        var tuning = _world.Tuning;
        for (var tries = 0; tries < 8; tries++)
        {
            var ang = _rng.Range(0f, MathF.PI * 2f);
            // The square root of a uniform value gives an even spread over the disc. For example,
            // a draw of 0.25 lands at half the radius, not a quarter.
            var range = sp.Radius * MathF.Sqrt(_rng.NextFloat());
            var x = sp.Position.X + MathF.Sin(ang) * range;
            var z = sp.Position.Z + MathF.Cos(ang) * range;

            // The ground is searched from 3 units above the spawn height over 10 units of depth,
            // so ground far above or below the point is missed and that try is skipped.
            if (!_world.Collision.GroundBelow(x, z, sp.Position.Y + 3f, 10f, out var gy, out var normal)) continue;
            if (normal.Y < tuning.WalkableCos) continue; // слишком крутой склон

            var candidate = new Vector3(x, gy + tuning.Skin, z);
            if (!KinematicMover.IsFree(candidate, tuning, _world.Collision, 0.02f)) continue;

            return candidate;
        }
        // After 8 failed tries the NPC appears exactly at the configured point, even if that spot
        // is blocked or steep.
        return sp.Position;
    }

    private sealed class Point
    {
        public SpawnPoint Def = null!;
        public ArchetypeDef Arch = null!;
        public readonly List<Slot> Slots = new();
    }

    private sealed class Slot
    {
        public uint EntityId;
        public int DiedTick = -1;   // -1 — жив
        public int RespawnAt = -1;  // -1 — пока не решено (ждём, пока уберут труп)
    }
}
