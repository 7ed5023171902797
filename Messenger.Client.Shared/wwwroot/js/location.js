// Browser side of the location maps (LocationMap), called from C# through IJSRuntime. Plain globals
// on window.
(function () {
    var observed = new Map();

    // Reports the element's size now and on every resize. Blazor's wheel listener is passive, so a
    // pannable map takes the wheel here and keeps it from scrolling the page.
    window.messengerObserveSize = function (element, dotnetRef) {
        if (!element) return null;
        var observer = new ResizeObserver(function () {
            dotnetRef.invokeMethodAsync("OnSizeChanged", element.clientWidth, element.clientHeight).catch(function () { });
        });
        var wheel = function (e) { if (element.classList.contains("is-pannable")) e.preventDefault(); };
        observer.observe(element);
        element.addEventListener("wheel", wheel, { passive: false });
        observed.set(element, { observer: observer, wheel: wheel });
        return { width: element.clientWidth, height: element.clientHeight };
    };

    window.messengerUnobserveSize = function (element) {
        var entry = element && observed.get(element);
        if (!entry) return;
        entry.observer.disconnect();
        element.removeEventListener("wheel", entry.wheel);
        observed.delete(element);
    };
})();
