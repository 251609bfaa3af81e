using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalveLor.Client.Core;

namespace JalveLor.Client;

/// <summary>
/// One window, two jobs. It shows the server list first – offline is
/// fine here, because picking a server is what comes before the
/// sign-in screen – and then hands the window over by navigating to
/// the server's own guarded origin. The server's certificate is checked
/// against the pin JalveLor.Client.Core.Trust chose, and pages it
/// serves are fetched by the client itself so that pin is
/// enforced rather than advisory (JalveLor.Client.Core.PinnedTransport).
/// </summary>
internal sealed class MainForm : Form
{
    private static readonly Color Ink = Color.FromArgb(15, 18, 23);
    private static readonly Color Line = Color.FromArgb(42, 49, 60);
    private static readonly Color TextColor = Color.FromArgb(217, 222, 229);
    private static readonly Color Muted = Color.FromArgb(154, 164, 178);
    private static readonly Color NightBlue = Color.FromArgb(84, 198, 224);

    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Only these extensions are ever served for the picker; anything else is a 404.
    /// </summary>
    private static readonly Dictionary<string, string> Types = new(StringComparer.Ordinal)
    {
        [".html"] = "text/html; charset=utf-8",
        [".css"] = "text/css; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8",
        [".svg"] = "image/svg+xml",
    };

    /// <summary>
    /// This bounds a single forwarded request, and is much longer than the probe's 6 seconds.
    /// </summary>
    private static readonly TimeSpan ForwardTimeout = TimeSpan.FromMinutes(10);

    private readonly Options _opt;
    private readonly ClientStore _store;
    private readonly NavigationPolicy _policy = new();

    private readonly WebView2 _web;
    private readonly Panel _bar;
    private readonly Label _place;
    private readonly Label _trust;
    private readonly Button _switch;
    private readonly PictureBox _logo;

    private CoreWebView2Environment? _env;
    private bool _hostNavigating;
    private bool _onPicker;

    // Where we are going and which certificate we agreed to talk to.
    private Uri? _server;
    private string? _serverPin;
    private PinnedTransport? _transport;
    private string _serverName = "";

    private LocalServerNote? _local;
    private string _localProblem = "";
    private List<DiscoveredServer> _discovered = new();
    private bool _scanning;

    private CloudSystems? _cloudSystems;

    // A connection we have already decided but not completed – waiting
    // for the person to agree to the new certificate.
    private PendingTrust? _pending;
    /// <summary>
    /// Previous is null for a first-use question and set when the certificate changed.
    /// </summary>
    private sealed record PendingTrust(Uri Origin, string? Fingerprint, string? Previous, string Name,
                                       string? SystemId, bool Local);

    // The picker's own last words (errors, confirmations), shown until
    // there is something else to say.
    private JsonObject? _message;
    private string? _busy;

    /// <summary>
    /// A one-pixel line under the bar; hidden with the bar in full screen.
    /// </summary>
    private readonly Panel _barLine;

    // A page that asks for full screen (video) gets the whole monitor;
    // the bar and the window frame come back when it leaves.
    private long _preFsStyle;
    private long _preFsExStyle;
    private RECT _preFsRect;
    private bool _fs;

