using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using DormeVia.Host.Engine;
using DormeVia.Protocol;

namespace DormeVia.Host.Services
{
    /// <summary>Maintains the connection to the server and runs a remote session.</summary>
    public sealed class HostClient
    {
        public const string AppVersion = "0.6.3";
        private const long JpegQuality = 65L;
        private const int MaxFramesInFlight = 2;
        private const int TargetFrameMs = 33;

        private readonly HostConfig _cfg;
        private readonly InputInjector _input = new InputInjector();
        private Peer _peer;
        private CancellationTokenSource _connCts;
        private CancellationTokenSource _sessionCts;
        private volatile bool _sessionActive;
        private volatile bool _forceFull;
        private volatile int _activeMon;
        private int _inFlight;
        private bool _secureShown;

        public string Id { get { return _cfg.Id; } }
        public string Pin { get; private set; } = NewPin();
        public HostState State { get; private set; }
        public string LastError { get; private set; }
        public event Action Changed;
        public event Action<AcceptRequestMsg> AcceptRequested;   // server asks the host to decide (ID+PIN path)

        // Label of the connected peer, shown when it asks for elevation.
        private string _peerLabel = "";
        public event Action<string> SessionStarted;              // peer label
        public event Action<string> SessionEnded;                // reason
        public event Action<string> ElevationRequested;          // peer label
        public event Action<string> ClipboardReceived;           // text copied by the peer

        /// <summary>True while a session runs. Use this, not the service flags.</summary>
        public bool SessionActive { get { return _sessionActive; } }

        // Elevated capture engine: started for a session, stopped at session end.
        private volatile bool _engineWanted;
        private volatile PipeCapture _engine;
        private string _ticket;
        private bool _relaxed;                 // may reconnect without a consent prompt
        private int _nextFileId;

        private readonly FileReceiver _incoming =
            new FileReceiver(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "BluAssist"));

        /// <summary>Status text while a file moves; the second value is the path of a received file once it completes.</summary>
        public event Action<string, string> TransferStatus;

        public HostClient(HostConfig cfg)
        {
            _cfg = cfg;
            _incoming.Progress += delegate(string name, long got, long size)
            {
                TransferStatus?.Invoke("Receiving " + name + "  " + Percent(got, size), null);
            };
            _incoming.Completed += delegate(string path)
            {
                TransferStatus?.Invoke("Received " + Path.GetFileName(path), path);
            };
            _incoming.Failed += delegate(string why)
            {
                TransferStatus?.Invoke(why, null);
            };
        }

        private static string Percent(long got, long size)
        {
            // 512 of 2048 bytes shows "25%". An unknown or zero size shows nothing.
            return size > 0 ? (got * 100 / size) + "%" : "";
        }

        private async Task ConnectOnceAsync(CancellationToken ct)
        {
            using (var ws = new ClientWebSocket())
            {
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                await ws.ConnectAsync(new Uri(_cfg.ServerUrl), ct);
                var peer = new Peer(ws);
                _peer = peer;
                try
                {
                    // A pending ticket stands in for the PIN and turns off the consent prompt for
                    // this registration. _relaxed remembers this so the end of that session can
                    // reconnect normally.
                    _relaxed = _ticket != null;
                    Pin = _ticket ?? NewPin();
                    await peer.SendAsync(Wire.Pack(MsgType.Register,
                        new RegisterMsg(_cfg.Id, _cfg.Token, Environment.MachineName,
                            Environment.OSVersion.VersionString, Pin, _ticket == null && _cfg.RequireAccept, AppVersion,
                            _cfg.HasPassword ? _cfg.PwSalt : null, _cfg.HasPassword ? _cfg.PwHash : null)), ct);

                    var reply = await peer.ReceiveAsync(ct);
                    if (reply == null)
                        throw new IOException("The server closed the connection.");
                    if ((MsgType)reply[0] != MsgType.Registered)
                        throw new IOException("Unexpected reply from server.");
                    var registered = Wire.Unpack<RegisteredMsg>(reply);
                    if (!registered.Ok)
                    {
                        if (registered.Error == "ID already taken")
                        {
                            // Clearing the ID before throwing means the next attempt registers
                            // without one, so the server can hand out a fresh ID.
                            _cfg.Id = "";
                            _cfg.Save();
                        }
                        throw new IOException(registered.Error ?? "Registration refused.");
                    }
                    // The server's ID is the one that counts. It is saved only when it differs, so
                    // the config is written once per change.
                    if (_cfg.Id != registered.Id)
                    {
                        _cfg.Id = registered.Id;
                        _cfg.Save();
                    }

                    LastError = null;
                    SetState(HostState.Online);

                    while (true)
                    {
                        var msg = await peer.ReceiveAsync(ct);
                        if (msg == null) break;
                        if (msg.Length == 0) continue;
                        Handle(msg, peer);
                    }
                }
                finally
                {
                    // Any session tied to this socket is torn down whether the loop ended, threw
                    // or was cancelled. always is false, so listeners hear nothing when no session
                    // was running.
                    StopSession("Connection lost", false);
                    _peer = null;
                }
            }
        }

