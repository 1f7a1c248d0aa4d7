using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace DcsWebDatalink;

/// <summary>
/// Receives the live telemetry that export.lua sends from inside DCS: listens on 127.0.0.1:31488,
/// reads one JSON line at a time and hands each converted snapshot to the
/// <see cref="ContactClassifier"/>.
/// </summary>
public sealed class DcsConnection : IDisposable
{
    /// <summary>Loopback port export.lua connects to.</summary>
    public const int Port = 31488;

    /// <summary>DCS counts as connected while a line came within this time.</summary>
    private static readonly TimeSpan LiveWindow = TimeSpan.FromSeconds(5);

    /// <summary>Wait between attempts to bind the port while another program holds it.</summary>
    private static readonly TimeSpan RebindDelay = TimeSpan.FromSeconds(2);

    private readonly object gate = new();
    private readonly ManualResetEvent stopped = new(false);
    private TcpListener? listener;
    private TcpClient? client;
    private bool started;
    private volatile bool running;
    /// <summary>UTC ticks of the last line received, 0 before the first; read and written with Interlocked.</summary>
    private long lastLineTicks;

    public DcsConnection(ContactClassifier classifier) => Reader = new TelemetryReader(classifier);

    /// <summary>Converts the received lines and keeps the latest snapshot.</summary>
    public TelemetryReader Reader { get; }

    /// <summary>True while export.lua is connected and its last line came within the last 5 seconds.</summary>
    public bool IsDcsConnected
    {
        get
        {
            lock (gate)
                if (client == null) return false;
            long last = Interlocked.Read(ref lastLineTicks);
            return last != 0 && DateTime.UtcNow.Ticks - last < LiveWindow.Ticks;
        }
    }

    /// <summary>
    /// Starts listening in the background; never throws. While the port is taken by another
    /// program the bind is retried every 2 seconds. A second call does nothing.
    /// </summary>
    public void Start()
    {
        lock (gate)
        {
            if (started) return;
            started = true;
            running = true;
        }
        new Thread(AcceptLoop) { IsBackground = true, Name = "wdl-telemetry" }.Start();
    }

    /// <summary>Stops listening and closes the connection to DCS, so the port is free again.</summary>
    public void Dispose()
    {
        TcpListener? l;
        TcpClient? c;
        lock (gate)
        {
            running = false;
            l = listener;
            c = client;
            listener = null;
            client = null;
        }
        stopped.Set();
        // Stopping the listener also ends the blocking accept on the background thread.
        try { l?.Stop(); } catch { }
        try { c?.Close(); } catch { }
        Reader.Clear();
    }

    private void AcceptLoop()
    {
        while (running)
        {
            TcpListener l;
            try { l = Bind(); }
            catch (SocketException)
            {
                stopped.WaitOne(RebindDelay);
                continue;
            }

            lock (gate)
            {
                if (!running) { try { l.Stop(); } catch { } return; }
                listener = l;
            }

            try
            {
                while (running)
                {
                    var accepted = l.AcceptTcpClient();
                    new Thread(() => ReadClient(accepted)) { IsBackground = true, Name = "wdl-telemetry-client" }.Start();
                }
            }
            catch { /* Stop() from Dispose, or a failed accept: the outer loop binds again while running */ }
            finally
            {
                lock (gate)
                    if (listener == l) listener = null;
                try { l.Stop(); } catch { }
            }
        }
    }

    private static TcpListener Bind()
    {
        var l = new TcpListener(IPAddress.Loopback, Port);
        // On Linux a port whose last connection we closed stays in TIME_WAIT and would refuse a new
        // bind for a minute; Windows has no such wait, and there the option would let others share
        // the port.
        if (Environment.OSVersion.Platform == PlatformID.Unix)
            l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        try { l.Start(); }
        catch { l.Server.Close(); throw; }
        return l;
    }

