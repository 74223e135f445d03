/*
 * Checks saved folders against their schedules on a one-minute dispatcher timer. A due Preview
 * folder starts a clean in the main view model and posts a notice. Any other due folder is planned
 * and executed in full on a worker thread, then summed up in a notice. A _running flag keeps
 * passes from overlapping while an automatic clean is awaited.
 */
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
public sealed class ScheduleRunner
{
    private readonly MainViewModel _main;
    private readonly INotifier _notifier;
    private readonly Action _showMainWindow;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(1) };
    private bool _running;

    public ScheduleRunner(MainViewModel main, INotifier notifier, Action showMainWindow)
    {
        _main = main;
        _notifier = notifier;
        _showMainWindow = showMainWindow;
    }

    public void Start()
    {
        _timer.Tick += async (_, _) => await RunDueAsync();
        _timer.Start();
    }

    public void Stop() => _timer.Stop();

    private async Task RunDueAsync()
    {
        // The Tick handler awaits this pass, so without the flag a tick during a long clean would
        // start a second pass over the same folders.
        if (_running) return;
        _running = true;
        try
        {
            foreach (var folder in _main.Rules.Folders.ToList())
            {
                // NextRunLocal takes UTC now but gives a local time, hence the comparison with
                // DateTime.Now; null means nothing is scheduled.
                if (folder.Model.Schedule.NextRunLocal(DateTime.UtcNow) is not { } due || due > DateTime.Now) continue;
                if (folder.Model.Schedule.Mode == ScheduleMode.Preview)
                {
                    // Waits, unmarked, while a clean is under way or a preview awaits the user; a later tick tries again.
                    if (_main.IsBusy || _main.IsPreview) continue;
                    folder.MarkScheduledRun(DateTime.UtcNow);
                    _main.CleanFolder(folder.Path);
                    _notifier.Notify($"Time to tidy {folder.Name}", "The preview is being made. Click to look at it and choose what to do.", _showMainWindow);
                }
                else
                {
                    // The folder is marked before the clean starts, so it stays marked even when
                    // the clean is refused or fails.
                    folder.MarkScheduledRun(DateTime.UtcNow);
                    await CleanAutomaticallyAsync(folder);
                }
            }
        }
        finally
        {
            _running = false;
        }
    }

    private async Task CleanAutomaticallyAsync(FolderViewModel folder)
    {
        var edition = _main.License.State.Edition;
        // A folder the edition doesn't cover gets a notice with the reason, and nothing is
        // planned.
        if (Features.FolderNotIncluded(edition, folder.Path, DeskKeeperPaths.Downloads) is { } notIncluded)
        {
            _notifier.Notify($"{folder.Name} was not tidied", notIncluded, _showMainWindow);
            return;
        }
        var profile = Features.ForEdition(folder.Model, edition);
        try
        {
            // The disk work runs on a worker thread; after the await, the code resumes on the
            // dispatcher thread.
            var result = await Task.Run(() =>
            {
                var plan = new CleanPlanner(content: _main.Content).CreatePlan(folder.Path, profile);
                return new PlanExecutor(_main.Store).Execute(plan, plan.Actions);
            });
            // The History hint is added only when at least one action was done.
            _notifier.Notify($"{folder.Name} tidied",
                Format.DoneSummary(result.MovedCount, result.QuarantinedCount, result.QuarantinedBytes, result.FoldersRemovedCount)
                + (result.DoneCount > 0 ? " You can undo it from History." : ""), _showMainWindow);
        }
        catch (Exception ex) when (ex is FolderNotAllowedException or IOException or UnauthorizedAccessException)
        {
            _notifier.Notify($"{folder.Name} was not tidied", ex.Message, _showMainWindow);
        }
        finally
        {
            // Runs after a success and after the caught errors alike.
            _main.RefreshAfterBackgroundRun();
        }
    }
}