    private const int GWL_STYLE = -16;
    private const int GWL_EXSTYLE = -20;
    private const long WS_CAPTION = 0x00C00000, WS_THICKFRAME = 0x00040000;
    private const long WS_EX_DLGMODALFRAME = 0x00000001, WS_EX_WINDOWEDGE = 0x00000100,
                       WS_EX_CLIENTEDGE = 0x00000200, WS_EX_STATICEDGE = 0x00020000;
    private const uint SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010, SWP_FRAMECHANGED = 0x0020;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);
    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    private bool _recoveringLocal;

    private void SetFullScreen(bool on)
    {
        // This is a no-op when the state is unchanged or the window has no handle yet. The second
        // call would otherwise overwrite the saved style with the full-screen one.
        if (on == _fs || !IsHandleCreated) return;
        _fs = on;
        SuspendLayout();
        try
        {
            if (on)
            {
                // The style, extended style and rectangle are saved before anything is stripped,
                // so leaving full screen restores them exactly.
                _preFsStyle = GetWindowLongPtr(Handle, GWL_STYLE);
                _preFsExStyle = GetWindowLongPtr(Handle, GWL_EXSTYLE);
                GetWindowRect(Handle, out _preFsRect);
                _bar.Visible = false;
                _barLine.Visible = false;
                SetWindowLongPtr(Handle, GWL_STYLE, (IntPtr)(_preFsStyle & ~(WS_CAPTION | WS_THICKFRAME)));
                SetWindowLongPtr(Handle, GWL_EXSTYLE,
                    (IntPtr)(_preFsExStyle & ~(WS_EX_DLGMODALFRAME | WS_EX_WINDOWEDGE | WS_EX_CLIENTEDGE | WS_EX_STATICEDGE)));
                // The window covers the monitor it is on, not always the primary one.
                var b = Screen.FromHandle(Handle).Bounds;
                SetWindowPos(Handle, IntPtr.Zero, b.X, b.Y, b.Width, b.Height, SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
            }
            else
            {
                // Leaving full screen undoes the steps in reverse: styles first, then the
                // rectangle, then the bar.
                SetWindowLongPtr(Handle, GWL_STYLE, (IntPtr)_preFsStyle);
                SetWindowLongPtr(Handle, GWL_EXSTYLE, (IntPtr)_preFsExStyle);
                var r = _preFsRect;
                SetWindowPos(Handle, IntPtr.Zero, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top,
                    SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
                _bar.Visible = true;
                _barLine.Visible = true;
            }
        }
        finally
        {
            ResumeLayout();
        }
    }

    public MainForm(Options opt)
    {
        _opt = opt;
        _store = new ClientStore(opt.StoreFolder).Load();

        Text = "JalveLor";
        BackColor = Ink;
        MinimumSize = new Size(420, 520);
        Size = new Size(1280, 820);
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;

        _web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(13, 16, 20) };

        _bar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 40,
            BackColor = Ink,
            Padding = new Padding(10, 0, 8, 0),
        };
        _place = new Label
        {
            AutoSize = false,
            BackColor = Ink,
            Dock = DockStyle.Fill,
            ForeColor = TextColor,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            UseMnemonic = false,
        };
        _trust = new Label
        {
            AutoSize = true,
            BackColor = Ink,
            Dock = DockStyle.Right,
            ForeColor = Muted,
            TextAlign = ContentAlignment.MiddleRight,
            Padding = new Padding(0, 12, 10, 0),
            UseMnemonic = false,
        };
        _switch = new Button
        {
            Text = "&Servers",
            Dock = DockStyle.Right,
            Width = 96,
            FlatStyle = FlatStyle.Flat,
            ForeColor = TextColor,
            BackColor = Color.FromArgb(26, 32, 41),
            TabIndex = 1,
            AccessibleName = "Switch server",
        };
        _switch.FlatAppearance.BorderColor = Line;
        _switch.Margin = new Padding(0, 6, 0, 6);
        _switch.Click += (_, _) => ShowPicker();
        _logo = new PictureBox
        {
            Dock = DockStyle.Left,
            Width = 30,
            SizeMode = PictureBoxSizeMode.Zoom,
            Padding = new Padding(0, 9, 8, 9),
        };
        // Without the embedded icon the window keeps its default icon and the bar shows no logo.
        using (var s = typeof(MainForm).Assembly.GetManifestResourceStream("assets/jalvelor.ico"))
        {
            if (s != null)
            {
                Icon = new Icon(s);
                _logo.Image = new Icon(Icon, 32, 32).ToBitmap();
            }
        }

        // The holder's padding insets the Fill-docked button; the button's own Margin has no
        // effect under docking.
        var switchHolder = new Panel { Dock = DockStyle.Right, Width = 96, Padding = new Padding(0, 6, 0, 6), BackColor = Ink };
        switchHolder.Controls.Add(_switch);
        _switch.Dock = DockStyle.Fill;

        // Docked controls are laid out from the last added to the first. The logo and switch
        // therefore take their edges before the place label fills what is left.
        _bar.Controls.Add(_place);
        _bar.Controls.Add(_trust);
        _bar.Controls.Add(switchHolder);
        _bar.Controls.Add(_logo);
        _web.TabIndex = 0;
        // The web view is added first so it docks last: the bar takes the top, the line goes under
        // it, and the web view fills the rest.
        Controls.Add(_web);

        _barLine = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Line };
        Controls.Add(_barLine);
        Controls.Add(_bar);

        SetPlace("Choose a server", "");

        Load += async (_, _) => await StartAsync();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        int dark = 1; // immersive dark title bar on Windows 11, harmless elsewhere
        DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int));
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.Shift | Keys.S))
        {
            ShowPicker();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void SetPlace(string place, string trust)
    {
        _place.Text = place.Length > 0 ? "JalveLor  ·  " + place : "JalveLor";
        _trust.Text = trust;
        Text = place.Length > 0 ? place + " – JalveLor" : "JalveLor";
        _switch.Visible = !_onPicker;
    }

    // ---- startup ------------------------------------------------------

    private async Task StartAsync()
    {
        try
        {
            var folder = Path.Combine(_opt.StoreFolder, "WebView2");
            Directory.CreateDirectory(folder);
            _env = await CoreWebView2Environment.CreateAsync(
                _opt.RuntimeFolder, folder, new CoreWebView2EnvironmentOptions
                {
                    // The web view never signs in with the person's
                    // Windows account.
                    AllowSingleSignOnUsingOSPrimaryAccount = false,
                });
            await _web.EnsureCoreWebView2Async(_env);
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or COMException or InvalidOperationException)
        {
            // Without a web view the window has nothing to show, so it closes after the message.
            MessageBox.Show(this,
                "JalveLor could not start its web view.\n\n" + ex.Message,
                "JalveLor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }

        var core = _web.CoreWebView2;
        var s = core.Settings;
        s.AreDevToolsEnabled = false;
        s.AreHostObjectsAllowed = false;
        s.IsPasswordAutosaveEnabled = false;
        s.IsGeneralAutofillEnabled = false;
        s.IsStatusBarEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = true;
        s.IsZoomControlEnabled = true;

        // The picker is our own HTML, served from memory on the
        // reserved host. It never exists on the network.
        core.AddWebResourceRequestedFilter(NavigationPolicy.PickerOrigin + "*", CoreWebView2WebResourceContext.All);
        // Both handlers receive every request that matches a filter, and each ignores the other's
        // addresses. The server filter itself is added and removed by UseTransport.
        core.WebResourceRequested += ServePicker;
        core.WebResourceRequested += ForwardToServer;

        core.NavigationStarting += OnNavigationStarting;
        // Frames are held to the same policy as the top document, without the host-initiated
        // allowance.
        core.FrameNavigationStarting += (_, e) => { if (!_policy.Allows(new Uri(e.Uri))) e.Cancel = true; };
        core.NewWindowRequested += (_, e) => // no pop-ups
        {
            e.Handled = true;
        };
        core.PermissionRequested += (_, e) => // camera / mic / geo and the rest are denied
        {
            e.State = CoreWebView2PermissionState.Deny;
        };
        core.ServerCertificateErrorDetected += OnCertificateError;
        core.DownloadStarting += (_, e) =>
        {
            // Downloads are only allowed from the current server's origin. While Connect Cloud or
            // the picker is showing there is no server, so every download is cancelled.
            if (_server is null || !Addresses.SameOrigin(new Uri(e.DownloadOperation.Uri), _server)) e.Cancel = true;
        };
        core.NavigationCompleted += OnNavigationCompleted;
        core.WebMessageReceived += OnPickerMessage;
        core.WebMessageReceived += OnExternalLinkMessage;
        core.ContainsFullScreenElementChanged += (_, _) => SetFullScreen(core.ContainsFullScreenElement);
        // ProcessFailed is answered on the UI thread. The picker is shown because the page can no
        // longer be trusted to be where it was.
        core.ProcessFailed += (_, _) => BeginInvoke(new Action(() =>
        {
            ShowPicker(Msg("error", "The page stopped working. Choose the server again."));
        }));

        ReadLocalNote();
        ShowPicker();

        // An address given on the command line takes precedence over the local server. Both are
        // tried only after the picker is up, so their errors have somewhere to appear.
        if (_opt.Server is not null)
        {
            if (Addresses.TryParseServer(_opt.Server, out var o, out var err)) await ConnectAsync(o, null, null);
            else ShowPicker(Msg("error", err));
        }
        else if (_local is not null)
        {
            await ConnectLocalAsync();
        }
    }

    private void ReadLocalNote()
    {
        // With the local server turned off, _local stays null and _localProblem keeps its last
        // value.
        _local = _opt.UseLocalServer ? LocalServer.Read(_opt.LocalNotePath, out _localProblem) : null;
    }

    // ---- the picker, as seen by the server list -----------------------

    /// <summary>
    /// Answers the picker's own address from the files built into the
    /// program, under a strict Content-Security-Policy. Anything that
    /// is not one of those files is answered 404.
    /// </summary>
    private void ServePicker(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var u = new Uri(e.Request.Uri);
        // Requests that are not for the picker are left for ForwardToServer. Both handlers see
        // every filtered request.
        if (!NavigationPolicy.IsPicker(u)) return;
        // The root maps to index.html. Any path with a further slash is refused, so only top-level
        // resources under "picker/" can be served.
        var name = u.AbsolutePath == "/" ? "index.html" : u.AbsolutePath.TrimStart('/');
        var stream = name.Contains('/') ? null : typeof(MainForm).Assembly.GetManifestResourceStream("picker/" + name);
        // A resource whose extension is not in Types is answered 404 too, even if it is built in.
        if (stream is null || !Types.TryGetValue(Path.GetExtension(name), out var type))
        {
            e.Response = _env!.CreateWebResourceResponse(null, (int)HttpStatusCode.NotFound, "Not Found", "");
            return;
        }
        var headers = "Content-Type: " + type + "\r\n" +
                      "Cache-Control: no-store\r\n" +
                      "X-Content-Type-Options: nosniff\r\n" +
                      "Content-Security-Policy: default-src 'none'; script-src 'self'; style-src 'self'; " +
                      "img-src 'self'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'";
        e.Response = _env!.CreateWebResourceResponse(stream, (int)HttpStatusCode.OK, "OK", headers);
    }

    private void ShowPicker(JsonObject? message = null)
    {
        _message = message;
        _pending = null;
        _busy = null;
        _onPicker = true;
        _policy.Server = null;
        _policy.Cloud = null;
        SetPlace("Choose a server", "");

        // The picker is the local document; it gets its data as
        // messages. If it is already loaded there is no navigation
        // to wait for, so it is pushed to at once.
        if (_web.CoreWebView2 is { } view)
        {
            // When the picker is already loaded the state is pushed now. Otherwise it goes out
            // when the new document sends "ready".
            if (Uri.TryCreate(view.Source, UriKind.Absolute, out var here) && NavigationPolicy.IsPicker(here))
            {
                PushState();
                return;
            }
            // This marks the next NavigationStarting as started by this window rather than by a
            // page.
            _hostNavigating = true;
            view.Navigate(NavigationPolicy.PickerOrigin.ToString());
        }
    }

    private static JsonObject Msg(string kind, string text) => new()
    {
        ["kind"] = kind,
        ["text"] = text,
    };

    private void Post(JsonObject o)
    {
        // Only to our own document, so a page that is not the picker
        // receives nothing.
        if (!_onPicker || _web.CoreWebView2 is null) return;
        _web.CoreWebView2.PostWebMessageAsJson(o.ToJsonString());
    }

    private void PushState()
    {
        var saved = new JsonArray();
        foreach (var s in _store.State.Servers)
        {
            saved.Add(new JsonObject
            {
                ["origin"] = s.Origin,
                ["name"] = s.Name,
                ["pinned"] = s.Pin is not null,
                ["fingerprint"] = s.Pin,
                ["lastUsed"] = s.LastUsed?.ToString("o"),
                ["systemId"] = s.SystemId,
            });
        }

        var found = new JsonArray();
        foreach (var d in _discovered)
        {
            found.Add(new JsonObject
            {
                ["origin"] = Addresses.Key(d.Origin),
                ["address"] = d.Address,
                ["name"] = d.SystemName,
                ["version"] = d.Version,
                ["systemId"] = d.SystemId,
                ["saved"] = _store.Find(d.Origin) is not null,
            });
        }

        JsonObject? cloud = null;
        if (_store.State.CloudUrl is not null || _cloudSystems is not null)
        {
            var systems = new JsonArray();
            foreach (var s in _cloudSystems?.Systems ?? Array.Empty<CloudSystem>())
            {
                var lan = LanOriginFor(s.Id);
                systems.Add(new JsonObject
                {
                    ["id"] = s.Id,
                    ["name"] = s.Name,
                    ["state"] = s.State,
                    ["lan"] = lan is null ? null : Addresses.Key(lan),
                });
            }
            cloud = new JsonObject
            {
                ["url"] = _store.State.CloudUrl,
                ["signedIn"] = _cloudSystems?.SignedIn ?? false,
                ["systems"] = systems,
                ["error"] = _cloudSystems?.Error,
            };
        }

        var state = new JsonObject
        {
            ["type"] = "state",
            ["shellApi"] = 1,
            ["local"] = _local is null
                ? null
                : new JsonObject
                {
                    ["origin"] = Addresses.Key(_local.Origin),
                    ["bind"] = _local.Bind,
                },
            ["saved"] = saved,
            ["found"] = found,
            ["scanning"] = _scanning,
            ["cloud"] = cloud,
            ["message"] = _message?.DeepClone(),
            ["busy"] = _busy,
            ["lastOrigin"] = _store.State.LastOrigin,
        };
        Post(state);

        // A trust decision can become the one thing the picker has
        // to say: which is being asked about, which one it was
        // before, and the fingerprint as this machine computed it.
        if (_pending is { } p)
        {
            // The trust question is sent after the state, so it arrives on top of the list it
            // belongs to.
            Post(new JsonObject
            {
                ["type"] = "trust",
                ["kind"] = p.Previous is null ? "first" : "changed",
                ["origin"] = Addresses.Key(p.Origin),
                ["name"] = p.Name,
                ["fingerprint"] = p.Fingerprint,
                ["previous"] = p.Previous,
                ["local"] = p.Local,
            });
        }
    }

    private Uri? LanOriginFor(string systemId)
    {
        // A server answering on this network now wins over an address remembered for the same
        // system.
        var live = _discovered.FirstOrDefault(x => x.SystemId == systemId);
        if (live is not null) return live.Origin;
        var saved = _store.State.Servers.FirstOrDefault(x => x.SystemId == systemId);
        return saved is not null && Addresses.TryParseServer(saved.Origin, out var o, out _) ? o : null;
    }

    /// <summary>
    /// A page this window allows may ask for a link to be opened in
    /// the person's own browser. Only addresses ExternalLinks accepts
    /// are handed over; nothing is navigated in this window.
    /// </summary>
    private void OnExternalLinkMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only a document the policy currently allows can open an external link, and only through
        // an address ExternalLinks accepts.
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var from) || !_policy.Allows(from)) return;
        JsonNode? parsed;
        try { parsed = JsonNode.Parse(e.WebMessageAsJson); } catch (JsonException) { return; }
        if (parsed is not JsonObject msg || msg["type"] is not JsonValue kind ||
            !kind.TryGetValue<string>(out var type) || type != "openExternal") return;
        if (msg["url"] is not JsonValue raw || !raw.TryGetValue<string>(out var text) ||
            !ExternalLinks.TryParse(text, out var target)) return;
        try
        {
            Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // No browser to hand it to on this machine.
        }
    }

    private async void OnPickerMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Picker commands are only taken from the picker origin and only while the picker is the
        // current document.
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var from) ||
            !NavigationPolicy.IsPicker(from) || !_onPicker) return;

        JsonNode? parsed;
        try { parsed = JsonNode.Parse(e.WebMessageAsJson); }
        catch (JsonException) { return; }
        var type = parsed?["type"]?.GetValue<string>();

        try
        {
            switch (type)
            {
                case "connect":
                    if (!Addresses.TryParseServer(Field("address"), out var o, out var err))
                    {
                        _message = Msg("error", err);
                        PushState();
                        break;
                    }
                    var found = _discovered.FirstOrDefault(x => Addresses.SameOrigin(x.Origin, o));
                    if (_local is not null && Addresses.SameOrigin(o, _local.Origin))
                        await ConnectLocalAsync();
                    else await ConnectAsync(o, found?.SystemName, found?.SystemId);
                    break;
                case "trust":
                    // The answer must name the same origin and fingerprint as the pending
                    // decision. A stale or mismatched answer is ignored and the question stays
                    // open.
                    var p = _pending;
                    // The picker only answers for the decision it is showing.
                    if (p is null || Field("origin") != Addresses.Key(p.Origin) ||
                        !Fingerprint.Equal(Field("fingerprint"), p.Fingerprint))
                        break;
                    // The pending decision is cleared before the await, so a second answer to the
                    // same question finds nothing to act on.
                    _pending = null;
                    // A missing accept field counts as declining.
                    if (parsed?["accept"]?.GetValue<bool>() ?? false)
                    {
                        await NavigateToServer(p.Origin, p.Fingerprint, p.Name, p.SystemId);
                    }
                    else
                    {
                        _message = Msg("info", "Not connected. Nothing was changed.");
                        PushState();
                    }
                    break;
                case "forget":
                    var key = Field("origin");
                    if (key is not null && _store.Forget(key))
                    {
                        _store.Save();
                        _message = Msg("info", "Server removed from this list.");
                    }
                    PushState();
                    break;
                case "cloudSignIn":
                    if (Addresses.TryParseCloud(Field("url"), out var c, out var cerr))
                    {
                        // The normalised key is stored, not the text the person typed.
                        _store.State.CloudUrl = Addresses.Key(c);
                        _store.Save();
                        OpenCloud(new Uri(c, "/signin"));
                    }
                    else
                    {
                        // The address error is reworded so it names Connect Cloud.
                        _message = Msg("error", cerr!.Replace("server", "Connect Cloud"));
                        PushState();
                    }
                    break;
                case "cloudOpen":
                    // Picked by id, never a free-form address: the
                    // LAN side only connects to a server this
                    // machine has already seen or remembered.
                    var cloud = CloudOrigin();
                    var sid = Field("systemId");
                    // The id must be in the cloud list this window last fetched. A system the
                    // cloud did not report cannot be opened.
                    if (cloud is null || sid is null ||
                        _cloudSystems?.Systems.Any(x => x.Id == sid) != true)
                        break;
                    // Asking for "cloud" skips the LAN even when a local origin for the system is
                    // known.
                    var lan = Field("via") == "cloud" ? null : LanOriginFor(sid);
                    if (lan is not null)
                        await ConnectAsync(lan,
                            _cloudSystems.Systems.First(x => x.Id == sid).Name, sid);
                    else OpenCloud(new Uri(cloud, "/systems/" + sid));
                    break;
                case "cloudRefresh":
                    await RefreshCloudAsync();
                    break;
                case "cloudSignOut":
                    await CloudSignOutAsync();
                    break;
                case "ready":
                    PushState();
                    // The scan is started without waiting, so the state reaches the picker at once
                    // and the scan pushes again when it ends.
                    _ = ScanAsync();
                    break;
                case "scan":
                    await ScanAsync();
                    break;
            }
        }
        catch (IOException ex)
        {
            _message = Msg("error", "Could not save your server list: " + ex.Message);
            PushState();
        }

        // A field that is absent or not a string reads as null.
        string? Field(string k) => parsed?[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    }

    // ---- discovering and reaching -------------------------------------

    private async Task ScanAsync()
    {
        // A scan requested while one is running returns without starting another.
        if (_scanning) return;
        _scanning = true;
        PushState();
        try
        {
            _discovered = (await Discovery.FindAsync(TimeSpan.FromSeconds(1.5))).ToList();
        }
        catch (SocketException)
        {
            // A network that cannot be scanned leaves an empty list rather than an error.
            _discovered = new();
        }
        finally { _scanning = false; }

        // A saved server that answers on this network tells us its
        // system id; keep it, so the cloud list can find it on the LAN.
        var changed = false;
        foreach (var d in _discovered)
        {
            var s = _store.Find(d.Origin);
            // Only saved servers whose recorded id differs are updated, and the store is written
            // once for all of them.
            if (s is not null && d.SystemId is not null && s.SystemId != d.SystemId)
            {
                s.SystemId = d.SystemId;
                changed = true;
            }
        }
        if (changed) _store.Save();

        // The refresh does not push by itself, so the picker gets a single update at the end.
        if (CloudOrigin() is not null) await RefreshCloudAsync(false);
        PushState();
    }

    private Uri? CloudOrigin()
    {
        return _store.State.CloudUrl is { } url && Addresses.TryParseCloud(url, out var o, out _) ? o : null;
    }

    private async Task<string> CloudCookies(Uri cloud)
    {
        var cs = await _web.CoreWebView2.CookieManager.GetCookiesAsync(cloud.ToString());
        return string.Join("; ", cs.Select(c => c.Name + "=" + c.Value));
    }

    private async Task RefreshCloudAsync(bool push = true)
    {
        var cloud = CloudOrigin();
        if (cloud is null) return;
        _cloudSystems = await CloudClient.SystemsAsync(cloud, await CloudCookies(cloud), TimeSpan.FromSeconds(8));
        if (push) PushState();
    }

    /// <summary>
    /// Signing out of Connect Cloud deletes the cloud's cookies from
    /// this web view's profile and shows the list as not signed in.
    /// </summary>
    private async Task CloudSignOutAsync()
    {
        if (CloudOrigin() is { } cloud)
        {
            foreach (var c in await _web.CoreWebView2.CookieManager.GetCookiesAsync(cloud.ToString()))
                _web.CoreWebView2.CookieManager.DeleteCookie(c);
        }
        // Afterwards the list is replaced with a signed-out, empty one rather than being fetched
        // again.
        _cloudSystems = new CloudSystems(SignedIn: false, Array.Empty<CloudSystem>());
        _message = Msg("info", "Signed out of Connect Cloud on this PC.");
        PushState();
    }

    private void OpenCloud(Uri target)
    {
        // Retiring the transport and clearing the server means certificate exceptions, forwarding
        // and downloads for the last server no longer apply to the cloud page.
        _onPicker = false;
        UseTransport(null);
        _server = null;
        _serverPin = null;

        _policy.Server = null;
        _policy.Cloud = target;
        SetPlace("Connect Cloud", target.Scheme == Uri.UriSchemeHttps ? "Secure connection" : "This PC (lab)");
        _web.CoreWebView2.Navigate(target.ToString());
    }

    private async Task ConnectLocalAsync()
    {
        // The note is read again each time, so a restarted local server's current address and
        // certificate are used.
        ReadLocalNote();
        if (_local is null)
        {
            ShowPicker(Msg("error", "The JalveLor server on this PC is not running yet. " +
                                    "Start it, or choose another server."));
            return;
        }
        // For the local server, the pin comes from its own note rather than from the saved list.
        await ConnectAsync(_local.Origin, "This PC", null, expectedPin: _local.CertSha256, local: true);
    }

    /// <summary>
    /// Reach an address and decide what to do about its certificate.
    /// Nothing is navigated for a certificate that cannot be trusted:
    /// the picker says so, and the person is asked with the number.
    /// </summary>
    private async Task ConnectAsync(Uri origin, string? name, string? systemId,
                                    string? expectedPin = null, bool local = false)
    {
        // ShowPicker clears any pending question, message and busy text, so a new connection
        // starts from a clean picker.
        if (!_onPicker) ShowPicker();
        _busy = $"Connecting to {name ?? origin.Host}…";
        _message = null;
        PushState();

        var probe = await ServerProbe.ProbeAsync(origin, ProbeTimeout);
        // The busy text is cleared before any outcome, so each branch below shows only its own
        // result.
        _busy = null;

        if (!probe.IsJalveLor)
        {
            var why = probe.Error ?? "Could not reach the server.";
            if (local) why = "The JalveLor server on this PC is not answering. It may still be " +
                             "starting – try again in a minute. " + why;
            _message = Msg("error", why);
            PushState();
            return;
        }

        // A pin the caller supplies wins over the saved one; a name the
        // caller supplies wins over the saved name and the host.
        var known = _store.Find(origin);
        var pin = expectedPin ?? known?.Pin;
        var label = name ?? known?.Name ?? origin.Host;
        switch (Trust.Decide(origin, pin, probe))
        {
            case TrustDecision.Pinned:
                await NavigateToServer(origin, probe.Fingerprint, label, systemId);
                break;
            case TrustDecision.LoopbackHttp:
            case TrustDecision.PublicCa:
                await NavigateToServer(origin, null, label, systemId);
                break;
            case TrustDecision.AskFirstUse:
                // A null Previous marks this as a first-use question in the trust message.
                _pending = new PendingTrust(origin, probe.Fingerprint, null, label, systemId, local);
                PushState();
                break;
            case TrustDecision.Changed:
                // The server on this PC publishes what it presents, so a
                // mismatch there is not handed to the person to decide on.
                if (local)
                {
                    _message = Msg("danger",
                        "The server on this PC presented a certificate that does not match the one " +
                        "it published. JalveLor did not connect. Restart the JalveLor service; " +
                        "if this keeps happening, ask your installer.");
                    PushState();
                }
                else
                {
                    // Previous is made non-null here even when no pin is known, so PushState
                    // labels the question "changed" rather than "first".
                    _pending = new PendingTrust(origin, probe.Fingerprint ?? "", pin ?? "", label, systemId, local);
                    PushState();
                }
                break;
        }
    }

    private async Task NavigateToServer(Uri origin, string? pin, string? name, string? systemId)
    {
        // Remember (or renew) the server first, so that it opens next
        // time without another question.
        var saved = _store.Remember(origin, name, pin, systemId, DateTimeOffset.Now);
        // A failed save does not stop the connection. The server then simply asks again next time.
        try { _store.Save(); } catch (IOException) { /* best effort */ }

        // Certificate errors answered with AlwaysAllow stay allowed for the rest of the web view's
        // session, so they are cleared before each server connection. Otherwise a certificate
        // allowed under an earlier server or pin would still pass here.
        await _web.CoreWebView2.ClearServerCertificateErrorActionsAsync();
        // This is cleared before navigating, so nothing more is posted to what becomes the
        // server's page.
        _onPicker = false;

        // The kept sign-in: the transport hands over a fresh value
        // whenever the server issues one, and it is saved only while
        // this transport is still the current one.
        var transport = new PinnedTransport(origin, pin, keep: saved.Keep(DateTimeOffset.UtcNow));
        transport.KeepChanged += cookie => BeginInvoke(new Action(() =>
        {
            // A fresh sign-in value from a retired transport is dropped, so an old connection can
            // never overwrite what the current one keeps. BeginInvoke brings the save onto the UI
            // thread.
            if (!ReferenceEquals(transport, _transport) || !_store.SetKeep(origin, cookie)) return;
            try { _store.Save(); } catch (IOException) { /* losing it loses the fast path, nothing else */ }
        }));
        UseTransport(transport);
        _server = origin;
        _serverPin = pin;
        _serverName = name ?? origin.Host;
        _policy.Cloud = null;
        _policy.Server = origin;
        SetPlace(_serverName, pin is not null ? "Verified certificate" :
                              origin.Scheme == "http" ? "This PC" : "Secure connection");
        _web.CoreWebView2.Navigate(origin.ToString());
    }

    /// <summary>
    /// At most one transport is routing. Retiring a transport takes
    /// its route off the web view and disposes it, which abandons
    /// anything it is still inside.
    /// </summary>
    private void UseTransport(PinnedTransport? t)
    {
        // The order is: take the route off the web view, clear the field, then dispose.
        // ForwardToServer then sees no current transport before the old one starts failing the
        // requests still inside it.
        if (_transport is { } old)
        {
            _web.CoreWebView2?.RemoveWebResourceRequestedFilter(old.Origin + "*",
                CoreWebView2WebResourceContext.All);
            _transport = null;
            old.Dispose();
        }
        if (t is null) return;
        _transport = t;
        _web.CoreWebView2.AddWebResourceRequestedFilter(t.Origin + "*",
            CoreWebView2WebResourceContext.All);
    }

    /// <summary>
    /// Pages from the server are fetched here, against the origin the
    /// operator connected to, and their certificate is checked against
    /// the fingerprint recorded for that server before anything is
    /// returned to the browser. Checking it in a callback after the
    /// response has been served would not protect anything, which is
    /// why the client does the retrieval rather than WebView2.
    /// </summary>
    private async void ForwardToServer(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // This transport only serves what it opened – and only while
        // it is still the current one. Anything else is left alone.
        var t = _transport;
        // The transport is copied into a local first. Every later comparison is then about the
        // instance that took this request, even if UseTransport swaps the field during the await.
        // Picker addresses are left to ServePicker, and other origins are left to WebView2.
        if (t is null ||
            !Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var url) ||
            NavigationPolicy.IsPicker(url) ||
            !t.Handles(url)) return;

        // The deferral keeps the request open across the await. It is released by the using only
        // after Response has been set on every path.
        using var deferral = e.GetDeferral();
        try
        {
            // The headers and body are copied before the first await. The body is rewound so
            // SendAsync reads it from the start.
            var headers = e.Request.Headers.Select(h => new KeyValuePair<string, string>(h.Key, h.Value)).ToList();
            MemoryStream? body = null;
            if (e.Request.Content is { } content)
            {
                body = new MemoryStream();
                content.CopyTo(body);
                body.Position = 0;
            }
            // t.Dispose() abandons this; a retired transport that was
            // still inside a request ends up in the catch below.
            var result = await t.SendAsync(e.Request.Method, url, headers, body, ForwardTimeout);
            e.Response = _env!.CreateWebResourceResponse(
                result.Body, result.Status, result.Reason, result.Headers);
        }
        catch (PinMismatchException pm)
        {
            e.Response = _env!.CreateWebResourceResponse(null, (int)HttpStatusCode.BadGateway,
                "Certificate changed", "Cache-Control: no-store");
            // Once the server's certificate has been seen to change,
            // the transport this connection was opened with is retired
            // at once, so a document already inside it lands in the
            // same dead end as new requests.
            if (ReferenceEquals(t, _transport))
            {
                UseTransport(null);
                await CertificateChangedAsync(pm.Presented);
            }
        }
        // A request that fails, or whose transport was retired while
        // it was inside, is answered 502.
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException or ObjectDisposedException)
        {
            e.Response = _env!.CreateWebResourceResponse(null, (int)HttpStatusCode.BadGateway,
                "Bad Gateway", "Cache-Control: no-store");
        }
    }

    // ---- certificate failures -----------------------------------------

    /// <summary>
    /// A certificate WebView2 itself rejects is allowed only when it is
    /// the one pinned for the current server. Anything else is
    /// cancelled; for the current server that means its certificate
    /// has changed, which <see cref="CertificateChangedAsync"/> handles.
    /// </summary>
    private void OnCertificateError(object? sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
    {
        var target = new Uri(e.RequestUri);

        string? fp;
        // If no fingerprint can be computed, the certificate is refused. Nothing tied to the
        // current server is touched.
        try { fp = Fingerprint.Of(e.ServerCertificate.ToX509Certificate2()); }
        catch (Exception) { e.Action = CoreWebView2ServerCertificateErrorAction.Cancel; return; }

        // AlwaysAllow needs all three: a current server, a pin recorded for it, and a certificate
        // whose fingerprint equals that pin on the same origin. A server reached without a pin
        // never gets an exception.
        if (_server is not null && _serverPin is not null &&
            Addresses.SameOrigin(target, _server) &&
            Fingerprint.Equal(fp, _serverPin))
        {
            e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
            return;
        }

        e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
        if (_server is not null && Addresses.SameOrigin(target, _server))
        {
            // The transport is retired as well as the picker shown: it
            // stops reckoning with the old certificate now, not when
            // the re-read or the decision finally arrives.
            BeginInvoke(new Action(async () =>
            {
                UseTransport(null);
                await CertificateChangedAsync(fp);
            }));
        }
    }

    private async Task CertificateChangedAsync(string? presented)
    {
        // The server and name are captured at entry. The comparison and the final message then
        // refer to the server that presented the certificate, even if a later connect changes
        // these fields.
        var server = _server;
        var name = _serverName;

        // A JalveLor server that has just restarted may have a new
        // certificate, and it writes the note saying so: the picker
        // follows that note for a while instead of handing the person
        // a question about an attack they did not make.
        if (_recoveringLocal) return;
        // Recovery is only tried when a certificate was actually read and local-server use is on.
        // Otherwise the warning is shown at once.
        if (server is not null && presented is not null && _opt.UseLocalServer)
        {
            _recoveringLocal = true;
            try
            {
                ShowPicker();
                _busy = "The server on this PC restarted with a new certificate. Reconnecting…";
                PushState();
                // With 45 rounds and a 2 second pause, the note is followed for about 90 seconds
                // before the person is warned.
                for (var i = 0; i < 45; i++)
                {
                    ReadLocalNote();
                    // The note names another address: this is not the
                    // server we were on.
                    if (_local is not null && !Addresses.SameOrigin(server, _local.Origin)) break;
                    // The note now publishes the certificate that was
                    // presented: follow it.
                    if (_local?.CertSha256 is { } sha && Fingerprint.Equal(sha, presented))
                    {
                        // Recovery only continues while the picker is still showing. If the person
                        // opened something else meanwhile, their choice stands and no warning is
                        // shown.
                        if (!_onPicker) return;
                        await ConnectLocalAsync();
                        return;
                    }
                    await Task.Delay(2000);
                    if (!_onPicker) return;   // the person chose to go elsewhere
                }
            }
            finally { _recoveringLocal = false; }
        }

        ShowPicker(Msg("danger",
            $"{name} presented a different certificate than the one you trusted. JalveLor " +
            "stopped, to keep you safe. Choose the server again to see the details."));
    }

    // ---- the shell's own edges ----------------------------------------

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // The flag is read and reset before the check, so only the one navigation that ShowPicker
        // started is judged as host-initiated; every later navigation, including one the page
        // starts, is judged without it.
        var host = _hostNavigating;
        _hostNavigating = false;
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target) || !_policy.Allows(target, host))
            e.Cancel = true;
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Navigations that end on the picker are ignored here.
        if (Uri.TryCreate(_web.CoreWebView2.Source, UriKind.Absolute, out var at) && NavigationPolicy.IsPicker(at)) return;
        // Cancelled navigations, whether refused by the policy or replaced by another, are not
        // reported as a lost connection.
        if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled &&
            _server is not null)
        {
            // The server page is gone. The picker is shown and the
            // person chooses again.
            ShowPicker(Msg("error",
                "Lost the connection to " + _serverName + ". Check that the server is on, then try again."));
            return;
        }
        if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled && _policy.Cloud is not null)
        {
            ShowPicker(Msg("error",
                "Could not open Connect Cloud. Check the address and the internet connection."));
        }
    }

    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
