/*
 * Represents one node of a mail folder tree held in memory. Each folder keeps an ID, an optional
 * well-known name and attributes set through internal setters, plus a parent link and a list of
 * children that is created on the first add and kept in display-name order when children are added
 * sorted. The display name falls back to a fixed label or the well-known enum name, and
 * DisplayPath and FullPath walk up the parents to build backslash-joined paths. The item type is
 * derived from the folder class on first request and cached until the folder class changes.
 */
using System;
using System.Collections.ObjectModel;
using Microsoft.Exchange.WebServices.Data;

namespace ZallaVo
{
    internal class SessionFolder
    {
        private bool m_bLoaded;

        private string m_sId;
        private bool m_bHidden;
        private EffectiveRights m_eEffectiveRights;
        private string m_sFolderClass;
        private string m_sDisplayName;

        private SessionFolder m_fldParent;
        private Collection<SessionFolder> m_colChildFolders;

        public bool IsLoaded { get { return m_bLoaded; } }

        public string Id { get { return m_sId; } }
        public WellKnownFolderName? WellKnownFolderName { get { return m_peWellKnownFolderName; } }
        public bool IsHidden { get { return m_bHidden; } }
        public EffectiveRights EffectiveRights { get { return m_eEffectiveRights; } }
        public string FolderClass { get { return m_sFolderClass; } }
        public EItemType ItemType { get { return GetItemType(); } }

        public string DisplayName { get { return GetDisplayName(true); } }
        public string DisplayPath { get { return GetDisplayPath(); } }
        /// <summary>
        /// Includes every ancestor up to the root: a MsgFolderRoot root without a name, its child
        /// "Inbox" and grandchild "Work" give "Personal Folders\Inbox\Work".
        /// </summary>
        public string FullPath { get { return (m_fldParent == null ? string.Empty : (m_fldParent.FullPath + "\\")) + DisplayName; } }

        public SessionFolder ParentFolder { get { return m_fldParent; } }
        public int ChildFoldersCount { get { return m_colChildFolders == null ? 0 : m_colChildFolders.Count; } }

        /// <summary>
        /// Valid only for 0 to ChildFoldersCount - 1; until a child has been added the list is
        /// null.
        /// </summary>
        public SessionFolder ChildFolder(int i) { return m_colChildFolders[i]; }

        private WellKnownFolderName? m_peWellKnownFolderName = null;
        private EItemType? m_peItemType = null;

        internal SessionFolder(string id, WellKnownFolderName? peKnownName = null)
        {
            m_sId = id;
            m_peWellKnownFolderName = peKnownName;
        }

        /// <summary>
        /// Walks to the topmost ancestor and returns its well-known name; a folder with no parent
        /// gets null here even if it has a well-known name itself.
        /// </summary>
        public WellKnownFolderName? WellKnownRootName
        {
            get
            {
                WellKnownFolderName? peKnownName = null;
                if (m_fldParent != null)
                {
                    SessionFolder oRoot = m_fldParent;
                    while (oRoot.m_fldParent != null) { oRoot = oRoot.m_fldParent; }
                    peKnownName = oRoot.WellKnownFolderName;
                }
                return peKnownName;
            }
        }

        internal void SetLoaded(bool value) { m_bLoaded = value; }
        internal void SetWellKnownFolderName(WellKnownFolderName? value) { m_peWellKnownFolderName = value; }
        internal void SetHidden(bool value) { m_bHidden = value; }
        internal void SetEffectiveRights(EffectiveRights value) { m_eEffectiveRights = value; }
        /// <summary>
        /// Clearing the cached item type makes the next ItemType read recompute it from the new
        /// class.
        /// </summary>
        internal void SetFolderClass(string value) { m_sFolderClass = value; m_peItemType = null; }
        internal void SetDisplayName(string value) { m_sDisplayName = value; }

