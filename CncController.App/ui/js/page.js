/*
 * The program's page, one script for both: desktop.html inside the desktop window (WebView2
 * messaging) and lan.html in a browser on the local network (the WebSocket /socket). It builds
 * the markup, speaks LocalPage's protocol and shows what the snapshot says; every
 * control sends one RemoteCommand, or calls a method of the page or of the desktop window.
 */
(function () {
    "use strict";

    var desktop = document.documentElement.getAttribute("data-page") === "desktop";
    var webview = window.chrome && window.chrome.webview;
    var lang = "bs";
    function T(bosnian, english) { return lang === "en" ? english : bosnian; }
    function $(id) { return document.getElementById(id); }

    // ---- The markup: {bosnian|english} becomes a label that follows the language ----

    var markup = '\
<header class="statusbar">\
 <div class="brand"><span class="brand-name"><span>CNC</span> CONTROLLER</span></div>\
 <span id="connection" class="chip"></span><span id="state" class="chip"></span>\
 <span class="host-only"><button id="remote" class="chip link" hidden></button><button id="lan" class="chip link" hidden></button>\
 <span id="version" class="chip" hidden></span><button id="update" class="chip link" hidden></button></span>\
 <span class="langs"><button id="lang-bs" class="btn">BS</button><button id="lang-en" class="btn">EN</button></span>\
</header>\
<main class="page grid">\
 <div id="offline" class="alert alert-warning wide" hidden></div>\
 <div id="alert" class="alert alert-danger wide" hidden><button class="close" id="alert-close">×</button><span id="alert-text"></span></div>\
 <div id="message" class="alert wide" hidden><button class="close" id="message-close">×</button><span id="message-text"></span></div>\
 <section id="question" class="card wide" hidden><div class="card-body">\
  <h2 class="card-title">{Pitanje|Question}</h2><pre id="question-text"></pre>\
  <div class="row"><button id="yes" class="btn btn-wood">{Da|Yes}</button><button id="no" class="btn">{Ne|No}</button></div>\
 </div></section>\
 <section class="card"><div class="card-body">\
  <h2 class="card-title">{Veza|Connection}</h2>\
  <div class="row"><select id="port" class="form-control"></select><select id="baud" class="form-control"></select></div>\
  <div class="row"><button id="connect" class="btn btn-wood">{Spoji|Connect}</button><button id="disconnect" class="btn">{Odspoji|Disconnect}</button>\
  <button id="unlock" class="btn btn-danger" hidden>{Otključaj|Unlock}</button></div>\
  <h2 class="card-title">{Pozicija|Position}</h2>\
  <table class="pos"><tr><th></th><th>X</th><th>Y</th><th>Z</th></tr>\
  <tr><td>{Radna|Work}</td><td id="work-x"></td><td id="work-y"></td><td id="work-z"></td></tr>\
  <tr><td>{Mašina|Machine}</td><td id="machine-x"></td><td id="machine-y"></td><td id="machine-z"></td></tr></table>\
  <div id="unconfirmed" class="small" data-tone="4" hidden>{Pozicija čeka potvrdu.|The position waits for confirmation.}</div>\
  <div id="remembered" class="small"></div>\
 </div></section>\
 <section class="card"><div class="card-body">\
  <h2 class="card-title">{Pomjeranje|Moving}</h2>\
  <div class="row"><span class="small text-muted">{Korak (mm)|Step (mm)}</span><span id="steps"></span></div>\
  <div class="jog"><span></span><button class="btn" data-axis="Y" data-sign="1">Y+</button><button class="btn" data-axis="Z" data-sign="1">Z+</button>\
  <button class="btn" data-axis="X" data-sign="-1">X−</button><span></span><button class="btn" data-axis="X" data-sign="1">X+</button>\
  <span></span><button class="btn" data-axis="Y" data-sign="-1">Y−</button><button class="btn" data-axis="Z" data-sign="-1">Z−</button></div>\
  <div class="row"><button id="set-zero" class="btn">{Postavi nulu|Set zero}</button><button id="go-zero" class="btn">{Idi na 0,0,0|Go to 0,0,0}</button>\
  <button id="restore" class="btn">{Vrati zapamćenu poziciju|Restore the remembered position}</button></div>\
  <h2 class="card-title">Laser</h2>\
  <div class="row"><button id="laser" class="btn"></button>\
  <span id="power-row" hidden><span class="small text-muted">S</span><input id="power" class="form-control num" type="number" min="0" step="1"><span id="power-max"></span>\
  <button id="set-power" class="btn">{Postavi snagu|Set power}</button></span></div>\
 </div></section>\
 <section class="card"><div class="card-body">\
  <h2 class="card-title">{Fajl|File}</h2>\
  <div id="file-name" class="strong"></div><div id="file-info" class="small text-muted"></div>\
  <div class="row lan-only"><input id="upload-file" class="form-control" type="file"><button id="upload" class="btn btn-wood">{Učitaj|Upload}</button></div>\
  <div class="row"><button id="open-file" class="btn btn-wood host-only">{Otvori fajl...|Open file...}</button><button id="close-file" class="btn">{Zatvori fajl|Close file}</button></div>\
  <div id="artcam" hidden><table class="table"><thead><tr><th>{Putanja|Toolpath}</th><th>{Alat|Tool}</th><th>{Konture|Contours}</th><th>{Prolazi|Passes}</th><th>Feed</th></tr></thead>\
  <tbody id="artcam-rows"></tbody></table><button id="convert" class="btn btn-wood">{Konvertuj|Convert}</button></div>\
  <h2 class="card-title">{Posao|Job}</h2>\
  <div class="row"><button id="start" class="btn btn-wood">Start</button><button id="frame" class="btn">{Okvir|Frame}</button>\
  <button id="pause" class="btn">{Pauza|Pause}</button><button id="resume" class="btn">{Nastavi|Resume}</button>\
  <button id="stop" class="btn">Stop</button><button id="reset" class="btn">Reset</button></div>\
  <div class="row"><progress id="progress" max="1" value="0"></progress><span id="count" class="small"></span></div>\
  <div id="job-state" class="strong"></div><div id="progress-text" class="small"></div><div id="times" class="small"></div>\
  <div id="current-line" class="small mono"></div><ul id="events" class="small"></ul>\
 </div></section>\
 <section class="card wide"><div class="card-body"><canvas id="toolpath"></canvas></div></section>\
 <section class="card"><div class="card-body">\
  <h2 class="card-title">{Nastavi od linije|Resume from line}</h2>\
  <div class="row"><input id="resume-line" class="form-control num" type="number" min="1">\
  <button id="preview" class="btn">{Pregled|Preview}</button><button id="resume-from" class="btn btn-wood">{Nastavi od linije|Resume from line}</button></div>\
  <div id="stopped-text" class="small"></div><pre id="plan"></pre>\
 </div></section>\
 <section class="card"><div class="card-body">\
  <h2 class="card-title">{Pauze i restart|Breaks and restarts}</h2>\
  <label class="check"><input id="auto-resume" type="checkbox"> {Sam nastavi nakon restarta|Resume by itself after a restart}</label>\
  <label class="check"><input id="compressor-pause" type="checkbox"> {Planirane pauze|Scheduled breaks}</label>\
  <div class="row"><span class="small text-muted">{Početak i period (min)|Start and period (min)}</span>\
  <input id="break-time" class="form-control num" placeholder="hh:mm:ss"><input id="break-period" class="form-control num" type="number" min="0.5" max="240" step="0.5">\
  <button id="break-set" class="btn">{Postavi|Set}</button><button id="break-clear" class="btn">{Obriši|Clear}</button></div>\
  <div id="compressor-text" class="small"></div>\
  <h2 class="card-title">{Konzola|Console}</h2>\
  <form id="console" class="row"><input id="console-line" class="form-control" autocomplete="off"><button id="console-send" class="btn">{Pošalji|Send}</button></form>\
 </div></section>\
 <section class="card"><div class="card-body">\
  <h2 class="card-title">{Grbl postavke|Grbl settings}</h2>\
  <div class="row"><button id="read-settings" class="btn">{Pročitaj|Read}</button><button id="write-settings" class="btn btn-wood">{Upiši promjene|Write the changes}</button></div>\
  <div class="scroll"><table class="table"><tbody id="settings"></tbody></table></div>\
 </div></section>\
 <section class="card wide"><div class="card-body">\
  <div class="row"><h2 class="card-title">Log</h2><button id="save-log" class="btn">{Spremi log|Save the log}</button></div>\
  <div id="log" class="log mono"></div>\
 </div></section>\
</main>';

    document.body.className = desktop ? "desktop" : "lan";
    document.body.innerHTML = markup.replace(/\{([^|{}]*)\|([^|{}]*)\}/g, function (_, bs, en) {
        return '<span data-bs="' + bs + '" data-en="' + en + '"></span>';
    });

    function setLanguage(code) {
        lang = code === "en" ? "en" : "bs";
        document.documentElement.lang = lang;
        document.querySelectorAll("[data-bs]").forEach(function (el) { el.textContent = el.getAttribute("data-" + lang); });
        $("lang-bs").classList.toggle("active", lang === "bs");
        $("lang-en").classList.toggle("active", lang === "en");
        showOffline();
        draw();
    }

    // ---- Transport: WebView2 messaging in the desktop window, else the WebSocket ----

    var served = /^https?:$/.test(location.protocol), socket = null, linked = !!webview, desktopOnline = true, nextId = 1, pending = {};

    function post(message) {
        if (webview) webview.postMessage(message);
        else if (socket && socket.readyState === WebSocket.OPEN) socket.send(JSON.stringify(message));
        else return false;
        return true;
    }

    function invoke(method, args) {
        return new Promise(function (resolve, reject) {
            var id = nextId++;
            pending[id] = { resolve: resolve, reject: reject };
            if (!post({ type: "invoke", id: id, method: method, args: args || [] })) {
                delete pending[id];
                reject(new Error(T("Nema veze s programom.", "No connection to the program.")));
            }
        });
    }

    function receive(message) {
        if (message.type === "reply") {
            var call = pending[message.id];
            delete pending[message.id];
            if (call) message.ok ? call.resolve(message.result) : call.reject(new Error(message.error));
        } else if (message.type === "event" && events[message.name]) {
            events[message.name].apply(null, message.args || []);
        }
    }

    function openSocket() {
        // desktop.html opened as a file has no server to talk to.
        if (!served) return;
        socket = new WebSocket((location.protocol === "https:" ? "wss://" : "ws://") + location.host + "/socket");
        socket.onopen = function () { linked = true; showOffline(); post({ type: "ready" }); };
        socket.onmessage = function (e) { receive(JSON.parse(e.data)); };
        socket.onclose = function () {
            socket = null;
            linked = false;
            showOffline();
            lock(true);
            for (var id in pending) pending[id].reject(new Error(T("Veza s programom je prekinuta.", "The connection to the program was lost.")));
            pending = {};
            // A changed code ends the cookie's access: the address then shows the code page.
            fetch("/ping", { cache: "no-store" }).then(function (r) { if (r.status === 401) location.reload(); }, function () { });
            setTimeout(openSocket, 2000);
        };
    }

    function showOffline() {
        var text = !linked ? T("Nema veze s programom.", "No connection to the program.") + (served ? T(" Ponovo se spajam...", " Reconnecting...") : "")
            : !desktopOnline ? T("Program nije na vezi.", "The program is offline.") : "";
        $("offline").textContent = text;
        $("offline").hidden = !text;
    }

    // ---- Messages, replies and commands ----

    var messageTimer;
    function say(text, tone) {
        $("message-text").textContent = text;
        $("message").setAttribute("data-tone", tone == null ? 5 : tone);
        $("message").hidden = false;
        clearTimeout(messageTimer);
        messageTimer = setTimeout(function () { $("message").hidden = true; }, 10000);
    }
    function failed(error) { say(error.message || String(error)); }
    function reply(result) {
        if (result && result.done === false && result.text) say(result.text);
        return result;
    }

    function command(name, fields) {
        var c = fields || {};
        c.name = name;
        return invoke("Command", [c]).then(reply, failed);
    }

    function on(id, handler) { $(id).addEventListener("click", handler); }

    [["connect", "Connect", function () { return { text: $("port").value }; }],
        ["disconnect", "Disconnect"], ["pause", "Pause"], ["resume", "Resume"], ["stop", "Stop"], ["reset", "Reset"],
        ["unlock", "Unlock"], ["start", "Start"], ["frame", "Frame"], ["set-zero", "SetZero"], ["restore", "RestorePosition"],
        ["go-zero", "GoToZero"], ["close-file", "CloseFile"],
        ["yes", "Answer", function () { return { id: snap.questionId, value: true }; }],
        ["no", "Answer", function () { return { id: snap.questionId, value: false }; }],
        ["laser", "Laser", function () { return { value: !snap.laserOn }; }],
        ["set-power", "LaserPower", function () { return { number: Number($("power").value) }; }],
        ["break-clear", "Compressors", function () { return { value: false }; }],
        ["break-set", "Compressors", function () { return { text: $("break-time").value.trim(), number: Number($("break-period").value) }; }],
        ["lang-bs", "Language", function () { return { text: "bs" }; }],
        ["lang-en", "Language", function () { return { text: "en" }; }],
    ].forEach(function (b) { on(b[0], function () { command(b[1], b[2] && b[2]()); }); });

    $("baud").addEventListener("change", function () { command("Baud", { number: Number(this.value) }); });
    var portPicked = null;
    $("port").addEventListener("change", function () { portPicked = this.value; });
    $("auto-resume").addEventListener("change", function () { command("AutoResume", { value: this.checked }); });
    $("compressor-pause").addEventListener("change", function () { command("CompressorPause", { value: this.checked }); });
    $("console").addEventListener("submit", function (e) {
        e.preventDefault();
        var line = $("console-line").value.trim();
        if (line) command("Send", { text: line }).then(function (r) { if (r && r.done) $("console-line").value = ""; });
    });

    var step = 1;
    document.querySelectorAll(".jog button").forEach(function (b) {
        b.addEventListener("click", function () {
            command("Jog", { axis: b.getAttribute("data-axis"), distance: step * Number(b.getAttribute("data-sign")) });
        });
    });

    on("alert-close", function () { $("alert").hidden = true; });
    on("message-close", function () { $("message").hidden = true; });

    // Resume from a line: the preview first, then the resume from the line it shows.
    on("preview", function () {
        var line = $("resume-line").value.trim();
        invoke("PreviewResume", [line ? parseInt(line, 10) : null]).then(function (p) {
            if (!p) { say(T("Nema učitanog fajla.", "No file is loaded.")); return; }
            $("resume-line").value = p.line;
            $("resume-line").max = p.maxLine;
            $("stopped-text").textContent = p.stoppedText || "";
            $("plan").textContent = p.text || "";
            previewed = p.startIndex >= 0;
            $("resume-from").disabled = !previewed || !snap.canResumeFrom;
        }, failed);
    });
    on("resume-from", function () {
        command("ResumeFrom", { line: parseInt($("resume-line").value, 10) }).then(function (r) {
            if (r && r.done) { previewed = false; $("plan").textContent = $("stopped-text").textContent = ""; }
        });
    });
    var previewed = false;
    $("resume-line").addEventListener("input", function () { previewed = false; $("resume-from").disabled = true; });

    // Upload (LAN): an original ArtCAM file comes back with its toolpaths, to be given feeds.
    var artcamFile = null;
    on("upload", function () {
        var file = $("upload-file").files[0];
        if (!file) { say(T("Izaberi fajl.", "Choose a file.")); return; }
        var form = new FormData();
        form.append("file", file);
        fetch("/?handler=Upload", { method: "POST", body: form }).then(function (r) {
            if (!r.ok) throw new Error(T("Učitavanje nije uspjelo", "The upload failed") + " (HTTP " + r.status + ")");
            return r.json();
        }).then(function (r) {
            showArtcam(r.toolpaths && r.toolpaths.length ? r : null);
            if (r.text) say(r.text, r.toolpaths ? 3 : 5);
            if (r.done) $("upload-file").value = "";
        }).catch(failed);
    });
    function showArtcam(r) {
        artcamFile = r && r.fileName;
        $("artcam").hidden = !r;
        var rows = $("artcam-rows");
        rows.textContent = "";
        (r ? r.toolpaths : []).forEach(function (t) {
            var tr = rows.insertRow();
            [t.number, t.tool || "-", t.contours, t.passes].forEach(function (v) { tr.insertCell().textContent = v; });
            tr.insertCell().innerHTML = '<input class="form-control num" type="number" min="1" max="10000" step="1">';
            tr.querySelector("input").value = t.feed;
        });
    }
    on("convert", function () {
        var feeds = Array.prototype.map.call($("artcam-rows").querySelectorAll("input"), function (i) { var n = Number(i.value); return Number.isInteger(n) && Math.abs(n) < 2147483648 ? n : 0; });
        command("Convert", { text: artcamFile, feeds: feeds }).then(function (r) { if (r && r.done) { showArtcam(null); $("upload-file").value = ""; } });
    });

    // Grbl settings: read the table, write the values that were changed.
    function showSettings(r) {
        if (!r || !r.done) { say(r && r.text || T("Postavke nisu pročitane.", "The settings weren't read.")); return; }
        var body = $("settings");
        body.textContent = "";
        r.settings.forEach(function (s) {
            var tr = body.insertRow();
            tr.insertCell().textContent = "$" + s.number;
            tr.insertCell().innerHTML = '<input class="form-control num">';
            tr.insertCell().textContent = s.meaning || s.grblText || "";
            var input = tr.querySelector("input");
            input.value = s.value;
            input.setAttribute("data-number", s.number);
            input.setAttribute("data-value", s.value);
        });
    }
    on("read-settings", function () { invoke("ReadGrblSettings").then(showSettings, failed); });
    on("write-settings", function () {
        var changed = [];
        $("settings").querySelectorAll("input").forEach(function (i) {
            if (i.value.trim() !== i.getAttribute("data-value"))
                changed.push({ number: Number(i.getAttribute("data-number")), value: i.value.trim() });
        });
        if (!changed.length) { say(T("Nijedna vrijednost nije promijenjena.", "No value was changed."), 1); return; }
        invoke("WriteGrblSettings", [changed]).then(showSettings, failed);
    });

    // The desktop window's own methods.
    on("open-file", function () { invoke("OpenFile").catch(failed); });
    on("remote", function () { invoke("RemoteSettings").catch(failed); });
    on("lan", function () { invoke("LanSettings").catch(failed); });
    on("update", function () {
        invoke("Update").then(function (r) { if (r && r.ok === false) say(r.error); }, failed);
    });

    // ---- The log: replaced or appended, at most LogLimit lines kept ----

    var LogLimit = 1000, logLines = [];
    function addLog(lines, replace) {
        var box = $("log"), atEnd = box.scrollTop + box.clientHeight >= box.scrollHeight - 4;
        if (replace) { box.textContent = ""; logLines = []; }
        (lines || []).forEach(function (l) {
            var text = String(l.time || "").substr(11, 8) + "  " + l.text;
            logLines.push(text);
            box.appendChild(document.createElement("div")).textContent = text;
        });
        while (logLines.length > LogLimit) { logLines.shift(); box.removeChild(box.firstChild); }
        if (atEnd || replace) box.scrollTop = box.scrollHeight;
    }
    on("save-log", function () {
        var link = document.createElement("a");
        link.href = URL.createObjectURL(new Blob([logLines.join("\r\n") + "\r\n"], { type: "text/plain" }));
        link.download = "cnc-log-" + new Date().toISOString().substr(0, 10) + ".txt";
        document.body.appendChild(link);
        link.click();
        link.remove();
        setTimeout(function () { URL.revokeObjectURL(link.href); }, 60000);
    });

    // ---- The toolpath: done segments (line index < completed) in their own colour ----

    var toolpath = null, drawnCompleted = -1;
    var styles = [["#6b7785", [3, 4], 1], ["#4a90c2", [], 1], ["#e8a33d", [], 1.5], ["#3fbf6f", [], 1.5], ["#3a4a40", [3, 4], 1]];
    function draw() {
        var canvas = $("toolpath"), w = canvas.clientWidth, h = canvas.clientHeight, r = window.devicePixelRatio || 1;
        canvas.width = w * r;
        canvas.height = h * r;
        var g = canvas.getContext("2d");
        g.setTransform(r, 0, 0, r, 0, 0);
        var c = toolpath && toolpath.coordinates, done = snap ? snap.completed : 0;
        drawnCompleted = done;
        if (!c || !c.length) {
            g.fillStyle = "#777";
            g.font = "14px sans-serif";
            g.fillText(T("Nema učitanog fajla.", "No file is loaded."), 12, 24);
            return;
        }
        var minX = Infinity, minY = Infinity, maxX = -Infinity, maxY = -Infinity, i;
        for (i = 0; i < c.length; i += 2) {
            minX = Math.min(minX, c[i]); maxX = Math.max(maxX, c[i]);
            minY = Math.min(minY, c[i + 1]); maxY = Math.max(maxY, c[i + 1]);
        }
        var scale = Math.min((w - 20) / (maxX - minX || 1), (h - 20) / (maxY - minY || 1));
        var ox = (w - (maxX - minX) * scale) / 2, oy = (h - (maxY - minY) * scale) / 2;
        styles.forEach(function (style, index) {
            g.beginPath();
            g.strokeStyle = style[0];
            g.setLineDash(style[1]);
            g.lineWidth = style[2];
            for (var s = 0; s < toolpath.kinds.length; s++) {
                var kind = toolpath.kinds[s];
                if ((toolpath.lines[s] < done ? (kind === 2 ? 3 : 4) : kind) !== index) continue;
                g.moveTo(ox + (c[4 * s] - minX) * scale, h - oy - (c[4 * s + 1] - minY) * scale);
                g.lineTo(ox + (c[4 * s + 2] - minX) * scale, h - oy - (c[4 * s + 3] - minY) * scale);
            }
            g.stroke();
        });
    }
    window.addEventListener("resize", draw);

    // ---- The snapshot ----

    var snap = null, shownAlert = null, host = null;
    var flags = {
        connect: "canConnect", disconnect: "canDisconnect", port: "canConnect", baud: "canConnect",
        pause: "canPause", resume: "canResume", stop: "canStop", reset: "canReset", unlock: "canSendCommands",
        start: "canStart", frame: "canFrame", preview: "canResumeFrom", "set-zero": "canSetPosition",
        restore: "canRestorePosition", "go-zero": "canMove", laser: "canSendCommands",
        "console-line": "canSendCommands", "console-send": "canSendCommands", upload: "canLoadFile",
        "upload-file": "canLoadFile", "open-file": "canLoadFile", convert: "canLoadFile",
        "close-file": "canCloseFile", "read-settings": "canGrblSettings", "write-settings": "canGrblSettings",
    };

    function tone(el, text, t) {
        el.textContent = text || "";
        el.setAttribute("data-tone", t || 0);
    }
    function fillSelect(select, values, current) {
        if (select.getAttribute("data-list") !== values.join("\n")) {
            select.setAttribute("data-list", values.join("\n"));
            select.innerHTML = "";
            values.forEach(function (v) { select.add(new Option(v, v)); });
        }
        if (document.activeElement !== select && current != null) select.value = current;
    }
    // An input shows the program's value whenever that value changes, and keeps what is typed until then.
    function fillInput(el, value) {
        value = value == null ? "" : String(value);
        if (el.getAttribute("data-last") !== value && document.activeElement !== el) {
            el.value = value;
            el.setAttribute("data-last", value);
        }
    }
    function number(p, axis) { return p ? p[axis].toFixed(3) : "-"; }
    function clock(time) { return time ? String(time).substr(11, 5) : ""; }

    function render(s) {
        snap = s;
        if (s.language !== lang) setLanguage(s.language);
        lock(false);
        for (var id in flags) $(id).disabled = !s[flags[id]];
        document.querySelectorAll(".jog button").forEach(function (b) { b.disabled = !s.canMove; });
        $("resume-from").disabled = !previewed || !s.canResumeFrom;

        tone($("connection"), s.connectionText, s.connectionTone);
        tone($("state"), s.stateText, s.stateTone);
        if (portPicked && s.ports.indexOf(portPicked) < 0) portPicked = null;
        fillSelect($("port"), s.ports, portPicked || s.portName || s.ports[0]);
        fillSelect($("baud"), s.baudRates.map(String), String(s.baud));
        $("unlock").hidden = !s.alarm;

        ["x", "y", "z"].forEach(function (axis) {
            $("work-" + axis).textContent = number(s.work, axis);
            $("machine-" + axis).textContent = number(s.machine, axis);
        });
        $("unconfirmed").hidden = s.positionConfirmed;
        tone($("remembered"), s.rememberedText, s.rememberedTone);

        var steps = $("steps");
        if (steps.getAttribute("data-list") !== s.jogSteps.join(",")) {
            steps.setAttribute("data-list", s.jogSteps.join(","));
            steps.innerHTML = "";
            if (s.jogSteps.indexOf(step) < 0) step = s.jogSteps[0];
            s.jogSteps.forEach(function (v) {
                var b = steps.appendChild(document.createElement("button"));
                b.className = "btn step";
                b.textContent = v;
                b.addEventListener("click", function () { step = v; showSteps(); });
            });
        }
        showSteps();

        $("laser").textContent = s.laserOn ? T("Ugasi laser", "Laser off") : T("Upali laser", "Laser on");
        $("laser").classList.toggle("btn-danger", s.laserOn);
        // The power is known only on a Grbl that uses S words; its highest value once $30 is read.
        $("power-row").hidden = s.laserPower == null;
        fillInput($("power"), s.laserPower);
        $("power").max = s.laserPowerMax == null ? "" : s.laserPowerMax;
        $("power-max").textContent = s.laserPowerMax == null ? "" : "/ " + s.laserPowerMax;

        $("file-name").textContent = s.fileName || T("Nema učitanog fajla.", "No file is loaded.");
        $("file-info").textContent = s.fileInfo || "";
        $("progress").max = Math.max(1, s.total);
        $("progress").value = s.completed;
        $("count").textContent = s.completed + " / " + s.total;
        $("job-state").textContent = s.jobState || "";
        $("progress-text").textContent = s.progressText || "";
        $("times").textContent = [
            s.elapsedText && T("Proteklo: ", "Elapsed: ") + s.elapsedText,
            s.remainingText && T("Ostalo: ", "Left: ") + s.remainingText,
            s.finishText && T("Kraj oko: ", "Finish at about: ") + s.finishText,
        ].filter(Boolean).join("  ·  ");
        $("current-line").textContent = s.currentLine ? T("Linija ", "Line ") + s.currentLine : "";
        $("events").innerHTML = "";
        s.jobEvents.forEach(function (e) {
            $("events").appendChild(document.createElement("li")).textContent = clock(e.time) + "  " +
                (e.kind === "break" ? T("planirana pauza", "scheduled break") : T("restart Grbl-a", "Grbl restart")) +
                T(", linija ", ", line ") + e.line + (e.until ? T(", do ", ", until ") + clock(e.until) : "");
        });

        $("auto-resume").checked = s.autoResume;
        $("compressor-pause").checked = s.compressorPause;
        fillInput($("break-time"), s.compressorStart);
        fillInput($("break-period"), s.compressorPeriodMinutes);
        $("compressor-text").textContent = T("Planirane pauze: ", "Scheduled breaks: ") + s.compressorText;

        $("question").hidden = s.questionId == null;
        $("question-text").textContent = s.questionText || "";

        if (s.alertTime && s.alertTime !== shownAlert) {
            shownAlert = s.alertTime;
            $("alert-text").textContent = s.alertText || "";
            $("alert").hidden = false;
        }
        if (drawnCompleted !== s.completed) draw();
    }

    // Without the program nothing can be done; the log can still be saved.
    function lock(locked) {
        document.querySelectorAll("main button, main input, main select").forEach(function (el) {
            el.disabled = locked && el.closest(".alert") == null && el.id !== "save-log";
        });
    }

    function showSteps() {
        document.querySelectorAll("#steps button").forEach(function (b) { b.classList.toggle("active", Number(b.textContent) === step); });
    }

    function renderHost() {
        if (!host) return;
        $("remote").hidden = !host.remoteAvailable;
        tone($("remote"), host.remoteText, host.remoteTone);
        $("lan").hidden = false;
        tone($("lan"), host.lanText, host.lanTone);
        $("version").hidden = false;
        $("version").textContent = host.versionText || "";
        $("update").hidden = !host.updateText;
        tone($("update"), host.updateText, host.updateTone);
    }

    var events = {
        Desktop: function (d) { desktopOnline = !d || d.online; showOffline(); },
        Toolpath: function (t) { toolpath = t; draw(); },
        Log: addLog,
        Snapshot: render,
        Host: function (h) { host = h; renderHost(); },
    };

    // ---- Start: everything disabled until the first snapshot says otherwise ----

    setLanguage(lang);
    lock(true);
    if (webview) {
        webview.addEventListener("message", function (e) { receive(e.data); });
        post({ type: "ready" });
    } else {
        openSocket();
    }
})();
