// Stand-in for the maker's JaldaRel.IO.Lang, written from its callers in ZallaVo: texts from a
// UTF-8 file of key=value lines, applied to a form and its controls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace JaldaRel.IO
{
    public class Lang
    {
        private readonly Log m_log;
        private readonly Dictionary<string, string> m_mapTexts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Lang(Log log)
        {
            m_log = log;
        }

        /// <summary>
        /// Reads key=value lines; a null or missing file leaves the designed texts. Keys are
        /// "Form" for a form's title, "Form.Control" for a control's text and "Form.LangControl.Key"
        /// for a text of a LangControl.
        /// </summary>
        public void Init(string sLangFilename, string sModule)
        {
            m_mapTexts.Clear();
            if (string.IsNullOrEmpty(sLangFilename) || !File.Exists(sLangFilename))
                return;
            foreach (string sLine in File.ReadAllLines(sLangFilename, Encoding.UTF8))
            {
                int iEq = sLine.IndexOf('=');
                if (iEq > 0)
                    m_mapTexts[sLine.Substring(0, iEq).Trim()] = sLine.Substring(iEq + 1);
            }
            m_log.Info("Lang.Init", string.Format("{0}: {1} texts from {2}", sModule, m_mapTexts.Count, sLangFilename));
        }

        public void LocalizeForm(Form form)
        {
            string sText;
            if (m_mapTexts.TryGetValue(form.Name, out sText))
                form.Text = sText;
            LocalizeControls(form.Name, form.Controls);
        }

        private void LocalizeControls(string sPrefix, Control.ControlCollection controls)
        {
            foreach (Control ctl in controls)
            {
                string sKey = sPrefix + "." + ctl.Name;
                string sText;
                LangControl ctlLang = ctl as LangControl;
                if (ctlLang != null)
                {
                    foreach (KeyValuePair<string, string> pair in m_mapTexts)
                        if (pair.Key.StartsWith(sKey + ".", StringComparison.OrdinalIgnoreCase))
                            ctlLang.SetText(pair.Key.Substring(sKey.Length + 1), pair.Value);
                }
                else if (m_mapTexts.TryGetValue(sKey, out sText))
                {
                    ctl.Text = sText;
                }
                LocalizeControls(sPrefix, ctl.Controls);
            }
        }
    }
}
