/*
 * Tests for what happens to a plan after it is made: PlanExecutor applies the chosen actions, and
 * RunStore keeps the history. UndoService puts a run back, RetentionService empties old quarantine
 * into a recycle bin, and ActivityReport sums a week. Most tests plan a real temporary folder,
 * execute it into a RunStore, then undo, expire or report against that stored run. The two nested
 * classes capture recycled paths and progress reports synchronously, so assertions can see them.
 */
namespace DeskKeeper.Core.Tests;

public class RunTests
{
    /// <summary>
    /// Plans with sorting, duplicate removal and empty-folder removal on, then executes every
    /// planned action. The undo and retention tests then work on the run this saves.
    /// </summary>
    private static (CleanPlan Plan, ExecutionResult Result) CleanAll(TestFolder t, RunStore store)
    {
        var profile = FolderProfile.SortOnly(t.Root);
        profile.RemoveDuplicates = profile.RemoveEmptyFolders = true;
        var plan = new CleanPlanner().CreatePlan(t.Root, profile);
        return (plan, new PlanExecutor(store).Execute(plan, plan.Actions));
    }

    /// <summary>
    /// Random contents make two files duplicates only when they are written from the same array.
    /// </summary>
    private static byte[] Bytes(int length)
    {
        var bytes = new byte[length];
        Random.Shared.NextBytes(bytes);
        return bytes;
    }

    [Fact]
    public void Apply_does_only_what_is_ticked_and_History_lists_it()
    {
        using var t = new TestFolder();
        var copy = Bytes(2048);
        var photo = t.Write("photo.jpg");
        t.Write("song.mp3");
        t.Write("a.zip", copy, ageDays: 3);
        t.Write("a - Copy.zip", copy);
        t.Folder("Empty", ageDays: 10);
        var store = new RunStore();
        var progress = new List<RunProgress>();

        var profile = FolderProfile.SortOnly(t.Root);
        profile.RemoveDuplicates = profile.RemoveEmptyFolders = true;
        var plan = new CleanPlanner().CreatePlan(t.Root, profile);
        // Leaving song.mp3's action out gives four done: photo.jpg and a.zip moved, the copy
        // quarantined at 2048 bytes, and Empty removed. song.mp3 stays where it was.
        var result = new PlanExecutor(store).Execute(plan, plan.Actions.Where(a => !a.SourcePath.EndsWith("song.mp3")).ToList(), new SyncProgress(progress));

        Assert.Equal((2, 1, 2048L, 1, 4), (result.MovedCount, result.QuarantinedCount, result.QuarantinedBytes, result.FoldersRemovedCount, result.DoneCount));
        Assert.True(File.Exists(plan.Actions.Single(a => a.SourcePath == photo).DestinationPath));
        Assert.False(File.Exists(photo));
        Assert.True(File.Exists(t.At("song.mp3")));
        Assert.False(Directory.Exists(t.At("Empty")));
        // A quarantined file keeps its name inside a subfolder named by the run id, under the
        // quarantine folder for the root.
        Assert.True(File.Exists(Path.Combine(Quarantine.FolderFor(t.Root), result.RunId, "a - Copy.zip")));
        // The last report is 4 of 4. SyncProgress records reports on the calling thread, unlike
        // Progress<T>, so none arrive after Execute returns.
        Assert.Equal(new RunProgress(4, 4), progress[^1]);
        var run = store.LoadAll().Single(r => r.Id == result.RunId);
        Assert.Equal((PathUtil.Normalize(t.Root), 4, false), (run.RootFolder, run.DoneCount, run.IsUndone));
        // The run's start time becomes the folder's last-cleaned time.
        Assert.Equal(run.StartedUtc, FolderStats.Measure(t.Root, store.LoadAll()).LastCleanedUtc);
    }

