/*
 * Builds a window filled by an XTraceControl, sets that control as XTrace's display, and opens the
 * log file named by the first argument, closing it when the window closes. Once the window is
 * shown, it sends one message of each kind, one through a context, and one from a worker thread.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using TraceEnvironment;

namespace TraceDemo
{
	//---------------------------------------------------------------
	// A window that shows the trace; the first argument names the log file.
	static class Program
	{
		[STAThread]
		static void Main(String[] args)
		{
			Form form = new Form { Text = "TraceDemo", Width = 640, Height = 320 };
			XTraceControl traceControl = new XTraceControl { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
			form.Controls.Add(traceControl);
			XTrace.TraceControl = traceControl;

			if (args.Length > 0)
			{
				XTrace.OpenLogfile(args[0]);
				form.FormClosed += (sender, e) => XTrace.CloseLogfile();
			}

			form.Shown += (sender, e) =>
			{
				XTrace.DebugInfo("DebugInfo: {0} started", form.Text);
				XTrace.ReleaseInfo("ReleaseInfo: level is {0}", XTrace.Level);
				XTrace.Warning("something looks odd");
				XTrace.Error("something went wrong");
				new XTraceContext("Demo").DebugInfo("a message through a context");
				// This message comes from a thread other than the window's, the case
				// TraceControlShowsLinesFromOtherThreadsOnItsOwn checks.
				new Thread(() => XTrace.ReleaseInfo("from worker thread {0}", Thread.CurrentThread.ManagedThreadId)).Start();
			};

			Application.Run(form);
		}
	}
}
