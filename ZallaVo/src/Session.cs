/*
 * Holds a session's credentials, its login state and one ExchangeService per managed thread.
 * GetService gives each thread its own service and reapplies credentials and URL when their hash
 * changes; FreeService drops a thread's entry when its work ends. Login binds the Contacts folder,
 * or the root folder, to test the credentials, and caches the result under a hash that Logged
 * compares with the current credentials. LoginWithAutodiscover tries a saved URL, then a
 * per-domain URL, then Autodiscover. Threaded variants run on a worker while the caller pumps
 * messages, and abort the worker on cancel.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;

using JaldaRel.IO;
using Microsoft.Exchange.WebServices.Data;

using System.Linq;

namespace ZallaVo
{
    public partial class Session
    {
        /// <summary>
        /// Gets the related Lib object.
        /// </summary>
        public Lib Lib
        {
            get { return m_lib; }
        }

        /// <summary>
        /// Gets the related <typeparamref name="Log"/> object.
        /// </summary>
        private Log Log
        {
            get { return m_lib.Log; }
        }

        /// <summary>
        /// Gets the credentials of the <typeparamref name="Session"/>.
        /// </summary>
        public SessionCredentials Credentials
        {
            get { return m_oCredentials; }
        }

        /// <summary>
        /// Login state: credentials hash, mode and contacts folder data, written by OnLogged and
        /// OnRegLoaded.
        /// </summary>
        private CLoggedCache m_loggedCache = new CLoggedCache();
    }

    partial class Session
    {
        /// <summary>
        /// Rejects a null Lib because logging and session bookkeeping go through it.
        /// </summary>
        internal Session(Lib lib)
        {
            m_lib	= lib;
            if (m_lib == null)
            {
                throw new Exception("Session.m_lib == null");
            }

            // Service cache keyed by managed thread id.
            m_mapTID2Service = new Dictionary<int, ServiceWrp>();

            m_oCredentials	= new SessionCredentials(this);
        }

        /// <summary>
        /// Internal call.
        /// </summary>
        public void Done()
        {
            // Replaces the credentials with a new SessionCredentials and drops the service map;
            // the session is not usable afterwards, since GetService needs that map.
            m_oCredentials	= new SessionCredentials(this);

            m_mapTID2Service = null;

            m_lib.RemoveSession(this);
        }

        /// <summary>
        /// Per-thread service holder that is also the service's trace listener, so Autodiscover
        /// header traces can flag a 401, which LoginWithAutodiscover then reports as Unauthorized.
        /// </summary>
        private sealed class ServiceWrp: ITraceListener
        {
            public ExchangeService Service;
            /// <summary>
            /// Hash of the credentials last applied to Service; a mismatch makes GetServiceWrp
            /// apply them again.
            /// </summary>
            public string CredentialsHash;
            public bool AutodiscoverResponseHttpHeaders_bUnauthorized;

            void ITraceListener.Trace(string sType, string sMessage)
            {
                // Only AutodiscoverResponseHttpHeaders entries that contain "Unauthorized", in any
                // case, set the flag; AutodiscoverUrl clears it before each discovery.
                if (sType == TraceFlags.AutodiscoverResponseHttpHeaders.ToString()
                    && !string.IsNullOrEmpty(sMessage)
                    && sMessage.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    AutodiscoverResponseHttpHeaders_bUnauthorized = true;
                }
            }
        }

        internal ExchangeService GetService()
        {
            return GetServiceWrp().Service;
        }

        /// <summary>
        /// Returns the calling thread's wrapper, creating the wrapper and its service on first use
        /// and refreshing credentials and URL when the credentials hash has changed.
        /// </summary>
        private ServiceWrp GetServiceWrp()
        {
            ServiceWrp oResult = null;

            int nTID = System.Threading.Thread.CurrentThread.ManagedThreadId;

            // Pinpoint
            if (m_mapTID2Service.TryGetValue(nTID, out oResult) && oResult == null)
            {
                // An id mapped to null is removed and then recreated below.
                m_mapTID2Service.Remove(nTID);
            }

            if (oResult == null)
            {
                oResult = new ServiceWrp();
                m_mapTID2Service[nTID] = oResult;
            }

            // A wrapper without a service gets a new one, with the wrapper itself as trace
            // listener.
            if (oResult.Service == null)
            {
                oResult.Service				= new ExchangeService();
                oResult.Service.TraceListener = oResult;
                // All trace flags are chosen but tracing stays off; AutodiscoverUrl switches
                // header tracing on only around discovery.
                oResult.Service.TraceFlags	= TraceFlags.All;
                oResult.Service.TraceEnabled	= false;
            }

            // Reapplied only when the hash differs; an empty credentials Url leaves Service.Url
            // null until LoginWithAutodiscover sets one.
            if (oResult.CredentialsHash != m_oCredentials.GetHash())
            {
                oResult.Service.Credentials	= new WebCredentials(m_oCredentials.Username, m_oCredentials.Password, m_oCredentials.Domain);
                oResult.Service.UseDefaultCredentials = false;
                oResult.Service.Url			= string.IsNullOrEmpty(m_oCredentials.Url) ? null : new Uri(m_oCredentials.Url);
                oResult.CredentialsHash		= m_oCredentials.GetHash();
            }

            return oResult;
        }

        /// <summary>
        /// Forgets the wrapper for that thread id, so a later GetService on that thread starts
        /// fresh; unknown ids are ignored.
        /// </summary>
        internal void FreeService(int nThreadID)
        {
            ServiceWrp oResult = null;

            if (m_mapTID2Service.TryGetValue(nThreadID, out oResult))
            {
                m_mapTID2Service.Remove(nThreadID);
            }
        }

        /// <summary>
        /// Created on first use; when IsValidFolders is false, the cached folders are reset before
        /// being returned.
        /// </summary>
        internal SessionFolders CachedFolders
        {
            get
            {
                if (m_oCachedFolders == null)
                {
                    m_oCachedFolders = new SessionFolders(this);
                }
                else if (!m_oCachedFolders.IsValidFolders)
                {
                    m_oCachedFolders.ResetFolders();
                }


                return m_oCachedFolders;
            }
        }



        /// <summary>
        /// Gets the inner ID of the contact folder.
        /// </summary>
        public string ContactsFolderInnerID
        {
            get
            {
                // Cached folder data is exposed only while the login hash still matches the
                // credentials.
                if (!Logged)
                {
                    return null;
                }

                return m_loggedCache.ContactsFolderInnerID;
            }
        }

        /// <summary>
        /// Gets the ID of the contact folder.
        /// </summary>
        public string ContactsFolderID
        {
            get
            {
                if (!string.IsNullOrEmpty(ContactsFolderInnerID))
                {
                    // Builds a SessionFolderID from the inner id and the Contacts and
                    // MsgFolderRoot well-known names, and returns its string form.
                    var id =
                        new SessionFolderID(ContactsFolderInnerID, WellKnownFolderName.Contacts, WellKnownFolderName.MsgFolderRoot);

                    return id.ToString();
                }

                return null;
            }
        }

        /// <summary>
        /// Gets Display name of the contact folder.
        /// </summary>
        public string ContactsFolderDisplayName
        {
            get
            {
                string result = null;

                if (!string.IsNullOrEmpty(ContactsFolderInnerID))
                {
                    // Falls back to "Contacts" when no display name was cached.
                    result = m_loggedCache.ContactsFolderDisplayName ?? "Contacts";
                }

                return result;
            }
        }

        /// <summary>
        /// Returns information about whether you have logged in.
        /// </summary>
        public bool Logged
        {
            get
            {
                // True only when a login hash exists and equals the current credentials hash, so
                // any change to the credentials ends the logged state.
                return !(string.IsNullOrEmpty(m_loggedCache.CredentialsHash) ||
                    m_loggedCache.CredentialsHash != m_oCredentials.GetHash());
            }
        }

        /// <summary>
        /// Returns information about whether you have logged in or loaded from Registry the previous successful login state.
        /// </summary>
        public ELoggedMode LoggedMode
        {
            get
            {
                if (!Logged)
                {
                    return ELoggedMode.None;
                }

                return m_loggedCache.Mode;
            }
        }

        /// <summary>
        /// Attempt to Login with given credentials
        /// </summary>
        /// <param name="pProgress">Pass <typeparamref name="null"/> for sync operation</param>
        /// <returns>"Login" result</returns>
        public LoginResult Login(ICardEwsProgressBase pProgress = null)
        {
            // A null sink means a synchronous login on this thread.
            if (pProgress == null)
            {
                return Login();
            }

            return LoginMT(pProgress);
        }

        // !!! Processing in MT mode (Start) !!!
        /// <summary>
        /// Represents the result of login.
        /// </summary>
        public sealed class LoginResult
        {
            public bool OK;

            /// <summary>
            /// Gets the status of web exception.
            /// </summary>
            public WebExceptionStatus? peStatus = null;

            /// <summary>
            /// Gets the web response code.
            /// </summary>
            public HttpStatusCode? peResponseCode = null;
        }

        /// <summary>
        /// Internal call.
        /// </summary>
        private LoginResult Login()
        {
            // Tests the credentials by binding the Contacts folder; if that bind gets an error
            // response from the server, the root folder is bound instead. Network and HTTP
            // failures fall to the outer catches, where a 401 is recorded in the result without
            // logging.
            var oLoginResult = new LoginResult();

            try
            {

                var oService = GetService();
                Folder oFolder = null;
                try
                {
                    oFolder = Folder.Bind(oService, WellKnownFolderName.Contacts);
                }
                catch (ServiceResponseException)
                {
                }
                if (oFolder == null)
                {
                    // Only success matters here, and the result is discarded, so OnLogged gets a
                    // null folder and caches no contacts folder data.
                    Folder.Bind(oService, WellKnownFolderName.MsgFolderRoot);
                }

                // Records the server URL in the login hash and caches the contacts folder id and
                // display name.
                OnLogged(oService.Url.ToString(), oFolder);

                oLoginResult.OK = true;
            }
            catch (System.Threading.ThreadAbortException)
            {
                Log.Warning(MODULENAME + ".Login", "ThreadAbortException");
            }
            catch (ServiceRequestException exc)
            {
                // The HTTP status and web exception status are copied into the result for the
                // caller.
                oLoginResult.peStatus = Tools.ServiceRequestException_Status(exc);
                oLoginResult.peResponseCode = Tools.ServiceRequestException_ResponseCode(exc);
                if (oLoginResult.peResponseCode == null || oLoginResult.peResponseCode.Value != HttpStatusCode.Unauthorized)
                {
                    Log.Error(MODULENAME + ".Login", exc);
                }
            }
            catch (ServiceResponseException exc)
            {
                Log.Error(MODULENAME + ".Login", exc);
            }
            catch (Exception exc)
            {
                Log.Error(MODULENAME + ".Login", exc);
            }

            return oLoginResult;
        }

        /// <summary>
        /// Restores a login recorded earlier without contacting the server, in RegLoaded mode,
        /// bound to the current credentials hash.
        /// </summary>
        internal void OnRegLoaded(string sContactsFolderInnerID, string sContactsFolderDisplayName)
        {
            m_loggedCache.CredentialsHash		= m_oCredentials.GetHash();
            m_loggedCache.Mode					= ELoggedMode.RegLoaded;
            m_loggedCache.ContactsFolderInnerID	= sContactsFolderInnerID;
            m_loggedCache.ContactsFolderDisplayName	= sContactsFolderDisplayName;
        }

        private void OnLogged(string sServerUrl, Folder oContactsFolder)
        {
            // This hash also covers the server URL actually used.
            m_loggedCache.CredentialsHash		= m_oCredentials.GetHashEx(sServerUrl);
            m_loggedCache.Mode					= ELoggedMode.Logged;
            // Folder data is cleared first, so a failed read below leaves nulls rather than values
            // from an earlier login.
            m_loggedCache.ContactsFolderInnerID	= null;
            m_loggedCache.ContactsFolderDisplayName	= null;

            if (oContactsFolder != null)
            {
                try
                {
                    m_loggedCache.ContactsFolderInnerID	= oContactsFolder.Id.UniqueId;
                    m_loggedCache.ContactsFolderDisplayName	= oContactsFolder.DisplayName;
                }
                catch (Exception oException)
                {
                    Log.Error(MODULENAME + ".OnLogged", oException, "Read ContactsFolder Props");
                }
            }
        }

        /// <summary>
        /// Internal call.
        /// </summary>
        private LoginResult LoginMT(ICardEwsProgressBase pProgress)
        {
            // Create, set and start thread
            var thread = new System.Threading.Thread(LoginMT_Proc);
            // This is the worker's id. After a completed Login the worker's service stays in the
            // map, so it is freed here once the worker ends.
            int nMainThreadID = thread.ManagedThreadId;
            var oParams = new TParams();
            bool bCanceled = false;

            thread.Start(oParams);
            // There is no grace period: a cancel aborts the worker at once, and oResult then stays
            // null unless Login had already returned.
            while (!thread.Join(1))
            {
                System.Windows.Forms.Application.DoEvents();

                // Handle progress
                if (!bCanceled && pProgress != null)
                {
                    if (pProgress.IsCardEwsCancelled())
                    {
                        Log.Info(MODULENAME + ".LoginMT", "Aborting");
                        thread.Abort();
                        bCanceled = true;
                    }
                }
            }

            FreeService(nMainThreadID);

            return oParams.oResult as LoginResult;
        }

        private void LoginMT_Proc(object p)
        {
            try
            {
                var oParams = (TParams)p;
                oParams.oResult = Login();
            }
            catch (Exception)
            {
                // Frees the worker's service only on failure; on the normal path LoginMT does this
                // after the join.
                FreeService(System.Threading.Thread.CurrentThread.ManagedThreadId);
            }
        }
        // !!! Processing in MT mode (End) !!!



        /// <summary>
        /// Attempt to connect using the Autodiscover service and using given credentials.
        /// </summary>
        /// <param name="sEmailAddress">Email address to use with Autodiscover service</param>
        /// <param name="pProgress">Pass <typeparamref name="null"/> for sync operation</param>
        /// <returns>Autodiscover & "Login" result</returns>
        public LoginResult LoginWithAutodiscover(string sEmailAddress, ICardEwsProgressBase pProgress)
        {
            if (pProgress == null)
            {
                return LoginWithAutodiscover(sEmailAddress);
            }

            return LoginWithAutodiscoverMT(sEmailAddress, pProgress);
        }

        // !!! Processing in MT mode (Start) !!!
        private class TParams
        {
            /// <summary>
            /// Result slot filled by the worker and read by the caller after the join.
            /// </summary>
            public object oResult;
        }

        private sealed class TAutodiscoverUrlParams :
            TParams
        {
            public string EmailAddress;
            public TAutodiscoverUrlParams(string sEmailAddress)
            {
                EmailAddress = sEmailAddress;
            }
        }

        /// <summary>
        /// Three attempts, each returning on success: the URL found by an earlier Autodiscover, the
        /// URL that Lib maps to the e-mail domain, and a fresh Autodiscover whose URL is then saved
        /// for the domain. A success clears a ManualUrl that differs from the URL in use. Any
        /// exception clears AutodiscoveredUrl.
        /// </summary>
        private LoginResult LoginWithAutodiscover(string sEmailAddress)
        {
            var oServiceWrp					= (ServiceWrp)null;
            var oService					= (ExchangeService)null;
            var oLoginRes					= new LoginResult();
            var sEmailDomain				= (string)null;
            var sServer						= (string)null;

            try
            {
                oServiceWrp					= GetServiceWrp();
                oService					= oServiceWrp.Service;

                // Step 0. Try to restore the previously catched URL of the server, from Autodiscover service and Login with it
                if (!string.IsNullOrEmpty(m_oCredentials.AutodiscoveredUrl))
                {
                    oService.Url			= new Uri(m_oCredentials.AutodiscoveredUrl);
                    // Login runs on this same thread, so it uses this wrapper's service with the
                    // URL just set.
                    oLoginRes = Login();

                    if (oLoginRes != null && oLoginRes.OK)
                    {
                        if (!string.IsNullOrEmpty(m_oCredentials.ManualUrl) && m_oCredentials.ManualUrl != m_oCredentials.AutodiscoveredUrl)
                        {
                            m_oCredentials.ManualUrl = null;
                        }
                        return oLoginRes;
                    }
                }

                // Step 1. Try to restore the previously catched URL of the server, from MAP file and Login with it
            	sEmailDomain				= Tools.GetEmailDomain(sEmailAddress);

            	if (!string.IsNullOrEmpty(sEmailDomain))
                {
                    sServer					= m_lib.EDomain2Server(sEmailDomain);
                }

                if (!string.IsNullOrEmpty(sServer))
                {
                    oService.Url			= new Uri(sServer);
                    oLoginRes = Login();

                    if (oLoginRes != null && oLoginRes.OK)
                    {
                        m_oCredentials.AutodiscoveredUrl = oService.Url.ToString();
                        if (!string.IsNullOrEmpty(m_oCredentials.ManualUrl) && m_oCredentials.ManualUrl != m_oCredentials.AutodiscoveredUrl)
                        {
                            m_oCredentials.ManualUrl = null;
                        }
                        return oLoginRes;
                    }

                    // Reset so that a later Autodiscover failure does not carry status codes from
                    // this attempt.
                    oLoginRes = new LoginResult();
                }

                // Step 2. Try to get the server URL from Autodiscover service and Login with it
                AutodiscoverUrl(oServiceWrp, sEmailAddress);
                m_oCredentials.AutodiscoveredUrl = oService.Url.ToString();
                if (!string.IsNullOrEmpty(m_oCredentials.ManualUrl) && m_oCredentials.ManualUrl != m_oCredentials.AutodiscoveredUrl)
                {
                    m_oCredentials.ManualUrl = null;
                }


                if (!string.IsNullOrEmpty(sEmailDomain))
                {
                    // Remembers the discovered URL for the domain, so step 1 finds it next time.
                    m_lib.EDomain2Server_Set(sEmailDomain, m_oCredentials.AutodiscoveredUrl);
                }

                oLoginRes = Login();
                return oLoginRes;
            }
            catch (System.Threading.ThreadAbortException)
            {
                Log.Warning(MODULENAME + ".LoginWithAutodiscover", "ThreadAbortException");
            }
            catch (AutodiscoverLocalException oException)
            {
                // The trace listener saw an Unauthorized header during discovery, so the failure
                // is reported as 401 instead of being logged.
                if (oServiceWrp.AutodiscoverResponseHttpHeaders_bUnauthorized)
                {
                    oLoginRes.peResponseCode = HttpStatusCode.Unauthorized;
                }
                else
                {
                    Log.Error(MODULENAME + ".LoginWithAutodiscover", oException);
                }
            }
            catch (Exception oException)
            {
                Log.Error(MODULENAME + ".LoginWithAutodiscover", oException);
            }

            m_oCredentials.AutodiscoveredUrl = null;
            return oLoginRes;
        }

        /// <summary>
        /// Clears the URL and the 401 flag, turns on header tracing only for the discovery call,
        /// and restores the previous trace settings even if discovery throws.
        /// </summary>
        private void AutodiscoverUrl(ServiceWrp oServiceWrp, string sEmailAddress)
        {
            var oService = oServiceWrp.Service;

            TraceFlags? oPrevTraceFlags = null;
            bool? bPrevTraceEnabled = null;

            oServiceWrp.AutodiscoverResponseHttpHeaders_bUnauthorized = false;
            oService.Url = null;

            // Make Autodiscover smart
            try
            {
                oPrevTraceFlags = oService.TraceFlags;
                bPrevTraceEnabled = oService.TraceEnabled;

                // Header tracing is added to the old flags only if tracing was already on;
                // otherwise it is the only flag, so no other trace output appears.
                oService.TraceFlags = TraceFlags.AutodiscoverResponseHttpHeaders | (bPrevTraceEnabled.Value ? oPrevTraceFlags.Value : 0);
                oService.TraceEnabled = true;

                oService.AutodiscoverUrl(sEmailAddress, AutodiscoverUrl_Callback);
            }
            finally
            {
                if (oPrevTraceFlags != null)
                {
                    oService.TraceFlags = oPrevTraceFlags.Value;
                }
                if (bPrevTraceEnabled != null)
                {
                    oService.TraceEnabled = bPrevTraceEnabled.Value;
                }
            }
        }

        /// <summary>
        /// Redirection callback: only https redirect targets are accepted.
        /// </summary>
        private static bool AutodiscoverUrl_Callback(string redirectionUrl)
        {
            Uri redirectionUri  = new Uri(redirectionUrl);
            return redirectionUri.Scheme == "https";
        }

        private LoginResult LoginWithAutodiscoverMT(string sEmailAddress, ICardEwsProgressBase pProgress)
        {
            // Create, set and start thread
            var thread = new System.Threading.Thread(LoginWithAutodiscoverMT_Proc);
            // Same worker pattern as LoginMT, with the e-mail address passed in the params.
            int nMainThreadID = thread.ManagedThreadId;
            var oParams = new TAutodiscoverUrlParams(sEmailAddress);
            bool bCanceled            = false;

            thread.Start(oParams);
            while (!thread.Join(1))
            {
                System.Windows.Forms.Application.DoEvents();

                // Handle progress
                if (!bCanceled && pProgress != null)
                {
                    if (pProgress.IsCardEwsCancelled())
                    {
                        Log.Info(MODULENAME + ".LoginWithAutodiscoverMT", "Aborting");
                        thread.Abort();
                        bCanceled = true;
                    }
                }
            }

            FreeService(nMainThreadID);

            return oParams.oResult as LoginResult;
        }

        private void LoginWithAutodiscoverMT_Proc(object p)
        {
            try
            {
                TAutodiscoverUrlParams oParams = (TAutodiscoverUrlParams)p;

                oParams.oResult = LoginWithAutodiscover(oParams.EmailAddress);
            }
            catch (Exception)
            {
                FreeService(System.Threading.Thread.CurrentThread.ManagedThreadId);
            }
        }
        // !!! Processing in MT mode (End) !!!


        /// <summary>
        /// Open a dialog to select one or more folders.
        /// </summary>
        /// <param name="lstInFolderID">Specifies the identifiers of the folders selected by default.</param>
        /// <param name="eFlags">Specifies the behavior of the dialog.</param>
        /// <param name="hwndParent">Specifies the handle of the parent window.</param>
        /// <param name="lstOutFolderID">Receives the selected folders.</param>
        /// <param name="lstOutFolderPath">Receives the paths of the selected folders.</param>
        /// <returns>A <see cref="HResult"/> object.</returns>
        public HResult PickFolders(
        	List<string>        lstInFolderID,
        	EPickFolderFlags    eFlags,
        	IntPtr              hwndParent,
        	out List<string>    lstOutFolderID,
        	out List<string>    lstOutFolderPath
        	)
        {
        	// Shows the folder picker modally; the out lists are set only when the dialog returns
        	// OK, and the form is disposed on every path.
        	var oForm               = (FormPickFolder)null;
        	var hrResult            = HResult.errUnknown;

        	lstOutFolderID          = null;
        	lstOutFolderPath        = null;

            try
            {
                oForm = new FormPickFolder(this, eFlags, lstInFolderID);
                hrResult = oForm.ShowDialog(hwndParent);
                if (hrResult == HResult.OK)
                {
                    lstOutFolderID = oForm.SelFolderIDs;
                    lstOutFolderPath = oForm.SelFolderPaths;
                }
            }
            catch (Exception oException)
            {
                hrResult = HResult.errUnknown;
                Log.Error(MODULENAME + ".PickFolders", oException);
            }
            finally
            {
                if (oForm != null) { oForm.Dispose(); }
            }
            return hrResult;
        }

        /// <summary>
        /// Open a dialog to select the folder.
        /// </summary>
        /// <param name="sInFolderID">Specifies the identifier of the folder selected by default.</param>
        /// <param name="eFlags">Specifies the behavior of the dialog.</param>
        /// <param name="hwndParent">Specifies the handle of the parent window</param>
        /// <param name="sOutFolderID">Receives the selected folder.</param>
        /// <param name="sOutFolderPath">Receives the path of the selected folder</param>
        /// <returns>A <see cref="HResult"/> object.</returns>
        public HResult PickFolder(
        	string              sInFolderID,
        	EPickFolderFlags    eFlags,
            IntPtr              hwndParent,
        	out string          sOutFolderID,
        	out string          sOutFolderPath
        	)
        {
        	var hrResult            = HResult.errUnknown;
        	var sInFolderIDs        = (List<string>)null;
        	var sOutFolderIDs       = (List<string>)null;
        	var sOutFolderPaths     = (List<string>)null;

            sOutFolderID            = null;
        	sOutFolderPath          = null;

        	// Subtracting the flag clears it here, because the test just confirmed it is set; the
        	// picker then allows only one folder.
        	if ((eFlags & EPickFolderFlags.MultiSelect) == EPickFolderFlags.MultiSelect)
        	{
        		eFlags              -= EPickFolderFlags.MultiSelect;
        	}

        	if (!string.IsNullOrEmpty(sInFolderID))
        	{
        		sInFolderIDs        = new List<string>();
        		sInFolderIDs.Add(sInFolderID);
        	}

        	hrResult                = PickFolders(sInFolderIDs, eFlags, hwndParent, out sOutFolderIDs, out sOutFolderPaths);

        	if (hrResult == HResult.OK)
        	{
        		// An OK result with anything other than one id is reported as errUnknown; a
        		// missing or extra path is only asserted and leaves sOutFolderPath null.
        		if (sOutFolderIDs == null || sOutFolderIDs.Count != 1)
        		{
                    Log.Assert(false, MODULENAME + ".PickFolder", "404");
        			return HResult.errUnknown;
                }
        		sOutFolderID        = sOutFolderIDs[0];

                if (sOutFolderPaths == null || sOutFolderPaths.Count != 1)
                {
                    Log.Assert(false, MODULENAME + ".PickFolder", "413");
                }
                else
                {
                    sOutFolderPath = sOutFolderPaths[0];
                }
            }
            return hrResult;
        }

        /// <summary>
        /// Create child folder.
        /// </summary>
        /// <param name="oParentFolderID">Parent folder object</param>
        /// <param name="sFolderName">Name of new folder</param>
        /// <param name="eItemType">Type of folder</param>
        /// <returns>ID of new child folder</returns>
        internal FolderId CreateFolder(SessionFolderID oParentFolderID, string sFolderName, EItemType eItemType)
        {
            // Creates a folder named sFolderName, with the class mapped from eItemType, under the
            // parent, and returns its id, or null on any error.
            Log.TimingStart();
            try
            {
                var oService = GetService();

                var oFolder = new Folder(oService);
                string sSchemaClass = Tools.ItemType2FolderClass(eItemType);
                if (string.IsNullOrEmpty(sSchemaClass))
                {
                    // An unmapped item type is only asserted; the folder is still created with
                    // that empty class.
                    Log.Assert(false, MODULENAME + ".CreateFolder", "ItemType");
                }

                oFolder.DisplayName = sFolderName;
                oFolder.FolderClass = sSchemaClass;

                // Save under the parent creates the folder on the server and fills in the id
                // returned below.
                oFolder.Save(oParentFolderID.ewsId);

                return oFolder.Id;
            }
            catch (Exception oException)
            {
                Log.Error(MODULENAME + ".CreateFolder", oException);

                return null;
            }
            finally
            {
                Log.TimingEnd1(MODULENAME + ".CreateFolder");
            }
        }

        /// <summary>
        /// Counters shared by a worker and its polling loop, which lock this instance while the
        /// worker runs. iContact counts processed contacts toward cContacts.
        /// </summary>
        private class TProgressParams
        {
            protected bool m_bCancelled;

            public int          iContact;
            public int			cContacts;
            public int			cStatsSuccess;
            public int			cStatsSkippedAll;
            public int			cStatsSkippedDups;
            public int			cStatsErrors;

            /// <summary>
            /// Virtual so that the import progress can mirror a cancel into its nested export.
            /// </summary>
            public virtual bool IsCancelled
            {
                get { return m_bCancelled; }
                set { m_bCancelled = value; }
            }
        }

        private sealed class TImportFolderParams
        {
            public sealed class TImportProgressParams :
                TProgressParams
            {
                private TImportFolderParams m_p;

                public TImportProgressParams(TImportFolderParams p)
                {
                    m_p = p;
                }

                public override bool IsCancelled
                {
                    get
                    {
                        return m_bCancelled;
                    }
                    set
                    {
                        // Also sets the nested export's flag under that object's lock, so a cancel
                        // stops the duplicate-resolution export too; params4DRExport must be
                        // assigned before the flag is set.
                        m_bCancelled = value;

                        lock (m_p.params4DRExport.progress)
                        {
                            m_p.params4DRExport.progress.IsCancelled = value;
                        }
                    }
                }
            }

            public string                       sFolderID;
            public byte[]                       arCards;
            public int                          eCR;
            public int                          cMaxContacts;

            public TImportProgressParams        progress;
            public TExportFolderParams          params4DRExport;
            public FolderId                     ewsFolderID;
            public SafeCardContactSortedList    lstSafeCards;
            public int                          iSafeCard;
            public string[]                     arImportedIDs;

            /// <summary>
            /// Cards not yet taken by the shared cursor; a null lstSafeCards counts as empty.
            /// </summary>
            public int lstSafeCards_RestCount
            {
                get
                {
                    return (lstSafeCards==null ? 0 : lstSafeCards.Count) - iSafeCard;
                }
            }

            /// <summary>
            /// Extra import threads, guarded by locking the list itself.
            /// </summary>
            public List<System.Threading.Thread>    lstExtraThreads = new List<System.Threading.Thread>();
            /// <summary>
            /// Starts as errUnknown, so a path that returns without setting it reports errUnknown.
            /// </summary>
            public HResult                           hrResult = HResult.errUnknown;
        }

        private sealed class TCountContactsParams
        {
            public string               sFolderID;
            public int                  cFoundContacts;
            public HResult               hrResult        = HResult.errUnknown;
            public TProgressParams      progress        = new TProgressParams();
        }

        private sealed class TExportFolderParams
        {
            public string                               sFolderID;
            public string[]                             arItemID2Export;
            public int                                  cMaxContacts;
            /// <summary>
            /// Export result mapping server item UniqueId to card bytes; null until an export
            /// completes.
            /// </summary>
            public Dictionary<string,byte[]>            mapResultCards;
            public double                               fCardVersion        = 3.0;
            public int                                  nEncodingCP         = 65001;	// CP_UTF8
            public string                               sEncodingIsoName    = "utf-8";

            public HResult                               hrResult            = HResult.errUnknown;
            public TProgressParams                      progress            = new TProgressParams();
        }

        private sealed class CLoggedCache
        {
            /// <summary>
            /// Hash of the credentials (plus the server URL after a live login) that the cached
            /// state belongs to.
            /// </summary>
            public string       CredentialsHash;
            public ELoggedMode  Mode;            // loggedIn or loadedFromRegistry
            public string       ContactsFolderInnerID;
            public string       ContactsFolderDisplayName;
        }

    }
}
