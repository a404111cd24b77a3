/*
 * A middle pipeline stage: it reads from one BlockingCollection and writes to another, running on
 * the given task factory under the cancellation token.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Migrator.Core.Pipeline
{
    public interface IPipelineConsumerProducer<T, U>
    {
        Task Start(
            TaskFactory taskFactory,
            BlockingCollection<T> inputbuffer,
            BlockingCollection<U> outputbuffer,
            CancellationToken cancellationToken);
    }
}
