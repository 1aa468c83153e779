// Stand-in for the maker's JaldaRel.IO.LangControl, written from its callers in ZallaVo: a hidden
// control that carries a form's extra texts as "Key=Text" lines from the form's resources.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace JaldaRel.IO
{
    public class LangControl : Control
    {
        private List<string> m_lstUnparsedTexts = new List<string>();
        private readonly Dictionary<string, string> m_mapTexts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Where the designer draws the texts inside the control.</summary>
        public Point TextOffset { get; set; }

        /// <summary>The "Key=Text" lines; setting them parses them anew.</summary>
        public List<string> UnparsedTexts
        {
            get { return m_lstUnparsedTexts; }
            set
            {
                m_lstUnparsedTexts = value ?? new List<string>();
                m_mapTexts.Clear();
                foreach (string sLine in m_lstUnparsedTexts)
                {
                    int iEq = sLine == null ? -1 : sLine.IndexOf('=');
                    if (iEq > 0)
                        m_mapTexts[sLine.Substring(0, iEq).Trim()] = sLine.Substring(iEq + 1);
                }
            }
        }

        /// <summary>The text for a key, or the key itself when there is none.</summary>
        public string this[string sKey]
        {
            get
            {
                string sText;
                return m_mapTexts.TryGetValue(sKey, out sText) ? sText : sKey;
            }
        }

        internal void SetText(string sKey, string sText) { m_mapTexts[sKey] = sText; }

        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, string.Join("\n", m_lstUnparsedTexts), Font, TextOffset, ForeColor);
            base.OnPaint(e);
        }
    }
}
