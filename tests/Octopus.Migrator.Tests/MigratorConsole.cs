using Xunit;

namespace Octopus.Migrator.Tests
{
    /// <summary>
    /// The tests that run the migrator's start: it writes to the console, which they read, so they
    /// run one at a time and apart from every other test.
    /// </summary>
    [CollectionDefinition(nameof(MigratorConsole), DisableParallelization = true)]
    public class MigratorConsole
    {
    }
}
