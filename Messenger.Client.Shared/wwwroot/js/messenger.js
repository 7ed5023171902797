// Browser side of the shared library's sign-in and page helpers, called from C# through IJSRuntime.
(function () {
    // Strips non-digits and caps the length of every matching input; binds each input once.
    window.messengerDigitsOnly = function (selector, maxLength) {
        document.querySelectorAll(selector).forEach(function (input) {
            if (input.dataset.digitsOnly) return;
            input.dataset.digitsOnly = "1";
            input.addEventListener("input", function () {
                var digits = input.value.replace(/\D/g, "").slice(0, maxLength);
                if (digits !== input.value) {
                    input.value = digits;
                    input.dispatchEvent(new Event("change", { bubbles: true }));
                }
            });
        });
    };

    // Scrolls the container so that the element with this id is at its top.
    window.messengerScrollToMessage = function (container, id) {
        var target = container && container.querySelector("#" + CSS.escape(id));
        if (target) target.scrollIntoView({ block: "start", behavior: "smooth" });
    };

    // The current position as {latitude, longitude, accuracy, timestamp}, or null when denied,
    // unavailable or timed out.
    window.tgLocation = {
        getCurrent: function () {
            return new Promise(function (resolve) {
                if (!navigator.geolocation) return resolve(null);
                navigator.geolocation.getCurrentPosition(function (p) {
                    resolve({ latitude: p.coords.latitude, longitude: p.coords.longitude, accuracy: p.coords.accuracy, timestamp: p.timestamp });
                }, function () { resolve(null); }, { enableHighAccuracy: true, timeout: 15000, maximumAge: 30000 });
            });
        }
    };

    // Passkey sign-in is a sign-in service that is not rebuilt here (see the README): this plain
    // stand-in offers no passkey autofill, so the login page shows its other methods.
    window.tgPasskey = {
        isAvailable: function () { return false; },
        signIn: function () { return "unavailable"; },
        cancel: function () { }
    };
})();
