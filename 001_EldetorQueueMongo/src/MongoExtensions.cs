/*
 * Extension methods converting between Unix time in whole seconds and UTC DateTime values.
 */
using System;

namespace Eldetor.Queue.Mongo
{
    public static class MongoExtensions
    {
        private static DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static DateTime FromUnixTime(this long unixTime)
        {
            return epoch.AddSeconds(unixTime);
        }

        public static long ToUnixTime(this DateTime date)
        {
            // 621355968000000000 is the tick count of 1970-01-01 UTC. Integer division by
            // 10,000,000 ticks per second drops fractional seconds.
            return (date.ToUniversalTime().Ticks - 621355968000000000) / 10000000;
        }
    }
}
