using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The v2 receive side: one v1 session that connects only after the user's local confirmation,
/// optionally ending by itself after a chosen number of minutes.
/// </summary>
internal sealed class RdWindowsV2Session : IDisposable
{
    private readonly object gate = new object();
    private readonly RdWindowsSession session = new RdWindowsSession();
    private string relay;
    private Task task;
    private Timer timer;
    private DateTime? fullUntil;
    private bool rejected;
    private bool ended;

    internal void Start(string relay)
    {
        RdWindowsSession.RelayAddress(relay, session.SessionId);
        lock (gate) this.relay = relay;
    }

    internal void Allow()
    {
        lock (gate) { if (!ended && task == null) task = session.RunAfterLocalConfirmAsync(relay, null); }
    }

    internal void Reject()
    {
        lock (gate) { if (!ended && task == null) rejected = true; }
        End();
    }

    internal void Full(int minutes)
    {
        if (minutes < 1 || minutes > 60) throw new InvalidOperationException("RD_V2_FULL_DURATION_INVALID");
        Allow();
        lock (gate)
        {
            if (ended) return;
            if (timer != null) timer.Dispose();
            fullUntil = DateTime.UtcNow.AddMinutes(minutes);
            timer = new Timer(delegate { End(); }, null, TimeSpan.FromMinutes(minutes), Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// The session reads ended once End ran, its relay connection ended, or the earlier of the
    /// chosen minutes and the one-hour cap has passed.
    /// </summary>
    internal object Status()
    {
        lock (gate)
        {
            DateTime? expires = session.ExpiresAt;
            if (fullUntil < expires) expires = fullUntil;
            bool over = ended || (task != null && task.IsCompleted) || DateTime.UtcNow >= expires;
            bool active = !over && session.IsConnected;
            string state = rejected ? "rejected" : over ? "ended" : task == null ? "pending" : active ? "active" : "connecting";
            return new { role = "receive", state, deviceId = active ? session.DeviceId : null, pairingCode = active ? session.PairingCode : null, expiresAt = !over && expires.HasValue ? expires.Value.ToString("o", CultureInfo.InvariantCulture) : null };
        }
    }

    internal void End()
    {
        lock (gate) { ended = true; if (timer != null) timer.Dispose(); }
        session.End();
    }

    public void Dispose() { End(); }
}
