/*
 * Holds a session's sign-in details (domain, username, password, a manually entered server URL and
 * an autodiscovered one) and persists them as one encrypted binary value under HKEY_CURRENT_USER.
 * The autodiscovered URL is stored together with the domain and username that were current when it
 * was set, and it is reported only while both still match; Url prefers the manual URL over it.
 * RegSave flattens the fields plus the session's contacts folder ID and display name into a
 * delimited string, encrypts it and writes it; RegLoad reverses those steps and hands the two
 * folder values back to the session through OnRegLoaded. IsRegSaved rebuilds the blob and compares
 * it byte for byte with the stored one. Failures are logged through the session's log and reported
 * as false.
 */
using System;
using Microsoft.Win32;

namespace ZallaVo
{
    public class SessionCredentials
    {
        private const string MODULENAME = "SessionCredentials";
        /// <summary>
        /// Supplies the log and the contacts folder values that get saved, and receives the folder
        /// values again on load.
        /// </summary>
        private Session m_session;

        private string m_sDomain;
        private string m_sUsername;
        private string m_sPassword;
        private string m_sManualUrl;
        private CAutodiscoveredUrl m_oAutodiscovered;

        private JaldaRel.IO.Log Log
        {
            get { return m_session.Lib.Log; }
        }

        public string Username { get { return m_sUsername; } set { m_sUsername = value; } }
        public string Password { get { return m_sPassword; } set { m_sPassword = value; } }
        public string Domain { get { return m_sDomain; } set { m_sDomain = value; } }
        /// <summary>
        /// The cached URL counts only if it was found for the domain and username set now; changing
        /// either makes AutodiscoveredUrl return null without dropping the cache. The comparison is
        /// ordinal, so "Corp" and "corp" do not match.
        /// </summary>
        private bool IsAutodiscoveredUrlValid { get { return m_oAutodiscovered != null && m_oAutodiscovered.UsedDomain == m_sDomain && m_oAutodiscovered.UsedUsername == m_sUsername; } }
        public string AutodiscoveredUrl 
        { 
            get { return IsAutodiscoveredUrlValid ? m_oAutodiscovered.Url : null; }
            // Null or empty drops the cache; any other value is tied to the domain and username
            // current at the moment of the call, so those must be set first.
            internal set { m_oAutodiscovered = string.IsNullOrEmpty(value) ? null : new CAutodiscoveredUrl(value, m_sDomain, m_sUsername); }
        }
        public string ManualUrl { get { return m_sManualUrl; } set { m_sManualUrl = value; } }
        /// <summary>
        /// A non-empty ManualUrl wins; otherwise the still-matching autodiscovered URL is used,
        /// which may be null.
        /// </summary>
        public string Url { get { return string.IsNullOrEmpty(ManualUrl) ? AutodiscoveredUrl : ManualUrl; } }
        public bool IsAutoDiscoverRequired { get { return string.IsNullOrEmpty(Url); } }
        public bool IsRememberCredentials { get { return m_bRememberCredentials; } set { m_bRememberCredentials = value; } }

        public bool IsValid
        {
            // Domain is not required; only username and password must be non-empty.
            get { return !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password); }
        }

        internal SessionCredentials(Session session)
        {
            m_session = session;
        }

        public void Clear()
        {
            m_sDomain = null;
            m_sUsername = null;
            m_sPassword = null;
            // Remembering goes back to true, the field's initial value, not to false.
            m_bRememberCredentials = true;
            m_sManualUrl = null;
            m_oAutodiscovered = null;
        }


        // Before encoding we lower case an e-mail username and upper case the domain and the url
        public string GetHash()
        {
            return BuildHash(Username, Domain, Url);
        }

        // Like GetHash but useful if user changed the auto-detected url manually
        internal string GetHashEx(string sCustomUrl)
        {
            return BuildHash(Username, Domain, sCustomUrl);
        }

        // Private implementation of GetHash
        private static string BuildHash(string sUsername, string sDomain, string sServerUrl)
        {
            // Without a username the result is empty whatever the domain and URL.
            if (string.IsNullOrEmpty(sUsername)) { return string.Empty; }

            return string.Format("{0}\n{1}\n{2}",
                (Tools.IsEmailAddress(sUsername) ? sUsername.ToLower() : sUsername),
                (sDomain == null ? string.Empty : sDomain.ToUpper()),
                (sServerUrl == null ? string.Empty : sServerUrl.ToUpper())
            );
        }


