/*
 * Turns cumulative byte counters into bit rates and formats them for display. TrafficMeter keeps
 * only the latest sample and the rate from the last two Observe calls. Current reports that rate
 * only while the latest sample is under six seconds old. Callers should call Observe periodically
 * and call Reset to drop history.
 */
using System.Diagnostics;
using System.Globalization;

namespace VpnDesk;

/// <summary>Средняя скорость за интервал наблюдения.</summary>
readonly record struct TrafficRate(double Receive, double Send)
{
    static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    public static string Format(double bitsPerSecond)
    {
        // Decimal thresholds are used. For example, 2_500_000 becomes 2.5 with "Мбит/с", and
        // 15_300 becomes 15.3 with "кбит/с".
        var (value, unit) = bitsPerSecond switch
        {
            >= 1_000_000_000 => (bitsPerSecond / 1_000_000_000, "Гбит/с"),
            >= 1_000_000 => (bitsPerSecond / 1_000_000, "Мбит/с"),
            >= 1_000 => (bitsPerSecond / 1_000, "кбит/с"),
            _ => (bitsPerSecond, "бит/с"),
        };
        // One decimal is shown only below 10 in a scaled unit, with the ru-RU comma: "2,5 Мбит/с",
        // but "15 кбит/с" and "7 бит/с".
        return value.ToString(value < 10 && unit != "бит/с" ? "0.#" : "0", Russian) + " " + unit;
    }
}

/// <summary>Скорость по двум последним наблюдениям счётчиков.</summary>
sealed class TrafficMeter
{
    readonly record struct Sample(ulong Received, ulong Sent, long Timestamp, nint Connection, uint Duration);

    static readonly TimeSpan MaximumInterval = TimeSpan.FromSeconds(6);
    Sample? previous;
    TrafficRate? rate;

    /// <summary>
    /// A stale last sample hides the rate even if no newer Observe has cleared it.
    /// </summary>
    public TrafficRate? Current =>
        previous is { } sample && Stopwatch.GetElapsedTime(sample.Timestamp) < MaximumInterval
            ? rate : null;

    public void Reset()
    {
        previous = null;
        rate = null;
    }

    /// <summary>
    /// Для соединения RAS счётчики считаются 32-разрядными, и разность берётся
    /// по модулю 2^32. Connection и Duration различают соединения с равными счётчиками.
    /// </summary>
    public void Observe(ulong received, ulong sent, nint rasConnection = 0, uint rasDuration = 0)
    {
        var sample = new Sample(received, sent, Stopwatch.GetTimestamp(), rasConnection, rasDuration);
        // The first observation after construction or Reset yields no rate, because one sample has
        // no interval.
        rate = previous is { } before ? Measure(before, sample) : null;
        previous = sample;
    }

    static TrafficRate? Measure(Sample previous, Sample current)
    {
        var elapsed = Stopwatch.GetElapsedTime(previous.Timestamp, current.Timestamp);
        // The interval is discarded if it is empty or too long, if the RAS handle changed, or if
        // the RAS duration went backwards, which marks a new session on the same handle.
        if (elapsed <= TimeSpan.Zero || elapsed >= MaximumInterval
            || previous.Connection != current.Connection
            || current.Duration < previous.Duration)
            return null;
        // A non-zero handle selects 32-bit wrapping. For example, previous 4_294_967_000 and
        // current 200 give 496 bytes.
        if (current.Connection != 0)
        {
            var receive = unchecked((uint)current.Received - (uint)previous.Received);
            var send = unchecked((uint)current.Sent - (uint)previous.Sent);
            // Разность по модулю 2^32 учитывает переполнение 32-разрядного счётчика.
            return new TrafficRate(receive * 8.0 / elapsed.TotalSeconds, send * 8.0 / elapsed.TotalSeconds);
        }
        // На одном соединении счётчики монотонны; обратный кадр — переподключение
        // с обнулением, и без пары кадров скорость этого интервала не существует.
        if (current.Received < previous.Received || current.Sent < previous.Sent)
            return null;
        return new TrafficRate(
            (current.Received - previous.Received) * 8.0 / elapsed.TotalSeconds,
            (current.Sent - previous.Sent) * 8.0 / elapsed.TotalSeconds);
    }
}

/// <summary>Одно подключение в окне панели: имя и функция,
/// которая читает скорость в момент отрисовки.</summary>
readonly record struct TrayConnection(string Name, Func<TrafficRate?> ReadRate);
