namespace IxvaZo.Misc
{
    public static class Time
    {
        /// <summary>
        /// Milliseconds since the Unix epoch, in UTC.
        /// </summary>
        public static long UnixTimeNowMS()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
