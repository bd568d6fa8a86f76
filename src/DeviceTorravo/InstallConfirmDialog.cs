/*
 * Builds the modal shown before the chosen backup items would be installed; its install button is
 * disabled and has an empty handler, so the dialog can only be cancelled. Firmware items are
 * listed first, counted in the heading and button text, and trigger a warning, while further
 * paragraphs depend on whether a restore point is made and whether the disk is encrypted. Layout
 * runs top to bottom through y in unscaled units: Theme.S converts to pixels, Theme.Scale converts
 * measured pixel heights back, and the final y goes to Finish with the cancel button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenlaLia;

namespace DeviceTorravo
{
    // Das Modal vor dem Einspielen: erst Firmware, dann was du
    // auswählst – und der Wiederherstellungspunkt-Hinweis passt sich an, den gibt es
    // in der Demo nicht. Die Schaltfläche nennt die Anzahl. Die Firmware steht voran,
    // weil sie nicht zurückzunehmen ist.
    internal class InstallConfirmDialog : DialogWindow
    {
        /// <summary>
        /// The same text is the translation key for the width calculation, the button's accessible
        /// description and the footer note.
        /// </summary>
        private const string DemoNote = "In der Demo wird nichts eingespielt.";

        private static int FirmwareIn(List<BackupItem> items)
        {
            int n = 0;
            foreach (BackupItem item in items)
                if (item.Package.Firmware) n++;
            return n;
        }

        /// <summary>
        /// Without firmware, the singular text is used only for exactly one item. With firmware,
        /// the combined form is always used, so 3 items with 1 firmware give "3 Treiber einspielen,
        /// davon 1 Firmware".
        /// </summary>
        private static string ButtonText(List<BackupItem> items)
        {
            int fw = FirmwareIn(items);
            if (fw <= 0)
                return Lang.T(items.Count == 1 ? "1 Treiber einspielen" : "{0} Treiber einspielen", items.Count);
            return Lang.T("{0} Treiber einspielen, davon {1} Firmware",
                items.Count, fw);
        }

        /// <summary>
        /// Takes the larger of 640 and the footer sum: 40 margin, the note width in unscaled units
        /// plus 36, a 28 gap and both buttons, so the footer note gets at least that width.
        /// </summary>
        private static double WidthFor(List<BackupItem> items)
        {
            double note = (double)Theme.MeasureWidth(Lang.T(DemoNote), Theme.GetFont(12f)) / Theme.Scale + 36;
            return Math.Max(640, 40 + note + 28
                + DialogWindow.ButtonWidth(ButtonText(items)) + DialogWindow.ButtonWidth(Lang.T("Abbrechen")));
        }

        public InstallConfirmDialog(List<BackupItem> items, bool restorePoint, bool encrypted)
            : base(Title(Lang.T("Treiber einspielen")), WidthFor(items))
        {
            double y = 20, w = W - 40;

            // Firmware zuerst – sie ist nicht zurückzunehmen.
            List<BackupItem> ordered = items.FindAll(delegate (BackupItem item) { return item.Package.Firmware; });
            int firmware = ordered.Count;
            ordered.AddRange(items.FindAll(delegate (BackupItem item) { return !item.Package.Firmware; }));

            string heading = firmware > 0
                ? (items.Count == 1
                    ? Lang.T("1 Treiberpaket auf diesem Rechner einspielen, darunter 1 Firmware?")
                    : Lang.T("{0} Treiberpakete auf diesem Rechner einspielen, darunter {1} Firmware?", items.Count, firmware))
                : (items.Count == 1
                    ? Lang.T("1 Treiberpaket auf diesem Rechner einspielen?")
                    : Lang.T("{0} Treiberpakete auf diesem Rechner einspielen?", items.Count));
            Label head = Paragraph(this, heading, "text", Theme.GetFont(15f, true), 20, y, w);
            // Heights are measured in pixels and divided by Theme.Scale so that y stays in
            // unscaled units; the same is done after every paragraph.
            y += head.Height / Theme.Scale + 10;

            Font rowFont = Theme.GetFont(12.5f);
            // Pixel width of a row, reserving room for a scroll bar and 16 px whether or not the
            // list will scroll.
            int colWidth = Theme.S((float)w) - SystemInformation.VerticalScrollBarWidth - Theme.S(16);
            int total = 0;
            List<bool> wrapped = new List<bool>();
            foreach (BackupItem item in ordered)
            {
                // Only firmware rows are tested. A firmware row whose device text, 8 px gap and
                // effect text exceed the column takes two lines; any other row takes one.
                bool wide = item.Package.Firmware
                    && Theme.MeasureWidth("•  " + item.Package.DeviceName + " " + item.Package.Version, rowFont)
                        + Theme.S(8) + Theme.MeasureWidth("– " + item.Effect, rowFont) > colWidth;
                wrapped.Add(wide);
                total += wide ? 2 : 1;
            }

            // Shows at most 10 lines of 22 units plus 4: 13 lines give a height of 224 while the
            // content needs 290, so scrolling is switched on.
            double listHeight = Math.Min(10, total) * 22.0 + 4;
            var box = new ScrollPanel();
            box.AutoScroll = total * 22.0 + 4 > listHeight;
            Ui.Place(box, 20, y, w, listHeight);
            Controls.Add(box);

            double rowTop = 2;
            // With a scroll bar, the rows lose its width in unscaled units plus 4.
            double listWidth = w - (box.AutoScroll ? SystemInformation.VerticalScrollBarWidth / Theme.Scale + 4 : 0);
            for (int i = 0; i < ordered.Count; i++)
            {
                BackupItem item = ordered[i];
                string first = "•  " + item.Package.DeviceName + " " + item.Package.Version;
                string second = "– " + item.Effect;
                int colW = Theme.S((float)listWidth) - Theme.S(12);
                // A one-line row gives the device label its text width plus 4 px, capped at 62 %
                // of the list width, and gives the effect label the rest, at least 10 px.
                int firstW = wrapped[i] ? colW : Math.Min(Theme.S((float)(listWidth * 0.62)), Theme.MeasureWidth(first, rowFont) + Theme.S(4));
                Label device = Ui.NewLabel(first, "text", 12.5, false, false, false);
                device.SetBounds(Theme.S(4), Theme.S((float)rowTop), firstW, Theme.S(22f));
                box.Controls.Add(device);
                Label effect = Ui.NewLabel(second, "muted", 12.5, false, false, false);
                if (wrapped[i])
                {
                    // A wrapped row's effect moves to the next line, indented 18 px.
                    rowTop += 22;
                    effect.SetBounds(Theme.S(4) + Theme.S(18), Theme.S((float)rowTop), colW - Theme.S(18), Theme.S(22f));
                }
                else
                    effect.SetBounds(Theme.S(4) + firstW + Theme.S(4), Theme.S((float)rowTop),
                        Math.Max(10, colW - firstW), Theme.S(22f));
                box.Controls.Add(effect);
                rowTop += 22;
            }
            y += listHeight + 12;

            if (firmware > 0)
            {
                string hard = (firmware == 1 ? Lang.T("Darunter 1 Firmware-Paket.") : Lang.T("Darunter {0} Firmware-Pakete.", firmware))
                    + " " + Lang.T("Firmware lässt sich nicht zurücknehmen – auch nicht über den Wiederherstellungspunkt. Netzteil anschließen und den Neustart nicht unterbrechen.")
                    + (encrypted ? " " + Lang.T("BitLocker-Wiederherstellungsschlüssel bereithalten.") : "");
                Label warn = Paragraph(this, hard, "warn", Theme.GetFont(12.5f, true), 20, y, w);
                y += warn.Height / Theme.Scale + 8;
            }

            Label back = Paragraph(this, Lang.T("Das lässt sich nicht automatisch zurücknehmen. Welche Pakete hinzugekommen sind, steht danach im Protokoll.")
                + (restorePoint ? " " + Lang.T("Vorher wird ein Wiederherstellungspunkt angelegt.") : ""),
                "muted", rowFont, 20, y, w);
            y += back.Height / Theme.Scale;

            // Dass nichts angelegt wird, ist dasselbe Gewicht – kein blasses Nachgestelltes.
            if (!restorePoint)
            {
                // Shown only without a restore point, in bold warning style rather than as muted
                // text.
                Label none = Paragraph(this, Lang.T("Es wird kein Wiederherstellungspunkt angelegt."),
                    "warn", Theme.GetFont(12.5f, true), 20, y + 4, w);
                y += 4 + none.Height / Theme.Scale;
            }
            y += 16;

            string install = ButtonText(items);
            double widthCancel = DialogWindow.ButtonWidth(Lang.T("Abbrechen"));
            double widthInstall = DialogWindow.ButtonWidth(install);
            UiButton cancel = FootButton(Lang.T("Abbrechen"), "accentOutline", 0, widthCancel, delegate { Close(); });
            UiButton primary = FootButton(install, "normal", widthCancel + 8, widthInstall, delegate { });
            primary.Enabled = false;
            primary.AccessibleDescription = Lang.T(DemoNote);
            var note = new Note();
            note.Banner = false; note.Strong = true; note.Kind = NoteKind.Info; note.Font = Theme.GetFont(12f);
            note.Text = Lang.T(DemoNote);
            Ui.Place(note, 20, 21, W - 40 - widthCancel - widthInstall - 28, 22);
            foot.Controls.Add(note);
            // Enter and Escape both map to cancel, so neither key can confirm.
            AcceptButton = cancel;
            CancelButton = cancel;
            Finish(y, cancel);
            box.BackColor = Theme.Surface;
        }
    }
}
