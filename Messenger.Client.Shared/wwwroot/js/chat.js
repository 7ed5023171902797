// Browser side of the chats screen and of the notification, sound and badge services, called from
// C# through IJSRuntime. Plain globals on window.
(function () {
    // In-app history depth: every entry the app pushes is one deeper than the one it left, so a
    // page opened by link (depth 0) has nothing of ours to go back to.
    var pushState = history.pushState.bind(history);
    var replaceState = history.replaceState.bind(history);
    function depth() { return (history.state && history.state.messengerDepth) || 0; }
    history.pushState = function (state, title, url) {
        return pushState(Object.assign({}, state, { messengerDepth: depth() + 1 }), title, url);
    };
    history.replaceState = function (state, title, url) {
        return replaceState(Object.assign({}, state, { messengerDepth: depth() }), title, url);
    };
    window.messengerCanGoBack = function () { return depth() > 0; };

    // The chat history scrolls in a column-reverse box (the bottom is scrollTop 0); near the top
    // the component is asked for an older page, again while it fills no more than the view.
    var watched = new Map();
    window.messengerChat = {
        watchTop: function (element, dotnetRef) {
            if (!element) return;
            var busy = false;
            function check() {
                if (busy || !watched.has(element)) return;
                var fromTop = element.scrollHeight - element.clientHeight - Math.abs(element.scrollTop);
                if (fromTop > 200) return;
                busy = true;
                dotnetRef.invokeMethodAsync("LoadOlder").then(function (more) {
                    busy = false;
                    if (more) requestAnimationFrame(check);
                }, function () { busy = false; });
            }
            watched.set(element, check);
            element.addEventListener("scroll", check, { passive: true });
            setTimeout(check, 300);
        },
        unwatchTop: function (element) {
            var check = watched.get(element);
            if (!check) return;
            element.removeEventListener("scroll", check);
            watched.delete(element);
        }
    };

    // Removes every localStorage entry under a prefix (the offline cache at sign-out).
    window.messengerCache = {
        clear: function (prefix) {
            for (var i = localStorage.length - 1; i >= 0; i--) {
                var key = localStorage.key(i);
                if (key && key.indexOf(prefix) === 0) localStorage.removeItem(key);
            }
        }
    };

    // The browser's offer to install the app, kept until it is used.
    var installEvent = null, installRef = null;
    window.addEventListener("beforeinstallprompt", function (e) {
        e.preventDefault();
        installEvent = e;
        if (installRef) installRef.invokeMethodAsync("OnInstallAvailable", true);
    });
    window.addEventListener("appinstalled", function () {
        installEvent = null;
        if (installRef) installRef.invokeMethodAsync("OnInstallAvailable", false);
    });
    window.messengerInstall = {
        watch: function (dotnetRef) {
            installRef = dotnetRef;
            if (installEvent) dotnetRef.invokeMethodAsync("OnInstallAvailable", true);
        },
        unwatch: function () { installRef = null; },
        prompt: function () {
            if (!installEvent) return;
            var e = installEvent;
            installEvent = null;
            return e.prompt();
        }
    };

    window.tgAppBadge = {
        set: function (count) {
            if (!navigator.setAppBadge) return;
            var done = count > 0 ? navigator.setAppBadge(count) : navigator.clearAppBadge();
            if (done && done.catch) done.catch(function () { });
        }
    };

    // System notifications: one per conversation (its tag), plus incoming-call ones by call id.
    var shown = new Map(), calls = new Map(), callHandler = null, permissionStatus = null;
    function supported() { return typeof Notification !== "undefined"; }
    function openRoute(url) {
        window.focus();
        if (url && window.Blazor && Blazor.navigateTo) Blazor.navigateTo(url);
        else if (url) location.href = url;
    }
    window.tgNotifications = {
        permission: function () { return supported() ? Notification.permission : "unsupported"; },
        requestPermission: async function () {
            if (!supported()) return "unsupported";
            return await Notification.requestPermission();
        },
        watchPermission: async function (dotnetRef) {
            if (!navigator.permissions) return;
            try {
                permissionStatus = await navigator.permissions.query({ name: "notifications" });
                permissionStatus.onchange = function () { dotnetRef.invokeMethodAsync("OnPermissionChanged"); };
            } catch (e) { }
        },
        unwatchPermission: function () {
            if (permissionStatus) permissionStatus.onchange = null;
            permissionStatus = null;
        },
        show: function (title, body, tag, url, silent) {
            if (!supported() || Notification.permission !== "granted") return false;
            try {
                var n = new Notification(title, { body: body, tag: tag, silent: !!silent, icon: "_content/Messenger.Client.Shared/images/logo.svg" });
                n.onclick = function () { openRoute(url); n.close(); };
                n.onclose = function () { if (shown.get(tag) === n) shown.delete(tag); };
                shown.set(tag, n);
                return true;
            } catch (e) { return false; }
        },
        closeConversation: function (conversationId) {
            var n = shown.get(String(conversationId));
            if (n) { n.close(); shown.delete(String(conversationId)); }
        },
        showIncomingCall: function (title, body, callId, url, silent) {
            if (!supported() || Notification.permission !== "granted") return false;
            try {
                var n = new Notification(title, { body: body, tag: "call-" + callId, requireInteraction: true, silent: !!silent });
                n.onclick = function () {
                    openRoute(url);
                    if (callHandler) callHandler.invokeMethodAsync("OnCallNotificationAction", "open", callId);
                    n.close();
                };
                calls.set(callId, n);
                return true;
            } catch (e) { return false; }
        },
        closeIncomingCall: function (callId) {
            var n = calls.get(callId);
            if (n) { n.close(); calls.delete(callId); }
        },
        closeAll: function () {
            shown.forEach(function (n) { n.close(); });
            calls.forEach(function (n) { n.close(); });
            shown.clear();
            calls.clear();
        },
        registerCallHandler: function (dotnetRef) { callHandler = dotnetRef; },
        unregisterCallHandler: function () { callHandler = null; }
    };

    // Sound clips by name; a persistent mute lives in localStorage.
    var clips = new Map();
    window.tgSound = {
        load: function (name, url, loop, volume) {
            return new Promise(function (resolve, reject) {
                var audio = new Audio();
                audio.preload = "auto";
                audio.loop = !!loop;
                audio.volume = volume;
                audio.oncanplaythrough = function () { audio.oncanplaythrough = null; resolve(); };
                audio.onerror = function () { reject(new Error("Cannot load " + url)); };
                audio.src = url;
                clips.set(name, audio);
            });
        },
        play: async function (name, rate) {
            var audio = clips.get(name);
            if (!audio || window.tgSound.isMuted()) return false;
            audio.currentTime = 0;
            audio.playbackRate = rate || 1;
            try { await audio.play(); return true; } catch (e) { return false; }
        },
        stop: function (name) {
            var audio = clips.get(name);
            if (!audio) return;
            audio.pause();
            audio.currentTime = 0;
        },
        isMuted: function () { return localStorage.getItem("tg-sound-muted") === "1"; },
        setMuted: function (muted) { localStorage.setItem("tg-sound-muted", muted ? "1" : "0"); },
        isPageVisible: function () { return document.visibilityState === "visible" && document.hasFocus(); }
    };
})();
