using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Exchange.WebServices.Data;
using JaldaRel.IO;

namespace ZallaVo
{
    /// <summary>
    /// Sada potřebných základních služeb pro aplikaci.
    /// </summary>
    public class Lib
    {
        private const String dbgMODULENAME = "Lib";

        /// <summary>
        /// Zkratka jména firmy.
        /// </summary>
        internal const String COMPANY_SHORT_NAME = "braveBex";

        /// <summary>
        /// Zkratka jména modulu.
        /// </summary>
        internal const String MODULE_SHORT_NAME = "ZallaVo";

        /// <summary>
        /// Zkratka jména produktu.
        /// </summary>
        internal readonly String PRODUCT_SHORT_NAME = null;

        /// <summary>
        /// Identifikace produktu pro UserAgent HTTP komunikace.
        /// </summary>
        internal readonly String PRODUCT_HTTP_USER_AGENT = null;

        /// <summary>
        /// Název VCard programu.
        /// </summary>
        internal readonly String VCARD_PROGID = null;

        /// <summary>
        /// Název souboru s citlivými údaji.
        /// </summary>
        internal readonly String SupEncFilename = null;

        /// <summary>
        /// Aktuální objekt pro zápis logů.
        /// </summary>
        private Log m_log = null;

        /// <summary>
        /// Objekt pro lokalizaci řetězců.
        /// </summary>
        private Lang m_lang = null;

        /// <summary>
        /// Aktuální objekt pro zápis logů.
        /// </summary>
        internal Log Log { get { return m_log; } }

        /// <summary>
        /// Objekt pro lokalizaci řetězců.
        /// </summary>
        internal Lang Lang { get { return m_lang; } }

        /// <summary>
        /// Seznam otevřených sessions.
        /// </summary>
        private List<Session> m_lstSessions = null;

        /// <summary>
        /// Mapování mezi doménou emailové adresy a EWS serverem.
        /// </summary>
        private Dictionary<String, String> m_mapEDomain2Server = new Dictionary<String, String>();

        /// <summary>
        /// Vrací hostname serveru pro konkrétní emaildoménu.
        /// </summary>
        /// <param name="sEDomain">Emailová doména.</param>
        /// <returns>Hostname serveru nebo null.</returns>
        internal String EDomain2Server(String sEDomain)
        {
            String sServer = null;
            m_mapEDomain2Server.TryGetValue(sEDomain.ToLower(), out sServer);
            return sServer;
        }

        /// <summary>
        /// Nastaví hostname serveru pro konkrétní emaildoménu.
        /// </summary>
        /// <param name="sEDomain">Emailová doména.</param>
        /// <param name="sServer">Hostname serveru.</param>
        internal void EDomain2Server_Set(String sEDomain, String sServer)
        {
            m_mapEDomain2Server[sEDomain.ToLower()] = sServer;
            EDomain2Server_RegSave();
        }

        /// <summary>
        /// Confstruktor třídy.
        /// </summary>
        /// <param name="sProductCode">Identifikace produktu.</param>
        /// <param name="sHttpUserAgent">Identifikace produktu pro UserAgent HTTP komunikace.</param>
        /// <param name="sProgID">Název VCard programu.</param>
        /// <param name="sSupEncFilename">Jméno souboru s citlivými údaji.</param>
        /// <param name="sLangFilename">Jméno souboru s lokalizačními údaji.</param>
        /// <param name="bLog">Defaultní stav pro logování.</param>
        public Lib(String sProductCode, String sHttpUserAgent, String sProgID, String sSupEncFilename, String sLangFilename, Boolean bLog = true)
        {
            PRODUCT_SHORT_NAME = String.IsNullOrWhiteSpace(sProductCode) ? MODULE_SHORT_NAME : sProductCode;
            PRODUCT_HTTP_USER_AGENT = sHttpUserAgent;
            VCARD_PROGID = sProgID;
            SupEncFilename = sSupEncFilename;

            m_log = new Log(System.Reflection.Assembly.GetExecutingAssembly().Location,
                            COMPANY_SHORT_NAME, PRODUCT_SHORT_NAME, MODULE_SHORT_NAME,
                            bLog ? Log.EMode.Enable : Log.EMode.Disable,
                            false, Log.ELogHeader.Auto);
            m_lang = new Lang(m_log);
            m_lang.Init(sLangFilename, MODULE_SHORT_NAME);
            m_lstSessions = new List<Session>();

            EDomain2Server_RegLoad();
        }

