using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Stratum.Core;
using UnityEngine;

namespace Stratum.Game;

/// <summary>
/// One connection, two simple background loops. The reading side decodes
/// incoming frames and stashes them; the game thread picks them up with Poll().
/// Sending from the game thread is just a queue add.
/// </summary>
public sealed class NetClient : IDisposable
{
    /// <summary>
    /// Nagle is off so each small frame leaves at once instead of waiting to be batched with the
    /// next.
    /// </summary>
    readonly TcpClient _tcp = new() { NoDelay = true };
    readonly BlockingCollection<byte[]> _out = new();     // frames to leave
    readonly ConcurrentQueue<byte[]> _in = new();         // frames arrived
    NetworkStream _stream;
    Task _connect;
    int _closed;

    /// <summary>
    /// Fields rather than properties so the loops can pass them by ref to Interlocked.Add.
    /// </summary>
    public long BytesIn, BytesOut;
    public string Error { get; private set; }

    public NetClient(string host, int port)
    {
        _tcp.SendBufferSize = 64 << 10;
        _tcp.ReceiveBufferSize = 256 << 10;
        // Only starts the connect; the Connected getter finishes it and starts the loops, so it
        // has to be polled.
        _connect = _tcp.ConnectAsync(host, port);
    }

    /// <summary>
    /// Accepts any of: "example.org", "example.org:25600", "203.0.113.4:25600",
    /// "[::1]:25600", with or without a "stratum://" prefix. Returns false if
    /// nothing host-like could be made of it, so callers can show a usable
    /// message instead of a stack trace.
    /// </summary>
    public static bool ParseAddress(string text, out string host, out int port)
    {
        host = null;
        port = 25600;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var s = text.Trim();
        if (s.StartsWith("stratum://", StringComparison.OrdinalIgnoreCase))
            s = s[10..];
        s = s.TrimEnd('/');

        if (s.StartsWith("["))                                // [ipv6] or [ipv6]:port
        {
            int close = s.IndexOf(']');
            if (close < 0) return false;
            host = s[1..close];
            var rest = s[(close + 1)..];
            // Anything after ']' that doesn't start with ':' is ignored, and the port stays 25600.
            if (rest.StartsWith(":") && !int.TryParse(rest[1..], out port)) return false;
        }
        else
        {
            int colon = s.LastIndexOf(':');
            // A single colon means host:port; two or more means an unbracketed IPv6 address like
            // "::1", which is kept whole on the default port.
            if (colon > 0 && s.IndexOf(':') == colon)           // host:port
            {
                if (!int.TryParse(s[(colon + 1)..], out port)) return false;
                host = s[..colon];
            }
            else host = s;                                  // bare host, or a bare ipv6 we won't dress up
        }

        return host.Length > 0 && port > 0 && port < 65536;
    }

    /// <summary>True while the connection is up, false once it has failed.</summary>
    public bool? Connected
    {
        get
        {
            if (_closed != 0) return false;
            if (_connect is null) return true;
            // Null while the connect is still in flight.
            if (!_connect.IsCompleted) return null;
            if (_connect.IsFaulted || !_tcp.Connected)
            {
                var inner = _connect.Exception?.GetBaseException();
                Fail(inner is SocketException se ? Explain(se) : "Couldn't reach the server.");
                return false;
            }
            // Clearing _connect makes this branch run once, so the two loops are started only
            // once.
            _connect = null;
            _stream = _tcp.GetStream();
            var rd = new Thread(ReadLoop) { IsBackground = true, Name = "net read" };
            var wr = new Thread(WriteLoop) { IsBackground = true, Name = "net write" };
            rd.Start(); wr.Start();
            return true;
        }
    }

    /// <summary>Says what a socket error means, plainly.</summary>
    static string Explain(SocketException e) => e.SocketErrorCode switch
    {
        SocketError.ConnectionRefused => "The server isn't running at that address (connection refused).",
        SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData
            => "No server by that name. Check the address.",
        SocketError.TimedOut => "The server didn't answer.",
        SocketError.NetworkUnreachable or SocketError.HostUnreachable
            => "Can't reach that address from this network.",
        _ => "Couldn't connect: " + e.SocketErrorCode,
    };

    // ---- game-thread api ----

    public bool Open => _closed == 0 && Error is null;

    public void Send(Packet p)
    {
        if (!Open) return;
        // Add throws once Close or Dispose has called CompleteAdding.
        try { _out.Add(p.Bytes()); }
        catch (InvalidOperationException) { }    // closing
    }

    /// <summary>Next received frame, or null. Consume with a Reader.</summary>
    public Reader Poll() => _in.TryDequeue(out var b) ? new Reader(b) : null;

    // ---- background threads ----

    void ReadLoop()
    {
        var buf = new byte[64 << 10];
        var framer = new Framer();
        var frames = new System.Collections.Generic.List<byte[]>();
        try
        {
            while (_closed == 0)
            {
                int n = _stream.Read(buf, 0, buf.Length);
                // A read of 0 bytes is the server shutting the connection in an orderly way.
                if (n <= 0) { Fail("The server closed the connection."); return; }
                Interlocked.Add(ref BytesIn, n);
                frames.Clear();
                framer.Feed(buf, n, frames);
                foreach (var f in frames) _in.Enqueue(f);
            }
        }
        catch (Exception e)
        {
            // Once _closed is set, the exception comes from Dispose closing the socket under the
            // read, so it isn't reported.
            if (_closed == 0) Fail(e is System.IO.IOException
                ? "Lost the connection to the server." : "The server sent something unreadable.");
        }
    }

    void WriteLoop()
    {
        try
        {
            // Ends after CompleteAdding once the queue is empty, which is what lets Close drain
            // the queued frames.
            foreach (var f in _out.GetConsumingEnumerable())
            {
                _stream.Write(f, 0, f.Length);
                Interlocked.Add(ref BytesOut, f.Length);
            }
        }
        catch (Exception)
        {
            if (_closed == 0) Fail("Lost the connection to the server.");
        }
    }

    void Fail(string why)
    {
        // Only the first reason is kept, since both loops can fail after the socket goes.
        Error ??= why;
        Dispose();
    }

    public void Dispose()
    {
        // Both loops and the game thread can get here, but only the first caller closes anything.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        try { _out.CompleteAdding(); } catch { }
        try { _tcp.Close(); } catch { }
    }

    /// <summary>Lets go, giving the last bytes the chance to leave.</summary>
    public void Close(int ms = 400)
    {
        if (_closed != 0) return;
        try { _out.CompleteAdding(); } catch { }        // writer sends what's queued, then stops
        // The socket is closed after ms whether or not the writer has finished.
        new Thread(() => { Thread.Sleep(ms); Dispose(); }) { IsBackground = true }.Start();
    }
}
