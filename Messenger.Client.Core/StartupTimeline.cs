using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime;
using System.Threading;

namespace Messenger.Client.Core;

/// <summary>
/// Метки старта клиента: на каком этапе сколько времени ушло. Каждая стадия отмечается один раз,
/// вместе с замером JIT; итог собирается в строку или в структуру.
/// </summary>
public static class StartupTimeline
{
    /// <summary>Имя окна среди меток — от него смотрится «весь старт».</summary>
    public const string WindowStage = "окно";

    /// <summary>Порог, после которого шкала переключается с «весь процесс» на «от старта окна».</summary>
    static readonly TimeSpan WarmThreshold = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Замер JIT на каждой метке: кумулятивно — сколько методов скомпилировано и сколько времени
    /// ушло на компиляцию к этому моменту.
    /// </summary>
    static readonly List<(string Stage, long At, long Methods, double Ms)> JitSamples = [];

    /// <summary>
    /// Часы шкалы в миллисекундах; по умолчанию — <see cref="Environment.TickCount64"/>.
    /// </summary>
    static Func<long> _clock = () => Environment.TickCount64;

    /// <summary>
    /// Until Start or a browser import sets it, the origin is the moment this type was initialized.
    /// </summary>
    static long _origin = Environment.TickCount64;
    public static string PageLoad { get; private set; } = "";
    public static string LastBack { get; private set; } = "";

    /// <summary>
    /// Начало шкалы задано хостом: импорт браузерных меток его не сдвигает.
    /// </summary>
    static bool _originFromHost;

    static readonly Lock Gate = new();
    static readonly List<(string Stage, long At)> Recorded = [];

    /// <summary>Привязывает шкалу к часам и началу, заданным хостом, и начинает запись заново.</summary>
    public static void Start(Func<long> clock, long origin)
    {
        using (Gate.EnterScope())
        {
            _clock = clock;
            _origin = origin;
            _originFromHost = true;
            // Start resets the marks, samples and page-load text, so the first pass of each stage
            // is counted again.
            Recorded.Clear();
            JitSamples.Clear();
            PageLoad = "";
        }
    }

    internal static void ResetForTests(Func<long> clock)
    {
        using (Gate.EnterScope())
        {
            _clock = clock;
            // In tests, the origin is the test clock's current reading, and a later browser import
            // may still move it.
            _origin = clock();
            _originFromHost = false;
            Recorded.Clear();
            JitSamples.Clear();
            PageLoad = "";
        }
    }

    /// <summary>
    /// Текущее показание часов шкалы.
    /// </summary>
    public static long Now => _clock();

    /// <summary>Отмечает проход стадии — одна строка со шкалой и замером JIT.</summary>
    public static void Mark(string stage)
    {
        // The mark and its JIT sample share one clock reading, so they sort the same way.
        var at = _clock();
        MarkAt(stage, at);
        SampleJit(stage, at);
    }

    static void SampleJit(string stage, long at)
    {
        long methods; double ms;
        // When the runtime cannot report JIT data, only the sample is skipped and the mark itself
        // stays recorded.
        try { methods = JitInfo.GetCompiledMethodCount(); ms = JitInfo.GetCompilationTime().TotalMilliseconds; }
        catch (NotSupportedException) { return; }
        using (Gate.EnterScope())
        {
            // Один замер на метку: повторы не записываются.
            if (JitSamples.Any(x => x.Stage == stage)) return;
            JitSamples.Add((stage, at, methods, ms));
        }
    }

    /// <summary>Метка по заранее измеренному моменту.</summary>
    public static void MarkAt(string stage, long at)
    {
        using (Gate.EnterScope())
        {
            if (Recorded.Any(x => x.Stage == stage)) return; // учитывается только первый проход
            Recorded.Add((stage, at));
        }
    }

    public static IReadOnlyList<(string Stage, long Ms)> Marks
    {
        get
        {
            using var scope = Gate.EnterScope();
            // Offsets are measured from the current origin, so a mark taken before that origin
            // gives a negative value. The list is sorted by time, not by recording order.
            return Recorded.OrderBy(x => x.At).Select(x => (x.Stage, x.At - _origin)).ToList();
        }
    }

