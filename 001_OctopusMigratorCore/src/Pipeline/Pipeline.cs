/*
 * Chains a source, transform steps and a consumer that run as tasks, passing items through bounded
 * BlockingCollections so a full buffer makes the stage feeding it wait. Each stage links to the
 * one before it, and waiting at the end walks that chain to collect every task. All stages share
 * one CancellationTokenSource linked to the caller's token; the stages built here cancel it when
 * they throw, then rethrow. They also complete their output in a finally block, which ends the
 * loops downstream. Results leave through Sink or by enumerating the last stage.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Migrator.Core.Pipeline
{
    public class Pipeline
    {
        /// <summary>
        /// Link to the upstream stage, walked by AllTasks; null for a stage started from a source
        /// and for a segment.
        /// </summary>
        protected readonly Pipeline Previous;
        protected readonly TaskFactory TaskFactory;
        protected readonly CancellationTokenSource CancellationTokenSource;

        /// <summary>
        /// Task that fills this stage's buffer; stays null for a segment, and AllTasks skips it
        /// then.
        /// </summary>
        protected Task Task;

        protected Pipeline(TaskFactory taskFactory, CancellationTokenSource cancellationTokenSource)
        {
            TaskFactory = taskFactory;
            CancellationTokenSource = cancellationTokenSource;
            Previous = null;
        }

        protected Pipeline(Pipeline previous)
        {
            Previous = previous;
            TaskFactory = previous.TaskFactory;
            CancellationTokenSource = previous.CancellationTokenSource;
        }

        public static Pipeline<T> Start<T>(IPipelineProducer<T> producer, int bufferSize, CancellationToken cancellationToken)
        {
            // A linked source lets the pipeline cancel itself on failure without cancelling the
            // caller's token, while the caller's cancellation still reaches every stage.
            return new Pipeline<T>(producer, bufferSize, CancellationTokenSource.CreateLinkedTokenSource(cancellationToken));
        }

        public static Pipeline<T> Start<T>(IEnumerable<T> enumerable, int bufferSize, CancellationToken cancellationToken)
        {
            return new Pipeline<T>(enumerable, bufferSize, CancellationTokenSource.CreateLinkedTokenSource(cancellationToken));
        }

        protected IEnumerable<Task> AllTasks()
        {
            Pipeline builder = this;
            // Throws on the 1001st link walked, so a cycle through Previous cannot loop forever.
            var safety = 1000;
            while (builder != null)
            {
                if (builder.Task != null)
                    yield return builder.Task;
                builder = builder.Previous;

                if (safety-- == 0)
                    throw new Exception("AllTasks got stuck");
            }
        }
    }

    public static class PipelineExtensions
    {
        public static Pipeline<T> Start<T>(this IEnumerable<T> enumerable, int bufferSize, CancellationToken cancellationToken)
        {
            return Pipeline.Start(enumerable, bufferSize, cancellationToken);
        }
    }

    public class Pipeline<T> : Pipeline, IEnumerable<T>
    {
        readonly BlockingCollection<T> buffer;

        public Exception Exception { get; set; }

        internal Pipeline(IPipelineProducer<T> producer, int bufferSize, CancellationTokenSource cancellationTokenSource)
            : base(
                new TaskFactory(TaskCreationOptions.LongRunning, TaskContinuationOptions.LongRunning),
                cancellationTokenSource)
        {
            // bufferSize must be positive, since BlockingCollection rejects a bounded capacity of
            // zero or less.
            buffer = new BlockingCollection<T>(bufferSize);
            Task = producer.Start(TaskFactory, buffer, cancellationTokenSource.Token);
        }

        internal Pipeline(IEnumerable<T> enumerable, int bufferSize, CancellationTokenSource cancellationTokenSource)
            : base(
                new TaskFactory(TaskCreationOptions.LongRunning, TaskContinuationOptions.LongRunning),
                cancellationTokenSource)
        {
            var token = CancellationTokenSource.Token;
            buffer = new BlockingCollection<T>(bufferSize);
            Task = TaskFactory.StartNew(() =>
            {
                try
                {
                    foreach (var item in enumerable)
                    {
                        // Blocks while the buffer is full and stops with
                        // OperationCanceledException once the token is cancelled, which is
                        // swallowed below as a normal stop.
                        buffer.Add(item, token);
                    }
                }
                catch(OperationCanceledException)
                {
                }
                catch (Exception)
                {
                    // Cancelling the shared source stops every other stage before the error is
                    // rethrown into this task.
                    cancellationTokenSource.Cancel();
                    throw;
                }
                finally
                {
                    // Completes the buffer even on failure, so the next stage's consuming loop
                    // ends instead of waiting forever.
                    buffer.CompleteAdding();
                }
            }, token, TaskCreationOptions.LongRunning, TaskScheduler.Current);
        }

        Pipeline(Pipeline previous, BlockingCollection<T> buffer, Task nextTask)
            : base(previous)
        {
            this.buffer = buffer;
            Task = nextTask;
        }

        /// <summary>
        /// A segment: it has no tasks of its own and waits for none upstream, which go on
        /// filling the segments that follow it.
        /// </summary>
        Pipeline(TaskFactory taskFactory, CancellationTokenSource cancellationTokenSource, BlockingCollection<T> buffer)
            : base(taskFactory, cancellationTokenSource)
        {
            this.buffer = buffer;
        }

        public Pipeline<U> Then<U>(IPipelineConsumerProducer<T, U> step, int bufferSize)
        {
            //NOTE: passing BufferSize implies backpressure
            var outputBuffer = new BlockingCollection<U>(bufferSize);
            // The step reads this stage's buffer and writes outputBuffer on its own task; the
            // returned stage links back to this one so that task is waited on too.
            var nextTask = step.Start(TaskFactory, buffer, outputBuffer, CancellationTokenSource.Token);

            return new Pipeline<U>(this, outputBuffer, nextTask);
        }

        public Pipeline<U> Then<U>(Func<T, U> step, int bufferSize)
        {
            var token = CancellationTokenSource.Token;
            var outputBuffer = new BlockingCollection<U>(bufferSize);

            var nextTask = TaskFactory.StartNew(() =>
            {
                try
                {
                    foreach (var item in buffer.GetConsumingEnumerable(token))
                    {
                        // Rechecked per item so a cancellation that arrives while items remain
                        // does not run the step on them.
                        if (token.IsCancellationRequested)
                            break;
                        // A step that throws lands in the catch below, cancelling the whole
                        // pipeline.
                        var converted = step.Invoke(item);
                        outputBuffer.Add(converted, token);
                    }
                }
                catch(OperationCanceledException)
                {
                }
                catch (Exception)
                {
                    CancellationTokenSource.Cancel();
                    throw;
                }
                finally
                {
                    outputBuffer.CompleteAdding();
                }
            }, token, TaskCreationOptions.LongRunning, TaskScheduler.Current);

            return new Pipeline<U>(this, outputBuffer, nextTask);
        }

        public void Sink(IPipelineConsumer<T> sink)
        {
            var sinkTask = sink.Start(TaskFactory, buffer, CancellationTokenSource.Token);
            // Waits for every upstream task first, so a source or step fault is thrown as an
            // AggregateException before the sink is waited on.
            Task.WaitAll(AllTasks().ToArray());
            sinkTask.Wait();
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Each enumerator removes the items it reads, so two enumerations of the same stage
            // split one buffer rather than each seeing every item.
            return new PipelineSink(this, buffer, CancellationTokenSource.Token);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Splits the stream into consecutive runs of items with equal segmenter values, each run
        /// fed to its own inner pipeline; e.g. keys A, A, B, A give three segments: (A, A), (B),
        /// (A).
        /// </summary>
        public Pipeline<Pipeline<T>> SegmentParallel<U>(Func<T, U> segmenter, int outerBufferSize, int innerBufferSize) where U : IEquatable<U>
        {
            var token = CancellationTokenSource.Token;
            var outputBuffer = new BlockingCollection<Pipeline<T>>(outerBufferSize);

            var nextTask = TaskFactory.StartNew(() =>
            {
                U lastValue = default(U);
                BlockingCollection<T> currentBuffer = null;
                try
                {
                    foreach (var item in buffer.GetConsumingEnumerable(token))
                    {
                        if (token.IsCancellationRequested)
                            break;

                        // Null items are dropped before the segmenter sees them.
                        if (item == null)
                            continue;

                        var value = segmenter.Invoke(item);
                        // The check on currentBuffer covers the first item, when lastValue still
                        // holds only its default.
                        if ((currentBuffer == null) || (!lastValue.Equals(value)))
                        {
                            // Completing the previous run lets the reader of that inner pipeline
                            // finish before the next one is handed out.
                            if (currentBuffer != null)
                                currentBuffer.CompleteAdding();

                            lastValue = value;

                            currentBuffer = new BlockingCollection<T>(innerBufferSize);
                            Pipeline<T> nextPipeline = new Pipeline<T>(TaskFactory, CancellationTokenSource, currentBuffer);
                            // Blocks when outerBufferSize segments are waiting to be read, and the
                            // inner Add below blocks once innerBufferSize items of the current run
                            // are unread, so a slow segment reader stalls the whole split.
                            outputBuffer.Add(nextPipeline, token);
                        }
                        currentBuffer.Add(item, token);
                    }
                }
                catch(OperationCanceledException)
                {
                }
                catch (Exception)
                {
                    CancellationTokenSource.Cancel();
                    throw;
                }
                finally
                {
                    // Closes the last open run as well as the outer buffer, so both kinds of
                    // reader stop.
                    if (currentBuffer != null)
                        currentBuffer.CompleteAdding();
                    outputBuffer.CompleteAdding();
                }
            }, token, TaskCreationOptions.LongRunning, TaskScheduler.Current);

            return new Pipeline<Pipeline<T>>(this, outputBuffer, nextTask);
        }

        class PipelineSink : IEnumerator<T>
        {
            readonly Pipeline<T> pipeline;
            readonly IEnumerator<T> enumerator; 

            public PipelineSink(Pipeline<T> pipeline, BlockingCollection<T> source, CancellationToken cancellationToken)
            {
                this.pipeline = pipeline;
                // Reading takes items out of the buffer; cancellation surfaces here as
                // OperationCanceledException.
                enumerator = source.GetConsumingEnumerable(cancellationToken).GetEnumerator();
            }

            public T Current { get { return enumerator.Current; } }

            public void Dispose()
            {
                enumerator.Dispose();
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                try
                {
                    if (enumerator.MoveNext())
                        return true;
                }
                catch (OperationCanceledException)
                {
                }

                // On end of data or on cancellation, waits for every stage so a fault is thrown
                // from MoveNext rather than lost.
                Task.WaitAll(pipeline.AllTasks().ToArray());
                return false;
            }

            public void Reset()
            {
                enumerator.Reset();
            }
        }
    }
}
