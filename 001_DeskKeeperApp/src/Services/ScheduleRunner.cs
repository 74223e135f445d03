using System.IO;
using System.Windows.Threading;
using DeskKeeper.App.ViewModels;
using DeskKeeper.Core;

namespace DeskKeeper.App.Services;

/// <summary>
/// Looks once a minute for saved folders whose schedule is due. A Preview schedule
/// gets the preview ready and says so; an automatic one plans and applies in the
/// background, within what the edition allows, and reports the result.
/// </summary>
public sealed class ScheduleRunner(MainViewModel main, INotifier notifier, Action showMainWindow)
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(1) };
    private bool _running;

    public void Start()
    {
        _timer.Tick += async (_, _) => await RunDueAsync();
        _timer.Start();
    }

    public void Stop() => _timer.Stop();

    private async Task RunDueAsync()
    {
        if (_running) return;
        _running = true;
        try
        {
            foreach (var folder in main.Rules.Folders.ToList())
            {
                if (folder.Model.Schedule.NextRunLocal(DateTime.UtcNow) is not { } due || due > DateTime.Now) continue;
                folder.MarkScheduledRun(DateTime.UtcNow);
                if (folder.Model.Schedule.Mode == ScheduleMode.Preview)
                {
                    main.CleanFolder(folder.Path);
                    notifier.Notify($"Time to tidy {folder.Name}", "The preview is being made. Click to look at it and choose what to do.", showMainWindow);
                }
                else await CleanAutomaticallyAsync(folder);
            }
        }
        finally
        {
            _running = false;
        }
    }

    private async Task CleanAutomaticallyAsync(FolderViewModel folder)
    {
        var edition = main.License.State.Edition;
        if (Features.FolderNotIncluded(edition, folder.Path, DeskKeeperPaths.Downloads) is { } notIncluded)
        {
            notifier.Notify($"{folder.Name} was not tidied", notIncluded, showMainWindow);
            return;
        }
        var profile = Features.ForEdition(folder.Model, edition);
        try
        {
            var result = await Task.Run(() =>
            {
                var plan = new CleanPlanner(content: main.Content).CreatePlan(folder.Path, profile);
                return new PlanExecutor(main.Store).Execute(plan, plan.Actions);
            });
            notifier.Notify($"{folder.Name} tidied",
                Format.DoneSummary(result.MovedCount, result.QuarantinedCount, result.QuarantinedBytes, result.FoldersRemovedCount)
                + (result.DoneCount > 0 ? " You can undo it from History." : ""), showMainWindow);
        }
        catch (Exception ex) when (ex is FolderNotAllowedException or IOException or UnauthorizedAccessException)
        {
            notifier.Notify($"{folder.Name} was not tidied", ex.Message, showMainWindow);
        }
        finally
        {
            main.RefreshAfterBackgroundRun();
        }
    }
}
