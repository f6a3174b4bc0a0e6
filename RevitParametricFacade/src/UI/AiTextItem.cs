/*
 * Strips Markdown markers from assistant text when the item is built, then uses that cleaned text
 * to measure, paint and copy the item.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using static RevitParametricFacade.UI.Ch;

namespace RevitParametricFacade.UI {

/// <summary>Assistant message body — NO bubble, no border.</summary>
internal class AiTextItem : FeedItem {
    private readonly string text;
    private readonly bool rtl;

    public AiTextItem(string text) {
        // Bold pairs like "**ok**" become "ok"; heading hashes are dropped, line-start dashes or
        // asterisks become bullets, and all backticks are removed.
        text = Regex.Replace(text ?? "", @"\*\*(.+?)\*\*", "$1");
        text = Regex.Replace(text, @"(?m)^#{1,6}\s*", "");
        text = Regex.Replace(text, @"(?m)^\s*[-*]\s+", "•  ");
        text = text.Replace("`", "");
        this.text = text;
        this.rtl = Rtl(text);
        ContextMenuStrip = new ContextMenuStrip();
        ContextMenuStrip.Items.Add("Copy", null,
            (object a, EventArgs b) => { try { Clipboard.SetText(this.text); } catch { } });
    }

    public override int Measure(int width) {
        // Measures at the same inset width that painting uses, plus extra padding.
        return Ch.Measure(text, Body, width - P(4), rtl).Height + P(6);
    }

    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(Bg);
        Draw(e.Graphics, text, Body, new Rectangle(P(2), P(2), Width - P(4), Height), Ch.Text, rtl);
    }
}
}
