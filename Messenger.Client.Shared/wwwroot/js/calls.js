// Browser side of a direct call (CallPeer.cs): one RTCPeerConnection, the camera and microphone,
// and the call screen's media elements (CallHost.razor). Raises OnLocalIce, OnConnectionState,
// OnRemoteVideo and OnPictureInPictureLeft on the .NET object handed to setup.
(function () {
    var ref = null, config = {}, pc = null, local = null, pending = [], facing = "user";
    function el(id) { return document.getElementById(id); }

    async function open(video) {
        try { local = await navigator.mediaDevices.getUserMedia({ audio: true, video: video ? { facingMode: facing } : false }); }
        catch (e) { if (!video) throw e; local = await navigator.mediaDevices.getUserMedia({ audio: true }); }
        el("call-local-video").srcObject = local;
        var peer = pc = new RTCPeerConnection(config);
        local.getTracks().forEach(function (t) { peer.addTrack(t, local); });
        peer.onicecandidate = function (e) {
            if (e.candidate && pc === peer) ref.invokeMethodAsync("OnLocalIce", JSON.stringify(e.candidate));
        };
        peer.onconnectionstatechange = function () {
            if (pc === peer) ref.invokeMethodAsync("OnConnectionState", peer.connectionState);
        };
        peer.ontrack = function (e) {
            var stream = e.streams[0] || new MediaStream([e.track]);
            el("call-remote-audio").srcObject = stream;
            el("call-remote-video").srcObject = stream;
            if (e.track.kind === "video") ref.invokeMethodAsync("OnRemoteVideo", true);
        };
    }

    // Remote candidates wait until the peer connection has the other side's description.
    async function flush() {
        var queued = pending;
        pending = [];
        for (var i = 0; i < queued.length; i++) await pc.addIceCandidate(queued[i]);
    }

    function tracks(kind) { return local ? (kind === "audio" ? local.getAudioTracks() : local.getVideoTracks()) : []; }

    window.tgCall = {
        setup: function (dotnetRef, iceServers) {
            ref = dotnetRef;
            config = { iceServers: iceServers };
            var video = el("call-remote-video");
            if (video) video.addEventListener("leavepictureinpicture", function () { ref.invokeMethodAsync("OnPictureInPictureLeft"); });
        },
        startOffer: async function (video) {
            await open(video);
            var offer = await pc.createOffer();
            await pc.setLocalDescription(offer);
            return offer.sdp;
        },
        acceptOffer: async function (offer, video) {
            await open(video);
            await pc.setRemoteDescription({ type: "offer", sdp: offer });
            await flush();
            var answer = await pc.createAnswer();
            await pc.setLocalDescription(answer);
            return answer.sdp;
        },
        setAnswer: async function (answer) {
            await pc.setRemoteDescription({ type: "answer", sdp: answer });
            await flush();
        },
        addIce: async function (candidate) {
            var c = JSON.parse(candidate);
            if (pc && pc.remoteDescription) await pc.addIceCandidate(c);
            else pending.push(c);
        },
        restartOffer: async function () {
            var offer = await pc.createOffer({ iceRestart: true });
            await pc.setLocalDescription(offer);
            return offer.sdp;
        },
        applyRenegotiation: async function (sdp, isOffer) {
            await pc.setRemoteDescription({ type: isOffer ? "offer" : "answer", sdp: sdp });
            if (!isOffer) return "";
            var answer = await pc.createAnswer();
            await pc.setLocalDescription(answer);
            return answer.sdp;
        },
        setMuted: function (muted) { tracks("audio").forEach(function (t) { t.enabled = !muted; }); },
        setVideoEnabled: function (enabled) { tracks("video").forEach(function (t) { t.enabled = enabled; }); },
        switchCamera: async function () {
            var old = tracks("video")[0];
            if (!old || !pc) return facing;
            facing = facing === "user" ? "environment" : "user";
            var stream = await navigator.mediaDevices.getUserMedia({ video: { facingMode: facing } });
            var track = stream.getVideoTracks()[0];
            track.enabled = old.enabled;
            var sender = pc.getSenders().find(function (s) { return s.track === old; });
            if (sender) await sender.replaceTrack(track);
            local.removeTrack(old);
            old.stop();
            local.addTrack(track);
            el("call-local-video").srcObject = local;
            return facing;
        },
        setCompact: function (compact) { document.body.classList.toggle("call-compact", !!compact); },
        isPictureInPictureSupported: function () { return !!document.pictureInPictureEnabled; },
        enterPictureInPicture: async function () {
            try { await el("call-remote-video").requestPictureInPicture(); return true; } catch (e) { return false; }
        },
        exitPictureInPicture: async function () {
            if (document.pictureInPictureElement) await document.exitPictureInPicture();
        },
        hangup: function () {
            if (pc) pc.close();
            tracks("audio").concat(tracks("video")).forEach(function (t) { t.stop(); });
            pc = null;
            local = null;
            pending = [];
            ["call-local-video", "call-remote-video", "call-remote-audio"].forEach(function (id) { if (el(id)) el(id).srcObject = null; });
            document.body.classList.remove("call-compact");
            if (document.pictureInPictureElement) document.exitPictureInPicture();
        }
    };
})();
