/*
 * Merges two copies of the same vault into a new Vault. Deletion notes from both sides are
 * combined first, keeping the newest date per ID, and drive MergeById for groups and entries,
 * where the later Modified wins per ID. Afterwards orphaned entries move to the root, the journal
 * is joined and pruned, and notes for surviving objects are dropped.
 */
namespace CodeSafe.Core;

/// <summary>
/// Führt zwei Stände desselben Tresors zusammen.
/// </summary>
public static class VaultMerger
{
    /// <summary>Beide Stände werden gemischt; je Objekt gewinnt der zuletzt geänderte Stand.</summary>
    public static Vault Merge(Vault mine, Vault theirs)
    {
        // Löschnotizen werden zusammengeführt, je ID zählt das neuere Datum.
        var deleted = mine.Deleted.Concat(theirs.Deleted)
            .GroupBy(t => t.Id)
            .Select(g => g.OrderByDescending(t => t.DeletedAt).First())
            .ToList();
        // Lookup from each deleted ID to its latest deletion time, which is what IsDeleted checks.
        var winner = new Dictionary<Guid, DateTimeOffset>();
        foreach (var t in deleted) winner[t.Id] = t.DeletedAt;

        var merged = new Vault
        {
            ModelVersion = Math.Max(mine.ModelVersion, theirs.ModelVersion),
            Name = mine.Modified >= theirs.Modified ? mine.Name : theirs.Name,
            Created = mine.Created <= theirs.Created ? mine.Created : theirs.Created,
            Modified = mine.Modified >= theirs.Modified ? mine.Modified : theirs.Modified,
            Deleted = deleted,
        };
        // Groups need no combining, so the newer group is taken as it is.
        merged.Groups = MergeById(mine.Groups, theirs.Groups, g => g.Id, g => g.Modified, winner, (a, _) => a);
        merged.Entries = MergeById(mine.Entries, theirs.Entries, e => e.Id, e => e.Modified, winner, KeepLoserPassword);

        // Einträge, deren Gruppe nicht mehr existiert, kommen in die Wurzel.
        var groupIds = merged.Groups.Select(g => g.Id).ToHashSet();
        // Clearing GroupId puts the entry in the root.
        foreach (var e in merged.Entries.Where(e => e.GroupId is { } gid && !groupIds.Contains(gid))) e.GroupId = null;

        // On duplicate journal IDs, the copy from mine wins because it comes first in the
        // concatenation.
        merged.Journal = mine.Journal.Concat(theirs.Journal).GroupBy(j => j.Id).Select(g => g.First()).OrderBy(j => j.At).ToList();
        merged.PruneJournal(DateTimeOffset.UtcNow);

        // Löschnotizen zu lebenden Objekten dürfen nicht mitmachen (Wiederherstellung zählt mehr als der ältere Tod).
        var alive = merged.Entries.Select(e => e.Id).Concat(groupIds).ToHashSet();
        // This removes items from the same list that was passed in as Deleted.
        merged.Deleted.RemoveAll(t => alive.Contains(t.Id));
        return merged;
    }

    private static List<T> MergeById<T>(
        IEnumerable<T> mine, IEnumerable<T> theirs,
        Func<T, Guid> id, Func<T, DateTimeOffset> modified,
        Dictionary<Guid, DateTimeOffset> deletedAt,
        Func<T, T, T> combine)
    {
        var result = new List<T>();
        // If theirs holds an ID twice, only its first item counts.
        var theirsById = theirs.GroupBy(id).ToDictionary(g => g.Key, g => g.First());
        var seen = new HashSet<Guid>();

        foreach (var item in mine)
        {
            var itemId = id(item);
            if (!seen.Add(itemId)) continue; // ID doppelt in einer Datei
            var winner = item;
            if (theirsById.TryGetValue(itemId, out var other))
                winner = modified(other) > modified(item) ? combine(other, item) : combine(item, other);
            // A deletion at 10:00 removes a winner changed at 10:00, but not one changed at 10:01.
            if (!IsDeleted(itemId, modified(winner), deletedAt)) result.Add(winner);
        }
        foreach (var (itemId, item) in theirsById)
        {
            // Adds the items that exist only in theirs.
            if (!seen.Contains(itemId) && !IsDeleted(itemId, modified(item), deletedAt)) result.Add(item);
        }
        return result;
    }

    private static bool IsDeleted(Guid id, DateTimeOffset modified, Dictionary<Guid, DateTimeOffset> deletedAt) =>
        deletedAt.TryGetValue(id, out var d) && d >= modified;

    /// <summary>Das Passwort des unterlegenen Stands landet im Passwortverlauf des Gewinners (höchstens zehn Einträge).</summary>
    private static Entry KeepLoserPassword(Entry winner, Entry loser)
    {
        if (!loser.Password.IsEmpty && !loser.Password.Equals(winner.Password)
            && !winner.PasswordHistory.Any(h => h.Password.Equals(loser.Password)))
        {
            // The password is dated with the loser's Modified, then sorted newest first and cut to
            // ten.
            winner.PasswordHistory.Insert(0, new HistoryItem { Password = loser.Password, ChangedAt = loser.Modified });
            winner.PasswordHistory = winner.PasswordHistory.OrderByDescending(h => h.ChangedAt).Take(10).ToList();
        }
        return winner;
    }
}
