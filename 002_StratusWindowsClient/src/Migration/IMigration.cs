namespace Stratus.WindowsClient.Migration;

/// <summary>
/// One step that carries an earlier version's data over; steps run in the order of their Id.
/// </summary>
public interface IMigration
{
    int Id { get; }

    void Migrate(MigrateType migrateType);
}
