/*
 * Tests for LearningService, which turns moves the user made by hand into suggested rules. A first
 * call to ObserveAndSuggest with nothing moved yet suggests nothing, and a later call reports the
 * moves made since. A suggestion stops appearing once its rule is in the profile or its signature
 * has been dismissed.
 */
namespace DeskKeeper.Core.Tests;

public class LearningTests
{
    [Fact]
    public void Moves_made_by_hand_become_suggestions_until_adopted_or_dismissed()
    {
        using var t = new TestFolder();
        string[] invoices = ["march.txt", "april.txt", "may.txt"];
        foreach (var name in invoices) t.Write(name, TestFolder.Invoice);
        for (var i = 1; i <= 3; i++) t.Write($"scan-{i}.jpg", new string('x', i));
        var profile = FolderProfile.SortOnly(t.Root);
        var learning = new LearningService();
        var content = new ContentInspector();
        var store = new RunStore();

        Assert.Empty(learning.ObserveAndSuggest(t.Root, profile, store, content));
        Directory.CreateDirectory(t.At("Bills"));
        Directory.CreateDirectory(t.At("Scans"));
        foreach (var name in invoices) File.Move(t.At(name), t.At(Path.Combine("Bills", name)));
        for (var i = 1; i <= 3; i++) File.Move(t.At($"scan-{i}.jpg"), t.At($"Scans/scan-{i}.jpg"));

        // Ordering by MoveTo puts Bills before Scans. Three files grouped by invoice content give
        // a ContentKind rule, and three files sharing "scan" in their names give a NameContains
        // rule.
        var suggestions = learning.ObserveAndSuggest(t.Root, profile, store, content).OrderBy(s => s.Rule.MoveTo).ToList();

        Assert.Equal(2, suggestions.Count);
        Assert.Equal("You moved 3 invoices into Bills yourself. Do that automatically from now on?", suggestions[0].Text);
        Assert.Equal(("Invoice", "Bills", RuleAction.MoveTo), (suggestions[0].Rule.ContentKind, suggestions[0].Rule.MoveTo, suggestions[0].Rule.Action));
        Assert.Equal(("scan", "Scans", 3), (suggestions[1].Rule.NameContains, suggestions[1].Rule.MoveTo, suggestions[1].FileCount));

        // Adopting one suggestion and dismissing the other's Signature both keep it out of the
        // next call.
        profile.Rules.Add(suggestions[0].Rule);
        profile.DismissedSuggestions.Add(suggestions[1].Signature);
        Assert.Empty(learning.ObserveAndSuggest(t.Root, profile, store, content));
    }

    [Fact]
    public void A_Desk_Keeper_run_and_its_type_folders_teach_nothing()
    {
        using var t = new TestFolder();
        for (var i = 1; i <= 3; i++) t.Write($"photo-{i}.jpg", new string('x', i));
        for (var i = 1; i <= 3; i++) t.Write($"song-{i}.mp3", new string('x', i));
        var profile = FolderProfile.SortOnly(t.Root);
        profile.Rules.Add(new FileRule { FileType = "Audio", Action = RuleAction.MoveTo, MoveTo = "Music" });
        var store = new RunStore();
        var learning = new LearningService();
        learning.ObserveAndSuggest(t.Root, profile, store, new ContentInspector());

        var plan = new CleanPlanner().CreatePlan(t.Root, profile);
        // The run is executed through PlanExecutor into the same RunStore, which lets learning
        // tell its moves from the user's. Neither the Music rule's moves nor the type folders
        // suggest anything, even when checked against a profile without that rule.
        new PlanExecutor(store).Execute(plan, plan.Actions.ToList());

        Assert.Empty(learning.ObserveAndSuggest(t.Root, FolderProfile.SortOnly(t.Root), store, new ContentInspector()));
    }
}
