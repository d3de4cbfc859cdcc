/*
 * Collects and formats gateway telemetry per reporting window. ProxyCounters tallies traffic and
 * send timings under a lock, and its TakeWindow takes the queue's already-drained Window and folds
 * the result into a lifetime total. GatewayOutboundQueue is a per-connection FIFO: a sender awaits
 * WaitAsync and then drains with TryDequeue, queued snapshots are replaced by newer ones, and
 * event frames overflow instead of growing past the limits. GatewayStatsFormatter sums per-client
 * windows into one log line, and HostNetSampler parses Linux /proc network tables and counters on
 * demand.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace VelteDor.Gateway;

// Counters for the live event proxy, taken per reporting window and summed
// into a lifetime total.

public readonly struct ProxyWindow
{
    public readonly long UdpRxDatagrams, UdpRxBytes;
    public readonly long WsTxMessages, WsTxBytes, WsRxMessages, WsRxBytes;
    public readonly long Sends;
    /// <summary>
    /// SendMsSum divided by Sends gives the average send time. SendMsMax and QueueWaitMsMax are
    /// maxima, not sums.
    /// </summary>
    public readonly double SendMsSum, SendMsMax;
    /// <summary>
    /// These count sends strictly longer than 250 ms and 1000 ms, so a 1200 ms send increments
    /// both.
    /// </summary>
    public readonly long Slow250, Slow1000;
    public readonly double QueueWaitMsMax;
    public readonly long Enqueued, Coalesced, Overflowed;
    /// <summary>
    /// PeakItems and PeakBytes are queue high-water marks, not totals.
    /// </summary>
    public readonly int PeakItems;
    public readonly long PeakBytes;

    public ProxyWindow(long udpRxDatagrams, long udpRxBytes,
        long wsTxMessages, long wsTxBytes, long wsRxMessages, long wsRxBytes,
        long sends, double sendMsSum, double sendMsMax, long slow250, long slow1000,
        double queueWaitMsMax,
        long enqueued, long coalesced, long overflowed, int peakItems, long peakBytes)
    {
        UdpRxDatagrams = udpRxDatagrams;
        UdpRxBytes = udpRxBytes;
        WsTxMessages = wsTxMessages;
        WsTxBytes = wsTxBytes;
        WsRxMessages = wsRxMessages;
        WsRxBytes = wsRxBytes;
        Sends = sends;
        SendMsSum = sendMsSum;
        SendMsMax = sendMsMax;
        Slow250 = slow250;
        Slow1000 = slow1000;
        QueueWaitMsMax = queueWaitMsMax;
        Enqueued = enqueued;
        Coalesced = coalesced;
        Overflowed = overflowed;
        PeakItems = peakItems;
        PeakBytes = peakBytes;
    }

    /// <summary>
    /// Counts and sums add, while the max and peak fields keep the larger value. For example,
    /// SendMsMax values of 40 and 90 give 90, while Sends values of 10 and 5 give 15.
    /// </summary>
    public ProxyWindow Add(in ProxyWindow o) => new ProxyWindow(
        UdpRxDatagrams + o.UdpRxDatagrams, UdpRxBytes + o.UdpRxBytes,
        WsTxMessages + o.WsTxMessages, WsTxBytes + o.WsTxBytes,
        WsRxMessages + o.WsRxMessages, WsRxBytes + o.WsRxBytes,
        Sends + o.Sends, SendMsSum + o.SendMsSum, Math.Max(SendMsMax, o.SendMsMax),
        Slow250 + o.Slow250, Slow1000 + o.Slow1000, Math.Max(QueueWaitMsMax, o.QueueWaitMsMax),
        Enqueued + o.Enqueued, Coalesced + o.Coalesced, Overflowed + o.Overflowed,
        Math.Max(PeakItems, o.PeakItems), Math.Max(PeakBytes, o.PeakBytes));
}

public sealed class ProxyCounters
{
    /// <summary>
    /// Guards every counter below and _lifetime. The counters cover only the window since the last
    /// TakeWindow.
    /// </summary>
    private readonly object _gate = new();
    private long _udpRxDatagrams, _udpRxBytes;
    private long _wsTxMessages, _wsTxBytes, _wsRxMessages, _wsRxBytes;
    private long _sends, _slow250, _slow1000;
    private double _sendMsSum, _sendMsMax, _queueWaitMsMax;

    /// <summary>
    /// Starts at default(ProxyWindow), which is all zeros, and changes only in TakeWindow.
    /// </summary>
    private ProxyWindow _lifetime;

    // One datagram received.
    public void OnUdpRx(int bytes)
    {
        lock (_gate)
        {
            _udpRxDatagrams++;
            _udpRxBytes += bytes;
        }
    }

    // One message received from a client.
    public void OnWsRx(int bytes)
    {
        lock (_gate)
        {
            _wsRxMessages++;
            _wsRxBytes += bytes;
        }
    }

    // Sender loop: one message actually written to a client.
    public void OnSent(int bytes, double queueWaitMs, double sendMs)
    {
        lock (_gate)
        {
            _wsTxMessages++;
            _wsTxBytes += bytes;
            _sends++;
            _sendMsSum += sendMs;
            if (sendMs > _sendMsMax) _sendMsMax = sendMs;
            if (sendMs > 250) _slow250++;
            if (sendMs > 1000) _slow1000++;
            // Queue wait is kept only as a maximum; no sum or count of it exists.
            if (queueWaitMs > _queueWaitMsMax) _queueWaitMsMax = queueWaitMs;
        }
    }

    // Reporter: drain the proxy-side counters. Resets the window; the lifetime
    // total keeps the sum of all windows.
    public ProxyWindow TakeWindow(GatewayOutboundQueue.Window queue)
    {
        lock (_gate)
        {
            // The queue-side fields are copied from the caller's already-taken queue window.
            // Resetting those counters is the queue's own TakeWindow's job, not this one's.
            var window = new ProxyWindow(
                _udpRxDatagrams, _udpRxBytes,
                _wsTxMessages, _wsTxBytes, _wsRxMessages, _wsRxBytes,
                _sends, _sendMsSum, _sendMsMax, _slow250, _slow1000, _queueWaitMsMax,
                queue.Enqueued, queue.Coalesced, queue.Overflowed, queue.PeakItems, queue.PeakBytes);

            _udpRxDatagrams = _udpRxBytes = _wsTxMessages = _wsTxBytes = _wsRxMessages = _wsRxBytes = 0;
            _sends = _slow250 = _slow1000 = 0;
            _sendMsSum = _sendMsMax = _queueWaitMsMax = 0;

            // Because Add keeps maxima, Lifetime reports the worst send and wait ever seen, not
            // summed maxima.
            _lifetime = _lifetime.Add(window);
            return window;
        }
    }

    public ProxyWindow Lifetime
    {
        get { lock (_gate) return _lifetime; }
    }
}

public readonly struct ClientWindow
{
    public readonly Guid Id;
    public readonly string? Ip;
    public readonly ProxyWindow Window;
    public readonly int QueueItemsNow;
    public readonly long QueueBytesNow;
    public readonly double OldestAgeMsNow;

    /// <summary>
    /// Pairs one connection's window with readings of its queue's current item count, byte total
    /// and oldest item age.
    /// </summary>
    public ClientWindow(Guid id, string? ip, ProxyWindow window,
        int queueItemsNow, long queueBytesNow, double oldestAgeMsNow)
    {
        Id = id;
        Ip = ip;
        Window = window;
        QueueItemsNow = queueItemsNow;
        QueueBytesNow = queueBytesNow;
        OldestAgeMsNow = oldestAgeMsNow;
    }
}

public static class GatewayStatsFormatter
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Worker slots shared by the website, /api and every long-lived status
    // WebSocket client; each connected client pins one of them.
    public const int ApacheWorkerBudget = 30;

    /// <summary>
    /// Takes the first 8 hex characters of the hyphen-free "N" form of the Guid.
    /// </summary>
    public static string ShortId(Guid id) => id.ToString("N")[..8];

    public static string Build(double seconds, int clients, int peakClients,
        int opened, int closed, IReadOnlyDictionary<string, int> closedByReason,
        IReadOnlyList<ClientWindow> perClient)
    {
        // Guards the per-second divisions below, so a zero or negative interval is treated as one
        // second.
        if (seconds <= 0) seconds = 1;

        var totals = default(ProxyWindow);
        int queueItemsNow = 0;
        long queueBytesNow = 0;
        double oldestMs = 0;
        ClientWindow? worst = null;
        double worstScore = 0;
        foreach (var c in perClient)
        {
            totals = totals.Add(c.Window);
            queueItemsNow += c.QueueItemsNow;
            queueBytesNow += c.QueueBytesNow;
            if (c.OldestAgeMsNow > oldestMs) oldestMs = c.OldestAgeMsNow;
            // The score is the larger of the window's worst queue wait and the current oldest age,
            // plus 0.001 per coalesced snapshot as a tie-breaker. For example, a 150 ms wait, a
            // 300 ms oldest age and 50 coalesced give 300.05. Because the comparison is strict,
            // the first client wins ties and a client scoring 0 is never chosen.
            var score = Math.Max(c.Window.QueueWaitMsMax, c.OldestAgeMsNow) + c.Window.Coalesced * 0.001;
            if (score > worstScore) { worstScore = score; worst = c; }
        }

        // One line, fixed order: a starved client shows as
        // "stale snapshots dropped", a sick sender as "send avg ... max".
        var sb = new StringBuilder(420);
        sb.Append("[GatewayStats] ").Append(seconds.ToString("F0", Inv))
          .Append("s | ws clients ").Append(clients).Append(" (peak ").Append(peakClients)
          .Append(", opened ").Append(opened).Append(", closed ").Append(closed).Append(')');
        // The warning starts at 20 clients, below the 30-slot ApacheWorkerBudget.
        if (clients >= 20) sb.Append(" NEAR THE APACHE WORKER LIMIT (").Append(ApacheWorkerBudget)
            .Append(", shared with the website and /api)");

        sb.Append(" | to client ").Append(Rate(totals.WsTxMessages, seconds)).Append(" msg/s ")
          .Append(KBps(totals.WsTxBytes, seconds)).Append(" KB/s (from server ")
          .Append(Rate(totals.UdpRxDatagrams, seconds)).Append(" dg/s ")
          .Append(KBps(totals.UdpRxBytes, seconds)).Append(" KB/s)");

        sb.Append(" | queue wait max ").Append(totals.QueueWaitMsMax.ToString("F0", Inv))
          .Append(" ms, now oldest ").Append(oldestMs.ToString("F0", Inv))
          .Append(" ms (").Append(queueItemsNow).Append(" msgs, ")
          .Append((queueBytesNow / 1024.0).ToString("F1", Inv)).Append(" KB)");

        // Avoids dividing by zero when nothing was sent in the window.
        var sendAvg = totals.Sends > 0 ? totals.SendMsSum / totals.Sends : 0.0;
        sb.Append(" | ws send avg ").Append(sendAvg.ToString("F1", Inv))
          .Append(" max ").Append(totals.SendMsMax.ToString("F0", Inv))
          .Append(" ms, over 250 ms ").Append(totals.Slow250)
          .Append(", over 1000 ms ").Append(totals.Slow1000);

        sb.Append(" | stale snapshots dropped ").Append(totals.Coalesced);
        if (totals.Overflowed > 0) sb.Append(" | QUEUE OVERFLOW x").Append(totals.Overflowed);

        sb.Append(" | from client ").Append(Rate(totals.WsRxMessages, seconds)).Append(" msg/s ")
          .Append(KBps(totals.WsRxBytes, seconds)).Append(" KB/s");

        // Pairs print as "reason count" in the dictionary's enumeration order.
        if (closedByReason.Count > 0)
        {
            sb.Append(" | closes: ");
            bool first = true;
            foreach (var kv in closedByReason)
            {
                if (!first) sb.Append(", ");
                first = false;
                sb.Append(kv.Key).Append(' ').Append(kv.Value);
            }
        }

        // Only reported when a client was genuinely behind.
        if (worst != null && worstScore >= 200)
        {
            // The coalesced term can tip a client over the 200 threshold: 199.9 ms plus 100
            // coalesced gives a score of 200.0.
            var w = worst.Value;
            sb.Append(" | WORST ").Append(ShortId(w.Id)).Append(" ip=").Append(w.Ip ?? "?")
              .Append(" waited up to ").Append(Math.Max(w.Window.QueueWaitMsMax, w.OldestAgeMsNow).ToString("F0", Inv))
              .Append(" ms, sends over 250 ms ").Append(w.Window.Slow250)
              .Append(", snapshots dropped ").Append(w.Window.Coalesced);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Whole messages or datagrams per second. For example, 25 over 10 s prints as "3", because
    /// "F0" rounds 2.5 away from zero.
    /// </summary>
    private static string Rate(long count, double seconds) => (count / seconds).ToString("F0", Inv);
    /// <summary>
    /// Uses 1024 bytes per KB with one decimal, so 51200 bytes over 10 s gives "5.0".
    /// </summary>
    private static string KBps(long bytes, double seconds) => (bytes / 1024.0 / seconds).ToString("F1", Inv);
}

// Per-connection outbound queue.
//
// 1) Event frames are never discarded; they keep their FIFO order.
//
// 2) Snapshot frames coalesce. Only the newest is worth a client's time, so a
//    snapshot arriving while another snapshot is still queued replaces that
//    queued one. That bounds the backlog regardless of how long the sender
//    stays in a pending send.
//
// If event frames alone would exceed the item or byte limit, Enqueue reports
// an overflow instead of growing the queue.
public sealed class GatewayOutboundQueue
{
    /// <summary>
    /// Closed means Complete was called. Overflow means an event frame was refused without being
    /// queued.
    /// </summary>
    public enum EnqueueResult { Queued, CoalescedSnapshot, Overflow, Closed }

    public sealed class Item
    {
        public byte[] Data = Array.Empty<byte>();
        public bool IsSnapshot;
        /// <summary>
        /// Raw clock ticks from _clock, converted to milliseconds with _ticksToMs.
        /// </summary>
        public long EnqueuedAt;
    }

    public readonly struct Window
    {
        public readonly long Enqueued;
        public readonly long Coalesced;
        public readonly long Overflowed;
        public readonly int PeakItems;
        public readonly long PeakBytes;

        public Window(long enqueued, long coalesced, long overflowed, int peakItems, long peakBytes)
        {
            Enqueued = enqueued;
            Coalesced = coalesced;
            Overflowed = overflowed;
            PeakItems = peakItems;
            PeakBytes = peakBytes;
        }
    }

    private readonly object _gate = new();
    private readonly LinkedList<Item> _items = new();
    private readonly Func<long> _clock;
    private readonly double _ticksToMs;
    /// <summary>
    /// Holds the one snapshot node still queued, if any. Each new snapshot removes it, so the list
    /// holds at most one snapshot at a time.
    /// </summary>
    private LinkedListNode<Item>? _pendingSnapshot;
    /// <summary>
    /// A single TaskCompletionSource shared by all current waiters. Enqueue and Complete detach it
    /// under the lock and complete it after leaving the lock.
    /// </summary>
    private TaskCompletionSource<bool>? _waiter;
    private long _queuedBytes;
    private bool _completed;

    private long _enqueued, _coalesced, _overflowed;
    private int _peakItems;
    private long _peakBytes;

    public int MaxItems { get; }
    public long MaxBytes { get; }

    /// <summary>
    /// Defaults to 4096 items and 4 MiB, timed with Stopwatch ticks.
    /// </summary>
    public GatewayOutboundQueue(int maxItems = 4096, long maxBytes = 4L * 1024 * 1024)
        : this(Stopwatch.GetTimestamp, Stopwatch.Frequency, maxItems, maxBytes) { }

    public GatewayOutboundQueue(Func<long> clock, long ticksPerSecond, int maxItems = 4096, long maxBytes = 4L * 1024 * 1024)
    {
        _clock = clock;
        // For example, 1000 ticks per second gives 1 ms per tick.
        _ticksToMs = 1000.0 / ticksPerSecond;
        MaxItems = maxItems;
        MaxBytes = maxBytes;
    }

    public int Count { get { lock (_gate) return _items.Count; } }
    public long QueuedBytes { get { lock (_gate) return _queuedBytes; } }
    public bool IsCompleted { get { lock (_gate) return _completed; } }

    public double OldestAgeMs()
    {
        lock (_gate)
        {
            var first = _items.First;
            // Returns 0 for an empty queue. Otherwise it is the age of the head item, which is the
            // oldest because items are only appended.
            return first == null ? 0 : (_clock() - first.Value.EnqueuedAt) * _ticksToMs;
        }
    }

    public EnqueueResult Enqueue(byte[] data, bool isSnapshot)
    {
        TaskCompletionSource<bool>? wake = null;
        var result = EnqueueResult.Queued;

        lock (_gate)
        {
            if (_completed) return EnqueueResult.Closed;

            // Snapshots skip the limit check and never overflow, so a snapshot can push the queue
            // past MaxItems or MaxBytes by its own size.
            if (isSnapshot)
            {
                if (_pendingSnapshot != null)
                {
                    // A snapshot that has not been written is superseded by this
                    // one. O(1): the pending one is remembered, never searched
                    // for, and the queue keeps its FIFO order.
                    _queuedBytes -= _pendingSnapshot.Value.Data.Length;
                    _items.Remove(_pendingSnapshot);
                    _pendingSnapshot = null;
                    _coalesced++;
                    result = EnqueueResult.CoalescedSnapshot;
                }
            }
            else if (_items.Count >= MaxItems || _queuedBytes + data.Length > MaxBytes)
            {
                _overflowed++;
                return EnqueueResult.Overflow;
            }

            // A replacing snapshot is appended at the tail, so it lands behind any events queued
            // after the snapshot it replaced.
            var node = _items.AddLast(new Item { Data = data, IsSnapshot = isSnapshot, EnqueuedAt = _clock() });
            if (isSnapshot) _pendingSnapshot = node;
            _queuedBytes += data.Length;
            _enqueued++;
            if (_items.Count > _peakItems) _peakItems = _items.Count;
            if (_queuedBytes > _peakBytes) _peakBytes = _queuedBytes;

            // Every waiter is woken on each successful enqueue, including a coalesced one.
            wake = _waiter;
            _waiter = null;
        }

        wake?.TrySetResult(true);
        return result;
    }

    public bool TryDequeue(out Item? item, out double waitedMs)
    {
        lock (_gate)
        {
            var first = _items.First;
            if (first == null) { item = null; waitedMs = 0; return false; }

            item = first.Value;
            // Measured at dequeue time, so the wait covers only the time spent queued, not the
            // later send.
            waitedMs = (_clock() - item.EnqueuedAt) * _ticksToMs;
            _items.RemoveFirst();
            _queuedBytes -= item.Data.Length;
            // Clears the reference so a later snapshot does not try to remove a node that is no
            // longer in the list.
            if (ReferenceEquals(_pendingSnapshot, first)) _pendingSnapshot = null;
            return true;
        }
    }

    public Task WaitAsync(CancellationToken cancellationToken)
    {
        TaskCompletionSource<bool>? tcs;
        lock (_gate)
        {
            // Already having items, or being completed, returns at once, so callers must loop back
            // to TryDequeue and check IsCompleted.
            if (_items.Count > 0 || _completed) return Task.CompletedTask;
            // An uncompleted waiter is reused so concurrent callers share one task. A new one is
            // made after the previous one has fired or been cancelled.
            if (_waiter == null || _waiter.Task.IsCompleted)
                _waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            tcs = _waiter;
        }

        if (!cancellationToken.CanBeCanceled) return tcs.Task;
        return WaitWithCancellation(tcs, cancellationToken);
    }

    private static async Task WaitWithCancellation(TaskCompletionSource<bool> tcs, CancellationToken cancellationToken)
    {
        // Cancelling sets the shared TaskCompletionSource itself to canceled, so every waiter
        // holding that task observes it. The next WaitAsync then creates a fresh one.
        using (cancellationToken.Register(static state => ((TaskCompletionSource<bool>)state!).TrySetCanceled(), tcs))
        {
            await tcs.Task.ConfigureAwait(false);
        }
    }

    public void Complete()
    {
        TaskCompletionSource<bool>? wake;
        lock (_gate)
        {
            // Afterwards Enqueue returns Closed and WaitAsync returns at once. Items already
            // queued can still be dequeued.
            _completed = true;
            wake = _waiter;
            _waiter = null;
        }
        wake?.TrySetResult(true);
    }

    public Window TakeWindow()
    {
        lock (_gate)
        {
            var window = new Window(_enqueued, _coalesced, _overflowed, _peakItems, _peakBytes);
            _enqueued = _coalesced = _overflowed = 0;
            // Peaks restart at the current occupancy, not zero, so the next window's peak is at
            // least what is still queued.
            _peakItems = _items.Count;
            _peakBytes = _queuedBytes;
            return window;
        }
    }
}

// Host and socket view, read on demand from /proc on Linux.
//
// /proc/net/udp's rx_queue is bytes already queued for the process, so a
// nonzero queue in our own socket row shows datagrams waiting to be read.
public static class HostNetSampler
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Every reader below returns null on other platforms.
    /// </summary>
    public static bool IsSupported => OperatingSystem.IsLinux();

    // Keys are "Section.Name" pairs from /proc/net/snmp and /proc/net/netstat;
    // null when nothing could be read.
    public static Dictionary<string, long>? ReadCounters()
    {
        if (!IsSupported) return null;
        try
        {
            var counters = new Dictionary<string, long>(StringComparer.Ordinal);
            if (File.Exists("/proc/net/snmp")) ParseHeaderValuePairs(File.ReadAllLines("/proc/net/snmp"), counters);
            if (File.Exists("/proc/net/netstat")) ParseHeaderValuePairs(File.ReadAllLines("/proc/net/netstat"), counters);
            // Yields null when neither file produced a pair, and also when any read or parse
            // throws.
            return counters.Count == 0 ? null : counters;
        }
        catch { return null; }
    }

    public static TcpQueueSummary? SummariseTcp(int localPort)
    {
        if (!IsSupported) return null;
        try
        {
            var acc = new TcpAccumulator();
            foreach (var path in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
                if (File.Exists(path)) AccumulateTcp(File.ReadLines(path), localPort, ref acc);
            // Totals span both the IPv4 and IPv6 tables; a missing file contributes nothing.
            return new TcpQueueSummary(acc.Connections, acc.TxSum, acc.TxMax, acc.RxSum, acc.Retransmitting);
        }
        catch { return null; }
    }

    public static UdpSocketInfo? ReadUdpSocket(int localPort)
    {
        if (!IsSupported) return null;
        try
        {
            var acc = new UdpAccumulator();
            foreach (var path in new[] { "/proc/net/udp", "/proc/net/udp6" })
                if (File.Exists(path)) AccumulateUdp(File.ReadLines(path), localPort, ref acc);
            return new UdpSocketInfo(acc.Found, acc.RxQueue, acc.TxQueue, acc.Drops);
        }
        catch { return null; }
    }

    // Difference of a counter between two snapshots; 0 when either is missing.
    public static long Delta(Dictionary<string, long>? previous, Dictionary<string, long>? current, string key)
    {
        if (previous == null || current == null) return 0;
        if (!previous.TryGetValue(key, out var before) || !current.TryGetValue(key, out var after)) return 0;
        // A counter that went down yields 0 instead of a negative difference.
        return after >= before ? after - before : 0; // never report a reset as a negative surge
    }

    /// <summary>
    /// A missing dictionary or key reads as 0.
    /// </summary>
    public static long Value(Dictionary<string, long>? counters, string key)
        => counters != null && counters.TryGetValue(key, out var v) ? v : 0;

    // Header line followed by a values line, repeated. Wrong-section pairs
    // (token count differs) are skipped rather than guessed at.
    public static void ParseHeaderValuePairs(string[] lines, Dictionary<string, long> into)
    {
        // Lines are consumed two at a time, and an odd trailing line is ignored. For example,
        // "Udp: InDatagrams NoPorts" followed by "Udp: 120 3" stores Udp.InDatagrams=120 and
        // Udp.NoPorts=3. Later duplicates overwrite earlier ones, and a value that fails to parse
        // is skipped on its own.
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            var header = lines[i].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var values = lines[i + 1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (header.Length < 2 || values.Length != header.Length) continue;

            var section = header[0].TrimEnd(':');
            for (int k = 1; k < header.Length; k++)
            {
                if (long.TryParse(values[k], NumberStyles.Integer, Inv, out var v))
                    into[section + "." + header[k]] = v;
            }
        }
    }

    public struct TcpAccumulator
    {
        public int Connections, Retransmitting;
        public long TxSum, TxMax, RxSum;
    }

    public static void AccumulateTcp(IEnumerable<string> tableLines, int localPort, ref TcpAccumulator acc)
    {
        bool first = true;
        foreach (var raw in tableLines)
        {
            // Skips the table's column-title line.
            if (first) { first = false; continue; }
            var f = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only ESTABLISHED sockets on our port; the queue column is
            // tx_queue:rx_queue in hex.
            if (f.Length < 7 || f[3] != "01" || PortOf(f[1]) != localPort) continue;

            // A queue field whose colon is missing or first is skipped without counting the
            // connection.
            int colon = f[4].IndexOf(':');
            if (colon <= 0) continue;
            long tx = ParseHex(f[4].AsSpan(0, colon));
            long rx = ParseHex(f[4].AsSpan(colon + 1));
            acc.Connections++;
            acc.TxSum += tx;
            acc.RxSum += rx;
            if (tx > acc.TxMax) acc.TxMax = tx;
            // The retransmit count is hex too.
            if (ParseHex(f[6]) > 0) acc.Retransmitting++;
        }
    }

    public struct UdpAccumulator
    {
        public bool Found;
        public long RxQueue, TxQueue, Drops;
    }

    public static void AccumulateUdp(IEnumerable<string> tableLines, int localPort, ref UdpAccumulator acc)
    {
        bool first = true;
        foreach (var raw in tableLines)
        {
            if (first) { first = false; continue; }
            var f = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Rows need at least 13 fields. No state filter applies, so every row on the port adds
            // to the totals.
            if (f.Length < 13 || PortOf(f[1]) != localPort) continue;

            int colon = f[4].IndexOf(':');
            if (colon <= 0) continue;
            // Found becomes true only once a matching row's queue field has a valid colon.
            acc.Found = true;
            acc.TxQueue += ParseHex(f[4].AsSpan(0, colon));
            acc.RxQueue += ParseHex(f[4].AsSpan(colon + 1));
            // Last column is read as the drop counter.
            if (long.TryParse(f[^1], NumberStyles.Integer, Inv, out var drops)) acc.Drops += drops;
        }
    }

    public static int PortOf(string address)
    {
        int colon = address.LastIndexOf(':');
        // The port is the hex text after the last colon, so "0100007F:1F90" gives 8080. No colon
        // gives -1, and unparseable hex gives 0.
        return colon < 0 ? -1 : (int)ParseHex(address.AsSpan(colon + 1));
    }

    /// <summary>
    /// Unparseable text yields 0 instead of throwing.
    /// </summary>
    private static long ParseHex(ReadOnlySpan<char> text)
        => long.TryParse(text, NumberStyles.HexNumber, Inv, out var v) ? v : 0;

    public readonly struct TcpQueueSummary
    {
        public readonly int Connections;
        public readonly long TxQueueSum;
        public readonly long TxQueueMax;
        public readonly long RxQueueSum;
        /// <summary>
        /// Counts ESTABLISHED connections whose retransmit field was nonzero, not individual
        /// retransmissions.
        /// </summary>
        public readonly int ConnectionsRetransmitting;

        public TcpQueueSummary(int connections, long txSum, long txMax, long rxSum, int retransmitting)
        {
            Connections = connections;
            TxQueueSum = txSum;
            TxQueueMax = txMax;
            RxQueueSum = rxSum;
            ConnectionsRetransmitting = retransmitting;
        }
    }

    public readonly struct UdpSocketInfo
    {
        /// <summary>
        /// True when at least one matching row was found in either table.
        /// </summary>
        public readonly bool Found;
        public readonly long RxQueue;
        public readonly long TxQueue;
        public readonly long Drops;

        public UdpSocketInfo(bool found, long rxQueue, long txQueue, long drops)
        {
            Found = found;
            RxQueue = rxQueue;
            TxQueue = txQueue;
            Drops = drops;
        }
    }
}
