// Test support for the ZallaVo tests: a stand-in Exchange server and a Lib per test, a progress object,
// a WinForms-timer driver for the modal folder dialogs, and vCard helpers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ExchangeServer;
using Microsoft.Win32;
using Xunit;

// The folder dialogs pump one WinForms message loop; the tests run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZallaVo.Tests;

/// <summary>A fresh seeded mailbox and a Lib of the test class's own product code, for each test.</summary>
public abstract class MailboxTest : IDisposable
{
    protected readonly string Product;
    protected readonly string RegPath;
    protected readonly Server Server = new Server();
    protected readonly Lib Lib;

    protected MailboxTest(string product)
    {
        Product = "ZallaVoTests." + product;
        RegPath = @"Software\" + Product;
        ClearRegistry();
        Lib = NewLib();
    }

    protected Lib NewLib() => new Lib(Product, "ZallaVo.Tests/1.0", "ZallaVo.Tests.vCard", null, null);

    protected Session Connect(string password = null, string url = null)
    {
        Session session = Lib.CreateSession();
        session.Credentials.ManualUrl = url ?? Server.Url.ToString();
        session.Credentials.Username = Server.User;
        session.Credentials.Password = password ?? Server.Password;
        return session;
    }

    protected Session LoggedSession()
    {
        Session session = Connect();
        Assert.True(session.Login().OK);
        return session;
    }

    // The domain map of the Lib lives under braveBex\PRODUCT, the saved credentials under RegPath.
    protected void ClearRegistry()
    {
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\braveBex\" + Product, false);
        Registry.CurrentUser.DeleteSubKeyTree(RegPath, false);
    }

    public virtual void Dispose()
    {
        Lib.Done();
        Server.Dispose();
        ClearRegistry();
    }

    protected static int Count(Session session, string folderId)
    {
        Assert.Equal(HResult.OK, session.CountFolderContacts(folderId, out int count));
        return count;
    }

    protected static List<string> Export(Session session, string folderId)
    {
        Assert.Equal(HResult.OK, session.ExportFolder(folderId, out byte[] cards, out _, out _, out int errors));
        Assert.Equal(0, errors);
        return Cards.Split(cards);
    }

    // KNOWNNAME.ROOTKNOWNNAME.ID with the well-known name alone: "2.." is Deleted Items.
    protected static string DeletedItemsId => (int)Microsoft.Exchange.WebServices.Data.WellKnownFolderName.DeletedItems + "..";
}

/// <summary>Records the progress reports; cancels when the predicate says so.</summary>
public sealed class Progress : ICardEwsProgress
{
    private readonly Func<Progress, bool> cancel;
    public readonly List<int[]> Reports = new List<int[]>();

    public Progress(Func<Progress, bool> cancel = null) => this.cancel = cancel;

    public int[] Last => Reports.LastOrDefault();

    public bool IsCardEwsCancelled() => cancel != null && cancel(this);

    public void OnCardEwsProgress(int iContact, int cContacts, int cSuccess, int cSkipped, int cErrors)
        => Reports.Add(new[] { iContact, cContacts, cSuccess, cSkipped, cErrors });
}

