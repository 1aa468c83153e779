// Tests of the folder jobs of ZallaVo against the seeded stand-in mailbox: the folder dialogs (PickFolder,
// PickFolders, New folder), CountFolderContacts, ExportFolder and ImportFolder (photos, duplicates, limits, cancel).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace ZallaVo.Tests;

/// <summary>
/// Each test opens a folder picker through Dialogs.Drive. Drive runs the call that shows the dialog
/// and hands each form it shows to the callback, which reads the tree and clicks a button to end
/// it. The out values of the call are read only after Drive returns.
/// </summary>
public class FolderDialogTests : MailboxTest
{
    public FolderDialogTests() : base("Dialogs") { }

    [Fact]
    public void PickFolder_OpensOnTheContactsTree_AndReturnsThePickedFolder()
    {
        Session session = LoggedSession();
        List<string> shown = null;
        string preselected = null, id = null, path = null;

        // The Contacts folder id as the start folder decides which node is selected when the
        // dialog opens.
        HResult hr = Dialogs.Drive(() => session.PickFolder(session.ContactsFolderID, EPickFolderFlags.DefaultContactsImport,
            IntPtr.Zero, out id, out path), form =>
        {
            // Nodes yields nested nodes as well as top ones. FullPath joins node texts with the
            // TreeView's PathSeparator, a backslash by default, which is why the expected paths
            // below contain backslashes.
            shown = Dialogs.Nodes(Dialogs.Tree(form).Nodes).Select(n => n.FullPath).ToList();
            // This is read before Select, so it records the node the dialog chose from the start
            // folder, not the test's own pick.
            preselected = Dialogs.Tree(form).SelectedNode.Text;
            Dialogs.Select(form, "Team");
            Dialogs.Click(form, "btnOK");
        });

        Assert.Equal(HResult.OK, hr);
        // RestrictContacts: only contact folders and their parents are shown.
        Assert.Equal(new[] { "Personal Folders", @"Personal Folders\Contacts", @"Personal Folders\Contacts\Team" }, shown);
        Assert.Equal("Contacts", preselected);
        // The returned path leaves out the root "Personal Folders", which the node's FullPath
        // includes.
        Assert.Equal(@"Contacts\Team", path);
        Assert.StartsWith(".8.F", id);
        // Team holds no contacts at the start, unlike Contacts with three.
        Assert.Equal(0, Count(session, id));
    }

    // All folders shown (RestrictAll) but the hidden one, sorted; only contact folders checkable (AllowContacts).
    [Fact]
    public void PickFolders_CheckingAFolder_ChecksItsSubfolders_AndReturnsAll()
    {
        Session session = LoggedSession();
        List<string> shown = null, ids = null, paths = null;
        // This starts true, so a false at the end proves the dialog undid the check rather than
        // never taking it.
        bool rootChecked = true;

        // A null start folder with MultiSelect. The out values are lists, one entry per checked
        // folder.
        HResult hr = Dialogs.Drive(() => session.PickFolders(null, EPickFolderFlags.AllowContacts | EPickFolderFlags.RestrictAll
            | EPickFolderFlags.MultiSelect, IntPtr.Zero, out ids, out paths), form =>
        {
            shown = Dialogs.Nodes(Dialogs.Tree(form).Nodes).Select(n => n.Text).ToList();
            TreeNode root = Dialogs.Node(form, "Personal Folders");
            root.Checked = true;  // a mail folder: the check is refused
            rootChecked = root.Checked;
            // Only Contacts is checked by hand. Team ends up in paths through the check passing
            // down to subfolders.
            Dialogs.Node(form, "Contacts").Checked = true;
            Dialogs.Click(form, "btnOK");
        });

        Assert.Equal(HResult.OK, hr);
        // Depth first, each level sorted by name.
        Assert.Equal(new[] { "Personal Folders", "Calendar", "Contacts", "Team", "Deleted Items", "Drafts", "Inbox", "Journal",
            "Junk E-mail", "Notes", "Outbox", "Sent Items", "Tasks" }, shown);
        Assert.False(rootChecked);
        Assert.Equal(new[] { "Contacts", @"Contacts\Team" }, paths);
        // ids line up with paths. The counts confirm it: 3 for Contacts and 0 for Team.
        Assert.Equal(session.ContactsFolderID, ids[0]);
        Assert.Equal(3, Count(session, ids[0]));
        Assert.Equal(0, Count(session, ids[1]));
    }

