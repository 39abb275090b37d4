namespace SELDAVO.Logging
{
    using System;

    /// <summary>
    /// Handed in by the library's caller, which decides where the lines go.
    /// </summary>
    public interface ISELDAVO2Logger
    {
        void Log(LogLevel level, string message);

        void Log(LogLevel level, Exception exception);
    }

}