        /// <summary>
        /// Sets the parent link first, then chooses a position. The sorted path scans from the end
        /// for the last child whose name orders before the new one, using culture-sensitive
        /// string.Compare, and inserts right after it; equal names go before existing ones, and
        /// with no smaller name the index is 0. Example: with "A", "C" and adding "B", index 1
        /// gives "A", "B", "C". Unsorted adds append, and the order only holds if every add is
        /// sorted.
        /// </summary>
        internal void AddChildFolder(SessionFolder oFolder, bool bSortedAdd = true)
        {
            int iAddIndex = m_colChildFolders == null ? 0 : m_colChildFolders.Count;

            oFolder.m_fldParent = this;
            if (m_colChildFolders == null) { m_colChildFolders = new Collection<SessionFolder>(); }

            if (bSortedAdd)
            {
                iAddIndex = 0;
                string sDisplayName = oFolder.DisplayName ?? string.Empty;

                for (int iIndex = m_colChildFolders.Count - 1; iIndex >= 0; iIndex--)
                {
                    string sThisName = m_colChildFolders[iIndex].DisplayName ?? string.Empty;
                    if (string.Compare(sDisplayName, sThisName) > 0)
                    {
                        iAddIndex = iIndex + 1;
                        break;
                    }
                }
            }

            if (iAddIndex >= m_colChildFolders.Count) { m_colChildFolders.Add(oFolder); }
            else { m_colChildFolders.Insert(iAddIndex, oFolder); }
        }

        /// <summary>
        /// Removes the last child with that ID and stops; the removed folder keeps its parent link.
        /// Does nothing when there are no children.
        /// </summary>
        internal void RemoveChildFolder(string sFolderId)
        {
            for (int iIndex = (m_colChildFolders == null ? 0 : m_colChildFolders.Count) - 1; iIndex >= 0; iIndex--)
            {
                if (m_colChildFolders[iIndex].Id == sFolderId)
                {
                    m_colChildFolders.RemoveAt(iIndex);
                    return;
                }
            }
        }

        /// <summary>
        /// Recurses up the parents but stops below MsgFolderRoot, so personal paths leave out the
        /// root label: "Inbox\Work" for the example at FullPath. Other roots, such as the public
        /// folders root, stay in the path.
        /// </summary>
        private string GetDisplayPath()
        {
            if (m_fldParent == null)
            {
                return DisplayName;
            }
            else if (m_fldParent.m_peWellKnownFolderName.HasValue && m_fldParent.m_peWellKnownFolderName.Value == Microsoft.Exchange.WebServices.Data.WellKnownFolderName.MsgFolderRoot)
            {
                return DisplayName;
            }
            else
            {
                return m_fldParent.GetDisplayPath() + "\\" + DisplayName;
            }
        }

        private string GetDisplayName(bool bUseWellknownNameIfNone)
        {
            // An explicitly set name wins; the fallbacks apply only while none has been set.
            if (m_sDisplayName != null) { return m_sDisplayName; }

            if (!bUseWellknownNameIfNone) { return null; }

            if (!m_peWellKnownFolderName.HasValue) { return null; }
            string sDisplayName = null;
            switch (m_peWellKnownFolderName.Value)
            {
                case Microsoft.Exchange.WebServices.Data.WellKnownFolderName.MsgFolderRoot:
                    sDisplayName = "Personal Folders";
                    break;
                case Microsoft.Exchange.WebServices.Data.WellKnownFolderName.PublicFoldersRoot:
                    sDisplayName = "Public Folders";
                    break;
                default:
                    sDisplayName = m_peWellKnownFolderName.Value.ToString();
                    break;
            }

            return sDisplayName;
        }

        private EItemType GetItemType()
        {
            // Tools.FolderClass2ItemType runs once and its result is cached until SetFolderClass
            // resets it.
            if (!m_peItemType.HasValue) { m_peItemType = Tools.FolderClass2ItemType(m_sFolderClass); }
            return m_peItemType.Value;
        }

        /// <summary>
        /// Each line holds the effective rights, a tab, the indentation and the name; children
        /// follow depth-first in list order, one tab deeper per level.
        /// </summary>
        public string ToDebugString(bool bRecursive = true, string sTab = null)
        {
            string sString = (sTab ?? string.Empty) + (DisplayName ?? string.Empty);
            sString = m_eEffectiveRights.ToString() + "\t" + sString;

            if (bRecursive && m_colChildFolders != null && m_colChildFolders.Count > 0)
            {
                string sThisTab = (sTab ?? string.Empty) + "\t";

                foreach (SessionFolder oChild in m_colChildFolders)
                {
                    sString += "\n" + oChild.ToDebugString(true, sThisTab);
                }
            }

            return sString;
        }
    }
}
