using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace DcsWebDatalink;

/// <summary>
/// Receives the live telemetry that export.lua sends from inside DCS: listens on 127.0.0.1:31488,
/// reads one JSON line at a time and sets the <see cref="ContactClassifier.LatestState"/>.
/// </summary>
public sealed class DcsConnection : IDisposable
{
    private const int Port = 31488;
    private const double FeetPerMetre = 3.28084;
    /// <summary>DCS coalition ids: 0 neutral, 1 red, 2 blue.</summary>
    private const int Red = 1, Blue = 2;

    private readonly ContactClassifier classifier;
    private readonly object gate = new();
    private TcpListener? listener;
    private TcpClient? client;
    /// <summary>UTC ticks of the last line received; read and written with Interlocked.</summary>
    private long lastLineTicks;

    public DcsConnection(ContactClassifier classifier)
    {
        this.classifier = classifier;
        Reader = new TelemetryReader(classifier);
    }

    /// <summary>What the health check reads from the live telemetry.</summary>
    public TelemetryReader Reader { get; }

    /// <summary>True while export.lua is connected and its last line came within the last 5 seconds.</summary>
    public bool IsDcsConnected
    {
        get
        {
            lock (gate)
                if (client == null) return false;
            return DateTime.UtcNow.Ticks - Interlocked.Read(ref lastLineTicks) < TimeSpan.TicksPerSecond * 5;
        }
    }

    /// <summary>Starts listening in the background; when the port is taken it stays unconnected.</summary>
    public void Start()
    {
        var l = new TcpListener(IPAddress.Loopback, Port);
        try { l.Start(); }
        catch (SocketException) { return; }
        listener = l;
        new Thread(() => AcceptLoop(l)) { IsBackground = true }.Start();
    }

    /// <summary>Stops listening and closes the connection to DCS, so the port is free again.</summary>
    public void Dispose()
    {
        listener?.Stop();
        lock (gate)
        {
            client?.Close();
            client = null;
        }
        classifier.LatestState = null;
    }

    private void AcceptLoop(TcpListener l)
    {
        try
        {
            while (true)
            {
                var accepted = l.AcceptTcpClient();
                new Thread(() => ReadClient(accepted)) { IsBackground = true }.Start();
            }
        }
        catch { /* Dispose stopped the listener */ }
    }

    /// <summary>
    /// Reads one export.lua connection until it closes. The newest connection replaces any earlier
    /// one (DCS reconnects at each mission start); when the current one closes the picture is dropped.
    /// </summary>
    private void ReadClient(TcpClient c)
    {
        TcpClient? previous;
        lock (gate)
        {
            previous = client;
            client = c;
        }
        previous?.Close();
        try
        {
            using var lines = new StreamReader(c.GetStream());
            for (string? line; (line = lines.ReadLine()) != null;)
            {
                Interlocked.Exchange(ref lastLineTicks, DateTime.UtcNow.Ticks);
                if (Parse(line) is { } state) classifier.LatestState = state;
            }
        }
        catch { /* connection reset, or closed by Dispose or a newer connection */ }
        lock (gate)
        {
            if (client != c) return;
            client = null;
            classifier.LatestState = null;
        }
        c.Close();
    }

    /// <summary>
    /// Converts one export.lua line; null when it is not a JSON object. Altitude metres
    /// become feet, heading radians degrees in [0, 360). SideCode is relative to the ownship's
    /// coalition (blue when there is no ownship or it is neutral): the same 1, the other of red and
    /// blue 2, neutral 0.
    /// </summary>
    private static ContactClassifier.ContactState? Parse(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            JsonElement? own = root.TryGetProperty("ownship", out var o) && o.ValueKind == JsonValueKind.Object ? o : null;
            int ownCoalition = own is { } ownElement ? (int)(Number(ownElement, "coalition") ?? 0) : 0;
            int friendly = ownCoalition is Red ? Red : Blue;
            var contacts = new List<ContactDto>();
            if (root.TryGetProperty("contacts", out var list) && list.ValueKind == JsonValueKind.Array)
                foreach (var item in list.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.Object) contacts.Add(ToContact(item, friendly));
            return new ContactClassifier.ContactState(own is { } e ? ToContact(e, friendly) : null, contacts);
        }
        catch (JsonException) { return null; }
    }

    private static ContactDto ToContact(JsonElement o, int friendly)
    {
        int coalition = (int)(Number(o, "coalition") ?? 0);
        return new ContactDto
        {
            Name = Text(o, "name"),
            TypeKey = Text(o, "type"),
            Lat = Number(o, "lat"),
            Lon = Number(o, "lon"),
            AltitudeFt = (Number(o, "alt") ?? 0) * FeetPerMetre,
            SideCode = coalition == friendly ? 1 : coalition is Red or Blue ? 2 : 0,
            HeadingDeg = Number(o, "hdg") is { } rad ? (rad * 180.0 / Math.PI % 360.0 + 360.0) % 360.0 : null,
            X = Number(o, "x") ?? 0,
            Z = Number(o, "z") ?? 0,
        };
    }

    private static double? Number(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d : null;

    private static string? Text(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>The ownship of the latest snapshot, for the health check.</summary>
    public sealed class TelemetryReader(ContactClassifier classifier)
    {
        /// <summary>DCS type name of the ownship in the latest snapshot; "" when none.</summary>
        public TelemetryHealth HealthSnapshot() => new(classifier.LatestState?.Ownship?.Name ?? "");
    }

    public sealed record TelemetryHealth(string OwnshipName);
}