    [Fact]
    public void PickFolder_Cancel_ReturnsCancel()
    {
        Session session = LoggedSession();
        string id = "unset", path = "unset";

        // A null start folder and btnCancel. The test expects Cancel and null for both out values.
        HResult hr = Dialogs.Drive(() => session.PickFolder(null, EPickFolderFlags.DefaultContactsImport, IntPtr.Zero,
            out id, out path), form => Dialogs.Click(form, "btnCancel"));

        Assert.Equal(HResult.Cancel, hr);
        Assert.Null(id);
        Assert.Null(path);
    }

    // Refresh syncs the tree with the folder changes made on the server since it opened.
    [Fact]
    public void PickFolder_Refresh_ShowsTheServersRenamesMovesAndDeletes()
    {
        Session session = LoggedSession();
        List<string> shown = null;

        HResult hr = Dialogs.Drive(() => session.PickFolder(null, EPickFolderFlags.AllowAll | EPickFolderFlags.RestrictAll,
            IntPtr.Zero, out _, out _), form =>
        {
            // A node's Name carries the folder id, which is what the server calls take. Team is
            // renamed Crew and moved under Inbox, while Drafts is renamed Zettel with a null
            // parent and stays at the top level.
            Server.UpdateFolder(Dialogs.Node(form, "Team").Name, "Crew", Dialogs.Node(form, "Inbox").Name);
            Server.UpdateFolder(Dialogs.Node(form, "Drafts").Name, "Zettel", null);
            Server.DeleteFolder(Dialogs.Node(form, "Notes").Name);
            // The changes were made while the dialog was open, so the tree shows them only through
            // Refresh.
            Dialogs.Click(form, "btnRefresh");
            shown = Dialogs.Nodes(Dialogs.Tree(form).Nodes).Select(n => n.FullPath).ToList();
            Dialogs.Click(form, "btnCancel");
        });

        // Cancel is still the result after a refresh.
        Assert.Equal(HResult.Cancel, hr);
        Assert.Contains(@"Personal Folders\Inbox\Crew", shown);
        Assert.Contains(@"Personal Folders\Zettel", shown);
        Assert.DoesNotContain(@"Personal Folders\Contacts\Team", shown);
        Assert.DoesNotContain(@"Personal Folders\Drafts", shown);
        Assert.DoesNotContain(@"Personal Folders\Notes", shown);
    }

    // New... opens FormPickNewFolder; its OK creates the folder on the server and selects it in the tree.
    [Fact]
    public void PickFolder_New_CreatesTheFolder_AndSelectsIt()
    {
        Session session = LoggedSession();
        bool clickedNew = false;
        string selected = null, id = null, path = null;
        List<string> contactsChildren = null;
        // A set, so the picker counts once although the callback sees it twice, before and after
        // New. Two forms in the end means the picker and FormPickNewFolder.
        var dialogs = new HashSet<Form>();

        HResult hr = Dialogs.Drive(() => session.PickFolder(null, EPickFolderFlags.DefaultContactsImport, IntPtr.Zero,
            out id, out path), form =>
        {
            dialogs.Add(form);
            // Order of calls: first the picker (the clickedNew branch). Inside its btnNew click
            // comes FormPickNewFolder. Then the picker once more (the last branch), which reads
            // the refreshed tree.
            if (form.Name == "FormPickNewFolder")
            {
                Dialogs.Select(form, "Contacts");
                // Find with searchAllChildren true also finds a txtName nested in containers.
                // Single throws unless exactly one matches.
                form.Controls.Find("txtName", true).Single().Text = "Imported";
                Dialogs.Click(form, "btnOK");
            }
            else if (!clickedNew)
            {
                clickedNew = true;
                Dialogs.Select(form, "Contacts");
                Dialogs.Click(form, "btnNew");  // returns when the new dialog is closed and the tree refreshed
            }
            else
            {
                selected = Dialogs.Tree(form).SelectedNode.FullPath;
                contactsChildren = Dialogs.Node(form, "Contacts").Nodes.Cast<TreeNode>().Select(n => n.Text).ToList();
                Dialogs.Click(form, "btnOK");
            }
        });

        Assert.Equal(HResult.OK, hr);
        Assert.Equal(@"Personal Folders\Contacts\Imported", selected);
        Assert.Equal(new[] { "Imported", "Team" }, contactsChildren);  // sorted: a name before all others goes first
        Assert.Equal(2, dialogs.Count);
        // Both dialogs must be disposed by the time PickFolder has returned.
        Assert.All(dialogs, form => Assert.True(form.IsDisposed, form.Name + " is disposed"));
        Assert.Equal(@"Contacts\Imported", path);
        Assert.Equal(0, Count(session, id));  // a folder on the server: an unknown id would give errUnknown
    }
}

