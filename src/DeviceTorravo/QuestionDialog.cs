using System;
using System.Windows.Forms;
using ZenlaLia;

namespace DeviceTorravo
{
    /// <summary>
    /// Frage mit Erklärung und bis zu drei Schaltflächen in der Fußzeile;
    /// die erste Schaltfläche ist die Vorgabe.
    /// </summary>
    internal class QuestionDialog : DialogWindow
    {
        /// <summary>
        /// This stays -1 when the dialog is closed without a button.
        /// </summary>
        public int Choice = -1;             // Index der gewählten Schaltfläche

        /// <summary>
        /// Frage und Erklärung untereinander, danach die Schaltflächen
        /// in der Reihenfolge von buttons.
        /// </summary>
        public QuestionDialog(string title, string question, string explanation, string[] buttons)
            : base(Title(title), 520)
        {
            double y = 20; double w = W - 40;
            Label q = Paragraph(this, question, "text", ZenlaLia.Theme.GetFont(14, true, false), 20, y, w);
            // The pixel height is divided by Scale to get back to layout units.
            y += q.Height / ZenlaLia.Theme.Scale + 8;
            if (!string.IsNullOrEmpty(explanation))
            {
                Label e = Paragraph(this, explanation, "muted", ZenlaLia.Theme.GetFont(12.5f, false, false), 20, y, w);
                y += e.Height / ZenlaLia.Theme.Scale;
            }
            y += 20;

            double x = 0; UiButton def = null;
            // Only the first three buttons are created; any further ones are ignored.
            for (int i = 0; i < buttons.Length && i < 3; i++)
            {
                // This is a per-iteration copy, so each button's delegate captures its own index
                // and not the shared loop variable.
                int idx = i;
                double bw = ButtonWidth(buttons[i], false);
                UiButton b = FootButton(buttons[i], "normal", x, bw, delegate { Choice = idx; Close(); });
                if (i == 0) def = b;
                x += bw + 8;
            }
            // The first button is the default.
            Finish(y, def);
        }
    }
}
