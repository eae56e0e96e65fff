/*
 * Wraps text greedily into lines that fit maxWidth when drawn in the given font. Each candidate
 * line is measured with TextRenderer, and a new line starts when the next word would make the
 * current line too wide.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ScreenWaterMark
{
    public static class WordWrapHelper
    {
        public static string[] WordWrap(string text, float maxWidth, Font font)
        {
            // Only spaces separate words, and empty entries are dropped, so "a  b" gives "a" and
            // "b". Empty or all-space text returns an empty array.
            string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string line = "";
            List<string> wrappedLines = new List<string>();

            foreach (string word in words)
            {
                string testLine = line + (line == "" ? "" : " ") + word;
                SizeF size = TextRenderer.MeasureText(testLine, font);
                // The line != "" check keeps a word wider than maxWidth on its own line instead of
                // emitting an empty line before it.
                if (size.Width > maxWidth && line != "")
                {
                    wrappedLines.Add(line);
                    line = word;
                }
                else
                {
                    line = testLine;
                }
            }
            // The loop only adds a line when the next word overflows, so the last line must be
            // added here.
            if (!string.IsNullOrEmpty(line))
            {
                wrappedLines.Add(line);
            }

            return wrappedLines.ToArray();
        }
    }
}
