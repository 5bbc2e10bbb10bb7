/*
 * Declares the event kinds a Cartesia stream can produce and the transport contract: send JSON
 * text, receive messages as an async stream of strings, abort, and, for realtime transports,
 * report whether open.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Timer = System.Threading.Timer;
using System.Threading;
using System.Threading.Tasks;

namespace Lanvodex;

public enum CartesiaEventKind { Chunk, Done, Error, Ignored }

public interface ICartesiaTransport : IAsyncDisposable
{
    Task SendAsync(string json, CancellationToken ct);
    IAsyncEnumerable<string> ReceiveAsync(CancellationToken ct);
    void Abort();
}

public interface IRealtimeTransport : ICartesiaTransport, IAsyncDisposable
{
    bool IsOpen { get; }
}
