/*
 * Three kinds of log entry: event, error and boot.
 */
namespace AFDAU_LogSet
{
    public enum LogType
    {
        EVENT,
        ERROR,
        BOOT,
    }
}
