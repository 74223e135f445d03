/*
 * Tests settings persistence, the plain-English rule parser, schedule timing and the Free/Pro
 * limits on folder profiles. Each test builds profiles or schedules in memory, runs them through
 * the core APIs and compares the results with fixed expected values. The settings test writes to
 * and deletes the real settings file in the data folder. Dates are in March 2026 so that
 * day-of-week expectations hold.
 */
namespace DeskKeeper.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void Settings_round_trip_every_field_the_Rules_tab_edits_and_a_damaged_file_stays()
    {
        var store = new SettingsStore();
        var file = Path.Combine(DeskKeeperPaths.DataFolder, "settings.json");
        Directory.CreateDirectory(DeskKeeperPaths.DataFolder);
        // With no settings file, Load must fall back to a single folder entry for Downloads; both
        // sides are normalised so differences in path form do not fail the check.
        File.Delete(file);
        Assert.Equal(PathUtil.Normalize(DeskKeeperPaths.Downloads), PathUtil.Normalize(Assert.Single(store.Load().Folders).Path));

        var profile = FolderProfile.SortOnly("/tmp/Work");
        profile.Name = "Work";
        profile.GroupDocumentsByKind = profile.RemoveDuplicates = profile.RemoveOldInstallers = profile.RemoveEmptyFolders = true;
        profile.SortLooseFiles = false;
        profile.OldInstallerDays = 45;
        // LastRunUtc carries DateTimeKind.Utc, so the round trip must keep both the instant and
        // its kind.
        profile.Schedule = new FolderSchedule { Frequency = ScheduleFrequency.Weekly, Day = DayOfWeek.Friday, Hour = 18, Mode = ScheduleMode.CommitAutomatically, LastRunUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc) };
        profile.Rules.Add(new FileRule { Enabled = false, FileType = "Images", NameContains = "scan", OlderThanDays = 7, ContentKind = "Invoice", Action = RuleAction.MoveTo, MoveTo = "Bills" });
        profile.DismissedSuggestions.Add("bills|invoice||");
        store.Save(new DeskKeeperSettings { Folders = [profile] });

        // The lookup uses a trailing slash while the profile was saved without one, so FindFolder
        // must match the two forms.
        var loaded = new SettingsStore().Load().FindFolder("/tmp/Work/")!;
        // Serialising both objects with the same options compares every field at once, so any
        // field lost by Save or Load shows up as a string difference.
        Assert.Equal(System.Text.Json.JsonSerializer.Serialize(profile, RunStore.Json), System.Text.Json.JsonSerializer.Serialize(loaded, RunStore.Json));

        // The JSON is cut off partway through, so Load must throw IOException and leave the
        // damaged file on disk instead of replacing it with defaults.
        File.WriteAllText(file, "{ \"Folders\": [ { \"Name\": ");
        Assert.Throws<IOException>(() => store.Load());
        Assert.True(File.Exists(file));
        File.Delete(file);
    }

    [Theory]
    [InlineData("Move invoices older than 2 months to Paid", "Invoices older than 60 days: move to Paid")]
    [InlineData("leave files with keep in the name alone", "Files with \"keep\" in the name: leave alone")]
    [InlineData("Quarantine videos", "Videos: move to quarantine")]
    [InlineData("Move images with \"screenshot\" in the name into the quarantine", "Images with \"screenshot\" in the name: move to quarantine")]
    [InlineData("Move tax documents older than 1 year to Taxes", "Tax documents older than 365 days: move to Taxes")]
    public void Instructions_give_the_rule_they_say(string text, string rule)
    {
        // The expected texts show unit conversion: "2 months" becomes 60 days and "1 year" becomes
        // 365 days.
        var parsed = InstructionParser.Parse(text);
        Assert.Equal(rule, parsed.Rule?.Describe());
        Assert.Contains(rule, parsed.Message);
    }

    [Fact]
    public void Every_example_parses_and_unreadable_lines_give_no_rule()
    {
        Assert.All(InstructionParser.Examples, e => Assert.True(InstructionParser.Parse(e).Understood, e));
        var unreadable = InstructionParser.Parse("please tidy up");
        Assert.Null(unreadable.Rule);
        Assert.Contains("Move", unreadable.Message);
        // A line with a destination but no recognised kind of file must still give no rule.
        Assert.Null(InstructionParser.Parse("move the blue things to Stuff").Rule);
    }

    [Fact]
    public void Schedules_run_at_the_next_hour_after_the_last_run_or_change()
    {
        // Noon local time is converted to UTC, while the expected results below are local
        // wall-clock times.
        var now = new DateTime(2026, 3, 4, 12, 0, 0, DateTimeKind.Local).ToUniversalTime(); // a Wednesday
        Assert.Null(new FolderSchedule().NextRunLocal(now));

        // Restart makes the next run count from now rather than from a LastRunUtc three days
        // earlier: 12:00 on 4 March is past 09:00, so the run falls on 5 March at 09:00.
        var daily = new FolderSchedule { Frequency = ScheduleFrequency.Daily, Hour = 9, LastRunUtc = now.AddDays(-3) };
        daily.Restart(now);
        Assert.Equal(new DateTime(2026, 3, 5, 9, 0, 0), daily.NextRunLocal(now));
        // A last run later than now, on 6 March at 09:00, moves the next run to the following day,
        // 7 March.
        daily.LastRunUtc = new DateTime(2026, 3, 6, 9, 0, 0, DateTimeKind.Local).ToUniversalTime();
        Assert.Equal(new DateTime(2026, 3, 7, 9, 0, 0), daily.NextRunLocal(now));

        var weekly = new FolderSchedule { Frequency = ScheduleFrequency.Weekly, Day = DayOfWeek.Wednesday, Hour = 18 };
        weekly.Restart(now);
        Assert.Equal(new DateTime(2026, 3, 4, 18, 0, 0), weekly.NextRunLocal(now));
        // At 08:00, Wednesday's slot has already passed at noon, so the next run is one week
        // later, on 11 March.
        weekly.Hour = 8;
        weekly.Restart(now);
        Assert.Equal(new DateTime(2026, 3, 11, 8, 0, 0), weekly.NextRunLocal(now));
        Assert.Equal("Every Wednesday at 08:00, preview first", weekly.Describe());
    }

    [Fact]
    public void Free_covers_Downloads_and_only_sorts_while_Pro_gets_the_profile_as_saved()
    {
        var profile = FolderProfile.SortOnly("/tmp/Downloads");
        profile.RemoveDuplicates = profile.GroupDocumentsByKind = true;
        profile.Rules.Add(new FileRule { NameContains = "x", Action = RuleAction.LeaveAlone });

        Assert.Null(Features.FolderNotIncluded(Edition.Free, "/tmp/Downloads/", "/tmp/Downloads"));
        Assert.Contains("Pro", Features.FolderNotIncluded(Edition.Free, "/tmp/Work", "/tmp/Downloads"));
        Assert.Null(Features.FolderNotIncluded(Edition.Pro, "/tmp/Work", "/tmp/Downloads"));

        // Under Free only loose-file sorting survives, and the original profile keeps its rule.
        // Under Pro the same instance comes back unchanged.
        var free = Features.ForEdition(profile, Edition.Free);
        Assert.Equal((true, false, false, 0), (free.SortLooseFiles, free.RemoveDuplicates, free.GroupDocumentsByKind, free.Rules.Count));
        Assert.Single(profile.Rules);
        Assert.Same(profile, Features.ForEdition(profile, Edition.Pro));
        Assert.Equal("Follows 1 rule; sorts loose files by type and month, documents by kind; quarantines duplicates.", profile.DescribeJobs());
        // Free keeps the profile's own SortLooseFiles value instead of forcing it on.
        profile.SortLooseFiles = false;
        Assert.False(Features.ForEdition(profile, Edition.Free).SortLooseFiles);
    }
}
