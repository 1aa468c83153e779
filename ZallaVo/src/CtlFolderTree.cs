/*
 * Shows the mailbox's personal folder tree from a session's cached folder set in a Windows Forms
 * control, and lets the user pick one folder or, in multi-select mode, check several. Init stores
 * the session and flags, can sync personal folders first, then subscribes to the folder change
 * event and builds the tree; Done removes that subscription. Restrict bits and the hidden-folder
 * flag decide which folders appear, and Allow bits decide which are enabled. A disabled folder's
 * image key ends in ".Disabled", and the check, expand and selection logic reads that suffix back.
 * Each node's Name holds its folder id, which maps nodes back to SessionFolder objects, and change
 * events add, remove, move or refresh single nodes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Forms;
using Microsoft.Exchange.WebServices.Data;
using System.Runtime.InteropServices;
using Drawing = System.Drawing;
using JaldaRel.IO;
using ZallaVo.Properties;

namespace ZallaVo
{
	/// <summary>
	/// Folder picker user control presenting user's private folder tree.
	/// </summary>
	internal class CtlFolderTree: UserControl
	{
		private const string MODULENAME = "CtlFolderTree";
		private const bool FIX_SELECTION_OVERLAP = true;

		// keys used fot ImageList index
		private const string KEY_CALENDAR // Calendar
							= "Calendar";
		private const string KEY_CONFLICTS // Conflicts
							= "Conflicts";
		private const string KEY_CONTACT // Contact
							= "Contact";
		private const string KEY_PERSONAL_FOLDER // DefaultPersonalFolder
							= "DefaultPersonalFolder";
		private const string KEY_DELETED // Deleted
							= "Deleted";
		private const string KEY_DRAFTS // Drafts
							= "Drafts";
		private const string KEY_FAILURES // Failures
							= "Failures";
		private const string KEY_FOLDER // Folder
							= "Folder";
		private const string KEY_INBOX // Inbox
							= "Inbox";
		private const string KEY_JOURNAL // Journal
							= "Journal";
		private const string KEY_JUNK // Junk
							= "Junk";
		private const string KEY_NOTE // Note
							= "Note";
		private const string KEY_OUTBOX // Outbox
							= "Outbox";
		private const string KEY_PUBLIC_FOLDER // PersonalFoldersRoot
							= "PersonalFoldersRoot";
		private const string KEY_RSS // RSS
							= "RSS";
		private const string KEY_SEARCH // Search
							= "Search";
		private const string KEY_SENT // Sent
							= "Sent";
		private const string KEY_TASK // Task
							= "Task";

		/// <summary>
		/// Appended to a base key to name the greyed image of a folder the flags do not allow;
		/// IsNodeEnabled treats any image key ending in this suffix as disabled, so no base key may
		/// end with it.
		/// </summary>
		private const string KEY_DISABLED // .Disabled
							= ".Disabled";

		/// <summary>
		/// Win32 tree-view values used by ShowNodeCheckBox: the mask says only the state member is
		/// meaningful, the state mask limits the change to the state-image bits 12–15, and TV_FIRST
		/// + 63 is the Unicode item-update message.
		/// </summary>
		private const int TVIF_STATE = 0x8;
		private const int TVIS_STATEIMAGEMASK = 0xF000;
		private const int TV_FIRST = 0x1100;
		private const int TVM_SETITEM = TV_FIRST + 63;

		/// <summary>
		/// Managed mirror of the native TVITEM passed by reference with TVM_SETITEM; field order
		/// and the Unicode charset must match the native structure and message.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
		private struct TVITEM
		{
			public int mask;
			public IntPtr hItem;
			public int state;
			public int stateMask;
			[MarshalAs(UnmanagedType.LPWStr)]
			public String lpszText;
			public int cchTextMax;
			public int iImage;
			public int iSelectedImage;
			public int cChildren;
			public IntPtr lParam;
		}

		/// <summary>
		/// Called with "explorer" to give the tree the Explorer visual style.
		/// </summary>
		[DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
		private extern static int SetWindowTheme(IntPtr hWnd,
												 string pszSubAppName,
												 string pszSubIdList);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref TVITEM lParam);

		private Session m_session;
		private EPickFolderFlags m_eFlags;
		/// <summary>
		/// Taken from the session in Init and cleared in Done; its change event drives the live
		/// tree updates in SyncPersonalFolders_OnChange.
		/// </summary>
		private SessionFolders m_oSessionFolders;
		/// <summary>
		/// Set while this code changes Checked itself, so BeforeCheck and AfterCheck ignore the
		/// events that change raises and a cascade does not start again from each child.
		/// </summary>
		private bool m_bBlockCheckEvents;
		private System.ComponentModel.IContainer components;
		private TreeView tree;

		private Lib Lib { get { return m_session.Lib; } }
		private Log Log { get { return m_session.Lib.Log; } }
		private string PersonalRootFolderId { get { return m_oSessionFolders == null || m_oSessionFolders.PersonalRoot == null ? null : m_oSessionFolders.PersonalRoot.Id; } }
		/// <summary>
		/// Recomputed on every access by scanning the top-level nodes, so it follows removals and
		/// re-adds without holding a stale reference.
		/// </summary>
		private TreeNode PersonalRootNode { get { return FindRootNode(PersonalRootFolderId, KEY_PERSONAL_FOLDER); } }
		private string PublicRootFolderId { get { return m_oSessionFolders == null || m_oSessionFolders.PublicRoot == null ? null : m_oSessionFolders.PublicRoot.Id; } }
		private TreeNode PublicRootNode { get { return FindRootNode(PublicRootFolderId, KEY_PUBLIC_FOLDER); } }

		public CtlFolderTree()
		{
			InitializeComponent();
			tree.Location = new Drawing.Point(0,0);
		}

		/// <summary>
		/// InitializeComponent gives the tree no Dock setting, so this sizing is what keeps the
		/// tree filling the whole control.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			tree.Size = new Drawing.Size(Width, Height);
			base.OnResize(e);
		}

		/// <summary>
		/// Deinitialize the control, cleanup memory and allocated resources.
		/// </summary>
		public void Done()
		{
			if (m_oSessionFolders != null)
			{
				// Removing the handler drops the event's reference to this control; without it,
				// later folder changes would still call into this control.
				m_oSessionFolders.OnPersonalFolderChange -= new OnPersonalFolderChangeHandler(SyncPersonalFolders_OnChange);
				m_oSessionFolders = null;
			}
		}

		/// <summary>
		/// Returns OK only when syncing is skipped or the sync returns OK, and only then is the
		/// change handler attached and the tree built; on failure the tree stays empty. Any
		/// exception is logged and returned as errUnknown.
		/// </summary>
		public HResult Init(Session oSession, EPickFolderFlags eFlags, List<SessionFolderID> lstSelIDs, ICardEwsProgressBase oProgress, bool bSyncFolders=true)
		{
			HResult hr = HResult.errUnknown;
			m_eFlags = eFlags;
			// Must be assigned before anything uses Log or Lib, since both properties read through
			// m_session.
			m_session = oSession;

			Log.Assert(true, "CtlFolderTree.Init", "0");
			try
			{
				m_oSessionFolders = m_session.CachedFolders;
				if (!bSyncFolders)
					hr = HResult.OK;
				else
				{
					try
					{
						hr = m_oSessionFolders.SyncPersonalFolders(oProgress);
					}
					catch (Exception e)
					{
						Log.Error("CtlFolderTree.Init", e, "SyncPersonalFolders");
						hr = HResult.errUnknown;
					}
				}
				if (hr == HResult.OK)
				{
					m_oSessionFolders.OnPersonalFolderChange += new OnPersonalFolderChangeHandler(SyncPersonalFolders_OnChange);
					InitTree(lstSelIDs);
				}
				return hr;
			}
			catch (Exception e)
			{
				Log.Error("CtlFolderTree.Init", e, "Fatal Error");
				return HResult.errUnknown;
			}
		}

		private void InitTree(List<SessionFolderID> lstSelIDs)
		{
			ImageList stateImageList = null;
			ImageList oImageList = null;

			// OS >= Vista => we need to add check box image to image list		
			if (Environment.OSVersion.Version.Major > 5)
			{
				// Order matters: the first state image is drawn for unchecked nodes and the second
				// for checked ones.
				stateImageList = new ImageList();
				stateImageList.ColorDepth = ColorDepth.Depth32Bit;
				stateImageList.ImageSize = new Drawing.Size(16, 16);
				stateImageList.Images.Add(Resource.CheckboxUnchecked_16x16);
				stateImageList.Images.Add(Resource.CheckboxChecked_16x16);
				{
					// The menu check size is only logged here; the state images keep their fixed
					// 16 by 16 size.
					Drawing.Size csz = SystemInformation.MenuCheckSize;

					Log.Info1("CtlFolderTree.InitTree", "SystemInformation.MenuCheckSize = " + csz.ToString());
				}
			}

			// initialize/populate image list with folder bitmap resource (all necessary folder icons, both active and disabled)
			oImageList = new ImageList();
			// Every folder type gets an active image and a ".Disabled" image under keys built from
			// the same constants; FolderImageKey forms node keys by the same concatenation, so the
			// two must stay in step.
			oImageList.ColorDepth = ColorDepth.Depth32Bit;
			oImageList.Images.Add(KEY_CALENDAR, Resource.Calendar_active_2013);
			oImageList.Images.Add(KEY_CALENDAR+KEY_DISABLED, Resource.Calendar_disabled_2013);
			oImageList.Images.Add(KEY_CONFLICTS, Resource.Conflicts_active_2013);
			oImageList.Images.Add(KEY_CONFLICTS+KEY_DISABLED, Resource.Conflicts_disabled_2013);
			oImageList.Images.Add(KEY_CONTACT, Resource.Contact_active_2013);
			oImageList.Images.Add(KEY_CONTACT+KEY_DISABLED, Resource.Contact_disabled_2013);
			oImageList.Images.Add(KEY_PERSONAL_FOLDER, Resource.DefaultPersonalFolder_active_2013);
			oImageList.Images.Add(KEY_PERSONAL_FOLDER+KEY_DISABLED, Resource.DefaultPersonalFolder_disabled_2013);
			oImageList.Images.Add(KEY_DELETED, Resource.Deleted_active_2013);
			oImageList.Images.Add(KEY_DELETED+KEY_DISABLED, Resource.Deleted_disabled_2013);
			oImageList.Images.Add(KEY_DRAFTS, Resource.Drafts_active_2013);
			oImageList.Images.Add(KEY_DRAFTS+KEY_DISABLED, Resource.Drafts_disabled_2013);
			oImageList.Images.Add(KEY_FAILURES, Resource.Failures_active_2013);
			oImageList.Images.Add(KEY_FAILURES+KEY_DISABLED, Resource.Failures_disabled_2013);
			oImageList.Images.Add(KEY_FOLDER, Resource.Folder_active_2013);
			oImageList.Images.Add(KEY_FOLDER+KEY_DISABLED, Resource.Folder_disabled_2013);
			oImageList.Images.Add(KEY_INBOX, Resource.Inbox_active_2013);
			oImageList.Images.Add(KEY_INBOX+KEY_DISABLED, Resource.Inbox_disabled_2013);
			oImageList.Images.Add(KEY_JOURNAL, Resource.Journal_active_2013);
			oImageList.Images.Add(KEY_JOURNAL+KEY_DISABLED, Resource.Journal_disabled_2013);
			oImageList.Images.Add(KEY_JUNK, Resource.Junk_active_2013);
			oImageList.Images.Add(KEY_JUNK+KEY_DISABLED, Resource.Junk_disabled_2013);
			oImageList.Images.Add(KEY_NOTE, Resource.Note_active_2013);
			oImageList.Images.Add(KEY_NOTE+KEY_DISABLED, Resource.Note_disabled_2013);
			oImageList.Images.Add(KEY_OUTBOX, Resource.Outbox_active_2013);
			oImageList.Images.Add(KEY_OUTBOX+KEY_DISABLED, Resource.Outbox_disabled_2013);
			oImageList.Images.Add(KEY_PUBLIC_FOLDER, Resource.PersonalFoldersRoot_active_2013);
			oImageList.Images.Add(KEY_PUBLIC_FOLDER+KEY_DISABLED, Resource.PersonalFoldersRoot_disabled_2013);
			oImageList.Images.Add(KEY_RSS, Resource.RSS_active_2013);
			oImageList.Images.Add(KEY_RSS+KEY_DISABLED, Resource.RSS_disabled_2013);
			oImageList.Images.Add(KEY_SEARCH, Resource.Search_active_2013);
			oImageList.Images.Add(KEY_SEARCH+KEY_DISABLED, Resource.Search_disabled_2013);
			oImageList.Images.Add(KEY_SENT, Resource.Sent_active_2013);
			oImageList.Images.Add(KEY_SENT+KEY_DISABLED, Resource.Sent_disabled_2013);
			oImageList.Images.Add(KEY_TASK, Resource.Task_active_2013);
			oImageList.Images.Add(KEY_TASK+KEY_DISABLED, Resource.Task_disabled_2013);

			// Check boxes appear only when every bit of MultiSelect is set in the flags.
			tree.CheckBoxes = (m_eFlags & EPickFolderFlags.MultiSelect) == EPickFolderFlags.MultiSelect;

			// set both normal and state image lists
			tree.ImageList = oImageList;
			tree.StateImageList = stateImageList;
			tree.ImageKey = null;
			tree.SelectedImageKey = null;
			tree.ShowLines = false;
			// set explorer visual style
			SetWindowTheme(tree.Handle, "explorer", null);

			// Attached before the nodes are built, so the Checked values set later in InitTreeSel
			// run through these handlers and cascade to descendants.
			tree.BeforeCheck += new TreeViewCancelEventHandler(tree_BeforeCheck);
			tree.AfterCheck += new TreeViewEventHandler(tree_AfterCheck);
			tree.BeginUpdate();
			try
			{
				// Added unforced, recursively and sorted, so the root and each child appear only
				// if IsFolderVisible passes.
				if (m_oSessionFolders.PersonalRoot != null)
					AddNode(tree.Nodes, m_oSessionFolders.PersonalRoot, false, true, true);
			}
			catch(Exception e)
			{
				Log.Error("CtlFolderTree.InitTree", e);
			}
			// Expanding and selecting the root is the default selection; InitTreeSel replaces it
			// when any requested folder is found.
			if (PersonalRootNode != null)
			{
				PersonalRootNode.Expand();
				tree.SelectedNode = PersonalRootNode;
			}
			InitTreeSel(lstSelIDs);
			tree.EndUpdate();
		}

		/// <summary>
		/// Walks the list from its end so that the last node found, and therefore the one selected,
		/// is the earliest resolvable entry. Example: with A, B and C all found, the order is C, B,
		/// A, and A ends selected. Only entries with IsPublic known to be false and a non-empty id
		/// are looked up.
		/// </summary>
		private void InitTreeSel(List<SessionFolderID> lstSelIDs)
		{
			TreeNode nodeTopMostSel = null;

			// A null list counts as zero, so the loop starts at -1 and does nothing.
			for (int i = (lstSelIDs == null ? 0 : lstSelIDs.Count)-1; i >= 0; i--)
			{
				SessionFolderID selFolder = lstSelIDs[i];
				bool bSelIsPublic = selFolder.IsPublic.HasValue && selFolder.IsPublic.Value;
				TreeNode nodeSel = null;

				if (!selFolder.IsPublic.HasValue)
					Log.Error("CtlFolderTree.SetTreeSel", 0, "Skiping selected folder with unresolved parent known name");
				else if (String.IsNullOrEmpty(selFolder.id))
					Log.Error("CtlFolderTree.SetTreeSel", 0, "Skiping selected folder with unresolved id");
				else if (bSelIsPublic)
					Log.Error("CtlFolderTree.SetTreeSel", 0, "Skiping selected public folder");
				else
					nodeSel = FindPersonalNode(selFolder.id);

				if (nodeSel != null)
				{
					// Setting Checked raises BeforeCheck, which refuses a disabled node, and
					// AfterCheck, which can check the node's enabled descendants too.
					if ((m_eFlags & EPickFolderFlags.MultiSelect) != 0)
						nodeSel.Checked = true;
					// Expands the ancestors so a preselected node deep in the tree can be seen.
					nodeSel.EnsureVisible();
					nodeTopMostSel = nodeSel;
				}
			}
			if (nodeTopMostSel != null)
				tree.SelectedNode = nodeTopMostSel;
		}

		/// <summary>
		/// Makes sure a folder and every ancestor have nodes, then returns the folder's node. The
		/// path is built from the folder up, so colPath[0] is the top ancestor. Example: for C
		/// under B under root R, colPath is R, B, C; if R and B already exist, only C is added.
		/// Missing ancestors are forced in without recursion.
		/// </summary>
		private TreeNode AddNode(SessionFolder folder, bool bForce=false)
		{
			Collection<SessionFolder> colPath = null;
			TreeNodeCollection nodes = null;
			TreeNode node = null;

			if (folder == null)
			{
				Log.Assert(false, "CtlFolderTree.AddNode", "folder != null");
				return null;
			}

			if (!bForce && !IsFolderVisible(folder))
				return null;

			colPath = new Collection<SessionFolder>();
			do
			{
				colPath.Insert(0, folder);
				folder = folder.ParentFolder;
			} while (folder != null);
			nodes = tree.Nodes;
			for (int i=0; i < colPath.Count; i++)
			{
				int nIndex = -1;

				folder = colPath[i];
				// IndexOfKey matches the node's Name, which AddNode sets to the folder id.
				nIndex = nodes.IndexOfKey(folder.Id);
				if (nIndex >= 0)
					node = nodes[nIndex];
				else
					node = AddNode(nodes, folder, true, false, true);
				nodes = node.Nodes;
			}
			return node;
		}

		/// <summary>
		/// Inserts one node keyed by the folder id, with the display name and the same image for
		/// normal and selected states. It hides the check box of a disabled folder and, when
		/// recursive, adds each visible child the same way. It returns null when the folder is not
		/// visible and not forced.
		/// </summary>
		private TreeNode AddNode(TreeNodeCollection nodes, SessionFolder folder, bool bForceAdd=false, bool bRecursive=true, bool bSortedAdd=true)
		{
			TreeNode node = null;

			if (folder == null)
			{
				Log.Assert(false, "CtlFolderTree.AddNode_", "folder != null");
				return null;
			}

			if (bForceAdd || IsFolderVisible(folder))
			{
				string sImageKey = FolderImageKey(folder);
				int nIndex = nodes.Count;

				// sorted insert
				if (bSortedAdd)
				{
					string folderText = folder.DisplayName ?? String.Empty;

					// A folder without a parent is appended, unless it is the message folder root,
					// which is placed first.
					if (folder.ParentFolder == null)
					{
						if (folder.WellKnownFolderName != null &&
							folder.WellKnownFolderName == WellKnownFolderName.MsgFolderRoot)
						{
							nIndex = 0;
						}
					}
					else
					{
						// Scans from the end and inserts after the nearest node whose text sorts
						// before the new one. Example: with "A","C" present, "B" stops at "A"
						// (index 0) and goes in at index 1. If no node sorts before it, it goes
						// first.
						nIndex = 0;
						for (int nodeIndex = nodes.Count-1; nodeIndex >= 0; nodeIndex--)
						{
							String nodeText = nodes[nodeIndex].Text ?? String.Empty;

							// The comparison follows the current culture. Equal text does not stop
							// the scan, so a duplicate goes before the existing ones: adding "B"
							// to "A","B" passes the equal "B", stops at "A" and inserts at index
							// 1.
							if (String.Compare(folderText, nodeText) > 0)
							{
								nIndex = nodeIndex+1;
								break;
							}
						}
					}
				}

				// nIndex still equals Count when sorting is off or the scan chose the end, and
				// then the node is appended.
				if (nIndex >= nodes.Count)
					node = nodes.Add(folder.Id, folder.DisplayName, sImageKey, sImageKey);
				else
					node = nodes.Insert(nIndex, folder.Id, folder.DisplayName, sImageKey, sImageKey);
				// The disabled node's state image is cleared so it draws no check box; BeforeCheck
				// still refuses checks on it.
				if (tree.CheckBoxes && !IsFolderEnabled(folder))
					ShowNodeCheckBox(tree, node, false);
				if (bRecursive)
				{
					// Children go in unforced, so only the visible ones appear.
					for (int i = 0; i < folder.ChildFoldersCount; i++)
						AddNode(node.Nodes, folder.ChildFolder(i), false);
				}
			}
			return node;
		}

		/// <summary>
		/// Refuses a check change on a disabled node unless this code is making the change itself.
		/// </summary>
		private void tree_BeforeCheck(object sender, TreeViewCancelEventArgs e)
		{
			if (m_bBlockCheckEvents)
				return;
			if (!IsNodeEnabled(e.Node))
			{
				e.Cancel = true;
				return;
			}
		}

		/// <summary>
		/// Acts only when a node becomes checked; unchecking leaves the subtree alone. If its
		/// enabled descendants are all unchecked or mixed, the node and all of them are checked. If
		/// they are already all checked, they are unchecked. In both cases the branches are then
		/// expanded. With no enabled descendant, the substate is null and nothing cascades.
		/// </summary>
		private void tree_AfterCheck(object sender, TreeViewEventArgs e)
		{
			if (m_bBlockCheckEvents)
				return;
			CheckState eCheck = e.Node.Checked ? CheckState.Checked : CheckState.Unchecked;
			CheckState? eSubCheck = NodesCheckState(e.Node.Nodes);

			Log.InfoFormat3("AfterCheck", "Node\n\t{0}\n\tCheckState = {1}\n\tSubCheckState = {2}",
				e.Node.Text,
				e.Node.Checked ? "Checked" : "Unchecked",
				!eSubCheck.HasValue ? "null" : eSubCheck.Value.ToString());

			if (eCheck == CheckState.Checked && eSubCheck.HasValue)
			{
				switch (eSubCheck.Value)
				{
				case CheckState.Indeterminate:
				case CheckState.Unchecked:
					CheckNode(e.Node, true);
					CheckNodes(e.Node.Nodes, true);
					ExpandEnabledNodes(e.Node);
					break;
				case CheckState.Checked:
					CheckNodes(e.Node.Nodes, false);
					ExpandEnabledNodes(e.Node);
					break;
				}
			}
		}

		/// <summary>
		/// Looks at top-level nodes only and returns the first whose Text equals the id or whose
		/// image key is the given key or its disabled form.
		/// </summary>
		private TreeNode FindRootNode(String sFolderId, String sImageKey)
		{
			// note null or empty folder id matched against Text property of unbound personal or public "dummy" folder
			for (int i = 0; i < tree.Nodes.Count; i++)
			{
				TreeNode node = tree.Nodes[i];

				if (!String.IsNullOrEmpty(sFolderId) && sFolderId == node.Text)
					return node;
				if (node.ImageKey == sImageKey || node.ImageKey == sImageKey + KEY_DISABLED)
					return node;
			}
			return null;
		}

		/// <summary>
		/// Searches only below the personal root, so the root's own id never matches.
		/// </summary>
		private TreeNode FindPersonalNode(String folderId)
		{
			TreeNode rootNode = PersonalRootNode;

			if (rootNode != null)
				return FindNode(rootNode.Nodes, folderId);
			return null;
		}

		/// <summary>
		/// Find matches on each node's Name, that is the folder id; one folder should have at most
		/// one node, and the first match is returned.
		/// </summary>
		private TreeNode FindNode(TreeNodeCollection nodes, String folderId, bool searchAllChildren=true)
		{
			TreeNode[] found = nodes.Find(folderId, searchAllChildren);
			int n = found == null ? 0 : found.Length;

			Log.Assert(n == 0 || n == 1, "CtlFolderTree.FindNode", "0");
			if (n > 0)
				return found[0];
			return null;
		}

		/// <summary>
		/// Enabled state is read back from the image key suffix that FolderImageKey set; an empty
		/// key is logged and counted as disabled.
		/// </summary>
		private bool IsNodeEnabled(TreeNode node)
		{
			if (String.IsNullOrEmpty(node.ImageKey))
			{
				Log.Error("CtlFolderTree.IsNodeEnabled", 0, "invalid ImageKey");
				return false;
			}
			return !node.ImageKey.EndsWith(KEY_DISABLED);
		}
		
		/// <summary>
		/// 0x1000 puts state image index 1 into bits 12–15, which draws the first state image; 0
		/// clears those bits, so no box is drawn for the node.
		/// </summary>
		private static void ShowNodeCheckBox(TreeView tree, TreeNode node, bool bShow)
		{
			TVITEM item = new TVITEM();

			item.hItem = node.Handle;
			item.mask = TVIF_STATE;
			item.stateMask = TVIS_STATEIMAGEMASK;
			item.state = bShow ? 0x1000 : 0;
			SendMessage(tree.Handle, TVM_SETITEM, IntPtr.Zero, ref item);
		}

		/// <summary>
		/// Depth first over every descendant; CheckNode skips disabled nodes, but the recursion
		/// still reaches their children.
		/// </summary>
		private void CheckNodes(TreeNodeCollection nodes, bool bCheck)
		{
			int nCount = nodes == null ? 0 : nodes.Count;

			for (int i = 0; i < nCount; i++)
			{
				TreeNode node = nodes[i];

				CheckNode(node, bCheck);
				CheckNodes(node.Nodes, bCheck);
			}
		}

		/// <summary>
		/// The previous flag value is saved and restored, so a call nested inside another blocked
		/// section leaves the outer block in place.
		/// </summary>
		private void CheckNode(TreeNode node, bool bCheck)
		{
			if (IsNodeEnabled(node))
			{
				bool savedFlag = m_bBlockCheckEvents;

				m_bBlockCheckEvents = true;
				node.Checked = bCheck;
				m_bBlockCheckEvents = savedFlag;
			}
		}

		/// <summary>
		/// Summarises the enabled nodes anywhere in the collection's subtrees: null if there are
		/// none, Checked or Unchecked if they all agree, and Indeterminate if they are mixed. A
		/// disabled node's own state is ignored, but its subtree still counts. Example: X checked,
		/// and disabled Y with an unchecked child Z, gives Indeterminate. The scan stops as soon as
		/// the result is mixed.
		/// </summary>
		private CheckState? NodesCheckState(TreeNodeCollection nodes)
		{
			int nCount = nodes == null ? 0 : nodes.Count;
			bool bAnyChecked = false;
			bool bAnyUnchecked = false;

			for (int i = 0; i < nCount; i++)
			{
				TreeNode node = nodes[i];
				CheckState? eChildbranchCheck = null;

				if (IsNodeEnabled(node))
				{
					bAnyChecked |= node.Checked;
					bAnyUnchecked |= !node.Checked;
					if (bAnyChecked && bAnyUnchecked)
						break;
				}

				eChildbranchCheck = NodesCheckState(node.Nodes);

				if (eChildbranchCheck.HasValue)
				{
					// An Indeterminate subtree sets both flags, making the whole collection mixed.
					bAnyUnchecked |= eChildbranchCheck.Value != CheckState.Checked;
					bAnyChecked |= eChildbranchCheck.Value != CheckState.Unchecked;
					if (bAnyChecked && bAnyUnchecked)
						break;
				}
			}
			if (!bAnyChecked && !bAnyUnchecked)
				return null;
			if (bAnyChecked && bAnyUnchecked)
				return CheckState.Indeterminate;
			return bAnyChecked ? CheckState.Checked : CheckState.Unchecked;
		}

		/// <summary>
		/// Expands every node in the subtree that has an enabled node somewhere below it, and
		/// recurses into all children, including ones that are not expanded.
		/// </summary>
		private void ExpandEnabledNodes(TreeNode nodeParent)
		{
			TreeNodeCollection colNodes = nodeParent.Nodes;
			int nCount = colNodes == null ? 0 : colNodes.Count;

			if (nCount > 0)
			{
				if (HasEnabledNodes(nodeParent))
					nodeParent.Expand();
				for (int i = 0; i < nCount; i++)
					ExpandEnabledNodes(colNodes[i]);
			}
		}

		private bool HasEnabledNodes(TreeNode nodeParent)
		{
			TreeNodeCollection colNodes = nodeParent.Nodes;
			int nCount = colNodes == null ? 0 : colNodes.Count;

			for (int i = 0; i < nCount; i++)
				if (IsNodeEnabled(colNodes[i]) || HasEnabledNodes(colNodes[i]))
					return true;
			return false;
		}

		/// <summary>
		/// Rules apply in order. Both roots are always shown. A hidden folder is dropped unless
		/// ShowHiddenFolders is set. All Restrict bits show everything, and a matching type bit
		/// shows the folder. Otherwise the folder is shown only if some descendant is shown.
		/// Example: with only contacts allowed, a mail folder appears only when it contains a
		/// visible contacts folder.
		/// </summary>
		private bool IsFolderVisible(SessionFolder folder)
		{
			if (folder.WellKnownFolderName != null &&
				(folder.WellKnownFolderName == WellKnownFolderName.MsgFolderRoot ||
				 folder.WellKnownFolderName == WellKnownFolderName.PublicFoldersRoot))
			{
				return true;
			}
			if (folder.IsHidden && (m_eFlags & EPickFolderFlags.ShowHiddenFolders) != EPickFolderFlags.ShowHiddenFolders)
				return false;
			if ((m_eFlags & EPickFolderFlags.RestrictAll) == EPickFolderFlags.RestrictAll)
				return true;
			if (((int)FolderItemType2RestrictFlags(folder) & ((int)m_eFlags & (int)EPickFolderFlags.RestrictAll)) != 0)
				return true;
			for (int i = 0; i < folder.ChildFoldersCount; i++)
				if (IsFolderVisible(folder.ChildFolder(i)))
					return true;
			return false;
		}

		/// <summary>
		/// Enabled when every Allow bit is set, or when the folder's item type has its Allow bit
		/// set; an unknown type maps to 0 and is disabled unless all Allow bits are set.
		/// </summary>
		private bool IsFolderEnabled(SessionFolder folder)
		{
			if ((m_eFlags & EPickFolderFlags.AllowAll) == EPickFolderFlags.AllowAll)
				return true;
			return ((int)FolderItemType2AllowFlags(folder) & ((int)m_eFlags & (int)EPickFolderFlags.AllowAll)) != 0;
		}

		/// <summary>
		/// Picks a base key from the item type, replaces it with a special icon for most well-known
		/// folders, then appends ".Disabled" if the folder is not enabled. Example: an Inbox with
		/// AllowMails unset and not all Allow bits set gets "Inbox.Disabled".
		/// </summary>
		private string FolderImageKey(SessionFolder folder)
		{
			String sImageKey = null;

			switch (folder.ItemType)
			{
			case EItemType.Appointment:
				sImageKey = KEY_CALENDAR;
				break;
			case EItemType.Contact:
				sImageKey = KEY_CONTACT;
				break;
			case EItemType.Journal:
				sImageKey = KEY_JOURNAL;
				break;
			case EItemType.Mail:
				sImageKey = KEY_FOLDER;
				break;
			case EItemType.Note:
				sImageKey = KEY_NOTE;
				break;
			case EItemType.Task:
				sImageKey = KEY_TASK;
				break;
			default:
				sImageKey = KEY_FOLDER;
				break;
			}

			if (folder.WellKnownFolderName != null)
			{
				switch (folder.WellKnownFolderName.Value)
				{
				case WellKnownFolderName.Journal:
				case WellKnownFolderName.Notes:
				case WellKnownFolderName.Tasks:
				// These well-known folders keep the icon chosen from their item type.
				case WellKnownFolderName.Root:
					break;
				case WellKnownFolderName.Conflicts:
					sImageKey = KEY_CONFLICTS;
					break;
				case WellKnownFolderName.DeletedItems:
					sImageKey = KEY_DELETED;
					break;
				case WellKnownFolderName.Drafts:
					sImageKey = KEY_DRAFTS;
					break;
				case WellKnownFolderName.LocalFailures:
					sImageKey = KEY_FAILURES;
					break;
				case WellKnownFolderName.ServerFailures:
					sImageKey = KEY_FAILURES;
					break;
				case WellKnownFolderName.Inbox:
					sImageKey = KEY_INBOX;
					break;
				case WellKnownFolderName.JunkEmail:
					sImageKey = KEY_JUNK;
					break;
				case WellKnownFolderName.Outbox:
					sImageKey = KEY_OUTBOX;
					break;
				case WellKnownFolderName.MsgFolderRoot:
					sImageKey = KEY_PERSONAL_FOLDER;
					break;
				case WellKnownFolderName.PublicFoldersRoot:
					sImageKey = KEY_PUBLIC_FOLDER;
					break;
				case WellKnownFolderName.SearchFolders:
					sImageKey = KEY_SEARCH;
					break;
				case WellKnownFolderName.SentItems:
					sImageKey = KEY_SENT;
					break;
				}
			}
			return (sImageKey != null ? sImageKey : KEY_FOLDER) + (IsFolderEnabled(folder) ? "" : KEY_DISABLED);
		}
		
		/// <summary>
		/// An item type with no case returns 0, which matches no Allow bit.
		/// </summary>
		private EPickFolderFlags FolderItemType2AllowFlags(SessionFolder folder)
		{
			EPickFolderFlags eMask = 0;

			switch (folder.ItemType)
			{
			case EItemType.Appointment:
				eMask = EPickFolderFlags.AllowAppointments;
				break;
			case EItemType.Contact:
				eMask = EPickFolderFlags.AllowContacts;
				break;
			case EItemType.Journal:
				eMask = EPickFolderFlags.AllowJournals;
				break;
			case EItemType.Mail:
				eMask = EPickFolderFlags.AllowMails;
				break;
			case EItemType.Note:
				eMask = EPickFolderFlags.AllowNotes;
				break;
			case EItemType.Task:
				eMask = EPickFolderFlags.AllowTasks;
				break;
			default:
				break;
			}
			return eMask;
		}

		/// <summary>
		/// An item type with no case returns 0, so such folders show only through the RestrictAll
		/// test or a visible descendant.
		/// </summary>
		private EPickFolderFlags FolderItemType2RestrictFlags(SessionFolder folder)
		{
			EPickFolderFlags eMask = 0;

			switch (folder.ItemType)
			{
			case EItemType.Appointment:
				eMask = EPickFolderFlags.RestrictAppointments;
				break;
			case EItemType.Contact:
				eMask = EPickFolderFlags.RestrictContacts;
				break;
			case EItemType.Journal:
				eMask = EPickFolderFlags.RestrictJournals;
				break;
			case EItemType.Mail:
				eMask = EPickFolderFlags.RestrictMails;
				break;
			case EItemType.Note:
				eMask = EPickFolderFlags.RestrictNotes;
				break;
			case EItemType.Task:
				eMask = EPickFolderFlags.RestrictTasks;
				break;
			default:
				break;
			}
			return eMask;
		}

		/// <summary>
		/// Pre-order walk that collects checked nodes, disabled ones included; callers filter them
		/// afterwards.
		/// </summary>
		private void GetCheckedNodes(TreeNodeCollection nodes, ref List<TreeNode> nodesChecked)
		{
			foreach(TreeNode n in nodes)
			{
				if (n.Checked)
					nodesChecked.Add(n);
				if (n.Nodes != null && n.Nodes.Count > 0) 
					GetCheckedNodes(n.Nodes, ref nodesChecked);
			}   
		}

		/// <summary>
		/// The node's Name holds the folder id, and it is resolved among the personal folders only;
		/// an empty id or unknown folder yields null.
		/// </summary>
		private SessionFolder GetNodeFolder(TreeNode node)
		{
			string folderId = node.Name;
			SessionFolder folder = null;

			if (String.IsNullOrEmpty(folderId))
			{
				Log.Assert(false, "CtlFolderTree.GetNodeFolder", "512");
				return null;
			}
			folder = m_oSessionFolders.PersonalFolder(folderId);
			if (folder == null)
			{
				Log.Error("CtlFolderTree.GetNodeFolder", 0, "no folder in m_oSessionFolders");
				return null;
			}
			return folder;
		}

		/// <summary>
		/// Uses checked nodes in check-box mode, otherwise the single selected node; disabled nodes
		/// and ids that no longer resolve are left out, so the result can be shorter than
		/// GetSelectedNodesCount.
		/// </summary>
		public List<SessionFolder> GetSelectedFolders()
		{
			List<TreeNode> lstTreeNodes = new List<TreeNode>();
			List<SessionFolder> lstSessionFolders = new List<SessionFolder>();

			if (tree.CheckBoxes)
			{
				GetCheckedNodes(tree.Nodes, ref lstTreeNodes);
			}
			else if (tree.SelectedNode != null)
			{
				lstTreeNodes.Add(tree.SelectedNode);
			}
			foreach (TreeNode node in lstTreeNodes)
			{
				if (IsNodeEnabled(node))
				{
					SessionFolder folder = GetNodeFolder(node);

					if (folder != null)
						lstSessionFolders.Add(folder);
				}
			}
			return lstSessionFolders;
		}

		/// <summary>
		/// Counts checked nodes, disabled ones included, without resolving folders.
		/// </summary>
		public int GetSelectedNodesCount()
		{
			if (!tree.CheckBoxes)
				return tree.SelectedNode == null ? 0 : 1;

			List<TreeNode> lstTreeNodes = new List<TreeNode>();

			GetCheckedNodes(tree.Nodes, ref lstTreeNodes);
			return lstTreeNodes.Count;
		}

		/// <summary>Gets the selected folder when in single selection mode.</summary>
		public SessionFolder SelectedFolder
		{
			// Unlike GetSelectedFolders, this does not test whether the node is enabled.
			get { return tree.SelectedNode != null ? GetNodeFolder(tree.SelectedNode) : null; }
		}

		/// <summary>Gets or sets the selected folder expressed as instance of SessionFolderID class.</summary>
		public SessionFolderID SelectedFolderID
		{
			get
			{
				SessionFolder folder = SelectedFolder;

				if (folder != null)
					return new SessionFolderID(folder.Id, folder.WellKnownFolderName, folder.WellKnownRootName);
				return null;
			}
			set
			{
				// A null value, or an id with no node below the personal root, leaves the
				// selection unchanged.
				if (value != null)
				{
					TreeNode node = FindPersonalNode(value.id);

					if (node != null)
					{
						node.EnsureVisible();
						tree.SelectedNode = node;
					}
				}
			}
		}

		/// <summary>
		/// Any change events raised during the sync reach SyncPersonalFolders_OnChange inside the
		/// BeginUpdate/EndUpdate pair, so the tree repaints once; exceptions are logged so the
		/// cursor is always restored.
		/// </summary>
		public void SyncPersonalFolders(ICardEwsProgressBase oProgress)
		{
			this.Cursor = Cursors.WaitCursor;
			tree.BeginUpdate();
			try
			{
				m_oSessionFolders.SyncPersonalFolders(oProgress);
			}
			catch (Exception e)
			{
				Log.Error("CtlFolderTree.SyncPersonalFolders", e);
			}
			tree.EndUpdate();
			this.Cursor = Cursors.Default;
			tree.Focus();
		}

		/// <summary>
		/// Updates the tree for one folder change. The root node is created first if missing.
		/// Create adds the folder with any missing ancestors, if it is visible. Delete removes the
		/// node and its subtree. Update moves the node when its parent changed, then refreshes its
		/// text, icon and check box. Exceptions are logged, not rethrown.
		/// </summary>
		private void SyncPersonalFolders_OnChange(string folderId, ChangeType eChange)
		{
			SessionFolder folder = null;
			TreeNode node = null;
			TreeNode parentNode = null;
			string sSpyMsg = null;

			try
			{
				folder = m_oSessionFolders.PersonalFolder(folderId);
				sSpyMsg = String.Format("Change[{0}]", eChange.ToString());
				if (eChange != ChangeType.Delete && folder != null)
				{
					sSpyMsg += String.Format("\n\tDisplayPath\t=\"{0}\"\n\tFolderClass\t=\"{1}\"\n\tHidden\t\t=\"{2}\"\n\tEffectiveRights\t=\"{3}\"", folder.DisplayPath, folder.FolderClass, folder.IsHidden,folder.EffectiveRights);
				}
				Log.Info1(MODULENAME, sSpyMsg);
				if (PersonalRootNode == null)
					AddNode(tree.Nodes, m_oSessionFolders.PersonalRoot, true, false);
				switch (eChange)
				{
				case ChangeType.Create:
					if (folder == null)
						Log.Assert(false, "CtlFolderTree.SyncPersonalFolders_OnChange", "Create.0");
					else
						AddNode(folder);
					break;
				case ChangeType.Delete:
					node = FindPersonalNode(folderId);
					if (node != null)
					{
						node.Remove();
						node = null;
					}
					break;
				case ChangeType.Update:
					if (folder == null)
						Log.Assert(false, "CtlFolderTree.SyncPersonalFolders_OnChange", "Update.0");
					else 
					{
						node = FindPersonalNode(folderId);
						if (node == null)
						{
							// A folder with no node is expected to be one that IsFolderVisible
							// hides.
							Log.Assert(!IsFolderVisible(folder), "CtlFolderTree.SyncPersonalFolders_OnChange", "Update.1");
						}
						else
						{
							parentNode = node.Parent;
							if (parentNode == null || folder == null || folder.ParentFolder == null)
							{
								Log.Assert(false, "CtlFolderTree.SyncPersonalFolders_OnChange", "Update.2");
							}
							else
							{
								// Parent node Names hold folder ids, so a mismatch means the
								// folder was moved.
								if (folder.ParentFolder.Id != parentNode.Name)
								{
									TreeNode newParentNode = FindPersonalNode(folder.ParentFolder.Id);

									if (newParentNode == null)
										newParentNode = AddNode(folder.ParentFolder, true);
									node.Remove();
									// The moved node goes to the end of the new parent's children
									// and is not sorted in.
									newParentNode.Nodes.Add(node);
									parentNode = newParentNode;
								}
								node.Text = folder.DisplayName;
								// Rebuilt so that a change in item type or enabled state shows in
								// the icon and in IsNodeEnabled.
								node.ImageKey = FolderImageKey(folder);
								node.SelectedImageKey = node.ImageKey;
								node.Text = folder.DisplayName;
								if (tree.CheckBoxes)
									ShowNodeCheckBox(tree, node, IsFolderEnabled(folder));
							}
						}
					}
					break;
				}
			}
			catch(Exception e)
			{
				Log.Error("CtlFolderTree.SyncPersonalFolders_OnChange", e);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Sets the designer layout; the tree's size set here is replaced by OnResize.
		/// </summary>
		private void InitializeComponent()
		{
			tree = new TreeView();
			this.SuspendLayout();
			// 
			// tree
			// 
			tree.HideSelection = false;
			tree.Location = new Drawing.Point(0, 0);
			tree.Name = "tree";
			tree.Size = new Drawing.Size(271, 271);
			tree.TabIndex = 1;
			// 
			// CtlFolderTree
			// 
			this.AutoScaleDimensions = new Drawing.SizeF(7F, 15F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Controls.Add(tree);
			this.Font = new Drawing.Font("Segoe UI", 9F);
			this.Name = MODULENAME;
			this.Size = new Drawing.Size(317, 292);
			this.ResumeLayout(false);
		}
	}
}
