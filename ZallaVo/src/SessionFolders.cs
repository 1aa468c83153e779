/*
 * Keeps an in-memory tree of the mailbox's personal folders and brings it up to date by applying
 * incremental folder-hierarchy changes from Exchange Web Services. The sync state string from the
 * last successful sync is sent with each request, so the server returns only changes made since
 * then; ResetFolders empties it to force a full resync. SyncPersonalFolders fetches the changes,
 * either on the calling thread or on a worker thread while the UI keeps pumping messages. It then
 * applies each create, update or delete to the id-keyed map and the parent/child links, and raises
 * OnPersonalFolderChange for each applied change. A hash of the session credentials is recorded at
 * reset, so IsValidFolders can tell whether the cached tree belongs to the current credentials.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using JaldaRel.IO;

using Exchange = Microsoft.Exchange.WebServices.Data;

namespace ZallaVo
{
    internal class SessionFolders
    {
        private const string MODULENAME = "SessionFolders";

        public event OnPersonalFolderChangeHandler OnPersonalFolderChange;

        private Session m_session;
        /// <summary>
        /// Hash of the credentials in use when the cache was last reset; compared by
        /// IsValidFolders.
        /// </summary>
        private string m_sCredentialsHash;
        /// <summary>
        /// EWS sync state from the last fully applied sync; empty means the next sync requests the
        /// whole hierarchy.
        /// </summary>
        private string m_sPersonalSyncState = string.Empty;
        private SessionFolder m_fldPersonalRoot;
        /// <summary>
        /// Every personal folder, including the root, keyed by EWS UniqueId; null until the first
        /// non-empty sync.
        /// </summary>
        private Dictionary<string, SessionFolder> m_mapPersonalFolders;
        private SessionFolder m_fldPublicRoot;

        private Log Log { get { return m_session.Lib.Log; } }

        public SessionFolder PersonalRoot { get { return m_fldPersonalRoot; } }
        public SessionFolder PublicRoot { get { return m_fldPublicRoot; } }

        internal SessionFolders(Session session)
        {
            m_session = session;
            ResetFolders();
        }

        /// <summary>
        /// False when no hash was recorded, the session has no credentials, or the credentials
        /// changed since the last reset.
        /// </summary>
        public bool IsValidFolders { get { return (m_sCredentialsHash != null && m_session.Credentials != null && m_sCredentialsHash == m_session.Credentials.GetHash()); } }

        /// <summary>
        /// Drops the cached tree and sync state and records the current credentials' hash, so the
        /// next sync rebuilds everything from scratch.
        /// </summary>
        public void ResetFolders()
        {
            m_sCredentialsHash = m_session.Credentials.GetHash();
            m_fldPersonalRoot = null;
            m_sPersonalSyncState = string.Empty;
            m_mapPersonalFolders = null;
            m_fldPublicRoot = null;
        }

        /// <summary>
        /// Returns null before the first sync and for IDs not in the cache.
        /// </summary>
        public SessionFolder PersonalFolder(string id)
        {
            SessionFolder oResult = null;
            if (m_mapPersonalFolders != null)
            {
                if (m_mapPersonalFolders.TryGetValue(id, out oResult)) return oResult;
            }
            return null;
        }

        public HResult SyncPersonalFolders(ICardEwsProgressBase oProgress)
        {
            HResult hrResult = HResult.errUnknown;
            // The new state is kept in a local and written back only after the changes have been
            // applied, so a failed fetch leaves the stored state untouched and the next call asks
            // again from the same point.
            string sSyncState = m_sPersonalSyncState ?? string.Empty;
            string sNewSyncState = sSyncState;
            Collection<SessionFolderChange> colChanges = null;

            // A null progress means no cancellation is possible, so the fetch runs directly on the
            // calling thread.
            if (oProgress == null)
            {
                hrResult = SyncFolderHierarchy(ref sNewSyncState, out colChanges);
            }
            else
            {
                hrResult = SyncFolderHierarchyMT(ref sNewSyncState, out colChanges, oProgress);
            }
           
            if (hrResult != HResult.OK) return hrResult;

            if (colChanges == null || colChanges.Count == 0) return HResult.OK;

            // The root itself never appears among the changes; on the first sync it is built from
            // the parent ID of the first change, which must be a Create.
            if (m_fldPersonalRoot == null)
            {
                SessionFolderChange change = colChanges[0];
                if (change.ChangeType != Exchange.ChangeType.Create || change.FolderProps == null || change.FolderProps.ParentId == null)
                {
                    Log.Assert(false, MODULENAME + ".SyncPersonalFolders", "FirstChange");
                    return HResult.errUnknown;
                }
                // Synthesised with class IPF.Note and CreateHierarchy rights, so new folders can
                // be created under it.
                m_fldPersonalRoot = new SessionFolder(change.FolderProps.ParentId, Exchange.WellKnownFolderName.MsgFolderRoot);
                m_fldPersonalRoot.SetFolderClass("IPF.Note");
                m_fldPersonalRoot.SetEffectiveRights(Exchange.EffectiveRights.CreateHierarchy);
                m_fldPersonalRoot.SetLoaded(true);

                m_mapPersonalFolders = new Dictionary<string, SessionFolder>();
                m_mapPersonalFolders[m_fldPersonalRoot.Id] = m_fldPersonalRoot;
            }

            SessionFolder item;
            SessionFolder parentNew;
            SessionFolder parentCur;
            // Changes are applied in server order, so a Create must come after the Create of its
            // parent. For example, [Create A under root R, Create B under A] builds R→A→B, while
            // the same two changes in the reverse order assert and skip B.
            foreach (SessionFolderChange change in colChanges)
            {
                item = parentNew = parentCur = null;
                if (change.ChangeType == Exchange.ChangeType.ReadFlagChange)
                {
                    //message read flag change - skip it.
                    Log.Info(MODULENAME + ".SyncPersonalFolders", "Skipping ReadFlagChange");
                    continue;
                }

                // item is the folder already cached under the change's ID, and parentCur is where
                // it currently sits; parentNew is the parent named in the change's properties.
                m_mapPersonalFolders.TryGetValue(change.FolderId, out item);
                if (item != null)
                {
                    parentCur = item.ParentFolder;
                }
                if (change.FolderProps != null)
                {
                    m_mapPersonalFolders.TryGetValue(change.FolderProps.ParentId, out parentNew);
                }

                switch (change.ChangeType)
                {
                    case Exchange.ChangeType.Delete:
                        // Deleting an unknown folder, an orphan, or the root is asserted and
                        // skipped.
                        if (item == null || parentCur == null || object.ReferenceEquals(m_fldPersonalRoot, item))
                        {
                            Log.Assert(false, MODULENAME + ".SyncPersonalFolders", "Delete0");
                            continue;
                        }
                        m_mapPersonalFolders.Remove(change.FolderId);
                        parentCur.RemoveChildFolder(change.FolderId);
                        if (OnPersonalFolderChange != null) OnPersonalFolderChange(change.FolderId, Exchange.ChangeType.Delete);
                        break;

                    case Exchange.ChangeType.Create:
                        // A duplicate Create, or one whose parent is not cached, is asserted and
                        // skipped without touching the tree.
                        if (item != null || parentNew == null)
                        {
                            Log.Assert(false, MODULENAME + ".SyncPersonalFolders", "Create0");
                            continue;
                        }
                        item = new SessionFolder(change.FolderProps.Id, null);
                        if (change.FolderProps.WellKnownFolderName != null)
                            item.SetWellKnownFolderName(change.FolderProps.WellKnownFolderName);

                        item.SetHidden(change.FolderProps.IsHidden);
                        item.SetEffectiveRights(change.FolderProps.EffectiveRights);
                        item.SetFolderClass(change.FolderProps.FolderClass);
                        item.SetDisplayName(change.FolderProps.DisplayName);
                        item.SetLoaded(true);
                        // The folder is attached under its parent before it is registered in the
                        // map and the event is raised, so listeners can already find it in both.
                        parentNew.AddChildFolder(item, true);

                        m_mapPersonalFolders[item.Id] = item;
                        if (OnPersonalFolderChange != null) OnPersonalFolderChange(item.Id, Exchange.ChangeType.Create);
                        break;

                    case Exchange.ChangeType.Update:
                        // Updates need the folder, its current parent and its new parent all
                        // cached; an update without properties has no new parent and is skipped.
                        if (item == null || parentCur == null || parentNew == null)
                        {
                            Log.Assert(false, MODULENAME + ".SyncPersonalFolders", "Update0");
                            continue;
                        }
                        // The root's properties were synthesised locally, so server updates to it
                        // are not applied.
                        if (object.ReferenceEquals(item, m_fldPersonalRoot))
                        {
                            Log.Warning(MODULENAME + ".SyncPersonalFolders", "Ingnoring IPMRoot folder change");
                            continue;
                        }

                        if (change.FolderProps.WellKnownFolderName != null)
                            item.SetWellKnownFolderName(change.FolderProps.WellKnownFolderName);

                        item.SetHidden(change.FolderProps.IsHidden);
                        item.SetEffectiveRights(change.FolderProps.EffectiveRights);
                        item.SetFolderClass(change.FolderProps.FolderClass);
                        item.SetDisplayName(change.FolderProps.DisplayName);
                        item.SetLoaded(true);

                        // move?
                        if (parentCur.Id == parentNew.Id)
                        {
                            if (OnPersonalFolderChange != null) OnPersonalFolderChange(item.Id, Exchange.ChangeType.Update);
                        }
                        else
                        {
                            // delete from current leaf and add to new
                            parentCur.RemoveChildFolder(item.Id);
                            parentNew.AddChildFolder(item, true);
                            if (OnPersonalFolderChange != null) OnPersonalFolderChange(item.Id, Exchange.ChangeType.Update);
                        }
                        break;

                    default:
                        Log.Assert(false, MODULENAME + ".SyncPersonalFolders", "ChangeType");
                        break;
                }
            }
            // Committed even if some changes were skipped with assertions, so those changes are
            // not fetched again.
            m_sPersonalSyncState = sNewSyncState;

            return HResult.OK;
        }

        private HResult SyncFolderHierarchyMT(ref string sSyncFolderState, out Collection<SessionFolderChange> colChanges, ICardEwsProgressBase oProgress)
        {
            // Performs the fetch on a worker thread, and the calling thread keeps processing
            // window messages until the worker ends, so a Cancel click can set the progress flag.
            System.Threading.Thread thread = new System.Threading.Thread(SyncFolderHierarchyMT_ThreadProc);
            TSyncFolderHierarchyMT p = new TSyncFolderHierarchyMT(sSyncFolderState);
            bool bAbortSent = false;

            thread.Start(p);
            // Polls every millisecond; Join returning true guarantees the worker has finished
            // writing p before its fields are read.
            while (!thread.Join(1))
            {
                System.Windows.Forms.Application.DoEvents();

                // The abort is requested once; the loop then keeps waiting for the worker to end
                // and report its result.
                if (oProgress != null && !bAbortSent && oProgress.IsCardEwsCancelled())
                {
                    thread.Abort();
                    bAbortSent = true;
                }
            }
            sSyncFolderState = p.sSyncFolderState;
            colChanges = p.colChanges;
            return p.hrResult;
        }
        /// <summary>
        /// Shared between the caller and the worker: the caller seeds the sync state, and the
        /// worker writes back the new state, the changes and the result.
        /// </summary>
        private class TSyncFolderHierarchyMT
        {
            public string sSyncFolderState;
            public Collection<SessionFolderChange> colChanges;
            /// <summary>
            /// Stays errUnknown if the worker ends without assigning a result.
            /// </summary>
            public HResult hrResult = HResult.errUnknown;
            public TSyncFolderHierarchyMT(string sSyncFolderState)
            {
                this.sSyncFolderState = sSyncFolderState;
            }
        }
        private void SyncFolderHierarchyMT_ThreadProc(object p_)
        {
            TSyncFolderHierarchyMT oP = (TSyncFolderHierarchyMT)p_;
            try
            {
                oP.hrResult = SyncFolderHierarchy(ref oP.sSyncFolderState, out oP.colChanges);
            }
            catch (System.Threading.ThreadAbortException)
            {
                oP.hrResult = HResult.Abort;
            }
            catch (Exception ex)
            {
                oP.hrResult = HResult.errUnknown;
                Log.Error(MODULENAME + ".SyncFolderHierarchyMT_ThreadProc", ex);
            }
            finally
            {
                // Called with the worker's managed thread ID on every exit path, including abort
                // and errors.
                m_session.FreeService(System.Threading.Thread.CurrentThread.ManagedThreadId);
            }
        }

        private HResult SyncFolderHierarchy(ref string sSyncFolderState, out Collection<SessionFolderChange> colResult)
        {
            colResult = null;

            Log.TimingStart();
            try
            {
                Exchange.ExchangeService service = m_session.GetService();

                Exchange.ChangeCollection<Exchange.FolderChange> changes = null;
                // Requests batches until the server reports no more changes; the first pass runs
                // because changes is still null.
                while (changes == null || changes.MoreChangesAvailable)
                {
                    Collection<SessionFolderChange> colChanges = null;
                    String sNewSyncState = null;

                    // Synchronize the changes.
                    changes = service.SyncFolderHierarchy(new Exchange.FolderId(Exchange.WellKnownFolderName.MsgFolderRoot),
                                                          new Exchange.PropertySet(Exchange.BasePropertySet.FirstClassProperties, Tools.prAttrHidden),
                                                          string.IsNullOrWhiteSpace(sSyncFolderState) ? null : sSyncFolderState);

                    // Save the SyncState of this batch. It will be needed for the next call.
                    sNewSyncState = changes.SyncState;

                    colChanges = new Collection<SessionFolderChange>();
                    // Process the changes.
                    foreach (Exchange.FolderChange change in changes)
                    {
                        colChanges.Add(SessionFolderChange.CreateFrom(change));
                    }

                    // Each batch's state feeds the next request through the ref parameter; if a
                    // later batch throws, the caller receives a non-OK result and does not commit
                    // this state.
                    sSyncFolderState = sNewSyncState;
                    // Batches are appended in order into one collection, so the caller applies all
                    // changes in server order.
                    if (colResult == null)
                    {
                        colResult = colChanges;
                    }
                    else
                    {
                        foreach (SessionFolderChange p in colChanges)
                        {
                            colResult.Add(p);
                        }
                    }
                }
                return HResult.OK;
            }
            catch (System.Threading.ThreadAbortException)
            {
                return HResult.Abort;
            }
            catch (Exception ex)
            {
                var srex = ex as Exchange.ServiceRequestException;
                System.Net.HttpStatusCode? eResponseCode = (srex != null) ? Tools.ServiceRequestException_ResponseCode(srex) : null;
                // An HTTP 401 becomes errUnauthorized without being logged; any other failure is
                // logged and reported as errUnknown.
                if (eResponseCode != null && eResponseCode.Value == System.Net.HttpStatusCode.Unauthorized)
                {
                    return HResult.errUnauthorized;
                }
                Log.Error(MODULENAME + ".SyncFolderHierarchy", ex);
                return HResult.errUnknown;
            }
            finally
            {
                Log.TimingEnd(MODULENAME + ".SyncFolderHierarchy", "SyncFolderHierarchy");
            }
        }

        public string ToDebugString()
        {
            string sResult = string.Empty;

            if (m_fldPersonalRoot != null)
            {
                // Root dumps are joined with a newline only when both exist.
                sResult = sResult + (sResult.Length > 0 ? "\n" : "") + m_fldPersonalRoot.ToDebugString(true, null);
            }
            if (m_fldPublicRoot != null)
            {
                sResult = sResult + (sResult.Length > 0 ? "\n" : "") + m_fldPublicRoot.ToDebugString(true, null);
            }
            return sResult;
        }

        /// <summary>
        /// Flat copy of the folder properties that SyncPersonalFolders uses; IDs are kept as
        /// UniqueId strings, matching the keys of the folder map.
        /// </summary>
        private class SessionFolderProps
        {
            public string Id;
            public string ParentId;
            public Exchange.WellKnownFolderName? WellKnownFolderName;
            public Exchange.EffectiveRights EffectiveRights;
            public bool IsHidden;
            public string FolderClass;
            public string DisplayName;

            public static SessionFolderProps CreateFrom(Exchange.Folder f)
            {
                SessionFolderProps result = new SessionFolderProps();
                result.Id = f.Id.UniqueId;
                result.ParentId = f.ParentFolderId.UniqueId;
                result.DisplayName = f.DisplayName;
                result.WellKnownFolderName = f.WellKnownFolderName;
                result.EffectiveRights = f.EffectiveRights;
                // Read from the extended properties, which carry the hidden attribute only because
                // SyncFolderHierarchy asked for it.
                result.IsHidden = Tools.GetAttrHidden(f.ExtendedProperties);
                result.FolderClass = f.FolderClass;
                return result;
            }
        }

        private class SessionFolderChange
        {
            public Exchange.ChangeType ChangeType;
            public string FolderId;
            public SessionFolderProps FolderProps;

            public static SessionFolderChange CreateFrom(Exchange.FolderChange fc)
            {
                SessionFolderChange result = new SessionFolderChange();
                result.ChangeType = fc.ChangeType;
                result.FolderId = fc.FolderId.UniqueId;
                // FolderProps is null when the change carries no folder; create and update changes
                // without it are skipped by SyncPersonalFolders.
                result.FolderProps = null == fc.Folder ? null : SessionFolderProps.CreateFrom(fc.Folder);
                return result;
            }
        }
    }
}