        /// <summary>
        /// Ukončí práci s knihovnou.
        /// </summary>
        public void Done()
        {
            if (m_lstSessions != null)
            {
                for (Int32 i = m_lstSessions.Count - 1; i >= 0; i--)
                {
                    Session oSession = m_lstSessions[i];
                    m_lstSessions.RemoveAt(i);
                    if (oSession != null)
                        oSession.Done();
                }
                m_lstSessions = null;
            }
        }

        /// <summary>
        /// Vytvoří novou Session.
        /// </summary>
        /// <returns>Session nebo null.</returns>
        public Session CreateSession()
        {
            Session oSession = null;
            try
            {
                oSession = new Session(this);
                m_lstSessions.Add(oSession);
                return oSession;
            }
            catch (Exception ex)
            {
                m_log.Error("Lib.CreateSession", ex);
                return null;
            }
        }

        /// <summary>
        /// Uvolní předaný objekt Session.
        /// </summary>
        /// <param name="session">Session.</param>
        internal void RemoveSession(Session session)
        {
            try
            {
                if (m_lstSessions == null || m_lstSessions.Count == 0)
                    return;
                for (Int32 i = m_lstSessions.Count - 1; i >= 0; i--)
                    if (Object.ReferenceEquals(m_lstSessions[i], session))
                        m_lstSessions.RemoveAt(i);
            }
            catch (Exception ex)
            {
                m_log.Error("Lib.RemoveSession", ex);
            }
        }

        /// <summary>
        /// Načtení konfigurace z registru.
        /// </summary>
        private void EDomain2Server_RegLoad()
        {
            String sSubKey = "Software\\" + COMPANY_SHORT_NAME + "\\" + PRODUCT_SHORT_NAME;
            String sValName = MODULE_SHORT_NAME + ".EDomain2Server";

            Microsoft.Win32.RegistryKey hRegKey = null;
            try
            {
                m_mapEDomain2Server.Clear();
                hRegKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(sSubKey);
                if (hRegKey != null)
                {
                    String[] aEDomain2Server = (String[])hRegKey.GetValue(sValName, null);
                    Int32 iCnt = aEDomain2Server == null ? 0 : (aEDomain2Server.Length >> 1);
                    for (Int32 i = 0; i < iCnt; i++)
                    {
                        String sEDomain = aEDomain2Server[2 * i + 0];
                        String sServer = aEDomain2Server[2 * i + 1];
                        if (!String.IsNullOrEmpty(sEDomain) && !String.IsNullOrEmpty(sServer))
                        {
                            m_mapEDomain2Server[sEDomain.ToLower()] = sServer;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Lib.EDomain2Server_RegLoad", ex);
            }
            finally
            {
                if (hRegKey != null) hRegKey.Dispose();
            }
        }

        /// <summary>
        /// Uložení konfigurace do registru.
        /// </summary>
        private void EDomain2Server_RegSave()
        {
            String sSubKey = "Software\\" + COMPANY_SHORT_NAME + "\\" + PRODUCT_SHORT_NAME;
            String sValName = MODULE_SHORT_NAME + ".EDomain2Server";

            Microsoft.Win32.RegistryKey hRegKey = null;
            String[] aEDomain2Server = null;
            try
            {
                hRegKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(sSubKey);
                if (m_mapEDomain2Server.Count == 0)
                {
                    hRegKey.DeleteValue(sValName, false);
                }
                else
                {
                    Int32 iIdx = 0;
                    aEDomain2Server = new String[2 * m_mapEDomain2Server.Count];
                    foreach (KeyValuePair<String,String> pair in m_mapEDomain2Server)
                    {
                        aEDomain2Server[iIdx++] = pair.Key;
                        aEDomain2Server[iIdx++] = pair.Value;
                    }
                    hRegKey.SetValue(sValName, aEDomain2Server, Microsoft.Win32.RegistryValueKind.MultiString);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Lib.EDomain2Server_RegSave", ex);
            }
            finally
            {
                if (hRegKey != null) hRegKey.Dispose();
            }
        }

    }  // class Lib

}  // namespace ZallaVo
