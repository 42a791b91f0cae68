/*
 * A log with three levels; only errors can carry an exception.
 */
namespace Miravex.PcCare.Core.Logging;

public interface IAppLog
{
    void Info(string message);

    void Warn(string message);

    void Error(string message, Exception? exception = null);
}
