/*
 * Identifies a folder by an optional server ID string, an optional well-known folder name and the
 * well-known name of the tree's root. It converts to and from the text "known.root.id", with the
 * enum values written as integers, and builds an EWS FolderId, preferring the ID string over the
 * well-known name.
 */
using System;
using Microsoft.Exchange.WebServices.Data;

namespace ZallaVo
{
    internal class SessionFolderID
    {
        private string m_id;
        public string id { get { return m_id; } internal set { m_id = value; } }
        public FolderId ewsId { get { return CreateEwsId(); } }

        private WellKnownFolderName? m_peKnownName = null;
        public WellKnownFolderName? KnownName { get { return m_peKnownName; } set { m_peKnownName = value; } }

        private WellKnownFolderName? m_peRootKnownName = null;
        public WellKnownFolderName? RootKnownName { get { return m_peRootKnownName; } set { m_peRootKnownName = value; } }

        public SessionFolderID(string id, WellKnownFolderName? peKnownName, WellKnownFolderName? peRootKnownName)
        {
            m_id = id;
            m_peKnownName = peKnownName;
            m_peRootKnownName = peRootKnownName;
        }

        /// <summary>
        /// The root's name decides when it is set; otherwise only a folder that is itself the
        /// public or message root is known to be public or not, and anything else gives null.
        /// </summary>
        public bool? IsPublic
        {
            get
            {
                if (m_peRootKnownName.HasValue) { return m_peRootKnownName.Value == WellKnownFolderName.PublicFoldersRoot; }
                if (!m_peKnownName.HasValue) { return null; }
                if (m_peKnownName.Value == WellKnownFolderName.PublicFoldersRoot) { return true; }
                if (m_peKnownName.Value == WellKnownFolderName.MsgFolderRoot) { return false; }
                return null;
            }
        }

        /// <summary>
        /// Missing parts are written as empty, so neither name set and ID "abc" gives "..abc".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}.{1}.{2}", !m_peKnownName.HasValue ? "" : ((int)m_peKnownName.Value).ToString(), !m_peRootKnownName.HasValue ? "" : ((int)m_peRootKnownName.Value).ToString(), m_id ?? string.Empty);
        }

        /// <summary>
        /// Only the first two dots are separators; everything after the second dot is the ID, which
        /// may contain dots. Empty parts become null, a non-numeric name part makes the result
        /// null, and parsed integers are cast without checking them against defined enum values.
        /// Example: "..abc" gives ID "abc" with no names, while "abc" or "1.abc" lacks a second dot
        /// and gives null.
        /// </summary>
        public static SessionFolderID FromString(string sFolderID)
        {
            if (sFolderID == null) { return null; }

            int iFirstDot = sFolderID.IndexOf('.');
            int iSecondDot = iFirstDot < 0 ? -1 : sFolderID.IndexOf('.', iFirstDot + 1);
            
            string[] aSplitted = null;
            WellKnownFolderName? peKnownName = null;
            WellKnownFolderName? peRootKnownName = null;

            if (iFirstDot < 0 || iSecondDot < 0) { return null; }

            aSplitted = new string[3];
            aSplitted[0] = iFirstDot == 0 ? null : sFolderID.Substring(0, iFirstDot);
            aSplitted[1] = iSecondDot - iFirstDot - 1 == 0 ? null : sFolderID.Substring(iFirstDot + 1, iSecondDot - iFirstDot - 1);
            aSplitted[2] = iSecondDot == sFolderID.Length - 1 ? null : sFolderID.Substring(iSecondDot + 1);

            if (aSplitted[0] != null)
            {
                int iVal = -1;
                if (!int.TryParse(aSplitted[0], out iVal)) { return null; }
                peKnownName = (WellKnownFolderName)iVal;
            }
            if (aSplitted[1] != null)
            {
                int iVal = -1;
                if (!int.TryParse(aSplitted[1], out iVal)) { return null; }
                peRootKnownName = (WellKnownFolderName)iVal;
            }
            string sID = aSplitted[2];

            // A folder with neither a well-known name nor an ID cannot be addressed, so it is
            // rejected here.
            if (!peKnownName.HasValue && sID == null) { return null; }

            return new SessionFolderID(sID, peKnownName, peRootKnownName);
        }

        /// <summary>
        /// Throws when the ID is empty and no well-known name is set, which the constructor allows.
        /// </summary>
        private FolderId CreateEwsId()
        {
            if (!string.IsNullOrEmpty(m_id)) { return new FolderId(m_id); }
            if (m_peKnownName.HasValue) { return new FolderId(m_peKnownName.Value); }
            throw new Exception("SessionFolderID is invalid");
        }
    }
}