        public bool RegSave(string sRegPath, string sRegName)
        {
            byte[] oBlob = null;
            RegistryKey oKey = null;

            // With remembering off, saving means deleting any stored value, so a later RegLoad
            // finds nothing and returns false.
            if (!m_bRememberCredentials) { return RegClear(sRegPath, sRegName); }

            // Save settings to binary (encryption)
            oBlob = RegSave_ToBinary();
            // The encryption failure has already been logged by RegSave_ToBinary.
            if (oBlob == null) { return false; }

            // Save to key
            try
            {
                // CreateSubKey opens the key or creates any missing part of the path; SetValue
                // then replaces an existing value of the same name.
                oKey = Registry.CurrentUser.CreateSubKey(sRegPath);
                oKey.SetValue(sRegName, oBlob, RegistryValueKind.Binary);
            }
            catch (Exception eError)
            {
                Log.Error(MODULENAME + ".RegSave", eError, sRegPath + "\\" + sRegName);
                return false;
            }
            finally
            {
                if (oKey != null) { oKey.Dispose(); }
            }

            return true;
        }

        /// <summary>
        /// The order of entries below is the layout RegLoad reads back by index 0 to 7; adding or
        /// reordering an entry must be mirrored there.
        /// </summary>
        private byte[] RegSave_ToBinary()
        {
            string[] aValues = null;
            string sValueToCript = string.Empty;
            byte[] oRetVal = null;

            // An autodiscovered URL found for another domain or username is written as empty.
            aValues = new string[]
            {
                m_sDomain,
                m_sUsername,
                m_sPassword,
                (m_bRememberCredentials ? "1" : "0"),
                m_sManualUrl,
                IsAutodiscoveredUrlValid ? m_oAutodiscovered.Url : null,
                m_session.ContactsFolderInnerID,
                m_session.ContactsFolderDisplayName
            };

            for (int iIndex = 0; iIndex < aValues.Length; iIndex++)
            {
                // Null becomes empty, so null and "" both load back as "". Backslashes are doubled
                // before semicolons are escaped, so the backslashes added for semicolons are not
                // doubled again: "a;b\c" becomes "a\;b\\c".
                string sValue = aValues[iIndex] ?? string.Empty;
                sValue = sValue.Replace("\\", "\\\\").Replace(";", "\\;");
                // Values are joined with ";;", so the eight entries give seven separators.
                sValueToCript += (iIndex == 0 ? "" : ";;") + sValue;
            }

            // Any exception from encryption is logged and turned into a null result.
            try { oRetVal = Crypto.EncryptStringToBytes(sValueToCript, CRYPTO_KEY, CRYPTO_IV); }
            catch (Exception eError)
            {
                Log.Error(MODULENAME + ".RegSave_ToBinary", eError, "Encrypt");
                oRetVal = null;
            }

            return oRetVal;
        }

        /// <summary>
        /// The key is created when missing and DeleteValue is told not to throw for an absent
        /// value, so clearing succeeds even when nothing was stored.
        /// </summary>
        public bool RegClear(string sRegPath, string sRegName)
        {
            RegistryKey oKey = null;

            try
            {
                oKey = Registry.CurrentUser.CreateSubKey(sRegPath);
                oKey.DeleteValue(sRegName, false);
            }
            catch (Exception eError)
            {
                Log.Error(MODULENAME + ".RegClear", eError, sRegPath + "\\" + sRegName);
                return false;
            }
            finally
            {
                if (oKey != null) { oKey.Dispose(); }
            }

            return true;
        }

