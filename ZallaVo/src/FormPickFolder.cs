/*
 * Shows a modal dialog in which the user picks one or more folders from a folder tree and hands
 * back their IDs and display paths. The constructor turns the incoming ID strings into the initial
 * selection and sets which buttons show. After Load, the tree is filled under a progress object.
 * While that object exists, the buttons are locked and any attempt to close the form is turned
 * into a cancel request. ProgressDone then either unlocks the UI or, if cancel was requested, ends
 * the dialog with Cancel. OK copies the tree's selection into the output lists, and
 * ShowDialog(IntPtr) returns hrResult as set by EndDialog.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using JaldaRel.IO;

using Exchange = Microsoft.Exchange.WebServices.Data;

namespace ZallaVo
{
    internal partial class FormPickFolder : Form
    {
        private const string MODULENAME = "FormPickFolder";

        private Session m_session;
        private EPickFolderFlags m_eFlags;

        /// <summary>
        /// Cancel flag polled by long-running tree operations; FormClosing sets it instead of
        /// letting the form close mid-operation.
        /// </summary>
        private class CProgress : ICardEwsProgressBase
        {
            public bool IsCancelled { get; set; }
            bool ICardEwsProgressBase.IsCardEwsCancelled()
            {
                return IsCancelled;
            }
        }
        /// <summary>
        /// Non-null exactly while a tree operation is running; FormClosing, EndDialog and
        /// ProgressCreate all test this to detect that state.
        /// </summary>
        private CProgress m_progress;

        private List<SessionFolderID> m_lstSelIDsIn;
        /// <summary>
        /// Filled only by btnOK_Click, so both output lists stay null unless the user confirmed a
        /// selection.
        /// </summary>
        private List<SessionFolderID> m_lstSelIDsOut;
        private List<string> m_lstSelPathsOut;

        /// <summary>
        /// Original Top of the Refresh button, recorded before the constructor may move it into the
        /// New button's slot.
        /// </summary>
        private int btnRefresh_SavedTop;

        #region public requisites
        /// <summary>
        /// errUnknown from construction; ShowDialog(IntPtr) resets it to Cancel before showing, and
        /// only EndDialog changes it afterwards.
        /// </summary>
        public HResult hrResult { get; private set; }
        #endregion

        #region private requisites
        private Lib Lib
        {
            get { return m_session.Lib; }
        }
        private Log Log { get { return m_session.Lib.Log; } }
        private Lang Lang { get { return m_session.Lib.Lang; } }
        #endregion

        #region Con/Destruction
        public FormPickFolder(Session oSession, EPickFolderFlags eFlags, List<string> lstSelFolderIDs)
        {
            // Covers the case where the form is shown by another path than ShowDialog(IntPtr) and
            // never reaches EndDialog.
            hrResult = HResult.errUnknown;

            m_session = oSession;
            m_eFlags = eFlags;

            InitializeComponent();

            Lang.LocalizeForm(this);

            btnRefresh_SavedTop = btnRefresh.Top;
            btnNew.Visible = (0 != (eFlags & EPickFolderFlags.ShowNewButton));
            btnRefresh.Visible = (0 != (eFlags & EPickFolderFlags.ShowRefreshButton));
            // With New hidden and Refresh shown, Refresh moves up from Top 124 to New's Top 91 so
            // no empty gap is left in the button column.
            if ((0 == (eFlags & EPickFolderFlags.ShowNewButton)) && (0 != (eFlags & EPickFolderFlags.ShowRefreshButton)))
            {
                btnRefresh.Top = btnNew.Top;
            }

            m_lstSelIDsIn = new List<SessionFolderID>();
            // A null list gives zero iterations and an empty initial selection; IDs that
            // SessionFolderID.FromString cannot parse are logged and dropped, so they are not
            // preselected.
            for (int iIDIdx = 0; iIDIdx < (null == lstSelFolderIDs ? 0 : lstSelFolderIDs.Count); iIDIdx++)
            {
                string sID = lstSelFolderIDs[iIDIdx];
                SessionFolderID id = SessionFolderID.FromString(sID);
                if (null == id)
                {
                    Log.ErrorFormat(MODULENAME + ".FormPickFolder", 0, "Invalid folderID({0})", sID ?? string.Empty);
                }
                else
                {
                    m_lstSelIDsIn.Add(id);
                }
            }
        }

        private void FormPickFolder_Load(object sender, EventArgs e)
        {
            // Defers tree initialisation until after the Load handler has returned, instead of
            // running it inside Load.
            this.BeginInvoke(new Action(FormPickFolder_AfterLoad));
        }
        private void FormPickFolder_AfterLoad()
        {
            HResult hr = HResult.errUnknown;

            if (ProgressCreate())
            {
                // The tree gets the shared progress object so a cancel request can stop the
                // initial load; any result other than OK, including a cancel, ends the dialog with
                // that result.
                hr = tree.Init(m_session, m_eFlags, m_lstSelIDsIn, Progress, true);
                ProgressDone();
            }
            if (hr != HResult.OK)
            {
                EndDialog(hr);
            }
        }

        private void FormPickFolder_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (null != Progress)
            {
                // Closing is refused while an operation runs; the request becomes a cancel flag,
                // and ProgressDone closes the form once the operation returns.
                e.Cancel = true;
                btnCancel.Enabled = false;
                Progress.IsCancelled = true;
            }
        }

        private void FormPickFolder_FormClosed(object sender, FormClosedEventArgs e)
        {
            tree.Done();
        }
        #endregion

        #region Progress management
        private CProgress Progress
        {
            get { return m_progress; }
        }
        private bool ProgressCreate()
        {
            // Only one operation may run at a time; a second request is rejected with an assertion
            // and the caller skips its work.
            if (null != m_progress)
            {
                Log.Assert(false, MODULENAME + ".ProgressCreate", "162");
                return false;
            }

            m_progress = new CProgress();
            btnOK.Enabled = false;
            btnCancel.Enabled = true;
            btnCancel.Cursor = Cursors.Default;
            btnNew.Enabled = false;
            btnRefresh.Enabled = false;
            this.Cursor = Cursors.WaitCursor;
            return true;
        }
        private void ProgressDone()
        {
            bool bCancelled = (null != m_progress) ? m_progress.IsCancelled : false;

            // Cleared before EndDialog, because EndDialog and FormClosing both treat a non-null
            // progress as a running operation and would refuse to close.
            m_progress = null;
            if (bCancelled)
            {
                EndDialog(HResult.Cancel);
            }
            else
            {
                btnOK.Enabled = true;
                btnCancel.Enabled = true;
                btnNew.Enabled = true;
                btnRefresh.Enabled = true;
                this.Cursor = Cursors.Default;
            }
        }
        #endregion

        #region public methods
        public HResult ShowDialog(IntPtr hwndOwner)
        {
            // If the user closes the dialog by any route other than OK, or a load failure does not
            // replace it, Cancel is what the caller receives.
            hrResult = HResult.Cancel;

            if (hwndOwner == IntPtr.Zero)
            {
                ShowDialog();
            }
            else
            {
                // Wraps the raw window handle so it can serve as the dialog owner.
                CWin32Window oWin32 = new CWin32Window(hwndOwner);
                ShowDialog(oWin32);
            }
            return hrResult;
        }

        public List<string> SelFolderIDs { get {
                List<string> lstResult = null;
                // Returns null rather than an empty list when nothing was confirmed.
                if (null != m_lstSelIDsOut && m_lstSelIDsOut.Count > 0)
                {
                    lstResult = new List<string>();
                    foreach (SessionFolderID id in m_lstSelIDsOut)
                    {
                        lstResult.Add(id.ToString());
                    }
                }
                return lstResult;
            } }
        public List<string> SelFolderPaths { get { return m_lstSelPathsOut; } }
        #endregion

        #region ...
        private class CWin32Window : IWin32Window
        {
            private IntPtr m_hWnd = IntPtr.Zero;
            public CWin32Window(IntPtr hwnd)
            {
                m_hWnd = hwnd;
            }

            IntPtr IWin32Window.Handle { get { return m_hWnd; } }
        }

        /// <summary>
        /// Button that cannot take focus, so clicking Refresh leaves focus where it was.
        /// </summary>
        class ButtonNF : System.Windows.Forms.Button
        {
            public ButtonNF()
            {
                this.SetStyle(System.Windows.Forms.ControlStyles.Selectable, false);
            }
        }

        private void btnRefresh_Click(object sender, EventArgs ea)
        {
            RefreshPersonalFolders();
        }

        private void RefreshPersonalFolders()
        {
            // Runs under the same progress lock as the initial load, so Close during the sync
            // becomes a cancel request.
            if (ProgressCreate())
            {
                tree.SyncPersonalFolders(Progress);
                ProgressDone();
            }
        }
        private void btnNew_Click(object sender, EventArgs ea)
        {
            try
            {
                using FormPickNewFolder oPick = new FormPickNewFolder(m_session, tree.SelectedFolderID, null, EItemType.Contact, m_eFlags, false);
                if (oPick.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
                {
                    var folderId = m_session.CreateFolder(oPick.FolderParentID, oPick.FolderName, oPick.FolderType);
                    if (folderId == null)
                    {
                        MessageBox.Show(ctlLang["CantCreateFolder"], ctlLang["Title"], MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        // A null IsPublic counts as a personal folder; the choice decides whether
                        // the new ID is rooted at PublicFoldersRoot or MsgFolderRoot.
                        bool bFolderIsPublic = oPick.FolderParentID.IsPublic ?? false;
                        // The tree is resynced before the selection is set, so the new folder's
                        // node exists when it is selected.
                        RefreshPersonalFolders();
                        tree.SelectedFolderID = new SessionFolderID(folderId.UniqueId, null, bFolderIsPublic ? Exchange.WellKnownFolderName.PublicFoldersRoot : Exchange.WellKnownFolderName.MsgFolderRoot);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while creating the folder is logged and leaves the dialog open.
                Log.Error(MODULENAME + ".btnNew_Click", ex);
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            List<SessionFolder> lstSelected = null;
            int nSelected;

            lstSelected = tree.GetSelectedFolders();
            nSelected = (null == lstSelected) ? 0 : lstSelected.Count;

            if (nSelected == 0)
            {
                // No nodes selected asks the user to select a folder; nodes selected but no folder
                // returned by GetSelectedFolders asks for a different folder.
                MessageBox.Show((tree.GetSelectedNodesCount() == 0) ? ctlLang["SelectFolder"] : ctlLang["SelectOtherFolder"], ctlLang["Title"], MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                tree.Focus();
                return;
            }

            m_lstSelIDsOut = new List<SessionFolderID>();
            m_lstSelPathsOut = new List<string>();
            foreach (SessionFolder f in lstSelected)
            {
                // Each folder is stored with its well-known and root names, in the same order as
                // its display path.
                m_lstSelIDsOut.Add(new SessionFolderID(f.Id, f.WellKnownFolderName, f.WellKnownRootName));
                m_lstSelPathsOut.Add(f.DisplayPath);
            }

            EndDialog(HResult.OK);
        }

        private void EndDialog(HResult hr)
        {
            // Ending while an operation runs is not expected; it asserts and requests a close,
            // which FormClosing converts into a cancel.
            if (null != Progress)
            {
                Log.Assert(false, MODULENAME + ".EndDialog", "0");
                Close();
                return;
            }

            hrResult = hr;
            Close();
            if (hr == HResult.OK)
            {
                // Setting DialogResult to OK is what makes the modal ShowDialog report success.
                DialogResult = System.Windows.Forms.DialogResult.OK;
            }
        }

        #endregion
    }
}
