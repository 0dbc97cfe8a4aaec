/*
 * Answers the modal windows an action opens, with no person present. Run records the forms already
 * open, starts a Windows Forms timer and runs the action, whose modal loops keep the timer
 * ticking. Each tick takes one new visible form, records its text in Seen and posts the next
 * queued answer to it. The helpers below build those answers by finding buttons, text boxes and
 * lists among a form's nested controls. Parallel test runs are switched off for the assembly,
 * since Seen, the open forms, the current folder and the proxy variable are shared by the whole
 * process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CivilizationClient.Tests
{
    /// <summary>
    /// Answers the modal windows a call opens, in order, as a player would: each answer gets the
    /// next new visible form and returns true once it has dealt with it.
    /// </summary>
    static class Dialogs
    {
        /// <summary>
        /// Cleared at the start of each Run; each entry is a window's title, a bar, then its text,
        /// so tests read Last() for the final message box.
        /// </summary>
        public static List<string> Seen = new List<string>();

        public static void Run(Action act, params Func<Form, bool>[] answers)
        {
            // Forms open before the action, such as the main window, are never answered.
            var known = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            var queue = new Queue<Func<Form, bool>>(answers);
            Seen.Clear();
            bool unexpected = false;
            Exception failure = null;
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // At most one new form is handled per 100 ms tick, and a form is passed over until
                // it is visible.
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !known.Contains(f));
                if (form == null) return;
                known.Add(form);
                Seen.Add(form.Text + "|" + Text(form));
                // A dialog beyond the given answers is closed and flagged, so the closing
                // assertion fails and lists the windows seen.
                var answer = queue.Count > 0 ? queue.Dequeue() : f => { unexpected = true; f.Close(); return true; };
                // The answer runs after the tick has returned; if it throws, the first exception
                // is kept and the dialog is closed so the action can return.
                form.BeginInvoke(new Action(() =>
                {
                    try { answer(form); }
                    catch (Exception ex) { failure = failure ?? ex; form.Close(); }
                }));
            };
            timer.Start();
            // The timer is stopped even when the action throws, so no later tick answers another
            // test's windows.
            try { act(); } finally { timer.Stop(); timer.Dispose(); }
            if (failure != null) throw new Exception("answer failed", failure);
            Assert.True(queue.Count == 0 && !unexpected, "dialogs answered: " + string.Join(" / ", Seen));
        }

        /// <summary>A window's text with its controls'; Mono draws a message box's text itself, so it is read from the box.</summary>
        public static string Text(Control c) => c.Text + " " + c.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(c)
            + " " + string.Join(" ", c.Controls.Cast<Control>().Select(Text));

        /// <summary>
        /// Depth first: each child comes right before its own descendants, and the starting control
        /// itself is left out.
        /// </summary>
        public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        public static Func<Form, bool> Click(string text) => f =>
        {
            // Mnemonic ampersands are stripped before comparing; First throws when no button
            // matches, which Run reports as a failed answer.
            All(f).OfType<Button>().First(b => b.Text.Replace("&", "") == text).PerformClick();
            return true;
        };

        /// <summary>Yes / OK of a message box, whatever language its buttons use.</summary>
        public static Func<Form, bool> Yes => f => Press(f, DialogResult.Yes, DialogResult.OK);
        /// <summary>
        /// Accepts either a No or a Cancel button.
        /// </summary>
        public static Func<Form, bool> No => f => Press(f, DialogResult.No, DialogResult.Cancel);

        static bool Press(Form f, params DialogResult[] results)
        {
            // A button matches by its DialogResult or by text equal to a result's name, such as
            // OK; the first match in All order is pressed.
            var b = All(f).OfType<Button>().FirstOrDefault(x => results.Contains(x.DialogResult)
                || results.Any(r => r.ToString() == x.Text.Replace("&", "")));
            // The message lists every button as text:result, to show what the box offered.
            if (b == null) throw new InvalidOperationException(string.Join(",", All(f).OfType<Button>().Select(x => x.Text + ":" + x.DialogResult)));
            b.PerformClick();
            return true;
        }

        public static Func<Form, bool> Input(string value) => f =>
        {
            // Only the first text box is filled, and an empty value is passed through as typed.
            All(f).OfType<TextBox>().First().Text = value;
            return Yes(f);
        };

        public static string[] Items(Form f) => All(f).OfType<ListBox>().First().Items.Cast<object>().Select(i => i.ToString()).ToArray();

        /// <summary>Double-clicks the list item of a selection dialog.</summary>
        public static Func<Form, bool> Pick(string item) => f =>
        {
            var list = All(f).OfType<ListBox>().First();
            list.SelectedItem = list.Items.Cast<object>().First(i => i.ToString() == item);
            // OnDoubleClick is protected, so it is called by reflection to raise the list's
            // DoubleClick as a mouse double click would.
            typeof(Control).GetMethod("OnDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(list, new object[] { EventArgs.Empty });
            return true;
        };

        /// <summary>
        /// Closes the window as its title bar button does, without pressing any of its buttons.
        /// </summary>
        public static Func<Form, bool> Close => f => { f.Close(); return true; };

        /// <summary>Ticks the named items of a multi-select dialog and confirms.</summary>
        public static Func<Form, bool> Check(params string[] items) => f =>
        {
            var list = All(f).OfType<CheckedListBox>().First();
            // Every item is set, ticked if named and unticked otherwise, so no earlier tick
            // survives.
            for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, items.Contains(list.Items[i].ToString()));
            return Click("确定")(f);
        };

        /// <summary>Pays the given coins in the wage dialog.</summary>
        public static Func<Form, bool> Pay(int copper, int aluminum = 0, int silver = 0) => f =>
        {
            var amounts = All(f).OfType<NumericUpDown>().ToArray();
            // Expects at least three NumericUpDown controls in copper, aluminum, silver order; a
            // value outside a control's range throws ArgumentOutOfRangeException.
            amounts[0].Value = copper; amounts[1].Value = aluminum; amounts[2].Value = silver;
            return Click("支付工资")(f);
        };
    }
}