public class ExportTests : MailboxTest
{
    public ExportTests() : base("Export") { }

    /// <summary>
    /// The same count is expected with and without a Progress, so progress reporting does not
    /// change the result.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CountFolderContacts_CountsOnlyContacts(bool withProgress)
    {
        Session session = LoggedSession();

        HResult hr = session.CountFolderContacts(session.ContactsFolderID, out int count, withProgress ? new Progress() : null);

        Assert.Equal(HResult.OK, hr);
        Assert.Equal(3, count);  // the seeded note in Contacts is no contact
    }

    [Theory]
    [InlineData("Contacts")]     // not of the form KNOWN.ROOT.ID
    [InlineData("1.8.F999999")]  // no such folder on the server
    public void InvalidFolderId_CountAndExportFail(string folderId)
    {
        Session session = LoggedSession();

        Assert.Equal(HResult.errUnknown, session.CountFolderContacts(folderId, out int count));
        // On failure the count is 0, not left at an earlier value.
        Assert.Equal(0, count);
        // A bad folder id gives null cards, not an empty array, and counts as one error with
        // nothing exported or skipped.
        Assert.Equal(HResult.errUnknown, session.ExportFolder(folderId, out byte[] cards, out int exported, out int skipped, out int errors));
        Assert.Null(cards);
        Assert.Equal(new[] { 0, 0, 1 }, new[] { exported, skipped, errors });
    }

    [Fact]
    public void ExportFolder_WritesEveryContactWithItsValues()
    {
        Session session = LoggedSession();

        // data holds all cards in one byte array. Cards.Split cuts it into one string per card.
        HResult hr = session.ExportFolder(session.ContactsFolderID, out byte[] data, out int exported, out int skipped, out int errors);

        Assert.Equal(HResult.OK, hr);
        Assert.Equal(new[] { 3, 0, 0 }, new[] { exported, skipped, errors });
        List<string> cards = Cards.Split(data);
        // The expected order is alphabetical by formatted name.
        Assert.Equal(new[] { "Anna Berg", "Carlos Diaz", "Mei Lin" }, cards.Select(Cards.Fn));

        string anna = Cards.Of(cards, "Anna Berg");
        // Each line is searched with a CRLF on both sides, so it must be a whole line of the card
        // and not part of a longer one. In N the fields are family;given;additional;prefix;suffix,
        // so "Dr." is Anna's prefix.
        foreach (string line in new[] { "N:Berg;Anna;;Dr.;", "ORG:Nordlicht GmbH;Research", "TEL;TYPE=WORK,VOICE:+49 30 1234567",
            "TEL;TYPE=CELL,VOICE:+49 170 7654321", "EMAIL;TYPE=INTERNET:anna.berg@nordlicht.example",
            "ADR;TYPE=WORK,PREF:;Building 2;Hauptstr. 1;Berlin;;10115;Germany",
            "PHOTO;ENCODING=b;TYPE=PNG:" + Convert.ToBase64String(Cards.Png) })
            Assert.Contains("\r\n" + line + "\r\n", anna);

        string carlos = Cards.Of(cards, "Carlos Diaz");
        Assert.Contains("\r\nADR;TYPE=HOME,PREF:;;Calle Mayor 5;Madrid;Madrid;28013;Spain\r\n", carlos);
        Assert.Contains("\r\nTEL;TYPE=HOME,VOICE:+34 91 5550101\r\n", carlos);
        // The two e-mail lines are checked as neighbours, so their order is fixed as well.
        Assert.Contains("EMAIL;TYPE=INTERNET:carlos@puerto.example\r\nEMAIL;TYPE=INTERNET:cdiaz@mail.example\r\n", carlos);

        string mei = Cards.Of(cards, "Mei Lin");
        Assert.Contains("\r\nTEL;TYPE=CELL,VOICE:+86 10 5550199\r\n", mei);
        // Contacts without a photo must have no PHOTO line at all, not an empty one.
        Assert.DoesNotContain("PHOTO", mei);
        Assert.DoesNotContain("PHOTO", carlos);
    }

