/*
 * Seven log levels whose values follow declaration order, from Debug as 0 to Override as 6.
 */
namespace IxvaZo
{
    public enum ELogLevel
    {
        Debug,
        Info,
        Verbose,
        Warning,
        Error,
        Success,
        Override,
    }
}