        public async Task RunAsync(CancellationToken appCt)
        {
            var delay = 2;
            while (!appCt.IsCancellationRequested)
            {
                _connCts?.Dispose();
                _connCts = CancellationTokenSource.CreateLinkedTokenSource(appCt);
                try
                {
                    SetState(HostState.Connecting);
                    await ConnectOnceAsync(_connCts.Token);
                    delay = 2;
                }
                catch (OperationCanceledException) when (!appCt.IsCancellationRequested)
                {
                    continue;                                         // Reconnect() was called
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                }

                SetState(HostState.Offline);
                try { await Task.Delay(TimeSpan.FromSeconds(delay), appCt); } catch { break; }
                // Backoff after each failure is 2, 4, 8, 16, 30, 30 seconds. A connection that
                // registered and then dropped resets it to 2.
                delay = Math.Min(delay * 2, 30);
            }
        }

        public void Reconnect()
        {
            _connCts?.Cancel();
        }

        public void SetRequireAccept(bool value)
        {
            if (_cfg.RequireAccept == value) return;
            _cfg.RequireAccept = value;
            _cfg.Save();
            // During a session the change is only saved. Reconnecting now would drop the running
            // session.
            if (!_sessionActive) Reconnect();                          // takes effect on the next register
        }

        public void SetPermanentPassword(string password)
        {
            if (string.IsNullOrEmpty(password)) _cfg.ClearPassword();
            else _cfg.SetPassword(password);
            if (!_sessionActive) Reconnect();                          // register sends the hash on the next go
        }

        public async Task RefreshPinAsync()
        {
            Pin = NewPin();
            Changed?.Invoke();
            var p = _peer;
            if (p != null)
                await p.SendAsync(Wire.Pack(MsgType.SetPin, new SetPinMsg(Pin)), default);
        }

        public async Task RespondAsync(string sessionId, bool accepted)
        {
            var p = _peer;
            if (p != null)
                await p.SendAsync(Wire.Pack(MsgType.AcceptResponse, new AcceptResponseMsg(sessionId, accepted)), default);
        }

        /// <summary>Sends the local clipboard text to the peer, if a session is running.</summary>
        public Task SendClipboardAsync(string text)
        {
            var p = _peer;
            return _sessionActive && p != null
                ? p.SendAsync(Wire.Pack(MsgType.Clipboard, new ClipboardMsg(text)), default)
                : Task.CompletedTask;
        }

        public async Task SendFileAsync(string path)
        {
            var p = _peer;
            // Only one outgoing file at a time. A second call while one is sending returns without
            // a message.
            if (!_sessionActive || p == null || _sending) return;
            _sending = true;
            var name = Path.GetFileName(path);
            try
            {
                var id = Interlocked.Increment(ref _nextFileId);
                var last = DateTime.MinValue;
                await FileSender.SendAsync(p, id, path,
                    delegate(long sent, long total)
                    {
                        // Progress is reported at most every 250 ms, but the final call with sent
                        // == total always gets through, so 100% is shown.
                        if ((DateTime.UtcNow - last).TotalMilliseconds < 250 && sent < total) return;
                        last = DateTime.UtcNow;
                        TransferStatus?.Invoke("Sending " + name + "  " + Percent(sent, total), null);
                    }, _sessionCts?.Token ?? CancellationToken.None);
                TransferStatus?.Invoke("Sent " + name, null);
            }
            catch (Exception ex)
            {
                TransferStatus?.Invoke("Could not send the file: " + ex.Message, null);
            }
            finally { _sending = false; }
        }
        private bool _sending;
        public void UseResumeTicket(string ticket)
        {
            _ticket = ticket;
            // An unused ticket expires after a minute.
            Task.Run(async delegate
            {
                await Task.Delay(TimeSpan.FromSeconds(60));
                // The ticket is dropped only if it is still the current one and no session took
                // it. BeginSession clears _ticket, so a used ticket is never reset here.
                if (_ticket == ticket && !_sessionActive)
                {
                    _ticket = null;
                    // Reconnecting re-registers with a fresh PIN and the normal consent setting.
                    Reconnect();
                }
            });
        }

