using System.Buffers.Binary;
using System.Numerics;
using System.Text.Json;
using Cross_platform.Shared.Packets;

namespace Cross_platform.Net;

/// <summary>
/// Wire format. Every packet starts with its <see cref="PacketType"/> byte. Inputs, ping and pong
/// are binary and little-endian (they are frequent and small); everything else is UTF-8 JSON of
/// the packet class after the type byte.
/// </summary>
public static class Protocol
{
    /// <summary>Checked at login: client and server must agree exactly.</summary>
    public const int Version = 9;

    /// <summary>Most commands one input bundle may carry; a client resends only recent ones.</summary>
    public const int MaxInputsPerBundle = 32;

    /// <summary>Bytes of one command on the wire: tick, move x/z, aim xyz, target, cast, item, flags.</summary>
    public const int InputCmdSize = 4 + 1 + 1 + 12 + 4 + 1 + 1 + 1;

    /// <summary>The packet's type. The caller guarantees data is not empty.</summary>
    public static PacketType Peek(ReadOnlySpan<byte> data) => (PacketType)data[0];

    /// <summary>Reset <paramref name="w"/> and write [type][JSON of payload] into it.</summary>
    public static ByteWriter WriteJson<T>(ByteWriter w, PacketType type, T payload)
    {
        w.Reset();
        w.WriteByte((byte)type);
        using var json = new Utf8JsonWriter(w);
        JsonSerializer.Serialize(json, payload);
        return w;
    }

    /// <summary>The JSON after the type byte as T. Throws on a payload that is not T's JSON.</summary>
    public static T ReadJson<T>(ReadOnlySpan<byte> data) => JsonSerializer.Deserialize<T>(data[1..]);

    /// <summary>Client side: [Input][count][count × command], at most <see cref="MaxInputsPerBundle"/> (the newest kept).</summary>
    public static ByteWriter WriteInputs(ByteWriter w, IReadOnlyList<InputCmd> cmds)
    {
        w.Reset();
        w.WriteByte((byte)PacketType.Input);
        var skip = Math.Max(0, cmds.Count - MaxInputsPerBundle);
        w.WriteByte((byte)(cmds.Count - skip));
        for (var i = skip; i < cmds.Count; i++)
        {
            var c = cmds[i];
            w.WriteUInt(c.Tick);
            w.WriteSByte(c.MoveX);
            w.WriteSByte(c.MoveZ);
            w.WriteFloat(c.AimPoint.X);
            w.WriteFloat(c.AimPoint.Y);
            w.WriteFloat(c.AimPoint.Z);
            w.WriteUInt(c.TargetId);
            w.WriteByte(c.CastSlot);
            w.WriteByte(c.ItemSlot);
            w.WriteByte(c.UseItem ? (byte)1 : (byte)0);
        }
        return w;
    }

    /// <summary>
    /// Clear <paramref name="into"/> and fill it from an input bundle. Never throws: a short or
    /// lying bundle yields only the whole commands it really holds, capped at <see cref="MaxInputsPerBundle"/>.
    /// </summary>
    public static void ReadInputs(ReadOnlySpan<byte> data, List<InputCmd> into)
    {
        into.Clear();
        if (data.Length < 2) return;
        var n = Math.Min(Math.Min((int)data[1], MaxInputsPerBundle), (data.Length - 2) / InputCmdSize);
        var p = data[2..];
        for (var i = 0; i < n; i++, p = p[InputCmdSize..])
        {
            into.Add(new InputCmd
            {
                Tick = BinaryPrimitives.ReadUInt32LittleEndian(p),
                MoveX = (sbyte)p[4],
                MoveZ = (sbyte)p[5],
                AimPoint = new Vector3(
                    BinaryPrimitives.ReadSingleLittleEndian(p[6..]),
                    BinaryPrimitives.ReadSingleLittleEndian(p[10..]),
                    BinaryPrimitives.ReadSingleLittleEndian(p[14..])),
                TargetId = BinaryPrimitives.ReadUInt32LittleEndian(p[18..]),
                CastSlot = p[22],
                ItemSlot = p[23],
                UseItem = (p[24] & 1) != 0,
            });
        }
    }

    /// <summary>Client side: [Ping][stamp]; the stamp comes back in the pong.</summary>
    public static ByteWriter WritePing(ByteWriter w, uint stamp)
    {
        w.Reset();
        w.WriteByte((byte)PacketType.Ping);
        w.WriteUInt(stamp);
        return w;
    }

    /// <summary>The ping's stamp; 0 for a packet too short to hold one.</summary>
    public static uint ReadPing(ReadOnlySpan<byte> data)
        => data.Length < 5 ? 0 : BinaryPrimitives.ReadUInt32LittleEndian(data[1..]);

    /// <summary>[StcPong][stamp][server tick]: the echo plus the tick, so the client can align its clock.</summary>
    public static ByteWriter WritePong(ByteWriter w, uint stamp, int serverTick)
    {
        w.Reset();
        w.WriteByte((byte)PacketType.StcPong);
        w.WriteUInt(stamp);
        w.WriteInt(serverTick);
        return w;
    }

    /// <summary>Client side: read a pong; false (and zeros) for a packet too short to be one.</summary>
    public static bool ReadPong(ReadOnlySpan<byte> data, out uint stamp, out int tick)
    {
        stamp = 0;
        tick = 0;
        if (data.Length < 9) return false;
        stamp = BinaryPrimitives.ReadUInt32LittleEndian(data[1..]);
        tick = BinaryPrimitives.ReadInt32LittleEndian(data[5..]);
        return true;
    }
}