        public bool RegLoad(string sRegPath, string sRegName)
        {
            RegistryKey oKey = null;
            byte[] aBytes = null;
            try
            {
                string sDataDecrypt = null;
                string[] aSessionVals = null;

                // OpenSubKey returns null for a missing path; aBytes then stays null and the
                // method returns false.
                oKey = Registry.CurrentUser.OpenSubKey(sRegPath);
                // A value that is not binary makes the cast throw; the outer catch logs it and
                // returns false.
                if (oKey != null) { aBytes = (byte[])oKey.GetValue(sRegName, null); }
                if (aBytes == null || aBytes.Length == 0) { return false; } // There is no value in registry

                // Decrypt
                try { sDataDecrypt = Crypto.DecryptStringFromBytes(aBytes, CRYPTO_KEY, CRYPTO_IV); }
                catch (Exception eError)
                {
                    Log.Error(MODULENAME + ".RegSave", eError, "Encrypt");
                    return false;
                }
                
                // A separator is a ";;" whose first ';' is not escaped (preceded by an even number of '\\').
                aSessionVals = System.Text.RegularExpressions.Regex.Split(sDataDecrypt, @"(?<=(?:^|[^\\])(?:\\\\)*);;");
                for (int i = 0; i < aSessionVals.Length; i++)
                {
                    // Unescaping runs in reverse order of escaping: "\;" first, then "\\", so a
                    // stored "a\\\;" returns to "a\;".
                    aSessionVals[i] = aSessionVals[i].Replace("\\;", ";").Replace("\\\\", "\\");
                }

                // Fewer than eight parts do not fit the layout and nothing is changed; extra parts
                // are ignored.
                if (aSessionVals.Length < 8)
                {
                    Log.Error(MODULENAME + ".RegSave", 0, "ivalid data");
                    return false;
                }

                m_sDomain = aSessionVals[0];
                m_sUsername = aSessionVals[1];
                m_sPassword = aSessionVals[2];
                // Anything other than "0" counts as remembering.
                m_bRememberCredentials = (aSessionVals[3] != "0");
                m_sManualUrl = aSessionVals[4];
                // The loaded URL is tied to the loaded domain and username, so it is valid right
                // after loading.
                m_oAutodiscovered = string.IsNullOrEmpty(aSessionVals[5]) ? null : new CAutodiscoveredUrl(aSessionVals[5], aSessionVals[0], aSessionVals[1]);

                // The last two fields go back to the session as the contacts folder ID and display
                // name.
                m_session.OnRegLoaded(aSessionVals[6], aSessionVals[7]);
            }
            catch (Exception eError)
            {
                Log.Error(MODULENAME + ".RegSave", eError, sRegPath + "\\" + sRegName);
                return false;
            }
            finally
            {
                if (oKey != null) { oKey.Dispose(); }
            }

            return true;
        }

        /// <summary>
        /// Rebuilds the blob from the current state and compares it with the stored bytes. A
        /// registry read error is logged and treated like no stored value. Returns true only if
        /// both lengths are equal and non-zero and every byte matches.
        /// </summary>
        public bool IsRegSaved(string sRegPath, string sRegName)
        {
            byte[] aBytesThis = null;
            int iLenThis = 0;
            byte[] aBytesReg = null;
            int iLenReg = 0;

            RegistryKey oKey = null;

            aBytesThis = RegSave_ToBinary();
            iLenThis = aBytesThis == null ? 0 : aBytesThis.Length;

            try
            {
                oKey = Registry.CurrentUser.OpenSubKey(sRegPath);
                if (oKey == null) { return false; }

                aBytesReg = (byte[])oKey.GetValue(sRegName, null);
            }
            catch (Exception eError)
            {
                Log.Error(MODULENAME + ".IsRegSaved", eError, sRegPath + "\\" + sRegName);
            }
            finally
            {
                if (oKey != null) { oKey.Dispose(); }
            }

            iLenReg = aBytesReg == null ? 0 : aBytesReg.Length;

            if (iLenThis != iLenReg || iLenThis == 0) { return false; }

            bool bIsEqual = true;
            // The loop stops at the first differing byte.
            for (int iIndex = 0; iIndex < iLenThis && bIsEqual != false; iIndex++)
            {
                bIsEqual = (aBytesThis[iIndex] == aBytesReg[iIndex]);
            }

            return bIsEqual;
        }

        /// <summary>
        /// RegLoad decrypts with the same key and IV that RegSave_ToBinary encrypts with; replacing
        /// either leaves existing saved values unreadable, and RegLoad then returns false.
        /// </summary>
        private readonly byte[] CRYPTO_KEY = new byte[32];
        private readonly byte[] CRYPTO_IV = new byte[16];

        private bool m_bRememberCredentials = true;

        /// <summary>
        /// Immutable snapshot of a discovered URL together with the domain and username it was
        /// found for, compared against the current ones by IsAutodiscoveredUrlValid.
        /// </summary>
        private class CAutodiscoveredUrl
        {
            public readonly string Url;
            public readonly string UsedDomain;
            public readonly string UsedUsername;

            public CAutodiscoveredUrl(string sUrl, string sUsedDomain, string sUsedUsername)
            {
                Url = sUrl;
                UsedDomain = sUsedDomain;
                UsedUsername = sUsedUsername;
            }
        }
    }
}
