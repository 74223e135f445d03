namespace DeskKeeper.Core;

/// <summary>
/// Looks at a folder and decides what to do with every file in it: tidy it, move
/// it, or quarantine it. The plan is built first and nothing is touched while it
/// is being built, so you can always see what's coming.
///
/// Files that the safety guard turns down or that are open in another program
/// are left alone no matter what.
/// </summary>
public sealed class CleanPlanner
{
    private const int MaxPathLength = 259;

    private readonly SafetyGuard _guard;
    private readonly TimeProvider _time;
    private readonly ContentInspector _content;

    public CleanPlanner(SafetyGuard? guard = null, TimeProvider? time = null, ContentInspector? content = null)
    {
        _guard = guard ?? SafetyGuard.Default;
        _time = time ?? TimeProvider.System;
        _content = content ?? new ContentInspector();
    }

    /// <summary>The default plan, used when nothing has been configured.</summary>
    public CleanPlan CreatePlan(string rootFolder, CancellationToken cancellationToken = default)
        => CreatePlan(rootFolder, FolderProfile.SortOnly(rootFolder), null, cancellationToken);

    /// <summary>
    /// Builds a plan for one watched folder. The profile carries the user's rules
    /// and switches; a rule that puts a file into a protected folder is not
    /// followed, and the file is left alone and reported instead.
    /// </summary>
    public CleanPlan CreatePlan(string rootFolder, FolderProfile profile,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        var blocked = _guard.CheckRootFolder(rootFolder);
        if (blocked is not null) throw new FolderNotAllowedException(blocked);

        var root = PathUtil.Normalize(rootFolder);
        // Captured once, so every age check in this plan measures against the same instant.
        var utcNow = _time.GetUtcNow().UtcDateTime; // used only to judge how recently something changed
        var build = new PlanBuilder(root);
        progress?.Report("Looking at your files…");

        var loose = new List<FileInfo>();
        // Only the top level of the root is listed. Sorting by name keeps the plan repeatable, and
        // files compared earlier claim names first.
        var files = new DirectoryInfo(root).EnumerateFiles("*", new EnumerationOptions { IgnoreInaccessible = true })
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase);

        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The guard is asked first; the open-file check runs only when the guard has no
            // objection. Either way the file is recorded as skipped, so no later step can pick it
            // up.
            var protectedFor = _guard.CheckFile(file, utcNow) ?? (SafetyGuard.IsInUse(file.FullName) ? "Open in another program" : null);
            if (protectedFor is not null)
            {
                build.Skip(file.FullName, protectedFor);
                continue;
            }

            // Only the first matching rule applies, so the order of profile.Rules decides which
            // one wins. A file a rule handles never joins the loose list, so duplicate, installer
            // and sorting steps never see it.
            var rule = profile.Rules.FirstOrDefault(r => r.Matches(file, utcNow, _content));
            if (rule is not null) { ApplyRule(rule, file, build); continue; }

