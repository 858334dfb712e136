/*
 * Builds FileLogger instances; a child logger's name is the outer logger's SourceName, then a
 * space, then the new name.
 */
using System;
using CeUpgraderCommon;

namespace CeUpgrader.Logger
{
    public class LoggerFactory
    {
        public ILogger CreateLogger(string sourceName)
        {
            return new FileLogger(sourceName);
        }
        
        internal ILogger CreateLogger(ILogger outerLogger, string sourceName)
        {
            // outerLogger must be a FileLogger or the cast throws; the child starts with default
            // levels, not the outer logger's.
            return new FileLogger(((FileLogger) outerLogger).SourceName + " " + sourceName);
        }

        internal FileLogger StubLogger { get; } = new FileLogger(String.Empty);
    }
}
