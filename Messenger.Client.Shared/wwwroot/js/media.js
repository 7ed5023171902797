// Browser side of voice messages, photos and videos, called from C# through IJSRuntime: the one
// audio element every voice player shares (tgAudio), waveforms (tgWaveform), media helpers and
// downloads (tgMedia) and voice recording (tgVoice). Plain globals on window.
(function () {
    var audio = new Audio(), owner = null, owned = null, SPEED = "tgAudio.speed";

    function tell(target, method) {
        var args = Array.prototype.slice.call(arguments, 2);
        if (target) target.invokeMethodAsync.apply(target, [method].concat(args)).catch(function () { });
    }
    // MediaRecorder's webm reports an infinite duration: 0 then means "unknown".
    function finite(value) { return isFinite(value) ? value : 0; }
    function progress() { tell(owned, "OnProgress", finite(audio.currentTime), finite(audio.duration), !audio.paused); }
    function speed() {
        var value = parseFloat(localStorage.getItem(SPEED));
        return isFinite(value) && value > 0 ? value : 1;
    }
    ["timeupdate", "loadedmetadata", "durationchange", "playing"].forEach(function (e) { audio.addEventListener(e, progress); });
    audio.addEventListener("pause", function () { if (audio.paused) tell(owned, "OnPaused"); });
    audio.addEventListener("ended", function () { tell(owned, "OnEnded"); });
    audio.addEventListener("error", function () { if (audio.getAttribute("src")) tell(owned, "OnFailed"); });

    window.tgAudio = {
        getSpeed: function () { return speed(); },
        setSpeed: function (value) {
            localStorage.setItem(SPEED, String(value));
            audio.playbackRate = value;
            return value;
        },
        // A player taking the element over tells the previous one that it paused.
        play: async function (id, dotnetRef, url) {
            if (owned && owner !== id) tell(owned, "OnPaused");
            owner = id;
            owned = dotnetRef;
            audio.src = url;
            audio.playbackRate = speed();
            try { await audio.play(); return true; } catch (e) { return false; }
        },
        pause: function () { audio.pause(); },
        resume: function (id) {
            if (owner !== id || !audio.getAttribute("src")) return false;
            audio.play().catch(function () { });
            return true;
        },
        isOwner: function (id) { return owner === id; },
        seek: function (id, seconds) { if (owner === id) audio.currentTime = seconds; },
        release: function (id) {
            if (owner !== id) return;
            owner = owned = null;
            audio.pause();
            audio.removeAttribute("src");
            audio.load();
        }
    };

    var observers = new Map();
    window.tgWaveform = {
        observe: function (element, dotnetRef) {
            if (!element || observers.has(element)) return;
            var observer = new IntersectionObserver(function (entries) {
                if (!entries.some(function (e) { return e.isIntersecting; })) return;
                window.tgWaveform.unobserve(element);
                tell(dotnetRef, "OnWaveformVisible");
            });
            observers.set(element, observer);
            observer.observe(element);
        },
        unobserve: function (element) {
            var observer = element && observers.get(element);
            if (!observer) return;
            observer.disconnect();
            observers.delete(element);
        },
        // Linear peaks 0..1 of `bars` equal slices of the decoded audio; null on any failure.
        analyze: async function (id, url, bars) {
            try {
                var data = await (await fetch(url)).arrayBuffer();
                var samples = (await new OfflineAudioContext(1, 1, 44100).decodeAudioData(data)).getChannelData(0);
                var size = Math.max(1, Math.floor(samples.length / bars)), peaks = [];
                for (var start = 0; start < samples.length && peaks.length < bars; start += size) {
                    var peak = 0;
                    for (var i = start; i < Math.min(samples.length, start + size); i++) peak = Math.max(peak, Math.abs(samples[i]));
                    peaks.push(peak);
                }
                return peaks;
            } catch (e) { return null; }
        }
    };

    window.tgMedia = {
        // Null when the type is unknown, so the caller treats the video as playable.
        canPlay: function (type) { return type ? document.createElement("video").canPlayType(type) !== "" : null; },
        elementWidth: function (element) { return element ? element.getBoundingClientRect().width : 0; },
        capturePointer: function (element, pointerId) { try { element.setPointerCapture(pointerId); } catch (e) { } },
        releasePointer: function (element, pointerId) {
            try { if (element.hasPointerCapture(pointerId)) element.releasePointerCapture(pointerId); } catch (e) { }
        },
        saveFile: async function (name, type, streamRef) {
            var url = URL.createObjectURL(new Blob([await streamRef.arrayBuffer()], { type: type }));
            var link = document.createElement("a");
            link.href = url;
            link.download = name;
            document.body.appendChild(link);
            link.click();
            link.remove();
            setTimeout(function () { URL.revokeObjectURL(url); }, 10000);
        }
    };

    // One recording at a time: the recorder, its microphone, and the peaks sampled meanwhile.
    var recording = null;
    function stopDevices(r) {
        clearInterval(r.timer);
        r.stream.getTracks().forEach(function (t) { t.stop(); });
        r.context.close().catch(function () { });
    }
    window.tgVoice = {
        start: async function () {
            window.tgVoice.cancel();
            var stream = await navigator.mediaDevices.getUserMedia({ audio: true });
            var mime = ["audio/webm;codecs=opus", "audio/ogg;codecs=opus", "audio/mp4"]
                .find(function (t) { return MediaRecorder.isTypeSupported(t); });
            var recorder = new MediaRecorder(stream, mime ? { mimeType: mime } : undefined);
            var context = new AudioContext(), analyser = context.createAnalyser();
            context.createMediaStreamSource(stream).connect(analyser);
            var frame = new Float32Array(analyser.fftSize), r = { stream: stream, recorder: recorder, context: context, peaks: [], chunks: [] };
            r.timer = setInterval(function () {
                analyser.getFloatTimeDomainData(frame);
                var peak = 0;
                for (var i = 0; i < frame.length; i++) peak = Math.max(peak, Math.abs(frame[i]));
                r.peaks.push(peak);
            }, 80);
            recorder.ondataavailable = function (e) { if (e.data.size) r.chunks.push(e.data); };
            recorder.start();
            r.started = performance.now();
            recording = r;
        },
        // Always an object; base64 "" when nothing was recorded.
        stopAndGet: async function () {
            var r = recording;
            recording = null;
            if (!r) return { base64: "", mime: "", durationMs: 0, peaks: [] };
            if (r.recorder.state !== "inactive") {
                var stopped = new Promise(function (resolve) { r.recorder.onstop = resolve; });
                r.recorder.stop();
                await stopped;
            }
            var durationMs = performance.now() - r.started;
            stopDevices(r);
            var bytes = new Uint8Array(await new Blob(r.chunks).arrayBuffer()), text = "";
            for (var i = 0; i < bytes.length; i += 0x8000) text += String.fromCharCode.apply(null, bytes.subarray(i, i + 0x8000));
            return { base64: btoa(text), mime: r.recorder.mimeType || "audio/webm", durationMs: durationMs, peaks: r.peaks };
        },
        cancel: function () {
            var r = recording;
            recording = null;
            if (!r) return;
            if (r.recorder.state !== "inactive") r.recorder.stop();
            stopDevices(r);
        }
    };
})();