            // Left to the built-in steps below: duplicates, installers and sorting by kind.
            loose.Add(file);
        }

        if (profile.RemoveDuplicates)
        {
            progress?.Report("Looking for duplicate files…");
            // This runs before the installer step and receives Handled and Quarantining. An extra
            // copy quarantined here is then skipped by the installer check below.
            foreach (var set in DuplicateFinder.Find(root, _guard, utcNow, build.Handled, build.Quarantining, cancellationToken))
                build.AddDuplicates(set);
        }

        if (profile.RemoveOldInstallers)
        {
            progress?.Report("Looking for old installers…");
            // Clamped to at least one day, so a setting of zero or less still spares installers
            // changed in the last day.
            var olderThan = TimeSpan.FromDays(Math.Max(1, profile.OldInstallerDays));
            var installers = new DirectoryInfo(Path.Combine(root, FileCategories.Installers));
            // Files under Installers pass the guard check and the open-file check. They are
            // joined to the loose files only for this step and are never sorted.
            var inSubfolders = installers.Exists && !FolderScanner.ShouldSkip(installers)
                ? FolderScanner.FilesRecursive(installers, cancellationToken).Where(f => _guard.CheckFile(f, utcNow) is null && !SafetyGuard.IsInUse(f.FullName))
                : Array.Empty<FileInfo>();
            foreach (var file in loose.Concat(inSubfolders))
            {
                if (build.Handled.Contains(file.FullName)) continue;
                if (FileCategories.ForExtension(file.Extension) != FileCategories.Installers) continue;
                // An installer younger than the limit is kept; one exactly at the limit is
                // quarantined.
                if (utcNow - file.LastWriteTimeUtc < olderThan) continue;
                // Whole days, truncated: 45.9 days is reported as 45.
                var days = (int)(utcNow - file.LastWriteTimeUtc).TotalDays;
                build.Add(QuarantineAction(file, ActionReason.OldInstaller, $"Installer, last changed {Format.Count(days, "day")} ago"));
            }
        }

        // Files already quarantined as duplicates or old installers are left out here.
        if (profile.SortLooseFiles) foreach (var file in loose.Where(f => !build.Handled.Contains(f.FullName)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var category = FileCategories.ForExtension(file.Extension);
            // Local last-write time in invariant culture, so the folder is always a four-digit
            // year, a dash and a two-digit month, whatever the user's calendar.
            var monthFolder = file.LastWriteTime.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
            var folder = Path.Combine(root, category, monthFolder);
            string? detail = null;

            if (profile.GroupDocumentsByKind && category == "Documents")
            {
                progress?.Report($"Reading {file.Name}…");
                var kind = _content.Read(file)?.Kind;
                if (kind is not null)
                {
                    // The kind folder sits between the category and the month. When the text gives
                    // no kind, the plain category/month folder is kept.
                    folder = Path.Combine(root, category, kind.Kind.FolderName, monthFolder);
                    detail = kind.Explain();
                }
            }

            build.AddMove(file, folder, ActionReason.Sort, detail);
        }

        if (profile.RemoveEmptyFolders)
        {
            progress?.Report("Looking for empty folders…");
            // Found from what is on disk now, not from the planned moves. A folder emptied by this
            // plan is not listed until a later run.
            foreach (var folder in EmptyFolderFinder.Find(root, utcNow, cancellationToken))
                build.Add(new PlannedAction
                {
                    Kind = ActionKind.RemoveFolder,
                    Reason = ActionReason.EmptyFolder,
                    SourcePath = folder.FullName,
                    LastWriteTimeUtc = folder.LastWriteTimeUtc,
                    Detail = Path.GetRelativePath(root, folder.FullName),
                });
        }

        return build.ToPlan();
    }

    /// <summary>Carries out one rule on one file, falling back to leaving it alone
    /// if the rule would put it somewhere unsafe or outside the folder.</summary>
    private void ApplyRule(FileRule rule, FileInfo file, PlanBuilder build)
    {
        var why = "Your rule: " + rule.Describe();

        switch (rule.Action)
        {
            case RuleAction.LeaveAlone:
                build.Skip(file.FullName, why);
                return;
            case RuleAction.MoveToQuarantine:
                build.Add(QuarantineAction(file, ActionReason.Rule, why));
                return;
        }

        string folder;
        // A rule whose folder can't be resolved skips the file with the message attached, instead
        // of failing the whole plan.
        try { folder = rule.ResolveFolder(build.Root, file); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            build.Skip(file.FullName, $"{why} — {ex.Message}");
            return;
        }

        // The destination is checked against the guard before the comparison with the root. A rule
        // that names the root itself therefore leaves the file where it is.
        var deniedDestination = _guard.CheckDestinationFolder(folder, build.Root);
        if (deniedDestination is not null)
            build.Skip(file.FullName, $"{why} — {deniedDestination}");
        else if (folder.Equals(build.Root, StringComparison.OrdinalIgnoreCase))
            build.Skip(file.FullName, why); // already exactly where it should go
        else build.AddMove(file, folder, ActionReason.Rule, why);
    }

    private static PlannedAction QuarantineAction(FileInfo file, ActionReason reason, string detail)
        => new()
        {
            Kind = ActionKind.Quarantine,
            Reason = reason,
            SourcePath = file.FullName,
            SizeBytes = file.Length,
            LastWriteTimeUtc = file.LastWriteTimeUtc,
            Detail = detail,
        };

    /// <summary>
    /// Builds the plan one file at a time. Besides collecting actions it remembers
    /// which folder members are already spoken for (so names never collide) and
    /// which files have a decided place, for the rule and builtin steps below.
    /// </summary>
    private sealed class PlanBuilder
    {
        private readonly List<PlannedAction> _actions = [];
        private readonly List<SkippedFile> _skipped = [];
        private readonly HashSet<string> _claimedDestinations = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DuplicateKeeper> _keepers = [];

        public PlanBuilder(string root)
        {
            Root = root;
            Handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Quarantining = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public string Root { get; }

        /// <summary>Files with a decided fate, whatever it is; later steps leave
        /// these alone. Decisions are recorded as they are made, so order matters.</summary>
        public HashSet<string> Handled { get; }

        /// <summary>Files slated to be quarantined, so sorting can't pick them up as well.</summary>
        public HashSet<string> Quarantining { get; }

        public void Skip(string path, string reason)
        {
            Handled.Add(path);
            _skipped.Add(new SkippedFile(path, reason));
        }

        public void Add(PlannedAction action)
        {
            Handled.Add(action.SourcePath);
            if (action.Kind == ActionKind.Quarantine) Quarantining.Add(action.SourcePath);
            _actions.Add(action);
        }

        public void AddMove(FileInfo file, string folder, ActionReason reason, string? detail)
        {
            // Names already claimed in this plan count as taken, alongside files on disk. Two
            // loose files with the same name going to the same folder therefore get different
            // destinations, even though neither exists yet.
            var destination = PathUtil.PickFreeName(folder, file.Name, p => _claimedDestinations.Contains(p) || PathUtil.Exists(p));
            // The length is checked on the name after any renaming. A file whose destination is
            // over the limit is skipped, not shortened.
            if (destination.Length > MaxPathLength)
            {
                Skip(file.FullName, "New location would have a path that is too long");
                return;
            }

            // The name is claimed only once the move is accepted. A destination rejected for
            // length stays free for a later file.
            _claimedDestinations.Add(destination);
            Add(new PlannedAction
            {
                Kind = ActionKind.Move,
                Reason = reason,
                SourcePath = file.FullName,
                DestinationPath = destination,
                SizeBytes = file.Length,
                LastWriteTimeUtc = file.LastWriteTimeUtc,
                Detail = detail,
            });
        }

        public void AddDuplicates(DuplicateSet set)
        {
            // Group names are numbered from 1 in the order sets are added, and they key the keeper
            // for each set.
            var group = $"duplicate-{_keepers.Count + 1}";
            _keepers[group] = new DuplicateKeeper(set.Keeper.FullName, set.Keeper.Length, set.Keeper.LastWriteTimeUtc);

            var keptRelative = Path.GetRelativePath(Root, set.Keeper.FullName);
            foreach (var extra in set.ExtraCopies)
                Add(new PlannedAction
                {
                    Kind = ActionKind.Quarantine,
                    Reason = ActionReason.Duplicate,
                    SourcePath = extra.FullName,
                    SizeBytes = extra.Length,
                    LastWriteTimeUtc = extra.LastWriteTimeUtc,
                    Detail = $"Same content as {keptRelative}, which is kept",
                    DuplicateGroup = group,
                });
        }

        public CleanPlan ToPlan() => new()
        {
            RootFolder = Root,
            Actions = _actions,
            Skipped = _skipped,
            DuplicateKeepers = _keepers,
        };
    }
}