        /// <summary>
        /// The asked-for elevation. When the service is not running it is installed elevated first,
        /// then our engine is started and the peer is told the outcome.
        /// </summary>
        public async Task ApproveElevationAsync()
        {
            var p = _peer;
            if (!_sessionActive || p == null) return;
            // Without the running service, elevation has to go through an elevated install first.
            // The peer is told "Restarting" before the prompt appears so it knows to wait.
            if (!ServiceControl.IsRunning)
            {
                await p.SendAsync(Wire.Pack(MsgType.ElevateReply, new ElevateReplyMsg("Restarting", null)), default);
                var ok = await Task.Run(delegate { return ServiceControl.RunElevated("--install-service --temp"); });
                // A false result is accepted as long as the service ended up running anyway.
                if (!ok && !ServiceControl.IsRunning)
                {
                    var p2 = _peer;
                    if (p2 != null && _sessionActive)
                        await p2.SendAsync(Wire.Pack(MsgType.ElevateReply, new ElevateReplyMsg("Declined", null)), default);
                    return;
                }
            }
            // The session may have ended or the socket changed during the elevation prompt, so the
            // peer is read again before replying.
            var p3 = _peer;
            if (p3 != null && _sessionActive)
            {
                var ok = await Task.Run(delegate { return TryStartEngine(); });
                await p3.SendAsync(Wire.Pack(MsgType.ElevateReply, new ElevateReplyMsg(ok ? "Elevated" : "Failed", null)), default);
            }
        }

        /// <summary>Starts our own engine (caller is already elevated). True once it has connected.</summary>
        private bool TryStartEngine()
        {
            var started = ServiceControl.StartEngine();
            if (started == null) return false;
            // The engine is pointed at the monitor currently shown and gets up to 20000 ms to
            // connect.
            var engine = PipeCapture.TryConnect(started.Value.Pipe, started.Value.Key, _activeMon, 20000);
            if (engine == null) return false;
            _engine = engine;
            _engineWanted = true;
            // A full frame is forced so the peer's picture is rebuilt from the new source instead
            // of patched with deltas.
            _forceFull = true;
            return true;
        }

        public async Task DeclineElevationAsync()
        {
            var p = _peer;
            if (_sessionActive && p != null)
                await p.SendAsync(Wire.Pack(MsgType.ElevateReply, new ElevateReplyMsg("Declined", null)), default);
        }

        public async Task EndSessionAsync()
        {
            var peer = _peer;
            if (peer != null)
                await peer.SendAsync(Wire.Pack(MsgType.SessionEnd, new SessionEndMsg("Ended by the user")), default);
            StopSession("You ended the session", true);
        }

