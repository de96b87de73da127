/*
 * Stackable receipt pieces, each of which draws onto a GDI+ page from a given vertical offset and
 * returns where the next piece starts. The text piece either splits its string into rows by
 * measuring it against the configured paper width or keeps it whole, then draws each row with the
 * chosen alignment.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace LoginQueryTicketPrinting
{
    public abstract class PrinterItem
    {
        /// <summary>
        /// Draws at vertical position y_pos in the graphics' current page units and returns the y
        /// just below what it drew.
        /// </summary>
        public abstract float Print(Graphics graphic, float y_pos);
    }

    public class StringPrinterItem : PrinterItem
    {
        public StringAlignment Alignment { get; set; }
        public string PrintWords { get; set; }
        public bool LineFeed { get; set; } = true;

        public Font WordFont = new Font("新宋体", 9);//内容字体

        public float leftMargin = 0;
        public float TopMargin = 0;
        public float RightMargin = 0;
        public float BottomMargin = 0;

        public override float Print(Graphics graphic, float y_pos)
        {
            List<String> rows = new List<string>();
            if (LineFeed)
            {
                rows = GetStringRows(graphic, WordFont, PrintWords, Width());
            }
            else
            {
                rows.Add(PrintWords);
            }

            foreach (var item in rows)
            {
                RectangleF name_area = new RectangleF(0, y_pos, Width(), graphic.MeasureString(item, WordFont).Height);
                using (var format = new StringFormat { Alignment = Alignment })
                {
                    graphic.DrawString(item, WordFont, Brushes.Black, name_area, format);
                }
                // Each row moves y down by its own measured height.
                y_pos += graphic.MeasureString(item, WordFont).Height;
            }

            return y_pos;
        }

        private float Width()
        {
            // The configured paper width in millimetres, less 10, expressed in points: a width of
            // 58 gives 48 mm, about 1.89 in, or about 136 points.
            return (float)(Utility.MillimeterToInch(LocalConfigureFileMeta.GetObject().StoredMsg.print_width_type - 10) * 72);
        }
        /// <summary>
        /// Walks the text one character at a time. A newline closes the row before it and is
        /// dropped. A character that would push the measured row past width starts the next row.
        /// The last character flushes whatever remains. Empty text yields no rows.
        /// </summary>
        private List<string> GetStringRows(Graphics graphic, Font font, string text, float width)
        {
            int rowStart = 0;
            int rowEnd = 0;
            int length = text.Length;
            List<string> rows = new List<string>();

            for (int i = 0; i < length; i++)
            {
                rowEnd = i;
                //最后一个字符
                if (i == length - 1)
                {
                    rows.Add(text.Substring(rowStart));
                }
                //换行
                else if (rowEnd + 1 < text.Length && text.Substring(rowEnd, 1) == "\n")
                {
                    rows.Add(text.Substring(rowStart, rowEnd - rowStart));
                    rowEnd = i + 1;
                    rowStart = rowEnd;
                }
                //一行字符填满
                else if (graphic.MeasureString(text.Substring(rowStart, rowEnd - rowStart + 1), font).Width > width)
                {
                    rows.Add(text.Substring(rowStart, rowEnd - rowStart));
                    rowStart = rowEnd;
                }
            }

            return rows;
        }
    }
}