    [Fact]
    public void ExportFolder_MaxContacts_StopsThere_AndCountsTheRestSkipped()
    {
        Session session = LoggedSession();

        // A limit of 2 against 3 contacts: 2 are written and the one left over counts as skipped,
        // not as an error.
        HResult hr = session.ExportFolder(session.ContactsFolderID, out byte[] data, out int exported, out int skipped, out int errors,
            cMaxContacts: 2);

        Assert.Equal(HResult.OK, hr);
        Assert.Equal(new[] { 2, 1, 0 }, new[] { exported, skipped, errors });
        Assert.Equal(2, Cards.Split(data).Count);
    }

    [Fact]
    public void ExportFolder_WithProgress_ReportsProgress()
    {
        Session session = LoggedSession();
        var progress = new Progress();

        HResult hr = session.ExportFolder(session.ContactsFolderID, out byte[] data, out int exported, out _, out _,
            oProgress: progress);

        Assert.Equal(HResult.OK, hr);
        Assert.Equal(3, exported);
        Assert.Equal(3, Cards.Split(data).Count);
        Assert.Equal(new[] { 3, 3, 3, 0, 0 }, progress.Last);
    }

    [Fact]
    public void ExportFolder_Version21InACodePage_WritesThatForm_AndImportsBack()
    {
        Session session = LoggedSession();
        // PickId gives Team's folder id, used below as an empty target for the import.
        string team = Dialogs.PickId(session, "Team");
        // One card with umlauts goes into Contacts first. That gives the export a non-ASCII name
        // and raises Contacts from 3 to 4 contacts, hence the 4 below.
        Assert.Equal(HResult.OK, session.ImportFolder(session.ContactsFolderID,
            Cards.Bytes(new[] { Cards.Card("Jürgen", "Müller", "+49 89 5550123") }), 0, out _, out _, out _, out _));

        HResult hr = session.ExportFolder(session.ContactsFolderID, out byte[] data, out int exported, out _, out int errors,
            fCardVersion: 2.1, nEncodingCP: 1252, sEncodingIsoName: "windows-1252");

        Assert.Equal(HResult.OK, hr);
        Assert.Equal(new[] { 4, 0 }, new[] { exported, errors });
        string text = Encoding.GetEncoding(1252).GetString(data);  // a UTF-8 ü would read as two characters here
        // The 2.1 form gives FN a CHARSET parameter and writes bare type names (WORK;VOICE)
        // instead of TYPE=.
        foreach (string line in new[] { "VERSION:2.1", "FN;CHARSET=windows-1252:Jürgen Müller", "TEL;WORK;VOICE:+49 89 5550123" })
            Assert.Contains("\r\n" + line + "\r\n", text);

        // The 2.1 bytes go into the empty Team folder. All 4 cards are expected to come back in.
        Assert.Equal(HResult.OK, session.ImportFolder(team, data, 0, out int imported, out _, out _, out _));
        Assert.Equal(4, imported);
        // The re-export is in the default form (TYPE=WORK,VOICE) and still reads Jürgen Müller. So
        // the code page named in the 2.1 card was honoured on import.
        string card = Cards.Of(Export(session, team), "Jürgen Müller");
        Assert.Contains("\r\nN:Müller;Jürgen;;;\r\nFN:Jürgen Müller\r\n", card);
        Assert.Contains("\r\nTEL;TYPE=WORK,VOICE:+49 89 5550123\r\n", card);
    }
}

public class ImportTests : MailboxTest
{
    public ImportTests() : base("Import") { }

    /// <summary>
    /// Card i gets the phone "+1 555 01" plus i as two digits; for example Plain7 gets +1 555 0107.
    /// Each card also has an org, an e-mail and an address, but no photo.
    /// </summary>
    private static IEnumerable<string> Plain(string prefix, int count) => Enumerable.Range(1, count).Select(i =>
        Cards.Card("Plain" + i, prefix, "+1 555 01" + i.ToString("00"), "Acme Inc.", "plain" + i + "@acme.example",
            ";;Main St " + i + ";Springfield;;12345;USA"));