/// <summary>Drives the modal folder dialogs from a WinForms timer made on the test thread.</summary>
public static class Dialogs
{
    private static readonly TimeSpan HangGuard = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Runs call; on each tick, step gets the topmost folder dialog once it is ready (tree filled, OK
    /// enabled) and no step is running on it already. A nested dialog gets its own steps while the
    /// outer step waits in a click that opened it.
    /// </summary>
    public static T Drive<T>(Func<T> call, Action<Form> step)
    {
        Exception error = null;
        bool hung = false;
        var busy = new HashSet<Form>();
        var clock = Stopwatch.StartNew();
        T result;
        using (var timer = new Timer { Interval = 20 })
        {
            timer.Tick += (s, e) =>
            {
                List<Form> forms = Application.OpenForms.Cast<Form>()
                    .Where(f => f.Name == "FormPickFolder" || f.Name == "FormPickNewFolder").ToList();
                Form top = forms.LastOrDefault();
                if (top == null)
                    return;
                if (error != null || clock.Elapsed > HangGuard)
                {
                    hung |= error == null;
                    top.Close();
                    return;
                }
                if (busy.Contains(top) || !top.Visible || Tree(top).Nodes.Count == 0 || !Button(top, "btnOK").Enabled)
                    return;
                // Posted, so that the tick returns first: Mono does not fire a timer again while its Tick
                // runs, and a click on New would keep this one running for the whole nested dialog.
                busy.Add(top);
                top.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        step(top);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    finally
                    {
                        busy.Remove(top);
                    }
                }));
            };
            timer.Start();
            result = call();
            timer.Stop();
        }
        if (error != null)
            throw new Exception("dialog step failed", error);
        Assert.False(hung, "the dialog did not close");
        return result;
    }

    public static TreeView Tree(Form form) => form.Controls.Find("tree", true).OfType<TreeView>().First();

    public static Button Button(Form form, string name) => (Button)form.Controls.Find(name, true).Single();

    public static IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes)
        => nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(Nodes(n.Nodes)));

    public static TreeNode Node(Form form, string text) => Nodes(Tree(form).Nodes).Single(n => n.Text == text);

    public static void Select(Form form, string text) => Tree(form).SelectedNode = Node(form, text);

    // Refresh is a button that takes no focus, which PerformClick ignores: it gets the click a mouse would give.
    public static void Click(Form form, string button)
    {
        Button b = Button(form, button);
        if (b.CanSelect)
            b.PerformClick();
        else
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(b, new object[] { EventArgs.Empty });
    }

    /// <summary>The id of a folder picked by name in the single-selection dialog.</summary>
    public static string PickId(Session session, string name)
    {
        string id = null;
        HResult hr = Drive(() => session.PickFolder(null, EPickFolderFlags.DefaultContactsImport, IntPtr.Zero, out id, out _),
            form => { Select(form, name); Click(form, "btnOK"); });
        Assert.Equal(HResult.OK, hr);
        return id;
    }
}

/// <summary>Writes vCards to import and splits exported ones.</summary>
public static class Cards
{
    // An 8x8 PNG, as the seeded contact Anna Berg has it.
    public static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAIAAABLbSncAAAAHElEQVR42mM4YaMBRxpRJ+CIgYoSyBxkRVSUAADFik7BZd1MTAAAAABJRU5ErkJggg==");

    public static string Card(string first, string last, string tel, string org = null, string email = null,
        string adr = null, byte[] photo = null)
    {
        var sb = new StringBuilder("BEGIN:VCARD\r\nVERSION:3.0\r\n");
        sb.Append("N:" + last + ";" + first + ";;;\r\nFN:" + first + " " + last + "\r\n");
        if (org != null) sb.Append("ORG:" + org + "\r\n");
        sb.Append("TEL;TYPE=WORK,VOICE:" + tel + "\r\n");
        if (email != null) sb.Append("EMAIL;TYPE=INTERNET:" + email + "\r\n");
        if (adr != null) sb.Append("ADR;TYPE=HOME:" + adr + "\r\n");
        if (photo != null) sb.Append("PHOTO;ENCODING=b;TYPE=PNG:" + Convert.ToBase64String(photo) + "\r\n");
        return sb.Append("END:VCARD\r\n").ToString();
    }

    public static byte[] Bytes(IEnumerable<string> cards) => Encoding.UTF8.GetBytes(string.Concat(cards));

    /// <summary>The cards of an export, unfolded (one property a line).</summary>
    public static List<string> Split(byte[] data)
    {
        if (data == null)
            return new List<string>();
        string text = Encoding.UTF8.GetString(data).Replace("\r\n ", "");
        return text.Split(new[] { "END:VCARD" }, StringSplitOptions.None)
            .Where(c => c.Contains("BEGIN:VCARD")).Select(c => c.Trim() + "\r\nEND:VCARD").ToList();
    }

    public static string Fn(string card) => card.Split('\n').Single(l => l.StartsWith("FN:")).Substring(3).Trim();

    public static string Of(List<string> cards, string fn) => cards.Single(c => Fn(c) == fn);
}
