/*
 * Tests XTrace's static tracing: level filtering and message prefixes, the console fallback, fatal
 * errors and assertions that trace and then throw, the log file and its thread safety, adding and
 * removing listeners, contexts, and the trace control. Each test registers listeners through
 * Listen, and Dispose removes them and resets the level and control, because that state outlives a
 * test. Text checks and strips the timestamp the tests expect on every line.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using TraceEnvironment;

// XTrace holds static state: no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TraceEnvironment.Tests
{
	//---------------------------------------------------------------
	class RecordingListener : IXTraceControl
	{
		/// <summary>
		/// Each line this listener received, formatted here with String.Format, in order of
		/// arrival.
		/// </summary>
		public List<String> Lines = new List<String>();
		/// <summary>
		/// When set, each WriteLine throws it instead of recording, to simulate a failing or
		/// disconnected listener.
		/// </summary>
		public Exception ToThrow = null;

		public void WriteLine(String aFormat, params Object[] aObjects)
		{
			if (ToThrow != null)
			{
				throw ToThrow;
			}
			Lines.Add(String.Format(aFormat, aObjects));
		}
	}

	//---------------------------------------------------------------
	public class XTraceTests : IDisposable
	{
		RecordingListener listener = new RecordingListener();
		/// <summary>
		/// Holds each listener Listen registered, so Dispose removes exactly those.
		/// </summary>
		List<IXTraceControl> added = new List<IXTraceControl>();

		// Resets XTrace's static state after each test.
		public void Dispose()
		{
			foreach (IXTraceControl traceControl in added)
			{
				XTrace.RemoveListener(traceControl);
			}
			// Restores DebugInfo, which later tests rely on when they expect DebugInfo messages to
			// reach their listeners.
			XTrace.Level = XTrace.XLevel.DebugInfo;
			XTrace.TraceControl = null;
		}

		void Listen(IXTraceControl aTraceControl)
		{
			XTrace.AddListener(aTraceControl);
			added.Add(aTraceControl);
		}

		// Checks "<timestamp>: <text>" and returns the text.
		static String Text(String aLine)
		{
			// The ': ' that ends the timestamp is taken to be the first one after the first space,
			// so later ones, as in 'WARNING: x', stay in the returned text.
			Int32 split = aLine.IndexOf(": ", aLine.IndexOf(' '));
			// Parse throws if the prefix is not a timestamp, which fails the test.
			DateTime.Parse(aLine.Substring(0, split));
			return aLine.Substring(split + 2);
		}

		//---------------------------------------------------------------
		[Fact]
		public void LevelDropsLowerMessagesAndPrefixesTheRest()
		{
			Listen(listener);
			// At Warning, the DebugInfo and ReleaseInfo calls below are expected to be dropped.
			XTrace.Level = XTrace.XLevel.Warning;

			XTrace.DebugInfo("debug {0}", 1);
			XTrace.ReleaseInfo("release {0}", 2);
			XTrace.Warning("warning {0}", 3);
			XTrace.Error("error {0} {1}", 4, "x");

			Assert.Equal(2, listener.Lines.Count);
			Assert.Equal("WARNING: warning 3", Text(listener.Lines[0]));
			Assert.Equal("ERROR: error 4 x", Text(listener.Lines[1]));
		}

		//---------------------------------------------------------------
		[Fact]
		public void WithoutControlOrListenerMessagesGoToTheConsole()
		{
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			// Output is restored in finally, so a throwing call cannot leave later tests writing
			// into this StringWriter.
			Console.SetOut(output);
			try
			{
				// Dispose left no listener or control set, so the message is expected on the
				// console.
				XTrace.ReleaseInfo("to console {0}", 7);
			}
			finally
			{
				Console.SetOut(console);
			}
			Assert.Equal("to console 7", Text(output.ToString().TrimEnd()));
		}

		//---------------------------------------------------------------
		[Fact]
		public void FatalErrorTracesAtAnyLevelAndThrows()
		{
			Listen(listener);
			// Error is the highest level set here, yet FatalError is still expected to be traced.
			XTrace.Level = XTrace.XLevel.Error;

			// The argument '{1}' checks that arguments are inserted once and not formatted again:
			// the message stays 'failed: {1}'.
			var exception = Assert.Throws<XTrace.FatalErrorException>(() => XTrace.FatalError("failed: {0}", "{1}"));

			Assert.Equal("failed: {1}", exception.Message);
			Assert.Equal("FATAL ERROR: failed: {1}", Text(Assert.Single(listener.Lines)));
		}

		//---------------------------------------------------------------
		[Fact]
		public void AssertTracesAndThrowsOnlyWhenFalse()
		{
			Listen(listener);
			XTrace.Level = XTrace.XLevel.Error;

			// A true condition must neither trace nor throw.
			XTrace.Assert(true, "holds {0}", 1);
			Assert.Empty(listener.Lines);

			var exception = Assert.Throws<XTrace.AssertionFailedException>(() => XTrace.Assert(false, "broken {0}", 2));

			Assert.Equal("broken 2", exception.Message);
			Assert.Equal("ASSERTION FAILED: broken 2", Text(Assert.Single(listener.Lines)));
		}

		//---------------------------------------------------------------
		[Fact]
		public void LogfileHoldsEveryMessage()
		{
			String path = Path.GetTempFileName();
			Listen(listener);

			XTrace.OpenLogfile(path);
			try
			{
				XTrace.DebugInfo("first {0}", 1);
				// A message is in the file at once, not only after CloseLogfile.
				using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				{
					Assert.Equal("first 1", Text(reader.ReadLine()));
				}
				// Opening a second time is expected to throw and to trace the assertion, which
				// becomes the file's second line.
				Assert.Throws<XTrace.AssertionFailedException>(() => XTrace.OpenLogfile(path));
				XTrace.Error("second");
			}
			finally
			{
				XTrace.CloseLogfile();
			}
			// No file is open at this point, so this assertion reaches only the listener, as its
			// fourth line after 'first 1', the first assertion and 'second'.
			Assert.Throws<XTrace.AssertionFailedException>(() => XTrace.CloseLogfile());

			String[] logged = File.ReadAllLines(path);
			File.Delete(path);
			Assert.Equal(new[] { "first 1", "ASSERTION FAILED: A Logfile is already open!", "ERROR: second" },
				Array.ConvertAll(logged, Text));
			Assert.Equal("ASSERTION FAILED: No Logfile to close!", Text(listener.Lines[3]));
		}

		//---------------------------------------------------------------
		[Fact]
		public void LogfileKeepsWholeLinesFromThreadsWhileItIsOpenedAndClosed()
		{
			Listen(listener);
			Exception failure = null;
			ThreadStart log = () =>
			{
				try
				{
					// With 20000 messages each, both threads keep writing through many open and
					// close cycles.
					for (Int32 i = 0; i < 20000; i++)
					{
						XTrace.DebugInfo("message {0} in one piece", i);
					}
				}
				catch (Exception exception)
				{
					// The exception is kept so the test thread can assert on it.
					failure = exception;
				}
			};
			Thread first = new Thread(log), second = new Thread(log);
			first.Start();
			second.Start();
			List<String> paths = new List<String>();
			// Each file is open for about a millisecond while both threads write, so writes race
			// with OpenLogfile and CloseLogfile.
			while (first.IsAlive || second.IsAlive)
			{
				paths.Add(Path.GetTempFileName());
				XTrace.OpenLogfile(paths[paths.Count - 1]);
				Thread.Sleep(1);
				XTrace.CloseLogfile();
			}

			Assert.Null(failure);
			foreach (String path in paths)
			{
				foreach (String line in File.ReadAllLines(path))
				{
					// A torn or interleaved line would fail this match or Text's timestamp parse.
					Assert.Matches(@"^message \d+ in one piece$", Text(line));
				}
				File.Delete(path);
			}
		}

		//---------------------------------------------------------------
		[Fact]
		public void ListenersAreAddedRemovedAndDroppedOnlyWhenDisconnected()
		{
			// A RemotingException marks a disconnected listener, which XTrace is expected to drop
			// at its first failed write.
			RecordingListener disconnected = new RecordingListener { ToThrow = new RemotingException("gone") };
			RecordingListener last = new RecordingListener();
			Listen(listener);
			Listen(disconnected);
			Listen(last);

			// A listener that was never added cannot be removed.
			Assert.False(XTrace.RemoveListener(new RecordingListener()));
			XTrace.DebugInfo("one");
			// From here on this listener would record, so its empty Lines at the end shows it was
			// already dropped.
			disconnected.ToThrow = null;
			XTrace.DebugInfo("two");
			Assert.True(XTrace.RemoveListener(last));
			// It was dropped after 'one', so removal finds nothing.
			Assert.False(XTrace.RemoveListener(disconnected));
			XTrace.DebugInfo("three");
			// Any other exception reaches the caller, and the listener stays.
			Listen(new RecordingListener { ToThrow = new InvalidOperationException("broken") });
			Assert.Throws<InvalidOperationException>(() => XTrace.DebugInfo("four"));
			Assert.Throws<InvalidOperationException>(() => XTrace.DebugInfo("five"));

			// Listener was added before the throwing one and still received 'four' and 'five'.
			Assert.Equal(new[] { "one", "two", "three", "four", "five" }, listener.Lines.ConvertAll(Text));
			Assert.Empty(disconnected.Lines);
			// last was removed before 'three'.
			Assert.Equal(new[] { "one", "two" }, last.Lines.ConvertAll(Text));
		}

		//---------------------------------------------------------------
		[Fact]
		public void ContextPrefixesDebugInfoAndForwardsTheRest()
		{
			XTraceContext context = new XTraceContext("Net");
			Listen(listener);

			// Only DebugInfo gets the context's name as a prefix, giving 'Net: debug 1'. The other
			// calls give the same text as XTrace's own methods.
			context.DebugInfo("debug {0}", 1);
			context.RelesaeInfo("release {0}", 2);
			context.Warning("warning");
			context.Error("error");
			context.Assert(true, "holds");
			Assert.Throws<XTrace.AssertionFailedException>(() => context.Assert(false, "assert"));
			Assert.Throws<XTrace.FatalErrorException>(() => context.FatalError("fatal {0}", 3));

			Assert.Equal(new[] { "Net: debug 1", "release 2", "WARNING: warning", "ERROR: error",
				"ASSERTION FAILED: assert", "FATAL ERROR: fatal 3" }, listener.Lines.ConvertAll(Text));
		}

		//---------------------------------------------------------------
		[Fact]
		public void TraceControlShowsEveryLine()
		{
			using (XTraceControl traceControl = new XTraceControl { Multiline = true })
			{
				XTrace.TraceControl = traceControl;

				XTrace.DebugInfo("one");
				XTrace.Warning("two");
				XTrace.Error("three");

				// The text ends with a line break, so the last of its Lines is empty.
				Assert.Equal(new[] { "one", "WARNING: two", "ERROR: three", "" },
					Array.ConvertAll(traceControl.Lines, aLine => aLine.Length == 0 ? aLine : Text(aLine)));
			}
		}

		//---------------------------------------------------------------
		[Fact]
		public void TraceControlShowsLinesFromOtherThreadsOnItsOwn()
		{
			using (XTraceControl traceControl = new XTraceControl { Multiline = true })
			{
				// Gives the control a handle on this thread, which WinForms needs before it can
				// run work from another thread on the control's thread.
				traceControl.CreateControl();
				XTrace.TraceControl = traceControl;

				Thread worker = new Thread(() => XTrace.ReleaseInfo("from worker"));
				worker.Start();
				worker.Join();
				// The worker's text is expected to arrive later. The loop pumps messages for up to
				// 100 rounds of 10 ms, about one second, until text appears.
				for (Int32 i = 0; i < 100 && traceControl.TextLength == 0; i++)
				{
					Application.DoEvents();
					Thread.Sleep(10);
				}

				Assert.Equal("from worker", Text(traceControl.Lines[0]));
			}
		}
	}
}