    /// <summary>
    /// Photo card i gets "+1 555 02" plus i as two digits (Photo3: +1 555 0203) and the PNG photo.
    /// </summary>
    private static IEnumerable<string> Photo(string prefix, int count) => Enumerable.Range(1, count).Select(i =>
        Cards.Card("Photo" + i, prefix, "+1 555 02" + i.ToString("00"), photo: Cards.Png));

    // 12 cards without photo go in one packet, 10 with photo one by one on two threads.
    [Fact]
    public void ImportFolder_CardsWithAndWithoutPhoto_BecomeContacts()
    {
        Session session = LoggedSession();
        string team = Dialogs.PickId(session, "Team");
        // 12 + 10 = 22 cards.
        List<string> input = Plain("Smith", 12).Concat(Photo("Jones", 10)).ToList();
        var progress = new Progress();

        // 0 for the duplicate mode and 0 for the limit. As the 22 imported show, a limit of 0
        // imports every card.
        HResult hr = session.ImportFolder(team, Cards.Bytes(input), 0, out int imported, out int skipped, out int dups,
            out int errors, 0, progress);

        Assert.Equal(HResult.OK, hr);
        Assert.Equal(new[] { 22, 0, 0, 0 }, new[] { imported, skipped, dups, errors });
        Assert.Equal(new[] { 22, 22, 22, 0, 0 }, progress.Last);
        Assert.Equal(22, Count(session, team));
        List<string> cards = Export(session, team);
        // The names are compared sorted because the order of contacts in the folder is not
        // asserted.
        Assert.Equal(input.Select(Cards.Fn).OrderBy(n => n), cards.Select(Cards.Fn).OrderBy(n => n));

        string plain = Cards.Of(cards, "Plain7 Smith");
        // The input address comes back typed HOME and the phone typed WORK. The org "Acme Inc."
        // gets an empty unit after the ';'.
        foreach (string line in new[] { "N:Smith;Plain7;;;", "ORG:Acme Inc.;", "TEL;TYPE=WORK,VOICE:+1 555 0107",
            "EMAIL;TYPE=INTERNET:plain7@acme.example", "ADR;TYPE=HOME:;;Main St 7;Springfield;;12345;USA" })
            Assert.Contains("\r\n" + line + "\r\n", plain);
        Assert.DoesNotContain("PHOTO", plain);
        string photo = "\r\nPHOTO;ENCODING=b;TYPE=PNG:" + Convert.ToBase64String(Cards.Png) + "\r\n";
        // The photo line must be byte for byte the same PNG on exactly the 10 photo cards.
        Assert.Equal(10, cards.Count(c => c.Contains(photo)));
        Assert.Contains("\r\nTEL;TYPE=WORK,VOICE:+1 555 0203\r\n", Cards.Of(cards, "Photo3 Jones"));
    }

