/*
 * Serves a loopback-only HTTP endpoint so a browser can draw donor coverage from the classifier's
 * latest state. Start2 creates the server only when enabled, binds the listener and starts a
 * background thread. That thread answers one request at a time: /debug/donors gets JSON from
 * BuildSnapshotJson, and every other path gets the embedded page, which polls that endpoint once a
 * second. Dispose clears the running flag and stops the listener, which makes the pending
 * GetContext throw so the loop can exit. IsDonor splits contacts into donors and plain contacts,
 * both for the JSON and for the coverage test.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using DcsWebDatalink;

namespace App.HookInstaller;

/// <summary>Local browser visualiser of AWACS/EWR donor coverage around OWNSHIP.
/// The map is centred on ownship; scroll to zoom.
/// Contact colour = allegiance (red bandit / cyan friendly / grey neutral); contact fill =
/// donor coverage (solid = covered, hollow = not). Fighter donors draw their directional
/// +/-45deg cone; every other class draws a full-coverage ring.</summary>
public sealed class DonorMapServer : IDisposable
{
    /// <summary>
    /// Fixed port on the loopback prefix; if it is already taken, listener.Start throws and Start2
    /// returns null.
    /// </summary>
    private const int Port = 31487;
    private readonly ContactClassifier classifier;
    /// <summary>
    /// Volatile because Dispose writes it on the caller's thread while ListenLoop reads it on the
    /// listener thread.
    /// </summary>
    private volatile bool running;

    /// <summary>
    /// The script reads the exact JSON property names built in BuildSnapshotJson, so renaming one
    /// there breaks the drawing. Each scroll multiplies NM_PER_PX by 1.1 or 0.9; at the default 1.2
    /// nm/px, a 240 nm donor range draws a 200 px ring. arc(...,0,7) covers more than 2π radians,
    /// so the ring closes.
    /// </summary>
    private const string PageHtml =
        "<!doctype html><meta charset=utf-8><title>WDL donor map</title>\r\n" +
        "<style>body{margin:0;background:#000;color:#0f0;font:12px monospace}canvas{display:block}\r\n" +
        "#i{position:fixed;top:4px;left:6px;white-space:pre}\r\n" +
        "#note{position:fixed;bottom:4px;left:6px;color:#888;white-space:pre}</style>\r\n" +
        "<canvas id=c></canvas><div id=i></div>\r\n" +
        "<div id=note>Contact COLOUR = allegiance (red bandit / cyan friendly / grey neutral). Contact FILL =\r\n" +
        "donor coverage (solid = covered, hollow = not). Fighter donors show a directional +/-45deg CONE\r\n" +
        "(their real coverage); every other donor class shows a full-coverage ring. Solid-vs-dotted radar\r\n" +
        "cone is native/in-cockpit only.</div>\r\n" +
        "<script>\r\n" +
        "const c=document.getElementById('c'),x=c.getContext('2d'),info=document.getElementById('i');\r\n" +
        "let NM_PER_PX=1.2;\r\n" +
        "function resize(){c.width=innerWidth;c.height=innerHeight}\r\n" +
        "addEventListener('resize',resize);resize();\r\n" +
        "addEventListener('wheel',e=>{NM_PER_PX*=e.deltaY>0?1.1:0.9});\r\n" +
        "const COL={Awacs:'#4cf',Ewr:'#fc4',Ship:'#4f8',Fighter:'#f8f'};\r\n" +
        "const SIDE={2:'#f44',1:'#4cf',0:'#999'};                    // contact allegiance: hostile / friendly / neutral\r\n" +
        "async function tick(){\r\n" +
        "  let d; try{d=await (await fetch('/debug/donors')).json()}catch{ info.textContent='no app';return}\r\n" +
        "  x.fillStyle='#000';x.fillRect(0,0,c.width,c.height);\r\n" +
        "  if(!d.ownship){info.textContent='no mission';return}\r\n" +
        "  const cx=c.width/2, cy=c.height/2, oLat=d.ownship.lat, oLon=d.ownship.lon;\r\n" +
        "  // equirectangular: 1 deg lat = 60nm; lon shrinks by cos(lat)\r\n" +
        "  const P=(lat,lon)=>[cx+((lon-oLon)*60*Math.cos(oLat*Math.PI/180))/NM_PER_PX,\r\n" +
        "                      cy-((lat-oLat)*60)/NM_PER_PX];\r\n" +
        "  for(const k of d.donors){\r\n" +
        "    const [px,py]=P(k.lat,k.lon), col=COL[k.cls]||'#fff', r=k.rangeNm/NM_PER_PX;\r\n" +
        "    x.strokeStyle=col;x.globalAlpha=.35;x.beginPath();\r\n" +
        "    if(k.halfAngleDeg!=null && k.headingDeg!=null){\r\n" +
        "      // Fighter: draw the real +/-halfAngleDeg cone about the nose, not a ring.\r\n" +
        "      // headingDeg is a compass bearing in the DCS grid frame (0=grid-north, 90=grid-east,\r\n" +
        "      // clockwise) — same convention P() uses to put north up-screen. Canvas arc() angles are\r\n" +
        "      // measured from +x (screen-right) increasing clockwise on-screen (since +y is down), so\r\n" +
        "      // canvas-right (angle 0) is grid-east (heading 90): subtracting 90 lines the two up\r\n" +
        "      // exactly, and both frames already share the same clockwise handedness so the +/-halfAngle\r\n" +
        "      // spread carries over unchanged.\r\n" +
        "      const a0=(k.headingDeg-k.halfAngleDeg-90)*Math.PI/180, a1=(k.headingDeg+k.halfAngleDeg-90)*Math.PI/180;\r\n" +
        "      x.moveTo(px,py);x.arc(px,py,r,a0,a1);x.closePath();x.stroke();\r\n" +
        "    } else {\r\n" +
        "      x.arc(px,py,r,0,7);x.stroke();                          // full-coverage ring\r\n" +
        "    }\r\n" +
        "    x.globalAlpha=1;x.fillStyle=col;x.fillRect(px-4,py-4,8,8); // donor\r\n" +
        "    x.fillText(`${k.cls} ${k.name} ${Math.round(k.altFt)}ft ${Math.round(k.rangeNm)}nm`,px+8,py-8);\r\n" +
        "  }\r\n" +
        "  let covered=0, bandits=0, banditsCov=0;\r\n" +
        "  for(const k of d.contacts){\r\n" +
        "    const [px,py]=P(k.lat,k.lon), col=SIDE[k.side]||'#999';\r\n" +
        "    if(k.coveredByDonor)covered++;\r\n" +
        "    if(k.side===2){ bandits++; if(k.coveredByDonor)banditsCov++; }\r\n" +
        "    x.globalAlpha=1; x.strokeStyle=col; x.fillStyle=col; x.lineWidth=1;\r\n" +
        "    if(k.coveredByDonor) x.fillRect(px-2,py-2,4,4);           // covered -> solid\r\n" +
        "    else                 x.strokeRect(px-2,py-2,4,4);         // not covered -> hollow\r\n" +
        "  }\r\n" +
        "  x.fillStyle='#fff';x.fillRect(cx-3,cy-3,6,6);               // ownship\r\n" +
        "  info.textContent=`donors ${d.donors.length}  contacts ${d.contacts.length} (${covered} covered)  bandits ${bandits} (${banditsCov} covered)  ${NM_PER_PX.toFixed(2)} nm/px  (scroll to zoom)`;\r\n" +
        "}\r\n" +
        "setInterval(tick,1000);tick();\r\n" +
        "</script>";

    /// <summary>
    /// The map is on if either the saved setting or the passed flag is true.
    /// </summary>
    public static bool IsMapEnabled(DcsWebDatalink.AppSettings settings, bool flag) => settings.DebugDonorCoverageMap || flag;

    private readonly System.Net.HttpListener listener = new System.Net.HttpListener();
    /// <summary>
    /// Private, so the only way to get an instance is through Start2.
    /// </summary>
    private DonorMapServer(ContactClassifier contactClassifier) => classifier = contactClassifier;

    /// <summary>
    /// Returns null both when disabled and when the listener cannot start, so callers must
    /// null-check the result.
    /// </summary>
    public static DonorMapServer? Start2(ContactClassifier contactClassifier, bool enabled)
    {
        if (!enabled) return null;
        var server = new DonorMapServer(contactClassifier);
        try { server.StartListener(); return server; } catch { return null; }
    }

    private void StartListener()
    {
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        // Set before the thread starts so the loop condition is already true on its first check.
        running = true;
        // A background thread, so it does not keep the process alive at exit.
        new Thread(ListenLoop) { IsBackground = true, Name = "wdl-debugmap" }.Start();
    }

    private void ListenLoop()
    {
        while (running)
        {
            System.Net.HttpListenerContext? context = null;
            try
            {
                // This blocks until a request arrives. Any failure on one request aborts its
                // response and the loop goes on serving, unless running has been cleared.
                context = listener.GetContext();
                string str, contentType;
                // A request with no Url counts as the root path. Anything other than the exact
                // JSON path, including /favicon.ico, gets the HTML page.
                if ((context.Request.Url?.AbsolutePath ?? "/") == "/debug/donors")
                {
                    var json = BuildSnapshotJson();
                    str = json;
                    contentType = "application/json";
                }
                else
                {
                    str = PageHtml;
                    contentType = "text/html";
                }
                // The length comes from the encoded bytes, not the string, because the page
                // contains non-ASCII characters such as the em dash, so the two counts differ.
                var bytes = Encoding.UTF8.GetBytes(str);
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
            catch { context?.Response.Abort(); if (!running) break; }
        }
    }

    private string BuildSnapshotJson()
    {
        // LatestState is read once into a local, so every row below comes from the same snapshot
        // even if the classifier updates meanwhile.
        var state = classifier.LatestState;
        // With no ownship, this returns a fixed empty shape, which the page shows as "no mission".
        if (state?.Ownship == null) return "{\"ownship\":null,\"donors\":[],\"contacts\":[]}";
        // Materialised once, because the contact query below reuses this list for every coverage
        // check. The row queries themselves stay lazy and run during serialisation.
        var donors = state.Contacts.Where(IsDonor).ToList();
        // headingDeg and halfAngleDeg are non-null only for fighters, which is exactly when the
        // page draws a cone instead of a ring. IsDonor guarantees a fighter donor has a heading,
        // so its cone always gets one.
        var donorRows = donors.Select(c => new { name = c.Name, cls = ContactClassifier.Classify(c).ToString(), lat = c.Lat, lon = c.Lon, altFt = c.AltitudeFt, rangeNm = DonorRangeCalculator.GetDonorRange(c), headingDeg = ContactClassifier.Classify(c) == ContactClassifier.ContactClass.Fighter ? c.HeadingDeg : null, halfAngleDeg = ContactClassifier.Classify(c) == ContactClassifier.ContactClass.Fighter ? 45.0 : (double?)null });
        // Donors are excluded here, so every contact appears in exactly one of the two arrays.
        var contactRows = state.Contacts.Where(c => !IsDonor(c)).Select(c => new { name = c.Name, lat = c.Lat, lon = c.Lon, altFt = c.AltitudeFt, side = c.SideCode, coveredByDonor = DonorRangeCalculator.IsCoveredByDonors(c, (IReadOnlyList<ContactDto>)donors) });
        return JsonSerializer.Serialize(new { ownship = new { lat = state.Ownship.Lat, lon = state.Ownship.Lon, altFt = state.Ownship.AltitudeFt },
            donors = donorRows, contacts = contactRows });
    }

    public void Dispose()
    {
        // Cleared before Stop, so when the blocked GetContext throws, the catch in ListenLoop
        // breaks out instead of looping again.
        running = false;
        try { listener.Stop(); } catch { }
        try { listener.Close(); } catch { }
    }

    /// <summary>
    /// A donor must be on side 1, have a positive donor range, and, if it is a fighter, have a
    /// heading to aim its cone. A side-1 fighter with a null heading is therefore treated as an
    /// ordinary contact.
    /// </summary>
    internal static bool IsDonor(ContactDto contact) => contact.SideCode == 1 && DonorRangeCalculator.GetDonorRange(contact) > 0 && (ContactClassifier.Classify(contact) != ContactClassifier.ContactClass.Fighter || contact.HeadingDeg != null);
}
