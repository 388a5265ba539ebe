/*
 * Two guards for networked traffic. RequestWindow orders and throttles numbered requests, and
 * RevisionGate accepts state only for its current session and in revision order.
 */
using System;
using System.Collections.Generic;

namespace HideName.Networking;

// Require increasing request IDs, apply at most one request per second, and
// remember the 32 most recent decisions so a repeated request gets the same answer.
public sealed class RequestWindow
{
    private readonly Dictionary<int, string> completed = new Dictionary<int, string>();
    private int highest;
    private double next;
    public bool Begin(int id, double now, out string prior)
    {
        // A remembered id gets its stored answer back. An id that passed Begin but was never
        // completed later counts as stale.
        if (completed.TryGetValue(id, out prior)) return false;
        if (id <= highest || id <= 0) { prior = "Stale request rejected."; return false; }
        highest = id;
        // Throttled requests are recorded, so repeating the same id returns this message without
        // moving the timer.
        if (now < next) { prior = "Please wait before submitting another request."; Complete(id, prior); return false; }
        next = now + 1.0;
        return true;
    }
    public void Complete(int id, string message)
    {
        completed[id] = message;
        if (completed.Count <= 32) return;
        var remove = int.MaxValue;
        // Evicts the lowest id, e.g. completing id 33 after ids 1 to 32 removes id 1.
        foreach (var key in completed.Keys) if (key < remove) remove = key;
        completed.Remove(remove);
    }
}

public sealed class RevisionGate
{
    public string Session { get; private set; }
    public long Revision { get; private set; } = -1;
    public void Reset(string session) { Session = session; Revision = -1; }
    public bool AcceptState(string session, long revision, bool full)
    {
        // A full snapshot repeating the current revision of the current session is accepted
        // without change.
        if (full && revision >= 0 && revision == Revision && session == Session && !string.IsNullOrEmpty(Session)) return true;
        // Deltas need a revision already set and must be exactly the next one, e.g. at 4 only 5
        // passes, while a full state may jump ahead.
        if (!full && (Revision < 0 || revision != Revision + 1)) return false;
        return Accept(session, revision);
    }
    public bool Accept(string session, long revision)
    {
        if (session != Session || string.IsNullOrEmpty(Session) || revision < 0 || revision <= Revision) return false;
        Revision = revision;
        return true;
    }
}
