namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// One quantity sample: its timestamps (seconds since 2001-01-01 UTC, as a float), its value,
/// its rank and the zone it was taken in.
/// </summary>
/// <param name="Value">The sample's value, already in the type's canonical unit.</param>
internal readonly record struct HealthInterval(double Start, double End, double Value, int Rank, int Zone);

/// <summary>
/// Per-day totals of health samples, each part of a sample landing on the local day it falls on.
/// </summary>
internal static class HealthDailyTotals
{
    /// <summary>
    /// DayOf floors rather than truncates, so a moment one second before the reference date falls
    /// on day -1, not day 0.
    /// </summary>
    internal const double SecondsPerDay = 86_400d;

    /// <summary>
    /// The local day a moment belongs to. <paramref name="appleSeconds"/> is seconds since
    /// 2001-01-01 UTC (HealthKit's reference date); <paramref name="utcOffsetSeconds"/> is the
    /// zone in force at that moment. The result is an absolute day ordinal counted from the
    /// reference date, so two moments share a day exactly when this is equal.
    /// </summary>
    internal static long DayOf(double appleSeconds, double utcOffsetSeconds) =>
        (long)Math.Floor((appleSeconds + utcOffsetSeconds) / SecondsPerDay);

    /// <summary>
    /// Total of a cumulative type per local day.
    /// <para>
    /// Samples are taken one rank at a time, lowest first. Each sample is clipped to what earlier
    /// ranks have not already covered; samples of the same rank are not clipped against each
    /// other, so their values add up.
    /// </para>
    /// <para>
    /// Each uncovered part of a sample is spread over the local days it reaches, in proportion to
    /// the time it spends on each. Coverage is kept merged and sorted, so the search for what a
    /// sample overlaps is a binary search.
    /// </para>
    /// </summary>
    internal static Dictionary<long, double> SumByDay(
        List<HealthInterval> samples, Func<int, double, double> utcOffsetSeconds)
    {
        ArgumentNullException.ThrowIfNull(samples);
        ArgumentNullException.ThrowIfNull(utcOffsetSeconds);

        var totals = new Dictionary<long, double>();
        // The rank loop below needs equal ranks next to each other. The caller's list is reordered
        // in place.
        samples.Sort((left, right) =>
        {
            int order = left.Rank.CompareTo(right.Rank);
            return order == 0 ? left.Start.CompareTo(right.Start) : order;
        });
        List<(double Start, double End)> covered = [];

        // One rank at a time. Within a rank every sample is measured against the coverage of the
        // earlier ranks only, so overlapping samples of the same rank both count. Only once the
        // whole rank is done is its time merged into the coverage that clips the later ranks.
        int i = 0;
        while (i < samples.Count)
        {
            int rank = samples[i].Rank;
            List<(double Start, double End)> stretches = [];
            for (; i < samples.Count && samples[i].Rank == rank; i++)
            {
                HealthInterval sample = samples[i];
                // NaN or reversed samples are skipped entirely, adding neither value nor coverage.
                if (double.IsNaN(sample.Value) || double.IsNaN(sample.Start) ||
                    double.IsNaN(sample.End) || sample.End < sample.Start)
                {
                    continue;
                }
                AddUncovered(sample, covered, totals, utcOffsetSeconds);
                // Momentary samples are credited but never clip later ranks; Merge would drop them
                // anyway.
                if (sample.End > sample.Start)
                {
                    stretches.Add((sample.Start, sample.End));
                }
            }

            covered = Merge(covered, stretches);
        }
        return totals;
    }

    /// <summary>
    /// Distinct seconds per day covered by a set of possibly overlapping stretches, one credit
    /// per second. The stretches are merged first (empty ones are dropped, touching ones joined),
    /// and each merged stretch's length lands on the day <paramref name="dayOf"/> names for it.
    /// </summary>
    internal static Dictionary<long, double> UnionSecondsByDay(
        List<(double Start, double End)> stretches, Func<double, double, long> dayOf)
    {
        ArgumentNullException.ThrowIfNull(stretches);
        ArgumentNullException.ThrowIfNull(dayOf);

        Dictionary<long, double> totals = [];
        foreach ((double start, double end) in Merge([], stretches))
        {
            // Each merged stretch lands whole on one day, even if it runs past midnight.
            long day = dayOf(start, end);
            totals[day] = totals.GetValueOrDefault(day) + (end - start);
        }
        return totals;
    }

