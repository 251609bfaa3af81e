// The server picker. It talks only to the shell (MainForm): it shows each "state" and
// "trust" message and sends back what the person chose. All text goes in as text.
"use strict";

const $ = id => document.getElementById(id);
const send = message => window.chrome.webview.postMessage(message);
let question = null;

function el(tag, className, text) {
  const e = document.createElement(tag);
  if (className) e.className = className;
  if (text !== undefined && text !== null) e.textContent = text;
  return e;
}

function button(label, message, className) {
  const b = el("button", className, label);
  b.type = "button";
  b.addEventListener("click", () => send(message));
  return b;
}

// One list entry: a title, small details (empty ones left out) and its buttons.
function entry(title, details, buttons) {
  const li = el("li");
  const text = el("div", "text");
  text.append(el("div", "title", title));
  const small = el("div", "details");
  for (const d of details) if (d) small.append(el("span", null, d));
  text.append(small);
  const actions = el("div", "actions");
  actions.append(...buttons);
  li.append(text, actions);
  return li;
}

function fill(list, items, empty) {
  $(list).replaceChildren(...items);
  if (empty) $(empty).hidden = items.length > 0;
}

function show(id, text, className) {
  $(id).hidden = !text;
  $(id).textContent = text || "";
  if (className) $(id).className = className;
}

function render(s) {
  show("message", s.message && s.message.text, "message " + (s.message ? s.message.kind : ""));
  show("busy", s.busy);

  $("local-section").hidden = !s.local;
  fill("local", s.local ? [entry("This PC", [s.local.origin, s.local.bind && "Listening on " + s.local.bind],
    [button("Connect", { type: "connect", address: s.local.origin })])] : []);

  fill("saved", s.saved.map(x => entry(x.name || x.origin, [
    x.origin,
    x.origin === s.lastOrigin ? "Last used" : "",
    x.lastUsed ? "Used " + new Date(x.lastUsed).toLocaleString() : "",
    x.pinned ? "Certificate pinned: " + x.fingerprint : "No pinned certificate",
    x.systemId,
  ], [
    button("Connect", { type: "connect", address: x.origin }),
    button("Forget", { type: "forget", origin: x.origin }, "quiet"),
  ])), "saved-empty");

  $("scanning").hidden = !s.scanning;
  $("scan").disabled = s.scanning;
  fill("found", s.found.map(x => entry(x.name || x.address,
    [x.address, x.version && "Version " + x.version, x.systemId, x.saved ? "Saved" : ""],
    [button("Connect", { type: "connect", address: x.origin })])), "found-empty");
  if (s.scanning) $("found-empty").hidden = true;

  const c = s.cloud;
  const signedIn = !!(c && c.signedIn);
  $("cloud-form").hidden = signedIn;
  if (c && c.url && !$("cloud-url").value) $("cloud-url").value = c.url;
  show("cloud-at", signedIn ? "Signed in at " + c.url : "");
  show("cloud-error", c && c.error);
  $("cloud-actions").hidden = !c;
  $("cloud-signout").hidden = !signedIn;
  fill("systems", signedIn ? c.systems.map(x => entry(x.name, [x.state, x.lan ? "Also on this network" : ""],
    x.lan ? [button("Open", { type: "cloudOpen", systemId: x.id }),
             button("Open through Connect Cloud", { type: "cloudOpen", systemId: x.id, via: "cloud" }, "quiet")]
          : [button("Open", { type: "cloudOpen", systemId: x.id })])) : []);
}

function ask(t) {
  question = t;
  const changed = t.kind === "changed";
  $("trust").hidden = false;
  $("trust").className = changed ? "trust danger" : "trust";
  $("trust-title").textContent = changed
    ? t.name + " presented a different certificate"
    : "First connection to " + t.name;
  $("trust-text").textContent = (t.local ? "This is the JalveLor server on this PC. " : "") + (changed
    ? "This is not the certificate you trusted before. Connect only if you know the server's certificate was replaced."
    : "Check that this fingerprint matches the one the server shows before you trust it.");
  $("trust-origin").textContent = t.origin;
  $("trust-fingerprint").textContent = t.fingerprint;
  $("trust-previous-label").hidden = $("trust-previous").hidden = !changed;
  $("trust-previous").textContent = changed ? t.previous : "";
  $("trust-accept").focus();
}

function answer(accept) {
  if (!question) return;
  send({ type: "trust", origin: question.origin, fingerprint: question.fingerprint, accept });
  question = null;
  $("trust").hidden = true;
}

window.chrome.webview.addEventListener("message", e => {
  const m = e.data;
  if (m.type === "state") {
    question = null;
    $("trust").hidden = true;
    render(m);
  } else if (m.type === "trust") {
    ask(m);
  }
});

$("trust-accept").addEventListener("click", () => answer(true));
$("trust-reject").addEventListener("click", () => answer(false));
$("connect-form").addEventListener("submit", e => {
  e.preventDefault();
  send({ type: "connect", address: $("address").value });
});
$("cloud-form").addEventListener("submit", e => {
  e.preventDefault();
  send({ type: "cloudSignIn", url: $("cloud-url").value });
});
$("scan").addEventListener("click", () => send({ type: "scan" }));
$("cloud-refresh").addEventListener("click", () => send({ type: "cloudRefresh" }));
$("cloud-signout").addEventListener("click", () => send({ type: "cloudSignOut" }));
send({ type: "ready" });
