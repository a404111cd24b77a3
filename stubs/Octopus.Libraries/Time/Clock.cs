// Replacement of Octopus.Time: the clock the migrator reads the time from.
using System;

namespace Octopus.Time
{
    public interface IClock
    {
        DateTimeOffset GetLocalTime();
    }

    public class SystemClock : IClock
    {
        public DateTimeOffset GetLocalTime()
        {
            return DateTimeOffset.Now;
        }
    }
}
