/*
 * The self-referencing constraint lets IsEquivalentTo compare a result with another of its own
 * type.
 */
namespace Octopus.Migrator.Core
{
    public interface IMigratorResult<T> where T : IMigratorResult<T>
    {
        bool IsEquivalentTo(T other);
    } 
}
