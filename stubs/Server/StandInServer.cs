// STAND-IN: a plain stand-in for the relay server and the technician's viewer, which this project
// does not hold. It registers hosts (a 9-digit ID for a host without one, "ID already taken" for a
// known ID with another token), prints what the host sends, and sends what a technician would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DormeVia.Protocol;

namespace DormeVia.StandIn
{
    public sealed class StandInServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly TextWriter _log;
        private readonly Dictionary<string, string> _tokens = new Dictionary<string, string>();
        private readonly FileReceiver _files;
        private Peer? _host;
        private AcceptRequestMsg? _pending;
        private int _monitor, _x, _y;
        private int _nextFileId;

        /// <summary>Every message a host sends, as it arrives (after it is printed and answered).</summary>
        public event Action<byte[]>? Received;

        public string Folder { get; }

        public StandInServer(string prefix, string folder, TextWriter log)
        {
            _listener.Prefixes.Add(prefix);
            Folder = folder;
            _log = log;
            _files = new FileReceiver(folder);
            _files.Completed += path => Print("file saved: " + path);
            _files.Failed += why => Print("file failed: " + why);
        }

        public void Start()
        {
            _listener.Start();
            _ = AcceptLoopAsync();
        }

        public void Stop() => _listener.Close();

        private async Task AcceptLoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                if (!context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    continue;
                }
                _ = ServeAsync(context);
            }
        }

        private async Task ServeAsync(HttpListenerContext context)
        {
            var ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var peer = new Peer(ws);
            try
            {
                byte[]? msg;
                while ((msg = await peer.ReceiveAsync(CancellationToken.None)) != null)
                {
                    if (msg.Length == 0) continue;
                    await HandleAsync(peer, msg);
                    Received?.Invoke(msg);
                }
            }
            catch (Exception ex) { Print("connection dropped: " + ex.Message); }
            if (_host == peer) _host = null;
            Print("host disconnected");
        }

        private async Task HandleAsync(Peer peer, byte[] msg)
        {
            var type = (MsgType)msg[0];
            switch (type)
            {
                case MsgType.Register:
                    var reg = Wire.Unpack<RegisterMsg>(msg);
                    Print("Register " + Encoding.UTF8.GetString(msg, 1, msg.Length - 1));
                    RegisteredMsg reply;
                    lock (_tokens)
                    {
                        var id = reg.Id;
                        if (string.IsNullOrEmpty(id))
                            do id = Random.Shared.Next(100000000, 1000000000).ToString(); while (_tokens.ContainsKey(id));
                        if (_tokens.TryGetValue(id, out var token) && token != reg.Token)
                            reply = new RegisteredMsg(false, "", "ID already taken");
                        else
                        {
                            _tokens[id] = reg.Token;
                            reply = new RegisteredMsg(true, id, null);
                        }
                    }
                    await peer.SendAsync(Wire.Pack(MsgType.Registered, reply), default);
                    if (reply.Ok) _host = peer;
                    Print(reply.Ok ? "registered " + reply.Id : "refused: " + reply.Error);
                    return;
                case MsgType.Frame:
                    var header = FrameHeader.Parse(msg);
                    Print("Frame " + header);
                    Directory.CreateDirectory(Folder);
                    await File.WriteAllBytesAsync(Path.Combine(Folder, "frame.jpg"), msg[FrameHeader.Size..]);
                    await peer.SendAsync(new[] { (byte)MsgType.FrameAck }, default);
                    return;
                case MsgType.FileStart:
                    _files.Start(Wire.Unpack<FileStartMsg>(msg));
                    break;
                case MsgType.FileChunk:
                    _files.Chunk(msg);
                    return;
                case MsgType.FileEnd:
                    _files.End(Wire.Unpack<FileEndMsg>(msg));
                    break;
                case MsgType.Monitors:
                    _monitor = Wire.Unpack<MonitorsMsg>(msg).Active;
                    break;
                case MsgType.AcceptResponse:
                    var answer = Wire.Unpack<AcceptResponseMsg>(msg);
                    var pending = _pending;
                    if (answer.Accepted && pending != null && pending.SessionId == answer.SessionId)
                    {
                        _pending = null;
                        await peer.SendAsync(Wire.Pack(MsgType.SessionStart, new SessionStartMsg(pending.ViewerName, pending.ViewerCompany, false)), default);
                    }
                    break;
            }
            Print(type + " " + Encoding.UTF8.GetString(msg, 1, msg.Length - 1));
        }

        /// <summary>One typed command: what the technician's viewer would send the host.</summary>
        public async Task CommandAsync(string line)
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            var host = _host ?? throw new InvalidOperationException("No host is connected.");
            string Arg(int i, string fallback = "") => words.Length > i ? words[i] : fallback;
            byte[] Input(string kind, int x = 0, int y = 0, int button = 0, int delta = 0, int key = 0, bool down = false)
                => Wire.Pack(MsgType.Input, new InputMsg(_monitor, kind, x, y, button, delta, key, down));
            switch (words[0])
            {
                case "request":
                    _pending = new AcceptRequestMsg(Guid.NewGuid().ToString("N"), Arg(1, "Technician"), Arg(2), "localhost");
                    await host.SendAsync(Wire.Pack(MsgType.AcceptRequest, _pending), default);
                    break;
                case "start":
                    await host.SendAsync(Wire.Pack(MsgType.SessionStart, new SessionStartMsg("Technician", "", Arg(1) == "unattended")), default);
                    break;
                case "end":
                    await host.SendAsync(Wire.Pack(MsgType.SessionEnd, new SessionEndMsg("Ended by the technician")), default);
                    break;
                case "monitor":
                    _monitor = int.Parse(Arg(1, "0"));
                    await host.SendAsync(Wire.Pack(MsgType.SelectMonitor, new SelectMonitorMsg(_monitor)), default);
                    break;
                case "move":
                    _x = int.Parse(Arg(1, "0"));
                    _y = int.Parse(Arg(2, "0"));
                    await host.SendAsync(Input("move", _x, _y), default);
                    break;
                case "click":
                    var button = Array.IndexOf(new[] { "left", "right", "middle" }, Arg(1, "left"));
                    if (button < 0) throw new ArgumentException("click left, right or middle");
                    await host.SendAsync(Input("button", _x, _y, button, down: true), default);
                    await host.SendAsync(Input("button", _x, _y, button, down: false), default);
                    break;
                case "wheel":
                    await host.SendAsync(Input("wheel", delta: int.Parse(Arg(1, "120"))), default);
                    break;
                case "key":
                    var vk = int.Parse(Arg(1, "0"));
                    await host.SendAsync(Input("key", key: vk, down: true), default);
                    await host.SendAsync(Input("key", key: vk, down: false), default);
                    break;
                case "clip":
                    await host.SendAsync(Wire.Pack(MsgType.Clipboard, new ClipboardMsg(line.Trim().Substring(4).Trim())), default);
                    break;
                case "send":
                    var path = line.Trim().Substring(4).Trim();
                    await FileSender.SendAsync(host, Interlocked.Increment(ref _nextFileId), path,
                        (sent, total) => { if (sent == total) Print("sent " + path); }, default);
                    break;
                case "elevate":
                    await host.SendAsync(new[] { (byte)MsgType.ElevateRequest }, default);
                    break;
                default:
                    throw new ArgumentException("Unknown command: " + words[0]);
            }
        }

        private void Print(string text)
        {
            lock (_log) _log.WriteLine(text);
        }
    }
}
