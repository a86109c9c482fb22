/*
 * Applies pending migrations from the Migrations list in list order, skipping any whose Id is at
 * or below SettingsManager.LastMigration, then saves the Id of the last one applied.
 */
using Shared.Debug;
using Stratus.WindowsClient.SettingsManagement;

namespace Stratus.WindowsClient.Migration;

public static class MigrationShared
{
    public static void RunMigration(MigrateType type)
    {
        RunMigration(SettingsManager.LastMigration, m => m.Migrate(type), lastRun => SettingsManager.LastMigration = lastRun);
    }

    private static void RunMigration(int lastMigration, Action<MigrationTemplate> runMigration, Action<int> storeRun)
    {
        var lastRun = -1;
        Migrations.ForEach(migration =>
        {
            if (migration.Id <= lastMigration)
            {
                // Already run migration
                return;
            }
            Log.Info($"Apply migration file '{migration.Id}'");
            runMigration.Invoke(migration);
            lastRun = migration.Id;
        });
        // Nothing is saved when no migration ran, so the stored value stays as it was; for
        // example, a stored 3 with Ids 1 to 3 remains 3.
        if (lastRun != -1)
        {
            storeRun(lastRun);
        }
    }
    private static readonly List<MigrationTemplate> Migrations = new();
}