    /// <summary>
    /// Переносит браузерные наблюдения в шкалу клиента: момент загрузки страницы вычисляется
    /// из момента получения и <c>performance.now()</c> страницы, остальные метки отсчитываются от него.
    /// </summary>
    public static void ImportBrowser(BrowserStartupTimings timings, long receivedAt)
    {
        // Шкала привязывается к нулю страницы только без старта с хоста.
        var page = receivedAt - (long)Math.Round(timings.Now);
        // The timeline moves to the page's zero only when no host origin was set, and every mark's
        // offset moves with it. Calling this after Start leaves the host origin in place.
        using (Gate.EnterScope()) { if (!_originFromHost) _origin = page; }
        // The page's zero is worked out on the client clock. For example, receivedAt 5000 with
        // performance.now() 1200 gives page 3800, and a Response of 300 becomes a mark at 4100.
        MarkAt("страница", page);
        // A zero or negative browser timing counts as not observed, so no mark is recorded for it.
        if (timings.Response > 0) MarkAt("ответ", page + (long)Math.Round(timings.Response));
        if (timings.Dom > 0) MarkAt("DOM", page + (long)Math.Round(timings.Dom));
        if (timings.Load > 0) MarkAt("загружена", page + (long)Math.Round(timings.Load));
        if (timings.BlazorStart > 0) MarkAt("старт Blazor", page + (long)Math.Round(timings.BlazorStart));
        if (timings.FirstRender > 0) MarkAt("отрисовка", page + (long)Math.Round(timings.FirstRender));
        if (timings.FirstBatch > 0) MarkAt("применена", page + (long)Math.Round(timings.FirstBatch));
        PageLoad = DescribePageLoad(timings.Resources);
        LastBack = timings.LastBack ?? "";
    }

    /// <summary>
    /// Метки в одну строку. Если до метки <see cref="WindowStage"/> процесс долго жил без неё,
    /// время считается от открытия окна.
    /// </summary>
    public static string Describe()
    {
        var marks = Marks.ToList();
        if (marks.Count == 0) return "";
        var culture = CultureInfo.GetCultureInfo("ru-RU");
        var window = marks.FindIndex(x => x.Stage == WindowStage);
        // When the window mark comes first or is missing, there is no earlier mark, so the run can
        // never count as warm.
        var beforeWindow = window > 0 ? marks[window - 1].Ms : 0L;
        // The run counts as warm only when the window mark is not the first mark and comes more
        // than 1000 ms after the mark before it. For example, a mark at 200 and the window at 1500
        // differ by 1300, so the run is warm, and a later mark at 1800 is shown as "+0.3 с". Marks
        // before the window are then left out.
        if (window > 0 && marks[window].Ms - beforeWindow > WarmThreshold.TotalMilliseconds)
        {
            var windowAt = marks[window].Ms;
            var formatted = marks.Skip(window + 1)
                .Select(x => string.Create(culture, $"{x.Stage} +{(x.Ms - windowAt) / 1000.0:0.0} с"));
            return string.Create(culture, $"тёплый процесс (жил {windowAt / 1000.0:0.0} с до окна); от окна: ") +
                   string.Join(" · ", formatted);
        }
        return string.Join(" · ", marks.Select(x => string.Create(culture, $"{x.Stage} {x.Ms / 1000.0:0.0} с")));
    }

