/*
 * Runs a plug-in command inside a test with its console input and output redirected, and with a
 * Windows Forms timer that hands every dialog that becomes visible to a caller-supplied handler.
 * The timer polls `Application.OpenForms` every 150 ms, and the handler runs later through
 * `BeginInvoke`. The original console streams are restored in a `finally`, even when the command
 * throws. Small reflection and control-tree helpers let the handler read private fields and press
 * buttons by caption.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AxisBridge.Tests
{
    /// <summary>Runs a command of the plug-in as the example host does: the command line answered from
    /// <c>input</c>, and each dialog handed to <c>onForm</c> when it opens.</summary>
    internal static class Host
    {
        public static Result Run(Command command, RhinoDoc doc, string input, out string output, Action<Form> onForm = null)
        {
            // The current streams are saved so that the `finally` block can put them back, and
            // later tests then see the real console.
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            var written = new StringWriter();
            // Each line of `input` answers one command-line prompt in turn.
            Console.SetIn(new StringReader(input));
            Console.SetOut(written);
            // Remembers the forms already handed on, so a dialog that stays open across several
            // ticks reaches `onForm` only once.
            var seen = new HashSet<Form>();
            // A Windows Forms timer fires on the UI thread's message loop, so its ticks arrive
            // while a modal dialog opened by the command is pumping messages.
            var timer = new Timer { Interval = 150 };
            timer.Tick += (s, e) =>
            {
                // `ToList` takes a snapshot, so forms that open or close during the loop do not
                // change the collection being enumerated.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.Visible && onForm != null && seen.Add(f))
                    {
                        f.VisibleChanged += (o, a) => seen.Remove(f);   // a form shown again is handed on again
                        // The handler is posted rather than called, so the tick returns first and
                        // the handler may itself open a modal message box without blocking the
                        // timer.
                        f.BeginInvoke(onForm, f);
                    }
            };
            timer.Start();
            try
            {
                return command.Run(doc);
            }
            finally
            {
                // The timer is disposed before the console is restored, so no tick can hand on a
                // form after the command has returned.
                timer.Dispose();
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
                output = written.ToString();
            }
        }

        /// <summary>
        /// Reads a private instance field by name. A wrong name makes `GetField` return null and
        /// the call throw, and a wrong `T` fails the cast.
        /// </summary>
        public static T Get<T>(object owner, string field) =>
            (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>
        /// Searches depth-first, checking each child before its descendants, and returns the first
        /// match or null when nothing in the tree matches.
        /// </summary>
        public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t && match(t)) return t;
                T inner = Find(c, match);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>
        /// Throws if no button carries exactly that text, because `Find` then returns null.
        /// </summary>
        public static void Click(Control root, string text) => Find<Button>(root, b => b.Text == text).PerformClick();
    }
}
