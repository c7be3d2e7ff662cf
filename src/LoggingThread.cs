/*
 * Declares two empty internal classes with no fields or behavior.
 */
using System;

namespace GC.DAQ
{
    internal class LoggingThread
    {
    }

    internal class LoggingOptions
    {
        public LoggingOptions()
        {
            
        }
    }

}
