using System;
using System.Windows.Forms;

namespace TraceEnvironment
{
	public class XTraceControl : TextBox, IXTraceControl
	{
        private delegate void delegateAddNewLine(String aLine);
        /// <summary>
        /// Appends one line to the text box and scrolls so the newest line is visible. Calls from
        /// other threads are queued to the UI thread.
        /// </summary>
        private void AddNewLine(String line)
		{
            if (InvokeRequired)
            {
                // BeginInvoke returns without waiting, so lines written from worker threads show
                // up later than the call that produced them.
                BeginInvoke(new delegateAddNewLine(AddNewLine), new Object[] { line });
                return;
            }

			Int32 newLength;
			String[] newLines;

            if (Lines != null)
            {
				// The array is one longer than Lines, and at least 2 long. The new line takes the
				// blank last line of Lines, and the last slot stays blank so the text ends with a
				// line break: ["a", ""] becomes ["a", line, ""].
				newLength = Math.Max(Lines.Length + 1, 2);
				newLines = new String[newLength];
                Lines.CopyTo(newLines, 0);
            }
            else
            {
				newLength = 2;
                newLines = new String[newLength];
            }

			newLines[newLength - 2] = line;
			newLines[newLength - 1] = "";
            Text = String.Join(Environment.NewLine, newLines);

			SelectionStart = TextLength;
			ScrollToCaret();
		}

		public void WriteLine(String aFormat, params Object[] aObjects)
		{
			// A message in which format items and arguments do not match throws a FormatException
			// here, before anything is added.
            AddNewLine(String.Format(aFormat, aObjects));
		}
	}
}
