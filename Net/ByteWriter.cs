using System.Buffers;
using System.Buffers.Binary;

namespace Cross_platform.Net;

/// <summary>
/// A growable packet buffer that is reused for every packet, so sending allocates nothing once
/// it has grown to the largest packet. Bytes [0, Length) of <see cref="Buffer"/> are the packet.
/// Little-endian throughout. It is also an <see cref="IBufferWriter{T}"/> so JSON is written
/// straight into it.
/// </summary>
public sealed class ByteWriter : IBufferWriter<byte>
{
    /// <summary>The backing array; replaced when it grows, so read it after writing.</summary>
    public byte[] Buffer { get; private set; }
    /// <summary>Bytes written since the last <see cref="Reset"/>.</summary>
    public int Length { get; private set; }

    public ByteWriter(int capacity = 256) => Buffer = new byte[Math.Max(16, capacity)];

    /// <summary>Start a new packet, keeping the buffer.</summary>
    public void Reset() => Length = 0;

    /// <summary>The bytes written so far.</summary>
    public ReadOnlySpan<byte> Span => Buffer.AsSpan(0, Length);

    public void WriteByte(byte v) => Take(1)[0] = v;
    public void WriteSByte(sbyte v) => Take(1)[0] = (byte)v;
    public void WriteUInt(uint v) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), v);
    public void WriteInt(int v) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), v);
    public void WriteFloat(float v) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), v);

    /// <summary>Reserve exactly n bytes at the end and count them as written.</summary>
    Span<byte> Take(int n)
    {
        Grow(n);
        var s = Buffer.AsSpan(Length, n);
        Length += n;
        return s;
    }

    void Grow(int sizeHint)
    {
        if (sizeHint < 1) sizeHint = 1;
        if (Length + sizeHint <= Buffer.Length) return;
        var next = new byte[Math.Max(Buffer.Length * 2, Length + sizeHint)];
        Buffer.AsSpan(0, Length).CopyTo(next);
        Buffer = next;
    }

    /// <summary>IBufferWriter: count bytes written into the last GetSpan/GetMemory.</summary>
    public void Advance(int count) => Length += count;
    /// <summary>IBufferWriter: room for at least sizeHint bytes (one if 0), not yet counted.</summary>
    public Memory<byte> GetMemory(int sizeHint = 0) { Grow(sizeHint); return Buffer.AsMemory(Length); }
    /// <summary>IBufferWriter: as <see cref="GetMemory"/>, as a span.</summary>
    public Span<byte> GetSpan(int sizeHint = 0) { Grow(sizeHint); return Buffer.AsSpan(Length); }
}