    /// <summary>
    /// JIT в одну строку: сколько методов и миллисекунд компиляции пришлось на каждую метку и после них.
    /// </summary>
    public static string DescribeRuntime()
    {
        try
        {
            var total = JitInfo.GetCompiledMethodCount();
            var totalTime = JitInfo.GetCompilationTime();
            // When no methods have been compiled, there is nothing to report and the result is an
            // empty string.
            if (total == 0) return "";
            var culture = CultureInfo.GetCultureInfo("ru-RU");
            List<(string Stage, long At, long Methods, double Ms)> samples;
            using (Gate.EnterScope())
                samples = JitSamples.OrderBy(x => x.At).ToList();
            var parts = new List<string>();
            long before = 0; double beforeMs = 0;
            foreach (var s in samples)
            {
                // Each part shows the JIT time and method count added since the previous sample.
                parts.Add($"{s.Stage} +{s.Ms - beforeMs:0} мс/{s.Methods - before}");
                before = s.Methods; beforeMs = s.Ms;
            }
            // The remainder covers compilation after the last mark, up to the moment of this call.
            parts.Add($"дальше +{totalTime.TotalMilliseconds - beforeMs:0} мс/{total - before}");
            return $"JIT: {total} методов за {totalTime.TotalMilliseconds:0} мс — " + string.Join(" · ", parts);
        }
        catch (NotSupportedException) { return ""; } // не-CoreCLR
    }

    /// <summary>
    /// То же, что <see cref="Describe"/>, структурой: стадии со временем и замером JIT на каждой.
    /// </summary>
    public static StartupSummary Summarize()
    {
        var marks = Marks.ToList();
        List<(string Stage, long At, long Methods, double Ms)> jit;
        using (Gate.EnterScope()) jit = JitSamples.OrderBy(x => x.At).ToList();
        var window = marks.FindIndex(x => x.Stage == WindowStage);
        var beforeWindow = window > 0 ? marks[window - 1].Ms : 0L;
        // This uses the same warm rule as Describe, so the string and the structure stay
        // consistent.
        var warm = window > 0 && marks[window].Ms - beforeWindow > WarmThreshold.TotalMilliseconds;
        var origin = warm ? marks[window].Ms : 0L;
        var visible = warm ? marks.Skip(window + 1).ToList() : marks;
        var jitByStage = new Dictionary<string, (double Ms, long Methods)>(StringComparer.Ordinal);
        long before = 0; double beforeMs = 0;
        foreach (var s in jit)
        {
            // Samples are cumulative, so each stage gets the difference from the previous sample
            // in time order, not the running total.
            jitByStage[s.Stage] = (s.Ms - beforeMs, s.Methods - before);
            before = s.Methods; beforeMs = s.Ms;
        }
        // A stage with no JIT sample, such as a browser mark, gets zero time and zero methods.
        var stages = visible.Select(x => new StartupStage(
            x.Stage, (x.Ms - origin) / 1000.0, jitByStage.TryGetValue(x.Stage, out var j) ? j.Ms : 0, jitByStage.TryGetValue(x.Stage, out j) ? j.Methods : 0)).ToList();
        long methods = 0; double ms = 0;
        try { methods = JitInfo.GetCompiledMethodCount(); ms = JitInfo.GetCompilationTime().TotalMilliseconds; }
        catch (NotSupportedException) { }
        return new StartupSummary(warm, origin / 1000.0, stages, methods, ms);
    }

    public static string DescribePageLoad(IReadOnlyList<BrowserResourceTiming> resources)
    {
        // An empty resource list gives an empty string, which also avoids calling Max and Min on
        // an empty list.
        if (resources.Count == 0) return "";
        var culture = CultureInfo.GetCultureInfo("ru-RU");
        // The span runs from the earliest resource start to the latest resource end, not the sum
        // of their durations.
        var spanMs = resources.Max(r => r.End) - resources.Min(r => r.Start);
        // Only the five longest resources by their own duration are listed.
        var heaviest = resources.OrderByDescending(r => r.End - r.Start).Take(5)
            .Select(r => string.Create(culture, $"{r.Name} {r.End - r.Start:0} мс"));
        return string.Create(culture, $"ресурсов: {resources.Count}, загрузка {spanMs / 1000.0:0.0} с; дольше всех: ") + string.Join(" · ", heaviest);
    }
}

/// <summary>Что получено из браузера — в часах страницы.</summary>
public sealed record BrowserStartupTimings(
    double Now, string LastBack,
    double Response, double Dom, double Load, double BlazorStart, double FirstRender, double FirstBatch,
    IReadOnlyList<BrowserResourceTiming> Resources);

/// <summary>Запись из PerformanceResourceTiming: имя, старт, конец в часах страницы.</summary>
public sealed record BrowserResourceTiming(string Name, double Start, double End);