    /// <summary>
    /// Reads one export.lua connection until it closes. The newest connection replaces any earlier
    /// one (DCS reconnects at each mission start).
    /// </summary>
    private void ReadClient(TcpClient c)
    {
        TcpClient? previous;
        lock (gate)
        {
            if (!running) { c.Close(); return; }
            previous = client;
            client = c;
        }
        try { previous?.Close(); } catch { }

        try
        {
            using var lines = new StreamReader(c.GetStream(), new UTF8Encoding(false));
            string? line;
            while (running && (line = lines.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                Interlocked.Exchange(ref lastLineTicks, DateTime.UtcNow.Ticks);
                Reader.Accept(line);
            }
        }
        catch { /* connection reset or closed by Dispose */ }
        finally
        {
            bool wasCurrent;
            lock (gate)
            {
                wasCurrent = client == c;
                if (wasCurrent) client = null;
            }
            try { c.Close(); } catch { }
            // DCS has gone (or left the mission without reconnecting): drop the stale picture.
            if (wasCurrent && running) Reader.Clear();
        }
    }

    /// <summary>What the health check reads from the live telemetry.</summary>
    /// <param name="OwnshipName">DCS type name of the ownship in the latest snapshot; "" when none.</param>
    public sealed record TelemetryHealth(string OwnshipName);

    /// <summary>
    /// Converts telemetry lines (section 7 of the project notes:
    /// <c>{"ownship":O,"contacts":[O,...]}</c>) into <see cref="ContactDto"/>s and sets the
    /// classifier's <see cref="ContactClassifier.LatestState"/>.
    /// </summary>
    public sealed class TelemetryReader
    {
        private const double FeetPerMetre = 3.28084;
        /// <summary>DCS coalition ids: 0 neutral, 1 red, 2 blue.</summary>
        private const int Red = 1, Blue = 2;

        private readonly ContactClassifier classifier;
        private volatile ContactClassifier.ContactState? latest;

        internal TelemetryReader(ContactClassifier classifier) => this.classifier = classifier;

        /// <summary>The ownship of the latest snapshot, for the health check.</summary>
        public TelemetryHealth HealthSnapshot() => new(latest?.Ownship?.Name ?? "");

        /// <summary>Parses one line; a valid one becomes the classifier's latest state, an invalid one is ignored.</summary>
        internal void Accept(string line)
        {
            var state = Parse(line);
            if (state == null) return;
            latest = state;
            classifier.LatestState = state;
        }

        /// <summary>Forgets the latest snapshot (DCS disconnected).</summary>
        internal void Clear()
        {
            latest = null;
            classifier.LatestState = null;
        }

        /// <summary>
        /// Converts one telemetry line; null when it is not a JSON object. Altitude metres become
        /// feet, heading radians become degrees in [0, 360). SideCode is relative to the ownship's
        /// coalition (blue when there is no ownship or it is neutral): the same coalition 1, the
        /// other of red and blue 2, neutral or unknown 0.
        /// </summary>
        public static ContactClassifier.ContactState? Parse(string line)
        {
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return null;

                JsonElement? own = root.TryGetProperty("ownship", out var o) && o.ValueKind == JsonValueKind.Object ? o : null;
                int ownCoalition = own is { } ownElement ? (int)(Number(ownElement, "coalition") ?? 0) : 0;
                int friendly = ownCoalition is Red or Blue ? ownCoalition : Blue;

                var contacts = new List<ContactDto>();
                if (root.TryGetProperty("contacts", out var list) && list.ValueKind == JsonValueKind.Array)
                    foreach (var item in list.EnumerateArray())
                        if (item.ValueKind == JsonValueKind.Object)
                            contacts.Add(ToContact(item, friendly));

                return new ContactClassifier.ContactState(own is { } e ? ToContact(e, friendly) : null, contacts.ToArray());
            }
            catch (JsonException) { return null; }
        }

        private static ContactDto ToContact(JsonElement o, int friendly)
        {
            var type = Text(o, "type");
            return new ContactDto
            {
                Name = Text(o, "name"),
                TypeKey = string.IsNullOrEmpty(type) ? null : type,
                Lat = Number(o, "lat"),
                Lon = Number(o, "lon"),
                AltitudeFt = (Number(o, "alt") ?? 0) * FeetPerMetre,
                SideCode = SideCode((int)(Number(o, "coalition") ?? 0), friendly),
                HeadingDeg = Number(o, "hdg") is { } rad ? Degrees(rad) : null,
                X = Number(o, "x") ?? 0,
                Z = Number(o, "z") ?? 0,
            };
        }

        private static int SideCode(int coalition, int friendly) =>
            coalition == friendly ? 1 : coalition is Red or Blue ? 2 : 0;

        private static double Degrees(double radians)
        {
            double deg = radians * 180.0 / Math.PI % 360.0;
            if (deg < 0) deg += 360.0;
            return deg >= 360.0 ? 0.0 : deg;
        }

        private static double? Number(JsonElement o, string name) =>
            o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)
            && !double.IsNaN(d) && !double.IsInfinity(d) ? d : null;

        private static string? Text(JsonElement o, string name) =>
            o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}