    [Fact]
    public void A_file_or_kept_copy_gone_or_changed_since_the_preview_is_reported_not_done()
    {
        using var t = new TestFolder();
        var (one, two) = (Bytes(2048), Bytes(2048));
        t.Write("gone.jpg");
        var changed = t.Write("changed.jpg", one, ageDays: 3);
        var extra = t.Write("changed (2).jpg", one);
        // The rule moves this keeper before its extra copy is quarantined; that copy still goes.
        t.Write("bill.pdf", two, ageDays: 3);
        t.Write("scan (2).pdf", two);
        var profile = FolderProfile.SortOnly(t.Root);
        profile.RemoveDuplicates = true;
        profile.Rules.Add(new FileRule { NameContains = "bill", Action = RuleAction.MoveTo, MoveTo = "Bills" });
        var plan = new CleanPlanner().CreatePlan(t.Root, profile);
        File.Delete(t.At("gone.jpg"));
        File.AppendAllText(changed, "more");

        // Outcome: bill.pdf is moved and scan (2).pdf quarantined. gone.jpg, changed.jpg and
        // changed (2).jpg land in NotDone, the last because the copy kept in its place has
        // changed.
        var result = new PlanExecutor(new RunStore()).Execute(plan, plan.Actions);

        Assert.Equal((1, 1), (result.MovedCount, result.QuarantinedCount));
        Assert.Equal(["Changed since the preview", "Gone since the preview", "The copy that was to be kept has gone or changed"], result.NotDone.Select(n => n.Reason).Order());
        // Files reported as not done stay exactly where they were.
        Assert.True(File.Exists(changed) && File.Exists(extra));
    }

    [Fact]
    public void Undo_puts_everything_back_numbering_a_taken_name_and_says_when_nothing_is_left()
    {
        using var t = new TestFolder();
        var copy = Bytes(2048);
        t.Write("photo.jpg", "original");
        t.Write("a.zip", copy, ageDays: 3);
        t.Write("Copy of a.zip", copy);
        t.Folder("Empty", ageDays: 10);
        var store = new RunStore();
        var (_, result) = CleanAll(t, store);
        // A new photo.jpg takes the name the undo needs, so the original comes back as photo
        // (2).jpg and RenamedCount is 1.
        File.WriteAllText(t.At("photo.jpg"), "a new file took the name");

        var undo = new UndoService(store).Undo(result.RunId);

        // Four entries are restored: the photo, a.zip, the quarantined copy and the re-created
        // Empty folder.
        Assert.Equal((4, 1, false), (undo.RestoredCount, undo.RenamedCount, undo.NothingToUndo));
        Assert.Empty(undo.Problems);
        Assert.Equal("original", File.ReadAllText(t.At("photo (2).jpg")));
        Assert.True(File.Exists(t.At("Copy of a.zip")) && File.Exists(t.At("a.zip")) && Directory.Exists(t.At("Empty")));
        Assert.True(store.LoadAll().Single(r => r.Id == result.RunId).IsUndone);
        // A second undo of the same run finds every entry already undone and reports
        // NothingToUndo; an unknown id throws instead.
        Assert.True(new UndoService(store).Undo(result.RunId).NothingToUndo);
        Assert.Throws<ArgumentException>(() => new UndoService(store).Undo("no-such-run"));
    }

    [Fact]
    public void An_undo_that_meets_a_problem_can_be_retried()
    {
        using var t = new TestFolder();
        t.Write("photo.jpg");
        t.Write("song.mp3");
        var store = new RunStore();
        var (plan, result) = CleanAll(t, store);
        var moved = plan.Actions.Single(a => a.SourcePath.EndsWith("photo.jpg")).DestinationPath!;
        // Moving the sorted photo aside makes its undo fail with a problem. song.mp3 still comes
        // back, and the run is not marked undone.
        File.Move(moved, moved + ".away");

        var first = new UndoService(store).Undo(result.RunId);

        Assert.Equal(1, first.RestoredCount);
        Assert.Equal(moved, Assert.Single(first.Problems).Destination);
        Assert.False(store.LoadAll().Single(r => r.Id == result.RunId).IsUndone);

        File.Move(moved + ".away", moved);
        // Only entries not yet undone are retried, so the second pass restores the photo alone.
        var second = new UndoService(store).Undo(result.RunId);
        Assert.Equal((1, 0), (second.RestoredCount, second.Problems.Count));
        Assert.True(File.Exists(t.At("photo.jpg")));
    }

