// Stand-in for the Log4Net.Async package (AsyncForwardingAppender, ParallelForwardingAppender),
// which NuGet does not serve. Own code on top of log4net's ForwardingAppender: each logging event is
// handed to the attached appenders off the caller's thread.
using System.Collections.Concurrent;
using log4net.Appender;
using log4net.Core;

namespace Log4Net.Async
{
    /// <summary>
    /// Queues the events and writes them on one background thread, in the order they were logged.
    /// </summary>
    public class AsyncForwardingAppender : ForwardingAppender
    {
        private readonly BlockingCollection<LoggingEvent> queue = new();
        private Thread? worker;

        public override void ActivateOptions()
        {
            base.ActivateOptions();
            if (worker != null)
                return;
            worker = new Thread(() =>
            {
                foreach (var loggingEvent in queue.GetConsumingEnumerable())
                    base.Append(loggingEvent);
            }) { IsBackground = true, Name = nameof(AsyncForwardingAppender) };
            worker.Start();
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            // The caller's thread, user and context are read now, not when the event is written.
            loggingEvent.Fix = FixFlags.All;
            queue.Add(loggingEvent);
        }

        protected override void OnClose()
        {
            queue.CompleteAdding();
            worker?.Join();
            base.OnClose();
        }
    }

    /// <summary>
    /// Writes each event on the thread pool; events may be written concurrently and out of order.
    /// </summary>
    public class ParallelForwardingAppender : ForwardingAppender
    {
        protected override void Append(LoggingEvent loggingEvent)
        {
            loggingEvent.Fix = FixFlags.All;
            // Each attached appender serialises its own writes (AppenderSkeleton.DoAppend locks).
            Task.Run(() => base.Append(loggingEvent));
        }
    }
}
