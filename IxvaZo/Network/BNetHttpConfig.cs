/*
 * Tuning values for BNetHttpClient's pool: buffer size in bytes, connections per scheme/host/port,
 * and age, idle and use limits checked by IsInvalid.
 */
namespace IxvaZo.Network
{
    public static class BNetHttpConfig
    {
        public const int ConnectionBufferSize = 32768;
        public static int MaxConnectionPerHostPortScheme = 20;
        /// <summary>
        /// In milliseconds: 300000 ms is 5 minutes of total age and 60000 ms is 1 minute idle.
        /// </summary>
        public static int ConnectionMaxOpenTime = 300000;
        public static int ConnectionMaxIdleTime = 60000;
        public static int ConnectionMaxUse = 1000;
    }
}
