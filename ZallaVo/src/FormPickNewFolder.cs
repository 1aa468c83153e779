/*
 * Asks for a new folder's name and parent. The constructor stores the tree settings, Load passes
 * them to the folder tree, the OK handler checks the input and publishes FolderParentID and
 * FolderName, and FormClosed releases the tree with Done. The caller reads these properties after
 * a DialogResult of OK; FolderType returns the type given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using JaldaRel.IO;

namespace ZallaVo
{
    /// <summary>
    /// Dialog for a new folder: its parent, picked in a folder tree, and its name.
    /// </summary>
    internal partial class FormPickNewFolder : Form
    {
        private const string MODULENAME = "FormPickNewFolder";

        private Session m_session;
        private EPickFolderFlags m_eFlags;
        private bool m_bSyncFolders;
        private List<SessionFolderID> m_lstSelIDsIn;

        public SessionFolderID FolderParentID { get; private set; }
        public string FolderName { get; private set; }
        public EItemType FolderType { get; private set; }

        private Log Log { get { return m_session.Lib.Log; } }

        public FormPickNewFolder(Session oSession, SessionFolderID oParentID, string sName, EItemType eItemType, EPickFolderFlags eFlags, bool bSyncFolders)
        {
            m_session = oSession;
            // The parent is a single folder.
            m_eFlags = eFlags & ~EPickFolderFlags.MultiSelect;
            m_bSyncFolders = bSyncFolders;
            m_lstSelIDsIn = new List<SessionFolderID>();
            // A null parent leaves the list empty, so the tree gets no folder to preselect.
            if (oParentID != null)
            {
                m_lstSelIDsIn.Add(oParentID);
            }
            FolderType = eItemType;

            InitializeComponent();

            m_session.Lib.Lang.LocalizeForm(this);
            txtName.Text = sName ?? string.Empty;
        }

        private void FormPickNewFolder_Load(object sender, EventArgs e)
        {
            if (tree.Init(m_session, m_eFlags, m_lstSelIDsIn, null, m_bSyncFolders) != HResult.OK)
            {
                Log.Error(MODULENAME + ".Load", 0, "CtlFolderTree.Init");
                // Setting DialogResult during Load closes a modal dialog, so the caller gets
                // Cancel without seeing the form.
                DialogResult = DialogResult.Cancel;
            }
        }

        private void FormPickNewFolder_FormClosed(object sender, FormClosedEventArgs e)
        {
            tree.Done();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            string sName = txtName.Text.Trim();
            SessionFolderID oParentID = tree.SelectedFolderID;

            // An empty name is reported before a missing folder, so with neither only EnterName is
            // shown; returning without a DialogResult keeps the dialog open for another try.
            if (sName.Length == 0 || oParentID == null)
            {
                MessageBox.Show(ctlLang[sName.Length == 0 ? "EnterName" : "SelectParent"], ctlLang["Title"], MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            FolderParentID = oParentID;
            FolderName = sName;
            DialogResult = DialogResult.OK;
        }
    }
}