    // Mei Lin and Carlos Diaz (no photo: packet path) and Anna Berg (photo: one by one) are on the server already.
    [Theory]
    [InlineData(0, 4, 0, 0, 7, 0, 3)]  // no resolution: all created beside the old ones
    [InlineData(1, 1, 3, 3, 4, 0, 3)]  // skip duplicates: only Nina Neu is created
    [InlineData(2, 4, 0, 0, 4, 3, 0)]  // overwrite: the old ones go to Deleted Items
    public void ImportFolder_ResolvesDuplicates(int eCR, int imported, int skipped, int dups, int contacts, int deleted, int oldPhones)
    {
        // Contacts starts with 3 contacts: Mei Lin, Carlos Diaz and Anna Berg. Trace of row 1
        // (skip): those 3 cards are duplicates and skipped, and only Nina comes in, so Contacts
        // has 3 + 1 = 4. In row 2 (overwrite) all 4 come in and the 3 old contacts go to Deleted
        // Items, leaving 4.
        Session session = LoggedSession();
        var input = new[]
        {
            Cards.Card("Mei", "Lin", "+1 555 0301"),
            Cards.Card("Carlos", "Diaz", "+1 555 0302", "Puerto Logistics"),
            Cards.Card("Anna", "Berg", "+1 555 0303", "Nordlicht GmbH;Research", photo: Cards.Png).Replace("N:Berg;Anna;;;", "N:Berg;Anna;;Dr.;"),
            Cards.Card("Nina", "Neu", "+1 555 0304"),
        };

        HResult hr = session.ImportFolder(session.ContactsFolderID, Cards.Bytes(input), eCR,
            out int cImported, out int cSkipped, out int cDups, out int cErrors);

        Assert.Equal(HResult.OK, hr);
        Assert.Equal(new[] { imported, skipped, dups, 0 }, new[] { cImported, cSkipped, cDups, cErrors });
        Assert.Equal(contacts, Count(session, session.ContactsFolderID));
        Assert.Equal(deleted, Count(session, DeletedItemsId));
        List<string> cards = Export(session, session.ContactsFolderID);
        // The three phones belong to the old contacts, so this counts how many old contacts remain
        // in Contacts.
        Assert.Equal(oldPhones, cards.Count(c => c.Contains("+86 10 5550199") || c.Contains("+34 91 5550101") || c.Contains("+49 30 1234567")));
        // Every new card has a phone starting "+1 555 03", so this counts the new contacts
        // actually in the folder.
        Assert.Equal(imported, cards.Count(c => c.Contains("+1 555 03")));
    }

    [Fact]
    public void ImportFolder_MaxContacts_ImportsOnlyThatMany()
    {
        Session session = LoggedSession();
        // 7 cards against a limit of 3: 3 are imported and 4 skipped, so Contacts holds 3 + 3 = 6.
        List<string> input = Plain("Smith", 5).Concat(Photo("Jones", 2)).ToList();

        HResult hr = session.ImportFolder(session.ContactsFolderID, Cards.Bytes(input), 0,
            out int imported, out int skipped, out int dups, out int errors, 3);

        Assert.Equal(HResult.OK, hr);
        Assert.Equal(new[] { 3, 4, 0, 0 }, new[] { imported, skipped, dups, errors });
        Assert.Equal(6, Count(session, session.ContactsFolderID));
    }

    [Theory]
    [InlineData(null, false, 1)]
    [InlineData("", false, 1)]
    [InlineData("no vCard here\r\n", false, 1)]
    [InlineData("cards", true, 2)]  // a folder that does not exist: both cards count as errors
    public void ImportFolder_NoCardsOrNoFolder_IsAnError(string data, bool missingFolder, int expectedErrors)
    {
        Session session = LoggedSession();
        // "cards" gives two real cards; null gives null bytes; any other string is used as its
        // UTF-8 bytes.
        byte[] bytes = data == "cards" ? Cards.Bytes(Plain("Smith", 2)) : data == null ? null : System.Text.Encoding.UTF8.GetBytes(data);

        HResult hr = session.ImportFolder(missingFolder ? "1.8.F999999" : session.ContactsFolderID, bytes, 0,
            out int imported, out int skipped, out _, out int errors);

        // Every row fails, and Contacts keeps its 3 contacts, so a failed import adds nothing.
        Assert.Equal(HResult.errUnknown, hr);
        Assert.Equal(new[] { 0, 0, expectedErrors }, new[] { imported, skipped, errors });
        Assert.Equal(3, Count(session, session.ContactsFolderID));
    }

    // Cancelled once the first contacts are in: while the cards go in packets of 50, or one by one on one
    // thread (as they do under a limit).
    [Theory]
    [InlineData(0)]
    [InlineData(1000)]
    public void ImportFolder_Cancel_StopsTheImport(int cMaxContacts)
    {
        Session session = LoggedSession();
        var progress = new Progress(p => p.Last != null && p.Last[2] > 0);

        HResult hr = session.ImportFolder(session.ContactsFolderID, Cards.Bytes(Plain("Smith", 200)), 0,
            out int imported, out _, out _, out _, cMaxContacts, progress);

        // At least one of the 200 cards came in before the cancel, and not all of them. The folder
        // holds exactly 3 + imported, so the count reported matches what was created.
        Assert.InRange(imported, 1, 199);
        Assert.Equal(3 + imported, Count(session, session.ContactsFolderID));
        Assert.Equal(HResult.Cancel, hr);
    }
}
