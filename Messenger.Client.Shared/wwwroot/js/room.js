// Browser side of the group call room (RoomView): one WebSocket to the room server at the access
// Url, this user's microphone, camera and screen, and the subscriptions the view plans. The room
// server sends who is present and their mic/camera/screen flags; this sends ours when they change.
// No media travels through the server, so subscribe only records what the view asked for.
(function () {
    var socket = null, mic = null, camera = null, screen = null;

    function stop(stream) {
        if (stream) stream.getTracks().forEach(function (t) { t.stop(); });
        return null;
    }
    function flags() {
        if (socket && socket.readyState === WebSocket.OPEN)
            socket.send(JSON.stringify({ mic: !!mic, camera: !!camera, screen: !!screen }));
    }
    // Opens (getMedia) or stops a stream; a refused device leaves it off.
    async function toggle(on, current, getMedia) {
        if (!on) return stop(current);
        if (current) return current;
        try { return await getMedia(); } catch (e) { console.warn("room media", e); return null; }
    }

    window.tgRoom = {
        /** "identity/Source" -> the last quality the view asked for ("None" after it dropped it). */
        subscriptions: {},
        connect: function (ref, url, token) {
            return new Promise(function (resolve) {
                var ws = new WebSocket(url + "?token=" + encodeURIComponent(token));
                socket = ws;
                ws.onopen = function () { resolve(true); };
                ws.onmessage = function (e) {
                    var m = JSON.parse(e.data);
                    if (m.type === "left") return ref.invokeMethodAsync("Left", m.identity);
                    if (m.type === "joined") ref.invokeMethodAsync("Joined", m.identity, m.name);
                    ref.invokeMethodAsync("Media", m.identity, m.mic, m.camera, m.screen);
                };
                ws.onclose = function () {
                    resolve(false);
                    if (socket !== ws) return;
                    tgRoom.leave();
                    ref.invokeMethodAsync("Closed");
                };
            });
        },
        setMic: async function (on) {
            mic = await toggle(on, mic, function () { return navigator.mediaDevices.getUserMedia({ audio: true }); });
            flags();
        },
        setCamera: async function (on) {
            camera = await toggle(on, camera, function () { return navigator.mediaDevices.getUserMedia({ video: true }); });
            flags();
            tgRoom.attach();
        },
        setScreen: async function (on) {
            screen = await toggle(on, screen, function () { return navigator.mediaDevices.getDisplayMedia({ video: true }); });
            var shared = screen;
            // The browser's own "stop sharing" ends the track.
            if (shared) shared.getVideoTracks()[0].onended = function () { if (screen === shared) tgRoom.setScreen(false); };
            flags();
            tgRoom.attach();
        },
        subscribe: function (identity, source, quality) {
            tgRoom.subscriptions[identity + "/" + source] = quality;
        },
        // Puts this user's camera and screen into the view's <video data-local> elements.
        attach: function () {
            document.querySelectorAll("video[data-local]").forEach(function (v) {
                var stream = v.dataset.local === "screen" ? screen : camera;
                if (v.srcObject !== stream) v.srcObject = stream;
            });
        },
        leave: function () {
            var ws = socket;
            socket = null;
            if (ws) ws.close();
            mic = stop(mic);
            camera = stop(camera);
            screen = stop(screen);
            tgRoom.subscriptions = {};
            tgRoom.attach();
        }
    };
})();
