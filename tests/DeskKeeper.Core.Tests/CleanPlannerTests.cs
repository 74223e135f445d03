/*
 * Tests for CleanPlanner, FileRule, SafetyGuard and Format. Each test builds a throwaway folder
 * with TestFolder and writes files with chosen contents and ages. It then asserts on the resulting
 * plan's Actions and Skipped lists. Profiles start from FolderProfile.SortOnly and switch on
 * further options per test, so each test shows which option produces which action. None of these
 * tests executes a plan; they only inspect what would be done.
 */
using System.IO.Compression;

namespace DeskKeeper.Core.Tests;

public class CleanPlannerTests
{
    /// <summary>
    /// Turns on every tidying option over the sort-only base, so one plan exercises sorting,
    /// grouping documents by kind, duplicates, old installers and empty folders together.
    /// </summary>
    private static FolderProfile Everything(string root)
    {
        var profile = FolderProfile.SortOnly(root);
        profile.GroupDocumentsByKind = profile.RemoveDuplicates = profile.RemoveOldInstallers = profile.RemoveEmptyFolders = true;
        return profile;
    }

    /// <summary>
    /// Builds the month folder name the planner is expected to use, from the file's local
    /// last-write time in invariant yyyy-MM form, so the assertions hold whatever the test date or
    /// the machine's culture.
    /// </summary>
    private static string Month(string path) => File.GetLastWriteTime(path).ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public void Preview_sorts_files_follows_rules_quarantines_and_explains_what_it_leaves()
    {
        using var t = new TestFolder();
        var photo = t.Write("photo.jpg");
        t.Write("report-draft.txt");
        t.Write("keep-this.txt");
        t.Write("junk.log");
        // Identical random bytes make movie.mp4 and the older Archive copy duplicates. The older
        // copy in the subfolder is kept, so only movie.mp4 is quarantined and movie-original never
        // appears in Actions.
        var copy = new byte[4096];
        Random.Shared.NextBytes(copy);
        t.Write("movie.mp4", copy);
        t.Write("Archive/movie-original.mp4", copy, ageDays: 100);
        t.Write("setup.exe", new byte[2048], ageDays: 60);
        // A .crdownload partial download and a file aged zero days both end up in Skipped, along
        // with keep-this.txt, rather than in Actions.
        t.Write("big.iso.crdownload");
        t.Write("fresh.pdf", ageDays: 0);
        var invoice = t.Write("march-bill.txt", TestFolder.Invoice);
        // The docx is a zip holding word/document.xml with the invoice text split into paragraphs,
        // so invoice detection is checked on Word content as well as on plain text.
        using (var zip = ZipFile.Open(t.At("april-bill.docx"), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            writer.Write($"<w:document><w:body><w:p>{TestFolder.Invoice.Replace("\n", "</w:p><w:p>")}</w:p></w:body></w:document>");
        // The time is set after the zip is closed, so the write doesn't overwrite it. A zero-day
        // file like fresh.pdf is skipped, while this one must be planned.
        File.SetLastWriteTimeUtc(t.At("april-bill.docx"), DateTime.UtcNow.AddDays(-1));
        // An empty folder 20 days old is planned for removal because RemoveEmptyFolders is on.
        t.Folder("OldStuff", ageDays: 20);

        var profile = Everything(t.Root);
        // Three rules: move into a folder relative to the root, leave alone, and quarantine. Each
        // one decides its file instead of the type sort, so report-draft.txt goes to Drafts rather
        // than a documents folder.
        profile.Rules.Add(new FileRule { NameContains = "draft", Action = RuleAction.MoveTo, MoveTo = "Drafts" });
        profile.Rules.Add(new FileRule { NameContains = "keep", Action = RuleAction.LeaveAlone });
        profile.Rules.Add(new FileRule { NameContains = "junk", Action = RuleAction.MoveToQuarantine });

        var plan = new CleanPlanner().CreatePlan(t.Root, profile);
        // Every source file is expected in exactly one action; Single fails when there are none or
        // several.
        PlannedAction For(string name) => plan.Actions.Single(a => Path.GetFileName(a.SourcePath) == name);

        Assert.Equal(t.At($"Images/{Month(photo)}/photo.jpg"), For("photo.jpg").DestinationPath);
        Assert.Equal(t.At("Drafts/report-draft.txt"), For("report-draft.txt").DestinationPath);
        Assert.Equal((ActionKind.Quarantine, ActionReason.Rule), (For("junk.log").Kind, For("junk.log").Reason));
        // Invoice content sends march-bill.txt to Documents/Invoices/<month> rather than a plain
        // type folder, because GroupDocumentsByKind is on.
        Assert.Equal(t.At($"Documents/Invoices/{Month(invoice)}/march-bill.txt"), For("march-bill.txt").DestinationPath);
        Assert.StartsWith("Looks like an invoice", For("march-bill.txt").Detail);
        Assert.Contains("Invoices", For("april-bill.docx").DestinationPath);
        Assert.Equal((ActionKind.Quarantine, ActionReason.Duplicate), (For("movie.mp4").Kind, For("movie.mp4").Reason));
        Assert.Contains("movie-original.mp4", For("movie.mp4").Detail);
        Assert.Equal(ActionReason.OldInstaller, For("setup.exe").Reason);
        Assert.Equal(ActionKind.RemoveFolder, For("OldStuff").Kind);
        Assert.DoesNotContain(plan.Actions, a => a.SourcePath.Contains("movie-original"));

        var skipped = plan.Skipped.ToDictionary(s => Path.GetFileName(s.Path), s => s.Reason);
        // Exactly three files are skipped: the partial download, the too-recent file and the file
        // a LeaveAlone rule pins. Everything else gets an action.
        Assert.Equal(["big.iso.crdownload", "fresh.pdf", "keep-this.txt"], skipped.Keys.Order());
        Assert.Contains("keep", skipped["keep-this.txt"]);
        // Four moves come from photo.jpg, report-draft.txt and the two bills. junk.log and
        // movie.mp4 are quarantines, so they are not counted among the moves.
        Assert.Contains("move 4 files", Format.PlanSummary(plan.Actions));
    }

    [Fact]
    public void Refused_folders_raise_one_plain_sentence()
    {
        using var t = new TestFolder();
        var planner = new CleanPlanner();
        // Each refused folder throws FolderNotAllowedException, and its message names the reason:
        // a missing folder, a drive root, or Desk Keeper's own data folder.
        Assert.Contains("doesn't exist", Assert.Throws<FolderNotAllowedException>(() => planner.CreatePlan(t.At("missing"))).Message);
        Assert.Contains("whole drive", Assert.Throws<FolderNotAllowedException>(() => planner.CreatePlan(Path.GetPathRoot(t.Root)!)).Message);
        // The data folder must exist here; otherwise the planner would refuse it as missing rather
        // than as its own data.
        Directory.CreateDirectory(DeskKeeperPaths.DataFolder);
        Assert.Contains("Desk Keeper's own data", Assert.Throws<FolderNotAllowedException>(() => planner.CreatePlan(DeskKeeperPaths.DataFolder)).Message);
    }

    [Fact]
    public void Rules_apply_in_order_and_a_bad_destination_leaves_the_file()
    {
        using var t = new TestFolder();
        t.Write("scan-1.jpg");
        t.Write("scan-2.txt");
        t.Write("notes-scan.pdf");
        t.Write("here.txt");
        var profile = FolderProfile.SortOnly(t.Root);
        // This LeaveAlone rule is disabled, so it must not pin any file.
        profile.Rules.Add(new FileRule { Enabled = false, Action = RuleAction.LeaveAlone });
        // Rules are tried in order. scan-1.jpg matches this Images rule first. scan-2.txt and
        // notes-scan.pdf fall through to the next rule, which has no MoveTo, so they are skipped
        // with a "Choose a folder" reason.
        profile.Rules.Add(new FileRule { FileType = "Images", NameContains = "scan", Action = RuleAction.MoveTo, MoveTo = "Scans" });
        profile.Rules.Add(new FileRule { NameContains = "scan", Action = RuleAction.MoveTo });
        // MoveTo "." points at the root itself, so here.txt would not move and is skipped instead.
        profile.Rules.Add(new FileRule { NameContains = "here", Action = RuleAction.MoveTo, MoveTo = "." });

        var plan = new CleanPlanner().CreatePlan(t.Root, profile);

        Assert.Equal(t.At("Scans/scan-1.jpg"), plan.Actions.Single(a => a.SourcePath.EndsWith("scan-1.jpg")).DestinationPath);
        Assert.Contains("Choose a folder", plan.Skipped.Single(s => s.Path.EndsWith("scan-2.txt")).Reason);
        Assert.Contains(plan.Skipped, s => s.Path.EndsWith("notes-scan.pdf"));
        Assert.Contains(plan.Skipped, s => s.Path.EndsWith("here.txt"));
        // A file matched by a rule is not then sorted by type, even when the rule leaves it
        // skipped; all four files here match rules, so no Sort action appears.
        Assert.DoesNotContain(plan.Actions, a => a.Reason == ActionReason.Sort);
    }

    [Fact]
    public void Rule_conditions_each_narrow_the_match()
    {
        using var t = new TestFolder();
        var content = new ContentInspector();
        // The same invoice text is written at 40 and 2 days old. ContentKind and OlderThanDays
        // must both hold, so only the 40-day file matches a 30-day rule, and a different
        // ContentKind matches neither file.
        var invoice = new FileInfo(t.Write("bill.txt", TestFolder.Invoice, ageDays: 40));
        var young = new FileInfo(t.Write("bill2.txt", TestFolder.Invoice, ageDays: 2));
        var now = DateTime.UtcNow;
        Assert.True(new FileRule { ContentKind = "Invoice", OlderThanDays = 30 }.Matches(invoice, now, content));
        Assert.False(new FileRule { ContentKind = "Invoice", OlderThanDays = 30 }.Matches(young, now, content));
        Assert.False(new FileRule { ContentKind = "Receipt" }.Matches(invoice, now, content));
    }

    [Fact]
    public void Guard_refuses_hidden_partial_and_recent_files_and_unsafe_destinations()
    {
        using var t = new TestFolder();
        var guard = SafetyGuard.Default;
        var now = DateTime.UtcNow;
        var hidden = new FileInfo(t.Write("secret.txt"));
        // Hidden is a file attribute on Windows, while elsewhere a leading dot marks a hidden
        // file, so each platform checks its own form.
        hidden.Attributes |= FileAttributes.Hidden;
        if (OperatingSystem.IsWindows()) Assert.NotNull(guard.CheckFile(hidden, now));
        if (!OperatingSystem.IsWindows()) Assert.NotNull(guard.CheckFile(new FileInfo(t.Write(".dotfile")), now));

        // The root itself and a subfolder are allowed destinations. The drive root, anything
        // inside the data folder and a recycle-bin folder are refused.
        Assert.Null(guard.CheckDestinationFolder(t.Root, t.Root));
        Assert.Null(guard.CheckDestinationFolder(t.At("Bills"), t.Root));
        Assert.NotNull(guard.CheckDestinationFolder(Path.GetPathRoot(t.Root)!, t.Root));
        Assert.NotNull(guard.CheckDestinationFolder(Path.Combine(DeskKeeperPaths.DataFolder, "x"), t.Root));
        Assert.NotNull(guard.CheckDestinationFolder(t.At("$Recycle.Bin"), t.Root));
    }

    [Fact]
    public void Duplicates_keep_the_original_and_skip_small_or_pinned_files()
    {
        using var t = new TestFolder();
        var (bytes, other) = (new byte[2048], new byte[3000]);
        // Written first and older, so only its name says it is the copy.
        t.Write("report (2).pdf", bytes, ageDays: 5);
        t.Write("report.pdf", bytes);
        // Of the three song copies, song-keep.mp3 is pinned by the LeaveAlone rule. Between the
        // other two, the plan records Projects/song.mp3 in DuplicateKeepers, so the root song.mp3
        // is the one quarantined.
        t.Write("song.mp3", other, ageDays: 3);
        t.Write("song-keep.mp3", other, ageDays: 2);
        t.Write("Projects/song.mp3", other, ageDays: 2);
        // These identical four-byte files must not be quarantined, which shows small files are
        // left out of duplicate removal.
        t.Write("tiny.txt", "same");
        t.Write("tiny2.txt", "same");
        var profile = FolderProfile.SortOnly(t.Root);
        profile.RemoveDuplicates = true;
        profile.Rules.Add(new FileRule { NameContains = "keep", Action = RuleAction.LeaveAlone });

        var plan = new CleanPlanner().CreatePlan(t.Root, profile);
        var duplicates = plan.Actions.Where(a => a.Reason == ActionReason.Duplicate).ToDictionary(a => Path.GetFileName(a.SourcePath));

        Assert.Equal(["report (2).pdf", "song.mp3"], duplicates.Keys.Order());
        // DuplicateGroup links each quarantined copy to its entry in DuplicateKeepers, which holds
        // the file the plan keeps.
        Assert.Equal(t.At("Projects/song.mp3"), plan.DuplicateKeepers[duplicates["song.mp3"].DuplicateGroup!].Path);
        Assert.DoesNotContain(plan.Actions, a => a.SourcePath.Contains("tiny") && a.Kind == ActionKind.Quarantine);
    }

    [Fact]
    public void Installers_go_only_past_the_limit_and_empty_folders_only_when_old()
    {
        using var t = new TestFolder();
        // Installers at 31 and 400 days go and the 29-day one stays, so the age limit lies between
        // 29 and 31 days. older.exe is found even inside an Installers month folder.
        t.Write("old.msi", ageDays: 31);
        t.Write("Installers/2025-01/older.exe", ageDays: 400);
        t.Write("new.exe", ageDays: 29);
        // Old/Empty is created first and Old is aged afterwards, because adding a child folder
        // updates the parent's write time.
        t.Folder("Old/Empty", ageDays: 30);
        t.Folder("Old", ageDays: 30);
        t.Folder("Recent", ageDays: 1);
        var profile = FolderProfile.SortOnly(t.Root);
        // Sorting is off, so only installer and folder actions are planned.
        profile.SortLooseFiles = false;
        profile.RemoveOldInstallers = profile.RemoveEmptyFolders = true;

        var plan = new CleanPlanner().CreatePlan(t.Root, profile);

        Assert.Equal(["old.msi", "older.exe"], plan.Actions.Where(a => a.Reason == ActionReason.OldInstaller).Select(a => Path.GetFileName(a.SourcePath)).Order());
        // The expected order is child before parent, since Old only becomes empty once Old/Empty
        // is gone.
        Assert.Equal([t.At("Old/Empty"), t.At("Old")], plan.Actions.Where(a => a.Kind == ActionKind.RemoveFolder).Select(a => a.SourcePath));
    }

    [Fact]
    public void A_name_taken_on_disk_or_earlier_in_the_plan_gets_the_next_number()
    {
        using var t = new TestFolder();
        var photo = t.Write("photo.jpg");
        t.Write($"Images/{Month(photo)}/photo.jpg");
        t.Write("photo (2).jpg"); // sorted first, so it claims "photo (2).jpg" in the month folder

        // Both names on disk and names already handed out earlier in this plan count as taken. The
        // existing photo.jpg and the planned photo (2).jpg push photo.jpg to photo (3).jpg.
        var plan = new CleanPlanner().CreatePlan(t.Root);

        Assert.Equal(t.At($"Images/{Month(photo)}/photo (3).jpg"), plan.Actions.Single(a => a.SourcePath == photo).DestinationPath);
    }
}
