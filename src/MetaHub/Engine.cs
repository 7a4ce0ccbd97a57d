namespace MetaHub;

/// <summary>
/// Runs one PC: collects its sources once a second; on the central, decides and writes
/// the on-air file and listens for the workers; on a worker, reports to the central.
///
/// The link is TCP with one JSON line each way per poll: the worker sends its PC name
/// and sources, the central answers with what is on air.
/// </summary>
public sealed class Engine : IDisposable
{
    sealed class Report
    {
        public string Pc { get; set; } = "";
        public List<SourceState> Sources { get; set; } = new();
    }

    readonly CancellationTokenSource _stop = new();
    readonly OutputWriter? _writer;
    readonly TcpListener? _listener;
    readonly ConcurrentDictionary<TcpClient, byte> _workers = new();
    readonly Task _loop;
    TcpClient? _link;
    StreamReader? _linkIn;
    StreamWriter? _linkOut;

    public AppConfig Cfg { get; }
    public LocalCollector Collector { get; }
    public List<SourceState> LocalSources { get; private set; } = new();
    /// <summary>Present only on the central PC.</summary>
    public Central? Central { get; }
    public bool Connected { get; private set; }
    public string RemoteOnAir { get; private set; } = "";

    public Engine(AppConfig cfg)
    {
        Cfg = cfg;
        Collector = new LocalCollector(cfg);
        if (cfg.Role.Equals("central", StringComparison.OrdinalIgnoreCase))
        {
            Central = new Central(cfg);
            _writer = new OutputWriter(cfg);
            _listener = new TcpListener(IPAddress.Any, cfg.Port);
            try
            {
                _listener.Start();
                _ = AcceptAsync(_listener);
            }
            catch (SocketException e) { Log.Error($"Cannot listen on port {cfg.Port}: {e.Message}"); }
        }
        _loop = Task.Run(LoopAsync);
    }

    async Task LoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                LocalSources = await Collector.CollectAsync();
                if (Central != null)
                {
                    Central.Report(Cfg.PcName, LocalSources);
                    Central.Decide();
                    _writer!.Write(Central.CurrentText);
                }
                else await SendAsync();
            }
            catch (Exception e) { Log.Error("Poll: " + e.Message); }

            try { await Task.Delay(1000, _stop.Token); }
            catch (OperationCanceledException) { }
        }
    }

    async Task SendAsync()
    {
        try
        {
            if (_link == null)
            {
                _link = new TcpClient();
                await _link.ConnectAsync(Cfg.CentralAddress, Cfg.Port);
                (_linkIn, _linkOut) = Lines(_link);
                Log.Info($"Connected to central PC {Cfg.CentralAddress}:{Cfg.Port}");
            }
            await _linkOut!.WriteLineAsync(JsonSerializer.Serialize(new Report { Pc = Cfg.PcName, Sources = LocalSources }));
            var answer = await _linkIn!.ReadLineAsync() ?? throw new IOException("the central PC closed the connection");
            RemoteOnAir = JsonSerializer.Deserialize<string>(answer) ?? "";
            Connected = true;
        }
        catch (Exception e)
        {
            // Tried again on the next poll.
            if (Connected || _link?.Connected == true) Log.Error($"Central PC {Cfg.CentralAddress}: {e.Message}");
            Connected = false;
            _link?.Close();
            _link = null;
        }
    }

    /// <summary>Both ends of the link: UTF-8 lines ending in "\n", each sent at once.</summary>
    static (StreamReader, StreamWriter) Lines(TcpClient client)
    {
        var stream = client.GetStream();
        return (new StreamReader(stream, new UTF8Encoding(false)),
                new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" });
    }

    async Task AcceptAsync(TcpListener listener)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch when (_stop.IsCancellationRequested) { return; }
            catch (Exception e) { Log.Error("Listener: " + e.Message); continue; }
            _ = ServeAsync(client);
        }
    }

    async Task ServeAsync(TcpClient client)
    {
        _workers[client] = 0;
        string? pc = null;
        try
        {
            var (input, output) = Lines(client);
            string? line;
            while ((line = await input.ReadLineAsync()) != null)
            {
                var report = JsonSerializer.Deserialize<Report>(line)!;
                if (pc == null) Log.Info($"PC {report.Pc} connected from {client.Client.RemoteEndPoint}");
                pc = report.Pc;
                Central!.Report(report.Pc, report.Sources);
                await output.WriteLineAsync(JsonSerializer.Serialize(Central.CurrentText));
            }
        }
        catch (Exception e) when (!_stop.IsCancellationRequested) { Log.Error($"PC {pc ?? "?"}: {e.Message}"); }
        catch { /* closed by Dispose */ }
        finally
        {
            _workers.TryRemove(client, out _);
            client.Close();
            if (pc != null) Log.Info($"PC {pc} disconnected");
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener?.Stop();
        foreach (var c in _workers.Keys) c.Close();
        _link?.Close();
        _loop.Wait(3000);
        Collector.Dispose();
    }
}
