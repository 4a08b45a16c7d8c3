using System;
namespace Cross_platform.Server;
/// <summary>
/// Send callback: delivers data to a client session on a channel.
/// </summary>
public delegate void SendFn(ClientSession session, ReadOnlySpan<byte> data, Cross_platform.Net.Channel channel);
