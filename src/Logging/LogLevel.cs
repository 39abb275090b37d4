/*
 * Two severities that each ISELDAVO2Logger call is tagged with.
 */
namespace SELDAVO.Logging
{
    public enum LogLevel
    {
        Debug,
        Error
    }

}
