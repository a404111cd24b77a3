/*
 * A pipeline stage that drains a shared BlockingCollection on a task from the given factory until
 * cancelled.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Migrator.Core.Pipeline
{
    public interface IPipelineConsumer<T> : IPipelineComponent
    {
        Task Start(
            TaskFactory taskFactory,
            BlockingCollection<T> buffer,
            CancellationToken cancellationToken);
    }
}