        private void Handle(byte[] msg, Peer peer)
        {
            switch ((MsgType)msg[0])
            {
                case MsgType.AcceptRequest:
                    AcceptRequested?.Invoke(Wire.Unpack<AcceptRequestMsg>(msg));
                    break;
                case MsgType.SessionStart:
                    var s = Wire.Unpack<SessionStartMsg>(msg);
                    BeginSession(Label(s.PeerName, s.PeerCompany), peer, s.Unattended);
                    break;
                case MsgType.SessionEnd:
                    StopSession(Wire.Unpack<SessionEndMsg>(msg).Reason, true);
                    break;
                case MsgType.ElevateRequest:
                    // Asking is not consenting — the ask goes through a real dialog on our screen.
                    if (!_sessionActive) break;
                    // Our engine is already the answer.
                    if (_engineWanted)
                        peer.SendAsync(Wire.Pack(MsgType.ElevateReply, new ElevateReplyMsg("Already", null)), default);
                    else
                    {
                        peer.SendAsync(Wire.Pack(MsgType.ElevateReply, new ElevateReplyMsg("Asked", null)), default);
                        ElevationRequested?.Invoke(_peerLabel);
                    }
                    break;
                case MsgType.Clipboard:
                    // What the peer copied.
                    ClipboardMsg clip;
                    // Clipboard text over 1,000,000 characters is dropped quietly.
                    if (!_sessionActive || !Wire.TryUnpack(msg, out clip) || clip == null || clip.Text.Length > 1000000) break;
                    ClipboardReceived?.Invoke(clip.Text);
                    break;
                case MsgType.FileStart:
                    FileStartMsg fs;
                    if (!_sessionActive || !Wire.TryUnpack(msg, out fs) || fs == null) break;
                    _incoming.Start(fs);
                    break;
                case MsgType.FileChunk:
                    if (_sessionActive) _incoming.Chunk(msg);
                    break;
                case MsgType.FileEnd:
                    FileEndMsg fe;
                    if (!_sessionActive || !Wire.TryUnpack(msg, out fe) || fe == null) break;
                    _incoming.End(fe);
                    break;
                case MsgType.SelectMonitor:
                    if (!_sessionActive) break;
                    // Negative indexes are clamped to 0. An index that is too high is clamped in
                    // the capture loop against the current monitor count.
                    _activeMon = Math.Max(0, Wire.Unpack<SelectMonitorMsg>(msg).Index);
                    // Frames of the old monitor may still be in flight; drop their credit and send a full frame.
                    Interlocked.Exchange(ref _inFlight, 0);
                    _forceFull = true;
                    break;
                case MsgType.FrameAck:
                    // An ack can arrive for a frame whose credit was already cleared by a monitor
                    // switch or a desktop change, so the counter is kept from going below zero.
                    if (Interlocked.Decrement(ref _inFlight) < 0) Interlocked.Exchange(ref _inFlight, 0);
                    break;
                case MsgType.Input:
                    InputMsg input;
                    if (!_sessionActive || !Wire.TryUnpack(msg, out input) || input == null) break;
                    var eng = _engine;
                    // While the elevated engine is live it injects the input. Otherwise input is
                    // applied locally, and only for a monitor index that exists now.
                    if (eng != null && !eng.Lost) { eng.SendInput(input); break; }
                    var mons = MonitorList.Get();
                    if (input.Mon >= 0 && input.Mon < mons.Count)
                        _input.Apply(input, mons[input.Mon].Bounds);
                    break;
            }
        }

        private void BeginSession(string peerName, Peer peer, bool unattended = false)
        {
            // A new session replaces any old one without announcing an end, since always is false.
            StopSession("Replaced", false);
            _sessionCts = new CancellationTokenSource();
            _sessionActive = true;
            _forceFull = true;
            _secureShown = false;
            _peerLabel = peerName;
            // A ticket is good for one session only.
            _ticket = null;
            // Credit from a previous session's frames would otherwise block the first frames of
            // this one.
            Interlocked.Exchange(ref _inFlight, 0);
            _activeMon = MonitorList.PrimaryIndex(MonitorList.Get());
            var token = _sessionCts.Token;
            Task.Run(() => CaptureLoopAsync(peer, token));

            // The PIN is rotated as soon as a session starts, so the PIN that was just used cannot
            // be used to connect again.
            var p = Pin = NewPin();
            peer.SendAsync(Wire.Pack(MsgType.SetPin, new SetPinMsg(p)), default);
            // The peer starts out assuming a normal desktop, matching _secureShown = false.
            peer.SendAsync(Wire.Pack(MsgType.DesktopState, new DesktopStateMsg(false)), default);
            // No elevation carries over from an earlier session.
            _engineWanted = false;
            _engine = null;
            // Elevation starts on its own only for an unattended session, and only where that is allowed.
            if (unattended && ServiceControl.UnattendedElevation && ServiceControl.IsRunning)
                if (TryStartEngine())
                    peer.SendAsync(Wire.Pack(MsgType.ElevateReply, new ElevateReplyMsg("Elevated", null)), default);
            Changed?.Invoke();
            SessionStarted?.Invoke(peerName);
        }

