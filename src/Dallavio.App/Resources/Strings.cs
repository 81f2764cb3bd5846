/*
 * Resolves interface texts from an embedded resource set at the moment each property is read.
 * Every property passes its own name to one private lookup, which asks the resource manager for
 * that key in the current UI culture and returns the key itself when no text is found. Nothing is
 * cached here, so each read repeats the lookup and uses whatever culture is current at that time.
 */
using System.Globalization;
using System.Resources;

namespace Dallavio.App.Resources;

/// <summary>
/// Typed access to the localized interface texts. Each property name must match a key in the
/// Dallavio.App.Resources.Strings resource set, because the lookup key is taken from nameof.
/// </summary>
public static class Strings
{
    /// <summary>
    /// The base name and the containing assembly tell the manager where to find the neutral
    /// resources and any satellite assemblies. It is created once, when the class is first used,
    /// and every property shares it.
    /// </summary>
    private static readonly ResourceManager Manager = new(
        "Dallavio.App.Resources.Strings",
        typeof(Strings).Assembly);

    /// <summary>
    /// CurrentUICulture is read on every call, so a culture change made after startup affects the
    /// next property read. The manager falls back through parent cultures to the neutral resources.
    /// If the key is in none of them it returns null, and the key name is shown instead: a missing
    /// Stop entry displays as "Stop". If no resource set can be found at all, GetString throws
    /// instead of returning null.
    /// </summary>
    private static string Get(string key)
        => Manager.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    /// <summary>
    /// Each property below is a getter, not a stored value. Reading AppTitle twice performs two
    /// lookups, and the text follows the culture at the moment of reading.
    /// </summary>
    public static string AppTitle => Get(nameof(AppTitle));
    public static string AlreadyRunningMessage => Get(nameof(AlreadyRunningMessage));
    /// <summary>
    /// Like every entry here, this can be read before any window exists, since the lookup depends
    /// only on the assembly and the current UI culture.
    /// </summary>
    public static string SingleInstanceGuardFailed => Get(nameof(SingleInstanceGuardFailed));
    public static string AddTask => Get(nameof(AddTask));
    public static string RunNow => Get(nameof(RunNow));
    public static string Stop => Get(nameof(Stop));
    public static string Edit => Get(nameof(Edit));
    public static string Enable => Get(nameof(Enable));
    public static string Disable => Get(nameof(Disable));
    public static string Delete => Get(nameof(Delete));
    public static string Maintenance => Get(nameof(Maintenance));
    public static string OpenSource => Get(nameof(OpenSource));
    public static string OpenDestination => Get(nameof(OpenDestination));
    public static string OpenLogs => Get(nameof(OpenLogs));
    public static string Save => Get(nameof(Save));
    public static string Cancel => Get(nameof(Cancel));
    public static string Browse => Get(nameof(Browse));
    public static string TaskName => Get(nameof(TaskName));
    public static string SourceFolder => Get(nameof(SourceFolder));
    public static string DestinationFolder => Get(nameof(DestinationFolder));
    public static string DestinationType => Get(nameof(DestinationType));
    public static string DestinationLocalFolder => Get(nameof(DestinationLocalFolder));
    public static string ComingSoon => Get(nameof(ComingSoon));
    public static string ScheduleMode => Get(nameof(ScheduleMode));
    public static string ScheduleDay => Get(nameof(ScheduleDay));
    public static string TimeOfDay => Get(nameof(TimeOfDay));
    public static string MissedRunPolicy => Get(nameof(MissedRunPolicy));
    public static string RunOnAppStartup => Get(nameof(RunOnAppStartup));
    public static string HandleMissedRunOnStartup => Get(nameof(HandleMissedRunOnStartup));
    public static string Exclusions => Get(nameof(Exclusions));
    public static string AddUnityPreset => Get(nameof(AddUnityPreset));
    public static string UnityProjectPickerDescription => Get(nameof(UnityProjectPickerDescription));
    public static string InvalidUnityProjectFolder => Get(nameof(InvalidUnityProjectFolder));
    public static string DeleteSelected => Get(nameof(DeleteSelected));
    public static string SelectAll => Get(nameof(SelectAll));
    public static string DeselectAll => Get(nameof(DeselectAll));
    public static string TrayOpen => Get(nameof(TrayOpen));
    public static string TrayRunDue => Get(nameof(TrayRunDue));
    public static string TrayPauseScheduler => Get(nameof(TrayPauseScheduler));
    public static string TrayResumeScheduler => Get(nameof(TrayResumeScheduler));
    public static string TrayExit => Get(nameof(TrayExit));
    /// <summary>
    /// Renaming a property also changes its lookup key through nameof. Unless the resource entry is
    /// renamed to match, the interface shows the bare property name.
    /// </summary>
    public static string ConfirmExitWhileRunningTitle => Get(nameof(ConfirmExitWhileRunningTitle));
    public static string ConfirmExitWhileRunning => Get(nameof(ConfirmExitWhileRunning));
    public static string SchedulerPausedBanner => Get(nameof(SchedulerPausedBanner));
    public static string ConfirmDeleteTaskTitle => Get(nameof(ConfirmDeleteTaskTitle));
    public static string ConfirmDeleteTask => Get(nameof(ConfirmDeleteTask));
    public static string ConfirmMaintenanceDeleteTitle => Get(nameof(ConfirmMaintenanceDeleteTitle));
    public static string ConfirmMaintenanceDelete => Get(nameof(ConfirmMaintenanceDelete));
    public static string RunningEditBlocked => Get(nameof(RunningEditBlocked));
    public static string NextRun => Get(nameof(NextRun));
    public static string LastResult => Get(nameof(LastResult));
    public static string Stale => Get(nameof(Stale));
    public static string Settings => Get(nameof(Settings));
    public static string AddStartMenuShortcut => Get(nameof(AddStartMenuShortcut));
    public static string RemoveStartMenuShortcut => Get(nameof(RemoveStartMenuShortcut));
    public static string StartMenuShortcutTarget => Get(nameof(StartMenuShortcutTarget));
    public static string StartMenuShortcutNotInstalled => Get(nameof(StartMenuShortcutNotInstalled));
    public static string CurrentExecutable => Get(nameof(CurrentExecutable));
    public static string RunOnWindowsStartup => Get(nameof(RunOnWindowsStartup));
    public static string ShortcutUpdateFailed => Get(nameof(ShortcutUpdateFailed));
    public static string Theme => Get(nameof(Theme));
    public static string BlueTheme => Get(nameof(BlueTheme));
    public static string RedTheme => Get(nameof(RedTheme));
    public static string FileExclusion => Get(nameof(FileExclusion));
    public static string FolderExclusion => Get(nameof(FolderExclusion));
    public static string FolderNameExclusion => Get(nameof(FolderNameExclusion));
    public static string RemoveSelectedExclusion => Get(nameof(RemoveSelectedExclusion));
    public static string RemoveAllExclusions => Get(nameof(RemoveAllExclusions));
    public static string NoExclusions => Get(nameof(NoExclusions));
    public static string BackupFolderHint => Get(nameof(BackupFolderHint));
    public static string RecoveryModeMessage => Get(nameof(RecoveryModeMessage));
    public static string MaintenanceIntro => Get(nameof(MaintenanceIntro));
    public static string MaintenanceRefreshCancelled => Get(nameof(MaintenanceRefreshCancelled));
    public static string MaintenanceAdoptTitle => Get(nameof(MaintenanceAdoptTitle));
    public static string MaintenanceAdoptText => Get(nameof(MaintenanceAdoptText));
    public static string MaintenanceAdoptButton => Get(nameof(MaintenanceAdoptButton));
    public static string ConfirmMaintenanceAdoptTitle => Get(nameof(ConfirmMaintenanceAdoptTitle));
    public static string ConfirmMaintenanceAdopt => Get(nameof(ConfirmMaintenanceAdopt));
    public static string FolderUnavailable => Get(nameof(FolderUnavailable));
    public static string SourceFolderRequiredForExclusion => Get(nameof(SourceFolderRequiredForExclusion));
    public static string ExclusionMustBeInsideSource => Get(nameof(ExclusionMustBeInsideSource));
    public static string TaskCannotBeSaved => Get(nameof(TaskCannotBeSaved));
    public static string InvalidTimeOfDay => Get(nameof(InvalidTimeOfDay));
    /// <summary>
    /// Adding a text means adding both a property here and an entry with the same name in the
    /// resource set. Translated sets also need that entry, or the neutral text is shown for their
    /// culture.
    /// </summary>
    public static string ValuePrompt => Get(nameof(ValuePrompt));
}