    [Fact]
    public void Retention_recycles_quarantine_older_than_30_days_and_the_week_report_counts_it()
    {
        using var t = new TestFolder();
        var copy = Bytes(3000);
        t.Write("a.zip", copy, ageDays: 3);
        t.Write("a (1).zip", copy);
        t.Write("photo.jpg");
        var store = new RunStore();
        var (_, result) = CleanAll(t, store);
        var run = store.Load(result.RunId)!;
        // Saves the run again as started 31 days ago, so its quarantine is past 30 days, while the
        // 29-day run must survive.
        store.Save(new RunSummary { Id = run.Id, RootFolder = run.RootFolder, StartedUtc = DateTime.UtcNow.AddDays(-31), Entries = run.Entries });
        var recent = new RunSummary { Id = Guid.NewGuid().ToString("N"), RootFolder = t.Root, StartedUtc = DateTime.UtcNow.AddDays(-29) };
        store.Save(recent);
        var bin = new ListRecycleBin();
        var log = new ActivityLog(t.At("activity.jsonl"));

        // Only the quarantined a (1).zip is recycled, 3000 bytes, and its run is dropped from the
        // store. The activity log then lets the week report count those bytes.
        var recycled = new RetentionService(store, bin).ProcessExpired(DateTime.UtcNow);
        log.RecordRecycled(recycled, DateTime.UtcNow);

        Assert.Equal((1, 3000L), (recycled.RecycledFiles, recycled.RecycledBytes));
        Assert.EndsWith("a (1).zip", Assert.Single(bin.Paths));
        Assert.Null(store.Load(result.RunId));
        Assert.NotNull(store.Load(recent.Id));
        var week = ActivityReport.Build(store.LoadAll(), log.LoadRecycled(DateTime.UtcNow.AddDays(-7)), DateTime.UtcNow.AddDays(-7), DateTime.UtcNow.AddMinutes(1));
        Assert.Equal(3000, week.RecycledBytes);
    }

    [Fact]
    public void Week_report_sums_runs_in_the_window_less_what_was_undone()
    {
        // Builds runs in memory with the given kinds, sizes and undone flags, without touching the
        // disk.
        RunSummary Run(int daysAgo, params (ActionKind Kind, long Size, bool Undone)[] entries) => new()
        {
            Id = Guid.NewGuid().ToString(), RootFolder = "/f", StartedUtc = DateTime.UtcNow.AddDays(-daysAgo),
            Entries = entries.Select(e => new RunEntry { Kind = e.Kind, Source = "/f/x", SizeBytes = e.Size, Undone = e.Undone }).ToList(),
        };
        var runs = new[]
        {
            Run(1, (ActionKind.Move, 10, false), (ActionKind.Move, 10, true), (ActionKind.Quarantine, 500, false), (ActionKind.RemoveFolder, 0, false)),
            Run(3, (ActionKind.Move, 10, false)),
            Run(9, (ActionKind.Move, 10, false), (ActionKind.Quarantine, 7000, false)),
        };
        var recycled = new[] { new RecycledActivity(DateTime.UtcNow.AddDays(-2), 2, 800), new RecycledActivity(DateTime.UtcNow.AddDays(-8), 1, 99) };

        // From the 1-day and 3-day runs, two moves count and the undone one does not, giving 500
        // quarantined bytes and one folder. The 9-day run and the 8-day recycling fall outside the
        // window, leaving 800 recycled bytes.
        var week = ActivityReport.Build(runs, recycled, DateTime.UtcNow.AddDays(-7), DateTime.UtcNow.AddMinutes(1));

        Assert.Equal((2, 500L, 1, 800L), (week.FilesSorted, week.QuarantinedBytes, week.FoldersRemoved, week.RecycledBytes));
        Assert.Contains("2 files", week.Headline);
    }

    private sealed class ListRecycleBin : IRecycleBin
    {
        public List<string> Paths { get; } = [];
        /// <summary>
        /// Deletes the file instead of recycling it, and keeps the path so the test can see what
        /// retention sent.
        /// </summary>
        public void Recycle(string path) { Paths.Add(path); File.Delete(path); }
    }

    private sealed class SyncProgress(List<RunProgress> seen) : IProgress<RunProgress>
    {
        public void Report(RunProgress value) => seen.Add(value);
    }
}
