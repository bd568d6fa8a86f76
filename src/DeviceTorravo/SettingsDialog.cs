using System;
using System.Drawing;
using System.Windows.Forms;
using ZenlaLia;

namespace DeviceTorravo
{
    /// <summary>
    /// Einstellungen, ohne Modalität: das Design (automatisch, hell, dunkel) gilt sofort.
    /// Eine Sprachwahl gibt es nicht, das Programm spricht nur Deutsch.
    /// </summary>
    internal class SettingsDialog : DialogWindow
    {
        // The values of MainWindow.ThemeChoice, in the order of the segments.
        private static readonly string[] Choices = { "auto", "hell", "dunkel" };
        private readonly MainWindow win;
        private readonly Segments design;

        public SettingsDialog(MainWindow w)
            : base(Title(Lang.T("Einstellungen")), 460)
        {
            win = w;
            double y = 20;
            Label caption = Ui.NewLabel(Lang.T("Design"), "muted", 13);
            Controls.Add(caption);
            Ui.Place(caption, 20, y, 94, 28);

            design = Ui.NewSegments(12.5);
            design.Items.AddRange(Choices);
            design.Labels = new[] { Lang.T("Automatisch"), Lang.T("Hell"), Lang.T("Dunkel") };
            design.Icons = new[] { null, "sun", "moon" };
            design.Tips = new[] { Lang.T("Wie Windows für Apps eingestellt ist"), Lang.T("Hell"), Lang.T("Dunkel") };
            design.AccessibleName = Lang.T("Design");
            // Preselected before the handler is attached, so opening changes nothing.
            design.SelectedIndex = Array.IndexOf(Choices, win.ThemeChoice);
            design.SelectedIndexChanged += delegate { win.ChooseTheme(Choices[design.SelectedIndex]); };
            Controls.Add(design);
            Ui.Place(design, 120, y, 10, 28); design.Width = design.PreferredWidth();
            y += 40;

            Label about = Paragraph(this, Lang.T("„Automatisch“ folgt der Einstellung für Apps in Windows. Die Wahl gilt sofort."),
                "muted", Theme.GetFont(12.5f), 20, y, W - 40);
            y += about.Height / Theme.Scale + 20;

            string close = Lang.T("Schließen");
            UiButton done = FootButton(close, "normal", 0, ButtonWidth(close), delegate { Close(); });
            Finish(y, done);
        }

        /// <summary>After a theme change: the dialog's colours and title bar anew.</summary>
        public void Recolor()
        {
            Theme.ApplyTo(this);
            if (IsHandleCreated)
                NativeUi.TitleBar(Handle, Theme.Dark, Theme.Dark ? Theme.Border : Color.Empty, Theme.Dark ? Theme.Line : Color.Empty);
            Invalidate(true);
        }
    }
}
