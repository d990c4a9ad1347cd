/*
 * Sinks for plain, error and debug log messages.
 */
namespace ValbeTo.Shared.Common;

public interface ILogger
{
    void Log(string message);

    void LogError(string message);

    void LogDebug(string message);
}
