/*
 * Wraps a logger so each message is prefixed with "[n] ", where n is the item's hash code. The
 * hash code is read once at construction and captured in the transform handed to TransformLogger.
 */
using Castle.Core.Logging;

namespace EzDotNetUtil.Logging
{
    /// <summary>
    /// An <see cref="ILogger"/> that prefixes each log entry with an item identifier.
    /// </summary>
    public class IdentifierAppendingLogger<ITEM> : TransformLogger
    {
        public IdentifierAppendingLogger(ILogger logger, ITEM item)
            : this(logger, GetIdentifier(item))
        {
        }

        private IdentifierAppendingLogger(ILogger logger, int identifier)
            : base(logger, logEntry => TransformLogEntry(identifier, logEntry))
        {
        }

        private static int GetIdentifier(ITEM item)
        {
            // Hash codes need not be unique, so distinct items can share a prefix.
            return item.GetHashCode();
        }

        private static string TransformLogEntry(int identifier, string logEntry)
        {
            return string.Format("[{0}] {1}", identifier, logEntry);
        }
    }
}
