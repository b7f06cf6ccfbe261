/*
 * Runs a small HTTP server on the loopback address that serves a one-page live tuner and turns the
 * page's requests into calls on delegates supplied by the owner. Start opens an HttpListener and a
 * background thread whose Loop waits for each request and hands it to Handle, which routes by URL
 * path. Stop clears the running flag and closes the listener, which ends that loop. The page polls
 * /state for a JSON snapshot, posts slider changes to /apply and posts actions to the other
 * endpoints. Every delegate runs on the listener thread, one request at a time, not on the thread
 * that called Start.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace DockFortress
{
    public class DockFortressWebGui
    {
        private readonly int m_port;
        /// <summary>
        /// Produces the body for /state. The page reads slider values keyed by element id, plus
        /// tug, heli or crane text and a docks array, from that JSON. When this is null the
        /// endpoint answers with {}.
        /// </summary>
        private readonly Func<string> m_getState;
        /// <summary>
        /// Receives the raw /apply body, which the page sends as its whole state object serialized
        /// to JSON, not only the value that changed.
        /// </summary>
        private readonly Action<string> m_onApply;
        private readonly Action m_onToggle;
        private readonly Action m_onSave;
        /// <summary>
        /// The tug, hoist and launch actions are optional. When one is null its endpoint still
        /// sends its usual text reply, so the page cannot tell the difference.
        /// </summary>
        private readonly Action m_onTugIn;
        private readonly Action m_onTugOut;
        /// <summary>
        /// Hoist and launch receive the dock number from the query string, which is 0 when the
        /// parameter is missing or not an integer.
        /// </summary>
        private readonly Action<int> m_onHoist;
        private readonly Action<int> m_onLaunch;

        private HttpListener m_listener;
        private Thread m_thread;
        /// <summary>
        /// Written by Start and Stop on the caller's thread and read by Loop on the listener
        /// thread. Volatile makes each read see the latest write, so the loop notices Stop.
        /// </summary>
        private volatile bool m_running;

        /// <summary>
        /// Only stores the port and delegates; no socket is opened until Start is called.
        /// </summary>
        public DockFortressWebGui(int port, Func<string> getState, Action<string> onApply, Action onToggle, Action onSave, Action onTugIn = null, Action onTugOut = null, Action<int> onHoist = null, Action<int> onLaunch = null)
        {
            m_port = port;
            m_getState = getState;
            m_onApply = onApply;
            m_onToggle = onToggle;
            m_onSave = onSave;
            m_onTugIn = onTugIn;
            m_onTugOut = onTugOut;
            m_onHoist = onHoist;
            m_onLaunch = onLaunch;
        }

        /// <summary>
        /// True from a successful Start until Stop. It stays false if Start failed.
        /// </summary>
        public bool IsRunning { get { return m_running; } }

        public void Start()
        {
            try
            {
                m_listener = new HttpListener();
                m_listener.Prefixes.Add("http://127.0.0.1:" + m_port + "/");
                m_listener.Start();
                // Set before the thread starts, so Loop's first check of the flag passes.
                m_running = true;
                // A background thread does not keep the process alive at exit, even if Stop is
                // never called.
                m_thread = new Thread(Loop) { IsBackground = true };
                m_thread.Start();
                Jotunn.Logger.LogInfo("Dock Fortress: Web Tuner running at http://127.0.0.1:" + m_port + "/");
            }
            catch (Exception ex)
            {
                // Any exception from creating or starting the listener ends up here. The tuner
                // then stays off and a warning is logged; nothing is thrown to the caller.
                m_running = false;
                Jotunn.Logger.LogWarning("Dock Fortress: could not start web tuner on port " + m_port + ": " + ex.Message);
            }
        }

        public void Stop()
        {
            // Cleared before the listener is stopped. Stopping makes the GetContext call blocked
            // in Loop throw; Loop swallows that exception, sees the flag false and returns.
            m_running = false;
            try
            {
                if (m_listener != null)
                {
                    m_listener.Stop();
                    m_listener.Close();
                }
            }
            catch { }
            // Cleared even when Stop or Close threw, so the loop condition fails and a later Start
            // creates a fresh listener.
            m_listener = null;
        }

        private void Loop()
        {
            // All three conditions are checked again after each request, so the loop ends once
            // Stop has run or the listener stops listening.
            while (m_running && m_listener != null && m_listener.IsListening)
            {
                try
                {
                    // Blocks until a request arrives. An exception here or in Handle is swallowed,
                    // so one bad request does not end the loop. Requests are handled one after
                    // another, so a slow delegate delays every later request.
                    HttpListenerContext ctx = m_listener.GetContext();
                    Handle(ctx);
                }
                catch { }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                // The page and its state snapshot are served for any method and any Origin header.
                bool isPage = path == "/" || path == "/index.html" || path == "/state";
                // Every other path needs POST and an Origin that is absent or loopback. For
                // example, GET /toggle gets 403, and so does a POST /toggle with an Origin on a
                // non-loopback host. POST /unknown from the page passes this check and gets 404
                // below.
                if (!isPage && (!string.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase) || !IsLoopbackOrigin(context.Request)))
                {
                    context.Response.StatusCode = 403;
                    context.Response.Close();
                    return;
                }
                if (path == "/" || path == "/index.html")
                {
                    Write(context, "text/html", HtmlPage);
                }
                else if (path == "/state")
                {
                    // Calls the state delegate on this thread for every poll, which the page makes
                    // every two seconds and again after each action.
                    Write(context, "application/json", m_getState != null ? m_getState() : "{}");
                }
                else if (path == "/apply")
                {
                    // The body is read as a whole string and passed through unchanged. Parsing it
                    // and checking its values is left to the delegate.
                    string body = ReadBody(context);
                    if (m_onApply != null) m_onApply(body);
                    Write(context, "text/plain", "ok");
                }
                else if (path == "/toggle")
                {
                    // The toggle and save endpoints ignore any request body and query string.
                    if (m_onToggle != null) m_onToggle();
                    Write(context, "text/plain", "toggled");
                }
                else if (path == "/save")
                {
                    if (m_onSave != null) m_onSave();
                    Write(context, "text/plain", "saved");
                }
                else if (path == "/tugin")
                {
                    if (m_onTugIn != null) m_onTugIn();
                    Write(context, "text/plain", "inbound_dispatched");
                }
                else if (path == "/tugout")
                {
                    if (m_onTugOut != null) m_onTugOut();
                    Write(context, "text/plain", "departure_dispatched");
                }
                else if (path == "/hoist")
                {
                    string dockParam = context.Request.QueryString["dock"];
                    int dock = 0;
                    // TryParse writes 0 when it fails. So dock=3 gives 3, while dock=abc or a
                    // missing parameter gives 0. The page's "Auto Next Open Dock" button sends 0,
                    // and the dock cards send their own id.
                    if (!string.IsNullOrEmpty(dockParam)) int.TryParse(dockParam, out dock);
                    if (m_onHoist != null) m_onHoist(dock);
                    Write(context, "text/plain", "hoist_dispatched");
                }
                else if (path == "/launch")
                {
                    string dockParam = context.Request.QueryString["dock"];
                    int dock = 0;
                    // Same parsing as hoist. The page's general launch button also sends 0.
                    if (!string.IsNullOrEmpty(dockParam)) int.TryParse(dockParam, out dock);
                    if (m_onLaunch != null) m_onLaunch(dock);
                    Write(context, "text/plain", "launch_dispatched");
                }
                else
                {
                    // Reached only by a POST with an acceptable Origin to a path not listed above,
                    // because other unknown requests were already refused with 403.
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
            catch
            {
                // Tries to report a 500 after any failure in routing or in a delegate. If the
                // response was already closed by Write, setting the status throws, and the inner
                // catch drops that.
                try { context.Response.StatusCode = 500; context.Response.Close(); } catch { }
            }
        }

        private static bool IsLoopbackOrigin(HttpListenerRequest request)
        {
            string origin = request.Headers["Origin"];
            if (string.IsNullOrEmpty(origin)) return true;
            Uri uri;
            if (!Uri.TryCreate(origin, UriKind.Absolute, out uri)) return false;
            return uri.IsLoopback;
        }

        private static string ReadBody(HttpListenerContext context)
        {
            // Decodes with the encoding the request declares. Disposing the reader also closes the
            // request input stream.
            using (var r = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
            {
                return r.ReadToEnd();
            }
        }

        private static void Write(HttpListenerContext context, string contentType, string body)
        {
            // A null body is sent as an empty response rather than throwing.
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
            context.Response.ContentType = contentType;
            context.Response.ContentEncoding = Encoding.UTF8;
            // The length is set before writing, so the response is sent with a fixed
            // Content-Length.
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            // Closing the output stream completes and sends the response. No further writes to
            // this context are possible after it.
            context.Response.OutputStream.Close();
        }

        /// <summary>
        /// The page's script keeps one state object keyed by slider id and fills it from /state on
        /// load and every 2000 ms. Each slider input or nudge updates state and calls apply, which
        /// restarts a 40 ms timer and then posts the whole object. So a fast drag sends one request
        /// once input pauses for 40 ms. While that timer is pending, load keeps the local values
        /// for every slider id instead of the fetched ones, so a poll cannot undo a change that has
        /// not been sent yet. Nudge rounds to one decimal and clamps to the slider's range: scale
        /// 175 nudged by +10 becomes 185, then 180. Angle values are shown with one decimal and a
        /// degree sign. Dock cards are rebuilt from state.docks on every poll, with Launch disabled
        /// for vacant docks. Tug, hoist and launch actions reload the page state 300 ms after their
        /// POST, and save shows a toast for 2.5 seconds.
        /// </summary>
        private static readonly string HtmlPage = @"<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'>
<title>Dock Fortress Live Tuner</title>
<style>
body { background: #12161c; color: #d8e0e8; font-family: Segoe UI, sans-serif; margin: 0; padding: 0; }
" + MelvoVia.Web.WebNav.Style + @"

.container { max-width: 960px; margin: 20px auto; padding: 0 20px; }
h1 { font-size: 22px; color: #f0f4f8; margin-bottom: 4px; display: flex; align-items: center; gap: 10px; }
.subtitle { color: #8899aa; font-size: 13px; margin-bottom: 24px; }
.card { background: #1a222d; border: 1px solid #2b3949; border-radius: 8px; padding: 18px 22px; margin-bottom: 20px; }
.card h2 { font-size: 16px; margin: 0 0 14px; color: #72b2ff; border-bottom: 1px solid #2a3848; padding-bottom: 8px; display: flex; justify-content: space-between; align-items: center; }
.row { display: flex; align-items: center; margin-bottom: 12px; gap: 14px; }
.row label { width: 180px; font-size: 13px; color: #a0b2c4; }
.row input[type=range] { flex: 1; accent-color: #3b82f6; cursor: pointer; }
.row .val { width: 75px; text-align: right; font-family: Consolas, monospace; font-size: 14px; color: #64d2ff; }
.nudge-row { display: flex; align-items: center; gap: 6px; margin: 2px 0 14px 194px; flex-wrap: wrap; }
.nudge-lbl { font-size: 11px; color: #728ca6; text-transform: uppercase; font-weight: 600; margin-right: 4px; }
.nudge-btn { background: #233142; color: #a5c2e0; border: 1px solid #3b4d63; border-radius: 4px; padding: 3px 9px; font-size: 12px; font-weight: 600; cursor: pointer; transition: all .12s; }
.nudge-btn:hover { background: #354a63; color: #fff; border-color: #60a5fa; }
.nudge-btn.neutral { background: #1e293b; color: #94a3b8; }
.nudge-btn.neutral:hover { background: #334155; color: #e2e8f0; }
.btn-group { display: flex; gap: 12px; margin-top: 14px; flex-wrap: wrap; }
button { background: #2563eb; color: #fff; border: 0; border-radius: 6px; padding: 9px 16px; font-size: 13px; font-weight: 600; cursor: pointer; transition: background .15s; }
button:hover { background: #1d4ed8; }
button.secondary { background: #334155; }
button.secondary:hover { background: #475569; }
button.success { background: #059669; }
button.success:hover { background: #047857; }
button.amber { background: #d97706; }
button.amber:hover { background: #b45309; }

.docks-grid { display: grid; grid-template-columns: 1fr 1fr; gap: 14px; margin-top: 12px; }
.dock-card { background: #141c26; border: 1px solid #233244; border-radius: 6px; padding: 14px; }
.dock-title { font-weight: 600; font-size: 14px; color: #93c5fd; margin-bottom: 6px; display: flex; justify-content: space-between; }
.dock-badge { font-size: 11px; padding: 2px 7px; border-radius: 4px; text-transform: uppercase; font-weight: bold; }
.dock-badge.vacant { background: #1e293b; color: #94a3b8; }
.dock-badge.occupied { background: #064e3b; color: #6ee7b7; }
.dock-info { font-size: 12px; color: #94a3b8; margin-bottom: 10px; }
.dock-actions { display: flex; gap: 8px; }
.dock-actions button { flex: 1; padding: 6px 10px; font-size: 12px; }
#toast { position: fixed; bottom: 20px; right: 20px; background: #059669; color: white; padding: 10px 18px; border-radius: 6px; font-weight: bold; opacity: 0; transition: opacity .2s; }
</style>
</head>
<body>
" + MelvoVia.Web.WebNav.Html("dockfortress") + @"
<div class='container'>
  <h1>Dock Fortress Real-Time Tuner</h1>
  <div class='subtitle'>Live preview adjustments applied in-game without reloading. Manages the water gates, giant crane, stationed tug, and 4 dry docks.</div>

  <!-- Fortress Gate Scale -->
  <div class='card'>
    <h2>Fortress Gate Scale &amp; Dimensions</h2>
    <div class='row'><label>Fortress Gate Scale</label><input id='gscale' type='range' min='50' max='180' step='1'><span id='gscalev' class='val'>0</span></div>
    <div class='nudge-row'>
      <span class='nudge-lbl'>Nudge Scale:</span>
      <button type='button' class='nudge-btn' onclick='nudge(""gscale"", -10)'>-10</button>
      <button type='button' class='nudge-btn' onclick='nudge(""gscale"", -2)'>-2</button>
      <button type='button' class='nudge-btn' onclick='nudge(""gscale"", 2)'>+2</button>
      <button type='button' class='nudge-btn' onclick='nudge(""gscale"", 10)'>+10</button>
    </div>
  </div>

  <!-- Sky-Crane Helicopter & 4 Dry Docks Grid -->
  <div class='card'>
    <h2>Dry Dock Berths (4 Cradles: 2 Port, 2 Starboard)</h2>
    <div class='row'><label>Sky-Crane Helicopter State</label><span id='heliv' class='val' style='width:auto;font-weight:bold;color:#38bdf8;'>Idle</span></div>
    
    <div class='docks-grid' id='docksgrid'>
      <!-- Populated dynamically via JS -->
    </div>

    <div class='btn-group' style='margin-top: 14px;'>
      <button type='button' class='amber' onclick='hoistDock(0)'>Launch Sky-Crane (Auto Next Open Dock)</button>
      <button type='button' class='secondary' onclick='launchDock(0)'>Launch Vessel to Water Canal</button>
    </div>
  </div>

  <!-- Autonomous Escort Tugboat -->
  <div class='card'>
    <h2>Stationed Canal Escort Tugboat</h2>
    <div class='row'><label>Tugboat State</label><span id='tugv' class='val' style='width:auto;font-weight:bold;color:#38bdf8;'>Idle</span></div>
    <div class='subtitle' style='margin: 4px 0 10px;'>Stationed in the central canal. Operates along a straight axis in and out through the gate portal.</div>
    <div class='btn-group'>
      <button type='button' class='amber' onclick='tugIn()'>Dispatch Tug: Straight Run Out to Sea &amp; Tow Ship In</button>
      <button type='button' class='secondary' onclick='tugOut()'>Escort Moored Ship Straight Out to Sea</button>
    </div>
  </div>

  <!-- Sky-Crane Helicopter & Central Landing Pad Tuner -->
  <div class='card'>
    <h2>Sky-Crane Helicopter &amp; Helipad Alignment</h2>
    <div class='row'><label>Helicopter Scale</label><input id='hs' type='range' min='5' max='30' step='0.5'><span id='hsv' class='val'>0</span></div>
    <div class='row'><label>Flight Altitude (m)</label><input id='hfa' type='range' min='10' max='50' step='0.5'><span id='hfav' class='val'>0</span></div>
    <div class='row'><label>Flight Speed (m/s)</label><input id='hspd' type='range' min='5' max='35' step='0.5'><span id='hspdv' class='val'>0</span></div>
    <div class='row' style='margin-top: 10px;'><label>Landing Pad Scale</label><input id='lps' type='range' min='5' max='40' step='0.5'><span id='lpsv' class='val'>0</span></div>
    <div class='row'><label>Landing Pad X (m)</label><input id='lpx' type='range' min='-30' max='30' step='0.1'><span id='lpxv' class='val'>0</span></div>
    <div class='row'><label>Landing Pad Y (m)</label><input id='lpy' type='range' min='-5' max='25' step='0.1'><span id='lpyv' class='val'>0</span></div>
    <div class='row'><label>Landing Pad Z (m)</label><input id='lpz' type='range' min='0' max='100' step='0.1'><span id='lpzv' class='val'>0</span></div>
    <div class='row'><label>Landing Pad Angle (°)</label><input id='lpa' type='range' min='-180' max='180' step='0.5'><span id='lpav' class='val'>0.0°</span></div>
  </div>

  <!-- Static Grid Dry Docks Scale Tuner -->
  <div class='card'>
    <h2>Static Grid Dry Docks Scale &amp; Angle</h2>
    <div class='row'><label>Dry Dock Scale</label><input id='ds' type='range' min='15' max='70' step='0.5'><span id='dsv' class='val'>0</span></div>
    <div class='row'><label>Dry Dock Angle (°)</label><input id='da' type='range' min='-180' max='180' step='0.5'><span id='dav' class='val'>0.0°</span></div>
  </div>

  <!-- Portcullis Gate Alignment -->
  <div class='card'>
    <h2>Portcullis Iron Gate Alignment</h2>
    <div class='row'><label>Center X (m)</label><input id='gx' type='range' min='-35' max='35' step='0.1'><span id='gxv' class='val'>0</span></div>
    <div class='row'><label>Center Z (m)</label><input id='gz' type='range' min='-45' max='20' step='0.1'><span id='gzv' class='val'>0</span></div>
    <div class='row'><label>Gate Angle (°)</label><input id='ga' type='range' min='-180' max='180' step='0.1'><span id='gav' class='val'>0.0°</span></div>
    <div class='row' style='margin-top: 14px;'><label>Closed Height Y (m)</label><input id='gyc' type='range' min='-5' max='25' step='0.1'><span id='gycv' class='val'>0</span></div>
    <div class='row'><label>Open Height Y (m)</label><input id='gyo' type='range' min='5' max='50' step='0.1'><span id='gyov' class='val'>0</span></div>
    <div class='row'><label>Gate Width (m)</label><input id='gw' type='range' min='5' max='40' step='0.1'><span id='gwv' class='val'>0</span></div>
    <div class='row'><label>Gate Height (m)</label><input id='gh' type='range' min='6' max='40' step='0.1'><span id='ghv' class='val'>0</span></div>
    <div class='row'><label>Vertical Bars Count</label><input id='gbc' type='range' min='3' max='25' step='1'><span id='gbcv' class='val'>0</span></div>
  </div>

  <!-- Crimson Beacon -->
  <div class='card'>
    <h2>Crimson Ocean Beacon Mount</h2>
    <div class='row'><label>Beacon Mount X (m)</label><input id='bx' type='range' min='-35' max='35' step='0.1'><span id='bxv' class='val'>0</span></div>
    <div class='row'><label>Beacon Mount Y (m)</label><input id='by' type='range' min='5' max='60' step='0.1'><span id='byv' class='val'>0</span></div>
    <div class='row'><label>Beacon Mount Z (m)</label><input id='bz' type='range' min='-45' max='20' step='0.1'><span id='bzv' class='val'>0</span></div>
  </div>

  <!-- Water Placement Reach -->
  <div class='card'>
    <h2>Water Placement Reach</h2>
    <div class='row'><label>Hammer Reach (m)</label><input id='reach' type='range' min='10' max='120' step='1'><span id='reachv' class='val'>0</span></div>
  </div>

  <div class='btn-group'>
    <button class='secondary' onclick='toggleGate()'>Toggle Open / Close Gate</button>
    <button class='success' onclick='saveConfig()'>Save to Config File</button>
  </div>
</div>
<div id='toast'>Saved to Config!</div>

<script>
let state = {};
const ids = ['gscale', 'gx', 'gz', 'ga', 'gyc', 'gyo', 'gw', 'gh', 'gbc', 'bx', 'by', 'bz', 'reach', 'hs', 'hfa', 'hspd', 'lps', 'lpx', 'lpy', 'lpz', 'lpa', 'ds', 'da'];

function formatVal(id, val) {
  if (id === 'ga' || id === 'lpa' || id === 'da') return val.toFixed(1) + '°';
  return val;
}

function nudge(id, delta) {
  const el = document.getElementById(id);
  if (!el) return;
  let val = Math.round((parseFloat(el.value) + delta) * 10) / 10;
  val = Math.max(parseFloat(el.min), Math.min(parseFloat(el.max), val));
  el.value = val;
  document.getElementById(id + 'v').textContent = formatVal(id, val);
  state[id] = val;
  apply();
}

async function load() {
  const res = await fetch('/state');
  const fresh = await res.json();
  if (applyTimeout) ids.forEach(id => fresh[id] = state[id]); // a change still waiting to be applied stays
  state = fresh;
  ids.forEach(id => {
    const el = document.getElementById(id);
    if (el && state[id] !== undefined) {
      el.value = state[id];
      document.getElementById(id + 'v').textContent = formatVal(id, parseFloat(state[id]));
      el.oninput = () => {
        const v = parseFloat(el.value);
        document.getElementById(id + 'v').textContent = formatVal(id, v);
        state[id] = v;
        apply();
      };
    }
  });

  if (state.tug) {
    const tv = document.getElementById('tugv');
    if (tv) tv.textContent = state.tug;
  }
  if (state.heli || state.crane) {
    const hv = document.getElementById('heliv');
    if (hv) hv.textContent = state.heli || state.crane;
  }

  // Render 4 dry dock cards
  if (state.docks) {
    const grid = document.getElementById('docksgrid');
    if (grid) {
      grid.innerHTML = state.docks.map(d => `
        <div class='dock-card'>
          <div class='dock-title'>
            <span>Dock #${d.id} (${d.label})</span>
            <span class='dock-badge ${d.docked ? 'occupied' : 'vacant'}'>${d.docked ? 'Occupied' : 'Vacant'}</span>
          </div>
          <div class='dock-info'>
            ${d.docked ? `Vessel: <b>${d.shipName}</b> (${d.hp}% HP)` : 'Ready to receive moored vessel'}
          </div>
          <div class='dock-actions'>
            <button type='button' class='amber' onclick='hoistDock(${d.id})'>Hoist Here</button>
            <button type='button' class='secondary' onclick='launchDock(${d.id})' ${d.docked ? '' : 'disabled'}>Launch</button>
          </div>
        </div>
      `).join('');
    }
  }
}

let applyTimeout;
function apply() {
  clearTimeout(applyTimeout);
  applyTimeout = setTimeout(() => {
    applyTimeout = null;
    fetch('/apply', {
      method: 'POST',
      headers: { 'Content-Type': 'application/json' },
      body: JSON.stringify(state)
    });
  }, 40);
}

async function toggleGate() {
  await fetch('/toggle', { method: 'POST' });
}

async function tugIn() {
  await fetch('/tugin', { method: 'POST' });
  setTimeout(load, 300);
}

async function tugOut() {
  await fetch('/tugout', { method: 'POST' });
  setTimeout(load, 300);
}

async function hoistDock(idx) {
  await fetch('/hoist?dock=' + idx, { method: 'POST' });
  setTimeout(load, 300);
}

async function launchDock(idx) {
  await fetch('/launch?dock=' + idx, { method: 'POST' });
  setTimeout(load, 300);
}

async function saveConfig() {
  await fetch('/save', { method: 'POST' });
  const t = document.getElementById('toast');
  t.style.opacity = '1';
  setTimeout(() => t.style.opacity = '0', 2500);
}

load();
setInterval(load, 2000);
</script>
</body>
</html>";
    }
}