    /// <summary>
    /// Adds a sample's uncovered parts to the per-day totals, spreading each over every day it
    /// reaches. Each part gets the sample's value in proportion to its share of the sample's length.
    /// </summary>
    private static void AddUncovered(
        HealthInterval sample, List<(double Start, double End)> covered,
        Dictionary<long, double> totals, Func<int, double, double> utcOffsetSeconds)
    {
        double length = sample.End - sample.Start;
        // Found before the length check because the momentary case needs it too. An instant at a
        // coverage interval's start or inside it counts as covered, but an instant exactly at its
        // end does not, since that interval is skipped here.
        int firstEndingAfter = FirstEndingAfter(covered, sample.Start);
        if (length <= 0)
        {
            // A momentary sample still credits its whole value, on the day its instant is on.
            if (firstEndingAfter >= covered.Count ||
                covered[firstEndingAfter].Start > sample.Start)
            {
                Add(totals, DayOf(sample.Start, utcOffsetSeconds(sample.Zone, sample.Start)),
                    sample.Value);
            }
            return;
        }

        double uncovered = sample.Start;
        for (int j = firstEndingAfter;
             j < covered.Count && covered[j].Start < sample.End;
             j++)
        {
            // A gap exists only when this interval starts past the point reached so far. The first
            // interval may start before the sample and then credits nothing.
            if (covered[j].Start > uncovered)
            {
                AddAcrossDays(sample, uncovered, covered[j].Start, length, totals,
                    utcOffsetSeconds);
            }
            uncovered = Math.Max(uncovered, covered[j].End);
        }
        if (uncovered < sample.End)
        {
            AddAcrossDays(sample, uncovered, sample.End, length, totals, utcOffsetSeconds);
        }
    }

    /// <summary>
    /// Spreads a part of a sample over the local days it reaches, giving each its share by how
    /// much of the sample falls there.
    /// </summary>
    private static void AddAcrossDays(
        HealthInterval sample, double from, double to, double length,
        Dictionary<long, double> totals, Func<int, double, double> utcOffsetSeconds)
    {
        for (double instant = from; instant < to;)
        {
            double offset = utcOffsetSeconds(sample.Zone, instant);
            long day = DayOf(instant, offset);
            // End of the day as this zone names it; if that does not lie ahead, the rest of the
            // part goes to this day.
            double dayEnd = ((day + 1) * SecondsPerDay) - offset;
            // Each pass moves forward: either the day end lies ahead, or the piece runs to the end
            // of the part. The offset is read again at each piece's start, so after midnight the
            // next day is named by the zone in force then.
            double pieceEnd = dayEnd > instant ? Math.Min(to, dayEnd) : to;
            // Shares are taken of the whole sample's length, not of this part, so clipped time is
            // simply lost. For example, a sample from 0 to 3600 with value 60 whose first half is
            // covered credits only 30.
            Add(totals, day, sample.Value * (pieceEnd - instant) / length);
            instant = pieceEnd;
        }
    }

    private static void Add(Dictionary<long, double> totals, long day, double value) =>
        totals[day] = totals.GetValueOrDefault(day) + value;

    /// <summary>
    /// Index of the first coverage interval that ends after <paramref name="moment"/>: the first
    /// one that could still overlap a stretch starting there. <paramref name="covered"/> is
    /// sorted and merged, so its ends are sorted too.
    /// </summary>
    private static int FirstEndingAfter(
        List<(double Start, double End)> covered, double moment)
    {
        int low = 0;
        int high = covered.Count;
        while (low < high)
        {
            // An unsigned shift keeps the midpoint from going negative on overflow.
            int middle = (low + high) >>> 1;
            if (covered[middle].End > moment)
            {
                high = middle;
            }
            else
            {
                low = middle + 1;
            }
        }
        return low;
    }

    /// <summary>
    /// The union of two sets of intervals as a fresh, sorted and merged list (a stretch meeting
    /// another is one stretch); when <paramref name="added"/> is empty, <paramref name="covered"/>
    /// itself is returned.
    /// </summary>
    private static List<(double Start, double End)> Merge(
        List<(double Start, double End)> covered, List<(double Start, double End)> added)
    {
        if (added.Count == 0)
        {
            return covered;
        }
        List<(double Start, double End)> all = [.. covered, .. added];
        all.Sort((left, right) => left.Start.CompareTo(right.Start));
        List<(double Start, double End)> merged = new(all.Count);
        foreach ((double start, double end) in all)
        {
            // An empty stretch covers nothing, but its start may fall inside another and would
            // then open a zero-length interval there. It must not, so it is dropped outright.
            if (end <= start)
            {
                continue;
            }
            // Sorting by start means any overlap is always with the last merged interval.
            if (merged.Count > 0 && start <= merged[^1].End)
            {
                // Meeting (start == End) or overlapping.
                if (end > merged[^1].End)
                {
                    merged[^1] = (merged[^1].Start, end);
                }
            }
            else
            {
                merged.Add((start, end));
            }
        }
        return merged;
    }
}
