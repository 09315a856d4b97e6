/*
 * Wraps the static XTrace calls for one named source; only DebugInfo adds the stored context name,
 * and the other methods forward their arguments unchanged.
 */
using System;

namespace TraceEnvironment
{
	public class XTraceContext
	{
		private String contextName;

		public XTraceContext(String aContextName)
		{
			contextName = aContextName;
		}

		public void DebugInfo(String aFormat, params Object[] aObjects)
		{
			// Example: with context "Net", DebugInfo("up {0}", 3) traces "Net: up 3" after the
			// timestamp.
			XTrace.DebugInfo(contextName + ": " + aFormat, aObjects);
		}

        /// <summary>
        /// Forwards to XTrace.ReleaseInfo, so Level filtering applies there.
        /// </summary>
        public void RelesaeInfo(String aFormat, params Object[] aObjects)
        {
            XTrace.ReleaseInfo(aFormat, aObjects);
        }

        public void Warning(String aFormat, params Object[] aObjects)
        {
            XTrace.Warning(aFormat, aObjects);
        }

        public void Error(String aFormat, params Object[] aObjects)
        {
            XTrace.Error(aFormat, aObjects);
        }

        public void FatalError(String aFormat, params Object[] aObjects)
        {
            XTrace.FatalError(aFormat, aObjects);
        }

        public void Assert(Boolean aCondition, String aFormat, params Object[] aObjects)
        {
            XTrace.Assert(aCondition, aFormat, aObjects);
        }
    }
}
