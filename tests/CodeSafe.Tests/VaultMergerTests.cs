/*
 * Tests VaultMerger.Merge, which combines two vaults into a new one. For each entry id the later
 * Modified wins and the losing password goes into the winner's history. A tombstone removes an
 * item only if it is newer than the item's last edit, and journals are joined by id and sorted by
 * time.
 */
using CodeSafe.Core;
using Xunit;

namespace CodeSafe.Tests;

public class VaultMergerTests
{
    /// <summary>
    /// Being thirty days back keeps every day offset used here in the past and within a year, so
    /// only the deliberately old journal item gets pruned.
    /// </summary>
    private static readonly DateTimeOffset T0 = DateTimeOffset.UtcNow.AddDays(-30);

    /// <summary>
    /// The title equals the password, so a test can find an entry by the text it holds.
    /// </summary>
    private static Entry E(Guid id, string password, int day, Guid? group = null) =>
        new() { Id = id, Title = password, Password = new ProtectedValue(password), Modified = T0.AddDays(day), GroupId = group };

    [Fact]
    public void NewerEntryWinsAndLoserPasswordGoesToHistory()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        // Entry a is newer in theirs (day 2 over day 1) and b is newer in mine (day 4 over day 3),
        // so both directions are covered.
        var mine = new Vault { Entries = [E(a, "a-alt", 1), E(b, "b-neu", 4)] };
        var theirs = new Vault { Entries = [E(a, "a-neu", 2), E(b, "b-alt", 3)] };

        var merged = VaultMerger.Merge(mine, theirs);

        foreach (var (id, now, before) in new[] { (a, "a-neu", "a-alt"), (b, "b-neu", "b-alt") })
        {
            var e = merged.Entries.Single(x => x.Id == id);
            Assert.Equal(now, e.Password.Reveal());
            Assert.Equal(before, Assert.Single(e.PasswordHistory).Password.Reveal());
        }
    }

    [Fact]
    public void DeletionRemovesOnlyWhenNewerThanLastEdit()
    {
        Guid gone = Guid.NewGuid(), kept = Guid.NewGuid();
        var mine = new Vault
        {
            Entries = [E(gone, "gone", 2)],
            Deleted = [new Tombstone { Id = kept, DeletedAt = T0.AddDays(1) }],
        };
        var theirs = new Vault
        {
            Entries = [E(kept, "kept", 2)],
            Deleted = [new Tombstone { Id = gone, DeletedAt = T0.AddDays(3) }],
        };

        var merged = VaultMerger.Merge(mine, theirs);

        // gone was edited on day 2 and deleted on day 3, so it goes; kept's tombstone is from day
        // 1, older than its day-2 edit, so the entry stays.
        Assert.Equal(kept, Assert.Single(merged.Entries).Id);
        // Only the tombstone that won survives in the merged Deleted list.
        Assert.Equal(gone, Assert.Single(merged.Deleted).Id);
    }

    [Fact]
    public void OrphanGoesToRootAndJournalsJoinOnce()
    {
        var deletedGroup = new Group { Modified = T0.AddDays(1) };
        var group = new Group { Modified = T0.AddDays(1) };
        var j1 = new JournalEntry { At = T0.AddDays(1), Action = "1" };
        var j2 = new JournalEntry { At = T0.AddDays(2), Action = "2" };
        var j3 = new JournalEntry { At = T0.AddDays(3), Action = "3" };
        var j2Copy = new JournalEntry { Id = j2.Id, At = j2.At, Action = "2" };
        var mine = new Vault
        {
            Groups = [deletedGroup, group],
            Entries = [E(Guid.NewGuid(), "orphan", 3, deletedGroup.Id), E(Guid.NewGuid(), "grouped", 3, group.Id)],
            Journal = [j2, j1],
        };
        var theirs = new Vault
        {
            Groups = [group],
            Deleted = [new Tombstone { Id = deletedGroup.Id, DeletedAt = T0.AddDays(2) }],
            // An item older than a year is pruned from the merged journal.
            Journal = [j3, j2Copy, new JournalEntry { At = T0.AddYears(-2) }],
        };

        var merged = VaultMerger.Merge(mine, theirs);

        // deletedGroup was modified on day 1 and deleted on day 2, so it is removed, while group,
        // present in both vaults, appears once.
        Assert.Equal(group.Id, Assert.Single(merged.Groups).Id);
        // An entry whose group was removed moves to the root, with GroupId null.
        Assert.Null(merged.Entries.Single(e => e.Title == "orphan").GroupId);
        Assert.Equal(group.Id, merged.Entries.Single(e => e.Title == "grouped").GroupId);
        // j2 and its copy share an Id and count once, the result is sorted by At despite the
        // unordered inputs, and the two-year-old item is gone.
        Assert.Equal([j1.Id, j2.Id, j3.Id], merged.Journal.Select(j => j.Id));
    }
}
