/*
 * Base class for one numbered migration. Subclasses override the three task-returning hooks, and
 * Migrate gathers the tasks for the requested mode plus the shared ones, then blocks until all of
 * them finish.
 */
using Shared.Debug;

namespace Stratus.WindowsClient.Migration;
public abstract class MigrationTemplate : IMigration
{
    public int Id { get; }

    protected MigrationTemplate(int id)
    {
        Id = id;
    }

    public void Migrate(MigrateType migrateType)
    {
        Log.Debug($"Starting migration tasks for '{Id}'");
        var runList = new List<Task>();
        switch (migrateType)
        {
            // Application mode runs MigrationApplication and System mode runs MigrationSystem; any
            // other mode runs only the shared tasks.
            case MigrateType.Application:
                runList.AddRange(MigrationApplication());
                break;
            case MigrateType.System:
                runList.AddRange(MigrationSystem());
                break;
        }
        runList.AddRange(MigrationShared());
        // Task.WaitAll rethrows task failures wrapped in an AggregateException. That exception
        // propagates out of RunMigration before storeRun is called, so no Id from that pass is
        // recorded.
        Task.WaitAll(runList.ToArray());
    }

    public virtual IEnumerable<Task> MigrationShared()
    {
        return new List<Task>();
    }

    public virtual IEnumerable<Task> MigrationApplication()
    {
        return new List<Task>();
    }

    public virtual IEnumerable<Task> MigrationSystem()
    {
        return new List<Task>();
    }
}
