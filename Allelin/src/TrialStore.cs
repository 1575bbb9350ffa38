namespace Allelin;

/// <summary>
/// One place the trial's install date lives, kept in each of several records;
/// the earliest recorded date wins, so deleting one copy doesn't restart the
/// trial.
/// </summary>
internal sealed class TrialStore(params ITrialRecord[] records)
{
    /// <summary>
    /// Holds a start date no record could store. It lasts only for this process.
    /// </summary>
    private DateTimeOffset? _unsaved;

    /// <summary>True when the most recent <see cref="AtLaunch"/> recorded the trial's start.</summary>
    public bool StartedNow { get; private set; }

    /// <summary>
    /// The trial as it stands at this launch, starting it immediately when
    /// no copy has a date and there is no licence.
    /// </summary>
    public TrialStatus AtLaunch(DateTimeOffset now, bool hasLicense)
    {
        // Load also rewrites any copy that disagrees with the earliest date.
        var start = Load();
        if (start is null && !hasLicense)
        {
            StartedNow = true;
            try { start = Start(now); }
            // Nothing could record it: an idle trial is better than a dead launch.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or System.Security.SecurityException
                or System.Security.Cryptography.CryptographicException)
            { _unsaved = now; start = now; }
        }
        // With a licence and no recorded date, the status is NotStarted.
        return TrialClock.Status(start, now);
    }

    /// <summary>
    /// The install date that's recorded, preferring the earliest of the copies
    /// so deleting one doesn't restart the trial; every copy that differs from
    /// it is rewritten with it. A write that still fails is tolerable by design
    /// — part of the restart loophole (§3.6). With no copy at all, a date held
    /// in memory from this run is returned.
    /// </summary>
    public DateTimeOffset? Load()
    {
        var reads = records.Select(r => r.Read()).ToList();
        // Min over an empty sequence of nullables gives null. Dates compare by instant, so offsets
        // don't matter.
        var found = reads.OfType<DateTimeOffset>().Select(d => (DateTimeOffset?)d).Min();
        if (found is { } earliest)
            for (int i = 0; i < records.Length; i++)
                if (reads[i] != earliest)
                    try { records[i].Write(earliest); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException
                        or System.Security.SecurityException
                        or System.Security.Cryptography.CryptographicException)
                    { /* the loophole stays open here */ }
        // The in-memory date is used only when no copy has a date at all.
        return found ?? _unsaved;
    }

    /// <summary>
    /// Record the install date if none exists yet, and return it. Every copy is
    /// written, and a single successful write is enough; only when no copy can
    /// be written does this throw.
    /// </summary>
    public DateTimeOffset Start(DateTimeOffset now)
    {
        // An existing date is returned as it is and never overwritten.
        if (Load() is { } existing) return existing;
        Exception? last = null;
        bool ok = false;
        // Writing continues past failures so every writable copy gets the date.
        foreach (var record in records)
        {
            try { record.Write(now); ok = true; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or System.Security.SecurityException
                or System.Security.Cryptography.CryptographicException)
            { last = e; }
        }
        // With no records at all, nothing is written and the fallback IOException is thrown.
        if (!ok) throw last ?? new IOException("The trial couldn't be recorded.");
        return now;
    }
}
