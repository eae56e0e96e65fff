using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace ScreenWaterMark
{
    /// <summary>
    /// Borderless, topmost, click-through form over the whole screen it starts on. It paints the
    /// text of the settings file at Program.ConfigFilePath, wrapped and repeated across the form.
    /// </summary>
    public class Watermark : Form
    {
        private const int WS_EX_LAYERED = 0x80000;
        private const int WS_EX_TRANSPARENT = 0x20;
        private string m_strText = "";

        public Watermark()
        {
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            BackColor = Color.Black;
            TransparencyKey = Color.Black;
            Font = new Font(FontFamily.GenericSansSerif, 24, FontStyle.Bold);
            ForeColor = Color.LightGray;
        }

        /// <summary>
        /// Layered and transparent to the mouse, so clicks reach the windows beneath.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams objParams = base.CreateParams;
                objParams.ExStyle |= WS_EX_LAYERED | WS_EX_TRANSPARENT;
                return objParams;
            }
        }

        /// <summary>
        /// A settings file that is missing, unreadable or without text closes the form.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                XmlDocument xmlSettings = new XmlDocument();
                xmlSettings.Load(Program.ConfigFilePath);
                m_strText = xmlSettings.DocumentElement.InnerText.Trim();
            }
            catch (Exception)
            {
                m_strText = "";
            }
            if (m_strText == "")
            {
                Close();
                return;
            }
            Bounds = Screen.FromPoint(Location).Bounds;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            float fCellWidth = Math.Max(ClientSize.Width / 3f, 1);
            string[] astrLines = WordWrapHelper.WordWrap(m_strText, fCellWidth, Font);
            string strCell = string.Join(Environment.NewLine, astrLines);
            float fCellHeight = (astrLines.Length + 2) * Font.GetHeight(e.Graphics);
            using (Brush objBrush = new SolidBrush(ForeColor))
            {
                for (float fY = 0; fY < ClientSize.Height; fY += fCellHeight)
                {
                    for (float fX = 0; fX < ClientSize.Width; fX += fCellWidth)
                    {
                        e.Graphics.DrawString(strCell, Font, objBrush, fX, fY);
                    }
                }
            }
        }
    }
}