        private void StopSession(string reason, bool always)
        {
            // Exchange makes sure only one caller cancels a given session token, even if a session
            // end and a connection loss race.
            Interlocked.Exchange(ref _sessionCts, null)?.Cancel();
            _incoming.Abort();
            bool wasActive = _sessionActive;
            _sessionActive = false;
            // Held keys and buttons are released only when a session was really active.
            if (wasActive)
                _input.ReleaseAll();
            // Everything granted for this session is taken away with it.
            if (_engineWanted || _engine != null)
            {
                try { _engine?.ReleaseAll(); } catch { }
                _engineWanted = false;
                _engine = null;
                // The service engine is stopped in the background so the socket or UI thread is
                // not blocked.
                Task.Run(ServiceControl.StopEngine);
            }

            // After a ticket session, re-registering brings back the PIN and consent prompt.
            if (wasActive && _relaxed)
            {
                _relaxed = false;
                Reconnect();
            }
            if (wasActive || always)
            {
                Changed?.Invoke();
                SessionEnded?.Invoke(reason);
            }
        }

        private async Task CaptureLoopAsync(Peer peer, CancellationToken ct)
        {
            IScreenCapture capture = null;
            string captureKey = "";
            string sentSignature = "";
            var sw = new Stopwatch();
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    sw.Restart();
                    var mons = MonitorList.Get();
                    if (mons.Count == 0)
                    {
                        await Task.Delay(200, ct);
                        continue;
                    }

                    // --- monitor layout: recompute on every iteration and tell the peer when it changes ---
                    var sig = string.Join("|", mons.Select(delegate(MonitorDef m) { return $"{m.Bounds.X},{m.Bounds.Y},{m.Bounds.Width},{m.Bounds.Height}"; }));
                    // _activeMon may point past a monitor that has been unplugged, so it is
                    // clamped to the last index.
                    var active = Math.Max(0, Math.Min(_activeMon, mons.Count - 1));
                    // The layout string changes when monitors are added, removed, moved or
                    // resized. Only then is the list sent again, followed by a full frame.
                    if (sig != sentSignature)
                    {
                        sentSignature = sig;
                        var list = mons.Select(delegate(MonitorDef m) { return new MonitorInfo(m.Index, m.Name, m.Bounds.X, m.Bounds.Y, m.Bounds.Width, m.Bounds.Height, m.Primary); }).ToList();
                        await peer.SendAsync(Wire.Pack(MsgType.Monitors, new MonitorsMsg(list, active)), ct);
                        _forceFull = true;
                    }

                    // The key ties the capture to the monitor index and its bounds, so a
                    // resolution change also rebuilds the capture.
                    var key = active + ":" + mons[active].Bounds;

                    // --- the engine's feed must match what is asked for ---
                    {
                        var engine = capture as PipeCapture;
                        // The engine keeps its pipe and only switches monitor. Updating captureKey
                        // here stops the rebuild check below from disposing it.
                        if (engine != null && !engine.Lost && _engineWanted && key != captureKey)
                        {
                            engine.Monitor = active;
                            captureKey = key;
                            _forceFull = true;
                        }
                    }

                    // A lost engine pipe falls back to our own capture; the peer is told elevation failed.
                    { var engine = capture as PipeCapture; if (engine != null && engine.Lost) { _engineWanted = false; _engine = null; await peer.SendAsync(Wire.Pack(MsgType.ElevateReply, new ElevateReplyMsg("Failed", null)), ct); } }

                    // --- (re)create the capture method if needed ---
                    if (capture != null && ((capture is PipeCapture) != _engineWanted || capture.Lost
                        || key != captureKey
                        || capture.Backend == "GDI" && DateTime.UtcNow >= _dxgiRetryAt))
                    {
                        // A DXGI capture that reports Unsupported waits 5 minutes before DXGI is
                        // tried again. The 15 s wait below applies only when construction throws.
                        if ((capture as DxgiCapture)?.Unsupported == true)
                            _dxgiRetryAt = DateTime.UtcNow.AddMinutes(5);
                        var lost = capture.Lost;
                        capture.Dispose();
                        capture = null;
                        // A short pause after a lost capture keeps a failing source from being
                        // recreated in a tight loop.
                        if (lost) await Task.Delay(300, ct);
                    }
                    if (capture == null)
                    {
                        if (_engineWanted)
                        {
                            var eng = _engine;
                            if (eng != null && !eng.Lost)
                            {
                                // The shared engine instance is used as the capture source, so
                                // disposing the capture also ends the engine.
                                capture = eng;
                                eng.Monitor = active;
                            }
                        }
                        if (capture == null)
                            capture = CreateCapture(mons[active].Bounds);
                        captureKey = key;
                        _forceFull = true;
                        SetBackend(capture.Backend);
                    }

                    // --- flow control: too many frames in flight, wait for acks ---
                    if (Volatile.Read(ref _inFlight) >= MaxFramesInFlight)
                    {
                        await Task.Delay(4, ct);
                        continue;
                    }

                    var full = _forceFull;
                    _forceFull = false;
                    var bounds = mons[active].Bounds;
                    var result = capture.Capture(full, JpegQuality);

                    // A full frame that produced nothing is asked for again on the next pass, so
                    // the peer never stays with a partial picture.
                    if (result == null && full)
                        _forceFull = true;                              // try again in a moment

                    // A secure desktop (such as a UAC prompt) cannot be captured by our own grab; the peer is told instead.
                    bool secure = !(capture is PipeCapture) && (capture.Failing || DesktopGuard.PromptProcessActive()) && DesktopGuard.IsSecure();
                    if (secure != _secureShown)
                    {
                        _secureShown = secure;
                        await peer.SendAsync(Wire.Pack(MsgType.DesktopState, new DesktopStateMsg(secure)), ct);
                        // Coming back from the secure desktop the peer's image is stale. A full
                        // frame is sent and any credit for frames sent before the switch is
                        // dropped.
                        if (!secure) { _forceFull = true; Interlocked.Exchange(ref _inFlight, 0); }
                    }
                    if (secure)
                    {
                        await Task.Delay(150, ct);
                        continue;
                    }

                    if (result != null)
                    {
                        var (region, jpeg) = result.Value;
                        var header = new FrameHeader(active, bounds.Width, bounds.Height,
                                                     region.X, region.Y, region.Width, region.Height);
                        // The credit is counted before sending, so an ack that arrives quickly
                        // cannot push the counter below zero.
                        Interlocked.Increment(ref _inFlight);
                        await peer.SendAsync(FrameHeader.Build(header, jpeg), ct);
                    }

                    // Frames are paced to about 30 per second. If the pass took 40 ms, remaining
                    // is -7 and the wait is the 2 ms minimum.
                    var remaining = TargetFrameMs - (int)sw.ElapsedMilliseconds;
                    await Task.Delay(Math.Max(remaining, 2), ct);
                }
            }
            catch (OperationCanceledException) { }
            catch (WebSocketException) { }
            catch (Exception ex)
            {
                LastError = "Capture stopped: " + ex.Message;
                // A session that can no longer show its screen is ended, and both sides are told.
                if (!ct.IsCancellationRequested)
                {
                    try { await peer.SendAsync(Wire.Pack(MsgType.SessionEnd, new SessionEndMsg(LastError)), default); } catch { }
                    StopSession(LastError, true);
                }
            }
            finally
            {
                capture?.Dispose();
            }
        }

        private IScreenCapture CreateCapture(Rectangle bounds)
        {
            if (DateTime.UtcNow >= _dxgiRetryAt)
            {
                try { return new DxgiCapture(bounds); }
                catch { _dxgiRetryAt = DateTime.UtcNow.AddSeconds(15); }
            }
            return new GdiCapture(bounds);
        }

        /// <summary>Name of the capture method in use; changes are announced.</summary>
        public string CaptureBackend { get; private set; } = "";
        private DateTime _dxgiRetryAt = DateTime.MinValue;
        private void SetBackend(string name)
        {
            if (CaptureBackend == name) return;
            CaptureBackend = name;
            Changed?.Invoke();
        }
        private void SetState(HostState s)
        {
            State = s;
            Changed?.Invoke();
        }

        public static string Label(string name, string company)
        {
            return !string.IsNullOrWhiteSpace(company) ? name + " (" + company + ")" : name;
        }

        /// <summary>A random 10-digit number.</summary>
        private static string NewTicket()
        {
            var b = new byte[8];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(b);
                var n = BitConverter.ToUInt64(b, 0) % 9000000000UL + 1000000000UL;
                return n.ToString();
            }
        }

        private static string NewPin()
        {
            var b = new byte[4];
            uint v;
            using (var rng = RandomNumberGenerator.Create())
                do { rng.GetBytes(b); v = BitConverter.ToUInt32(b, 0); } while (v >= 4000000000u);
            // D6 keeps leading zeros, so 42 becomes "000042" and the PIN is always six digits.
            return (v % 1000000).ToString("D6");
        }
    }
}
