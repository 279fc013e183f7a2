/*
 * Keeps jump-list recent-item tracking in step with a global app setting and moves the user's
 * custom title rules file from the old data-directory location to the path the title retriever
 * reports. The constructor applies the current settings, migrates the file, makes sure a rules
 * file exists, and only then subscribes to later setting changes. Dispose ends that subscription
 * and disposes the title retriever.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin: IDisposable
{
    private readonly CustomTitleRetreiver _customTitleRetreiver;
    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
    private readonly IDisposable _disposableAppSettingsSubscription;

    public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
    {
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        _customTitleRetreiver = customTitleRetreiver;

        var settings = appSettings.GetSnapshot();

        // Applies the current value right away; later changes come through the subscription made
        // at the end of the constructor.
        UpdateService(settings);
        MigrateUserRulesFileFromPluginToApp(Path.Combine(settings.DataDir(), "CustomTitlePlugin-LocalRules.txt"), _customTitleRetreiver.GetLocalRulesFilePath());
        // Runs after migration so that a moved file is kept; only when no file ends up at the new
        // path is one written holding the default text.
        CleanupImportedRulesFromPluginDir(_customTitleRetreiver.GetLocalRulesFilePath());

        _disposableAppSettingsSubscription = appSettings.SafeSubscribe(UpdateService);
    }

    private void UpdateService(IGlobalAppSettingsSnapshot appSettings)
    {
        // A missing setting reads as null and is treated as disabled.
        var isEnabled = appSettings.Get<bool?>("trackerAppTitleSources.jumpListRecentItems");

        _jumpListRecentFileRetriever.SetIsEnabled(isEnabled ?? false);
    }

    private void MigrateUserRulesFileFromPluginToApp(string previousUserRulesFilePath, string newUserRulesFilePath)
    {
        try
        {
            if (!File.Exists(previousUserRulesFilePath))
            {
                return;
            }
            else
            {
                var previousFileContent = File.ReadAllText(previousUserRulesFilePath);
                // An old file that still holds only the default text has nothing worth keeping, so
                // it is deleted rather than moved.
                if (previousFileContent == Resource.DefaultText)
                {
                    File.Delete(previousUserRulesFilePath);
                }
                else if (!File.Exists(newUserRulesFilePath))
                {
                    PrepareDirectoryIfNeeded(newUserRulesFilePath);
                    File.Move(previousUserRulesFilePath, newUserRulesFilePath);
                }
                else if (File.ReadAllText(newUserRulesFilePath) == Resource.DefaultText)
                {
                    // The existing file is deleted first because File.Move throws when the
                    // destination exists; a new file with custom content is never replaced, and
                    // the old file then stays where it is.
                    File.Delete(newUserRulesFilePath);
                    File.Move(previousUserRulesFilePath, newUserRulesFilePath);
                }
            }
        }
        catch (Exception e)
        {
            // Any I/O failure is logged and swallowed so that plugin construction still completes.
            ApplicationLog.WriteError(e);
        }
    }

    private void CleanupImportedRulesFromPluginDir(string userRulesFilePath)
    {
        try
        {
            if (!File.Exists(userRulesFilePath))
            {
                PrepareDirectoryIfNeeded(userRulesFilePath);
                File.WriteAllText(userRulesFilePath, Resource.DefaultText);
                ApplicationLog.WriteInfo("CustomTitle plugin clearing import rules file at {file}", userRulesFilePath);
            }
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    private static void PrepareDirectoryIfNeeded(string filePath)
    {
        var dirPath = Path.GetDirectoryName(filePath);
        // GetDirectoryName returns null for a root path, so no directory is created then.
        if (dirPath != null && !Directory.Exists(dirPath))
            Directory.CreateDirectory(dirPath);
    }

    public void Dispose()
    {
        _disposableAppSettingsSubscription.Dispose();
        _customTitleRetreiver.Dispose();
    }
}
