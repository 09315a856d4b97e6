/*
 * Static tracing hub: level-filtered calls such as DebugInfo or Warning funnel into the private
 * Trace method. Trace stamps the current time onto the format and writes the message to a single
 * text box control and every registered listener, or to the console when neither is present. An
 * optional log file opened with OpenLogfile receives every message as well. The listener list and
 * the log writer are shared static state, each guarded by its own lock. FatalError and Assert
 * trace and then throw.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace TraceEnvironment
{
	//---------------------------------------------------------------
	public interface IXTraceControl
	{
		void WriteLine(String aFormat, params Object[] aObjects);
	}

	//---------------------------------------------------------------
	public class XTrace
	{
		//---------------------------------------------------------------
		public class FatalErrorException : ApplicationException 
		{
			public FatalErrorException(String aMessage) : base(aMessage) {}
		}

        //---------------------------------------------------------------
        public class AssertionFailedException : ApplicationException
        {
            public AssertionFailedException(String aMessage) : base(aMessage) { }
        }

        //---------------------------------------------------------------
        // Control
        //---------------------------------------------------------------
		static XLevel level = XLevel.DebugInfo;

        /// <summary>
        /// Default is DebugInfo, so every message passes; each method traces only when Level is at
        /// or below its own enum value, so Warning suppresses DebugInfo and ReleaseInfo.
        /// </summary>
        static public XLevel Level
        {
            get { return XTrace.level; }
            set { XTrace.level = value; }
        }

        //---------------------------------------------------------------
        static StreamWriter streamWriter = null;
        static Object streamWriterLock = new Object();
        //---------------------------------------------------------------
        static XTraceControl traceControl = null;
		/// <summary>
		/// Write-only; setting null detaches the control. While it is set, it gets each message
		/// before the listeners, and the console is not used.
		/// </summary>
		public static XTraceControl TraceControl
		{
            set { XTrace.traceControl = value; }
        }

        //---------------------------------------------------------------
        static LinkedList<IXTraceControl> traceControlCollection = new LinkedList<IXTraceControl>();
		/// <summary>
		/// There is no duplicate check, so a listener added twice receives each message twice.
		/// </summary>
		public static void AddListener(IXTraceControl traceControl)
		{
			lock(traceControlCollection)
            {
                XTrace.traceControlCollection.AddLast(traceControl);
            }
        }

        /// <summary>
        /// Removes only the first matching entry, and returns false when the listener was not
        /// registered.
        /// </summary>
        public static Boolean RemoveListener(IXTraceControl traceControl)
        {
			lock(traceControlCollection)
            {
                return XTrace.traceControlCollection.Remove(traceControl);
			}
        }
        
        //---------------------------------------------------------------
        private static void Trace(String aFormat, params Object[] aObjects)
        {
			// The timestamp is joined onto the format itself, so every target, the log file
			// included, gets the same stamped text.
			aFormat = DateTime.Now.ToString() + ": " + aFormat;

			if (traceControl != null || traceControlCollection.Count > 0)
			{
				if (traceControl != null)
				{
					traceControl.WriteLine(aFormat, aObjects); 
				}

				lock(traceControlCollection)
				{									
					var currentNode = traceControlCollection.First;

					// Removing items when iterating through the list requires iteration this way
					while (currentNode != null)
					{
                        // Storing next now, in case we delete current
                        var nextNode = currentNode.Next;
						// Any exception other than RemotingException leaves this method, so later
						// listeners and the log file miss that message.
						try
						{
							currentNode.Value.WriteLine(aFormat, aObjects);
						}
						// A remoting exception results from a disconnected client. Just remove them
						catch(System.Runtime.Remoting.RemotingException)
						{
							traceControlCollection.Remove(currentNode);
						}
                        currentNode = nextNode;
                    }
				}
			}
			else
			{
				// Reached only when no control and no listener is registered; the log file, if
				// open, is still written below.
				Console.WriteLine(aFormat, aObjects);
			}

            lock (streamWriterLock)
            {
                if (streamWriter != null)
                {
                    // The log file gets every message, whichever display target was used. Each
                    // line is flushed at once, so it is kept even if CloseLogfile is never called.
                    streamWriter.WriteLine(aFormat, aObjects);
                }
            }
        }

        //---------------------------------------------------------------
        public enum XLevel : int { DebugInfo, ReleaseInfo, Warning, Error };

        //---------------------------------------------------------------
        public static void DebugInfo(String aFormat, params Object[] aObjects)
        {
            // Example: with Level set to ReleaseInfo (1), the test 1 <= DebugInfo (0) is false and
            // the message is dropped.
            if (level <= XLevel.DebugInfo)
            {
                XTrace.Trace(aFormat, aObjects);
            }
        }

        //---------------------------------------------------------------
        public static void OpenLogfile(String aFileName)
        {
            lock (streamWriterLock)
            {
                // The lock is still held while a failing Assert traces; Trace takes the same lock
                // again on this thread, which the reentrant Monitor allows, and the exception
                // leaves the first writer open.
                XTrace.Assert(streamWriter == null, "A Logfile is already open!");
                streamWriter = new StreamWriter(aFileName) { AutoFlush = true };
            }
        }

        //---------------------------------------------------------------
        public static void CloseLogfile()
        {
            lock (streamWriterLock)
            {
                XTrace.Assert(streamWriter != null, "No Logfile to close!");
                streamWriter.Close();
                streamWriter = null;
            }
        }

        //---------------------------------------------------------------
        public static void ReleaseInfo(String aFormat, params Object[] aObjects)
        {
            if (level <= XLevel.ReleaseInfo)
            {
                XTrace.Trace(aFormat, aObjects);
            }
        }

        //---------------------------------------------------------------
        public static void Warning(String aFormat, params Object[] aObjects)
        {
            if (level <= XLevel.Warning)
            {
                XTrace.Trace("WARNING: " + aFormat, aObjects);
            }
        }

        //---------------------------------------------------------------
        public static void Error(String aFormat, params Object[] aObjects)
        {
            if (level <= XLevel.Error)
            {
                XTrace.Trace("ERROR: " + aFormat, aObjects);
            }
        }

        //---------------------------------------------------------------
        public static void FatalError(String aFormat, params Object[] aObjects)
        {
            // The text is formatted first and passed as the argument to {0}, so braces in the
            // finished message are not parsed again; this runs at every Level and then always
            // throws.
            String message = String.Format(aFormat, aObjects);
            Trace("FATAL ERROR: {0}", message);
            throw new FatalErrorException(message);
        }

        //---------------------------------------------------------------
        public static void Assert(Boolean aCondition, String aFormat, params Object[] aObjects)
        {
            // The message is formatted before the condition is tested, so a format that does not
            // match its arguments throws FormatException even when the condition holds.
            String message = String.Format(aFormat, aObjects);
            if (!aCondition)
            {
                Trace("ASSERTION FAILED: {0}", message);
                throw new AssertionFailedException(message);
            }
        }
	}
}
