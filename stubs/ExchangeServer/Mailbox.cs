// Stand-in for an Exchange mailbox store behind EWS (used by stubs/ExchangeServer in place of a real Exchange server):
// one mailbox in memory, seeded from mailbox.xml, answering the operations of stubs/Exchange.WebServices.
//
// Wire format (XML, not SOAP): the client posts <Request Op="NAME">...</Request>, the answer is <Response>...</Response>,
// with Result="Error" Code="ServiceError name" Msg="..." when the whole operation fails; batch operations answer one
// <R Result="Success|Error" Code Msg>...</R> per requested item. Items are stored as sent:
//   <Item Id Folder Class Modified> <P n="NAME">value</P>* <X Tag|Set Id Type>value</X>* <Att Id Name Photo>base64</Att>* </Item>
// P holds an ordinary property (text, or nested <s>/<e k=".."> elements), X an extended property, Att a file attachment.
// Property sets: <Props Base="IdOnly|FirstClassProperties"><P n=".."/><X .../></Props>.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ExchangeServer;

internal sealed class Mailbox
{
	private const int SyncBatchSize = 100;
	private static readonly string[] ComputedProperties = { "HasPicture", "TextBody" };

	private readonly object sync = new object();
	private readonly List<FolderRecord> folders = new List<FolderRecord>();
	private readonly List<XElement> items = new List<XElement>();
	private readonly List<KeyValuePair<string, FolderRecord>> changes = new List<KeyValuePair<string, FolderRecord>>();
	private int lastId;

	public Mailbox(string path)
	{
		XElement mailbox = XElement.Load(path);
		Login = (string)mailbox.Attribute("Login");
		Password = (string)mailbox.Attribute("Password");
		Address = (string)mailbox.Attribute("Address");
		foreach (XElement folder in mailbox.Elements("Folder"))
		{
			LoadFolder(folder, null);
		}
	}

	public string Login { get; }
	public string Password { get; }
	public string Address { get; }

	private sealed class FolderRecord
	{
		public string Id, Parent, Name, Class, WellKnown, Rights;
		public List<XElement> Extended;
		public int Created;
		public bool Deleted;
	}

	private sealed class EwsError : Exception
	{
		public readonly string Code;

		public EwsError(string code, string message) : base(message) => Code = code;

		public XElement ToXml(string name) => new XElement(name, new XAttribute("Result", "Error"), new XAttribute("Code", Code), new XAttribute("Msg", Message));
	}

	// Basic credentials: the login name or the SMTP address (domain compared without port), any "DOMAIN\" prefix ignored.
	public bool Authenticate(string header)
	{
		// Only Basic credentials are accepted, checked against the fixed login, password and
		// address read from the mailbox file, whereas a real Exchange server also offers Negotiate
		// and NTLM authentication.
		if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}
		string text;
		try
		{
			text = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
		}
		catch (FormatException)
		{
			return false;
		}
		// "user:password", where the user may itself hold a colon (an address written with a port).
		for (int colon = text.IndexOf(':'); colon >= 0; colon = text.IndexOf(':', colon + 1))
		{
			string user = text.Substring(0, colon);
			user = user.Substring(user.IndexOf('\\') + 1);
			if (text.Substring(colon + 1) == Password && (user.Equals(Login, StringComparison.OrdinalIgnoreCase) || IsAddress(user)))
			{
				return true;
			}
		}
		return false;
	}

	// The mailbox's SMTP address, the domain compared without a port ("user@localhost:8080" matches "user@localhost").
	public bool IsAddress(string address)
	{
		int at = address.IndexOf('@'), own = Address.IndexOf('@');
		if (at <= 0)
		{
			return false;
		}
		string domain = address.Substring(at + 1).Split(':')[0];
		return address.Substring(0, at).Equals(Address.Substring(0, own), StringComparison.OrdinalIgnoreCase)
			&& domain.Equals(Address.Substring(own + 1), StringComparison.OrdinalIgnoreCase);
	}

	public XElement Process(XElement request)
	{
		lock (sync)
		{
			try
			{
				return Run((string)request.Attribute("Op"), request);
			}
			catch (EwsError e)
			{
				return e.ToXml("Response");
			}
		}
	}

	private XElement Run(string operation, XElement request)
	{
		XElement props = request.Element("Props");
		switch (operation)
		{
			case "GetFolder":
				return new XElement("Response", FolderXml(Folder(request.Element("Folder")), props));
			case "CreateFolder":
				return new XElement("Response", FolderXml(CreateFolder(Folder(request.Element("Parent")), request.Element("Folder")), null));
			case "FindItems":
				return FindItems(Folder(request.Element("Folder")), request.Element("Filter")?.Elements().FirstOrDefault(), request.Element("View"), props);
			case "GetItems":
				return Each(request, "Item", x => ItemXml(Item((string)x.Attribute("Id")), props));
			case "GetAttachments":
				return Each(request, "Att", x => Attachment((string)x.Attribute("Id")));
			case "CreateItems":
				FolderRecord target = TryFolder(request.Element("Folder"));
				return Each(request, "Item", x => CreateItem(target, x));
			case "DeleteItems":
				return Each(request, "Item", x => DeleteItem(Item((string)x.Attribute("Id"))));
			case "SyncFolderHierarchy":
				return SyncFolderHierarchy(Folder(request.Element("Folder")), (string)request.Element("State"), props);
			default:
				throw new EwsError("ErrorInvalidRequest", "Unknown operation '" + operation + "'.");
		}
	}

	private static XElement Each(XElement request, string name, Func<XElement, XElement> run)
	{
		return new XElement("Response", request.Elements(name).Select(x =>
		{
			try
			{
				return new XElement("R", new XAttribute("Result", "Success"), run(x));
			}
			catch (EwsError e)
			{
				return e.ToXml("R");
			}
		}).ToList());
	}

	// Folders

	private void LoadFolder(XElement x, string parent)
	{
		var folder = new FolderRecord
		{
			Id = NewId("F"),
			Parent = parent,
			Name = (string)x.Attribute("Name"),
			Class = (string)x.Attribute("Class"),
			WellKnown = (string)x.Attribute("WellKnown"),
			Rights = (string)x.Attribute("Rights"),
			Extended = x.Elements("X").ToList()
		};
		AddFolder(folder);
		foreach (XElement item in x.Elements("Item"))
		{
			StoreItem(folder, item, (string)item.Attribute("Modified"));
		}
		foreach (XElement child in x.Elements("Folder"))
		{
			LoadFolder(child, folder.Id);
		}
	}

	private void AddFolder(FolderRecord folder)
	{
		folder.Created = changes.Count;
		folders.Add(folder);
		changes.Add(new KeyValuePair<string, FolderRecord>("Create", folder));
	}

	private FolderRecord TryFolder(XElement reference)
	{
		string id = (string)reference?.Attribute("Id"), wellKnown = (string)reference?.Attribute("WellKnown");
		return folders.FirstOrDefault(f => !f.Deleted && (id != null ? f.Id == id : wellKnown != null && wellKnown == f.WellKnown));
	}

	private FolderRecord Folder(XElement reference)
	{
		FolderRecord folder = TryFolder(reference);
		if (folder == null)
		{
			throw new EwsError("ErrorFolderNotFound", "The specified folder could not be found in the store.");
		}
		return folder;
	}

	private FolderRecord ById(string id) => id == null ? null : folders.FirstOrDefault(f => f.Id == id);

	private bool IsUnder(FolderRecord folder, FolderRecord root)
	{
		for (FolderRecord parent = ById(folder.Parent); parent != null; parent = ById(parent.Parent))
		{
			if (parent == root)
			{
				return true;
			}
		}
		return false;
	}

	private FolderRecord CreateFolder(FolderRecord parent, XElement spec)
	{
		string name = (string)spec.Attribute("Name");
		if (string.IsNullOrEmpty(name))
		{
			throw new EwsError("ErrorInvalidRequest", "A folder needs a display name.");
		}
		if (folders.Any(f => !f.Deleted && f.Parent == parent.Id && name.Equals(f.Name, StringComparison.OrdinalIgnoreCase)))
		{
			throw new EwsError("ErrorFolderExists", "A folder with the specified name already exists.");
		}
		var folder = new FolderRecord { Id = NewId("F"), Parent = parent.Id, Name = name, Class = (string)spec.Attribute("Class"), Extended = new List<XElement>() };
		AddFolder(folder);
		return folder;
	}

	// For tests: rename and/or move a folder (null leaves it as it is); recorded as an Update.
	public void UpdateFolder(string id, string name, string parentId)
	{
		lock (sync)
		{
			FolderRecord folder = Folder(new XElement("F", new XAttribute("Id", id)));
			if (parentId != null)
			{
				FolderRecord parent = Folder(new XElement("F", new XAttribute("Id", parentId)));
				if (parent == folder || IsUnder(parent, folder))
				{
					throw new ArgumentException("A folder cannot move below itself.");
				}
				folder.Parent = parentId;
			}
			folder.Name = name ?? folder.Name;
			changes.Add(new KeyValuePair<string, FolderRecord>("Update", folder));
		}
	}

	// For tests: delete a folder with its subfolders and items; recorded as Deletes, children first.
	public void DeleteFolder(string id)
	{
		lock (sync)
		{
			DeleteFolder(Folder(new XElement("F", new XAttribute("Id", id))));
		}
	}

	private void DeleteFolder(FolderRecord folder)
	{
		foreach (FolderRecord child in folders.Where(f => !f.Deleted && f.Parent == folder.Id).ToList())
		{
			DeleteFolder(child);
		}
		items.RemoveAll(i => (string)i.Attribute("Folder") == folder.Id);
		folder.Deleted = true;
		changes.Add(new KeyValuePair<string, FolderRecord>("Delete", folder));
	}

	private static XElement FolderXml(FolderRecord folder, XElement props)
	{
		HashSet<string> keys = Keys(props);
		// A folder with no Rights attribute reports a fixed list of every right, whereas Exchange
		// works out a folder's effective rights from its permissions for the signed-in user.
		return new XElement("Folder", new XAttribute("Id", folder.Id), Attr("Parent", folder.Parent), Attr("Name", folder.Name),
			Attr("Class", folder.Class), Attr("WellKnown", folder.WellKnown),
			new XAttribute("Rights", folder.Rights ?? "CreateAssociated, CreateContents, CreateHierarchy, Delete, Modify, Read"),
			folder.Extended.Where(x => keys.Contains(Key(x))));
	}

	// The state is "S" + a position in the change log; an empty state replays the log from the start, so every
	// folder shows up as a Create after its parent. Changes of a folder created and deleted since the state are left out.
	private XElement SyncFolderHierarchy(FolderRecord root, string state, XElement props)
	{
		int start = 0;
		// The state is a readable "S" plus a log index that the server can check, unlike EWS,
		// whose sync state is an opaque base64 string the client can only pass back.
		if (!string.IsNullOrEmpty(state) && (!state.StartsWith("S") || !int.TryParse(state.Substring(1), out start) || start < 0 || start > changes.Count))
		{
			throw new EwsError("ErrorInvalidSyncStateData", "Synchronization state data is corrupt or otherwise invalid.");
		}
		var result = new XElement("Response");
		int position = start;
		for (int count = 0; position < changes.Count && count < SyncBatchSize; position++)
		{
			string type = changes[position].Key;
			FolderRecord folder = changes[position].Value;
			if (!IsUnder(folder, root) || (type == "Delete" ? folder.Created >= start : folder.Deleted))
			{
				continue;
			}
			result.Add(new XElement("Change", new XAttribute("Type", type), new XAttribute("Id", folder.Id), type == "Delete" ? null : FolderXml(folder, props)));
			count++;
		}
		result.Add(new XAttribute("State", "S" + position), new XAttribute("More", position < changes.Count));
		return result;
	}

	// Items

	private XElement Item(string id)
	{
		XElement item = items.FirstOrDefault(i => (string)i.Attribute("Id") == id);
		if (item == null)
		{
			throw new EwsError("ErrorItemNotFound", "The specified object was not found in the store.");
		}
		return item;
	}

	private XElement StoreItem(FolderRecord folder, XElement x, string modified)
	{
		var item = new XElement("Item", new XAttribute("Id", NewId("I")), new XAttribute("Folder", folder.Id),
			new XAttribute("Class", (string)x.Attribute("Class") ?? "IPM.Item"), new XAttribute("Modified", modified ?? Now()),
			x.Elements("P").Where(p => !ComputedProperties.Contains((string)p.Attribute("n"))), x.Elements("X"),
			x.Elements("Att").Select(a => new XElement("Att", new XAttribute("Id", NewId("A")), a.Attribute("Name"), a.Attribute("Photo"), a.Value)));
		items.Add(item);
		return item;
	}

	// Like Exchange, a contact saved without a display name gets one made of its name parts (or company).
	private XElement CreateItem(FolderRecord folder, XElement x)
	{
		if (folder == null)
		{
			throw new EwsError("ErrorFolderNotFound", "The specified folder could not be found in the store.");
		}
		XElement item = StoreItem(folder, x, null);
		if (((string)item.Attribute("Class")).StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase) && Text(item, "DisplayName") == null)
		{
			string name = string.Join(" ", new[] { "GivenName", "MiddleName", "Surname", "Generation" }
				.Select(n => Text(item, n)).Where(s => !string.IsNullOrEmpty(s)));
			name = name.Length > 0 ? name : Text(item, "CompanyName");
			if (!string.IsNullOrEmpty(name))
			{
				item.Add(new XElement("P", new XAttribute("n", "DisplayName"), name));
			}
		}
		return ItemXml(item, new XElement("Props", new XElement("P", new XAttribute("n", "Attachments"))));
	}

	// MoveToDeletedItems, the one delete mode the client uses.
	private XElement DeleteItem(XElement item)
	{
		// The requested delete mode is never read: every delete moves the item to the folder
		// marked DeletedItems and keeps its id, whereas EWS also performs HardDelete and
		// SoftDelete.
		item.SetAttributeValue("Folder", folders.First(f => !f.Deleted && f.WellKnown == "DeletedItems").Id);
		item.SetAttributeValue("Modified", Now());
		return null;
	}

	// View: Offset and PageSize; More says whether items are left after this page.
	private XElement FindItems(FolderRecord folder, XElement filter, XElement view, XElement props)
	{
		// Any named property is returned, Body included, whereas EWS FindItem does not return Body
		// or attachments, which only GetItem gives.
		List<XElement> found = items.Where(i => (string)i.Attribute("Folder") == folder.Id && (filter == null || Match(i, filter))).ToList();
		int offset = (int?)view?.Attribute("Offset") ?? 0, size = (int?)view?.Attribute("PageSize") ?? int.MaxValue;
		List<XElement> page = found.Skip(offset).Take(size).ToList();
		return new XElement("Response", new XAttribute("More", offset + page.Count < found.Count), page.Select(i => ItemXml(i, props)));
	}

	private static bool Match(XElement item, XElement filter)
	{
		switch (filter.Name.LocalName)
		{
			case "And":
				return filter.Elements().All(f => Match(item, f));
			case "Or":
				return filter.Elements().Any(f => Match(item, f));
			case "Contains":
				XElement property = filter.Elements().First();
				string value = property.Name == "X" ? (string)item.Elements("X").FirstOrDefault(x => Key(x) == Key(property))
					: (string)property.Attribute("n") == "ItemClass" ? (string)item.Attribute("Class") : Text(item, (string)property.Attribute("n"));
				string wanted = (string)filter.Attribute("Value");
				StringComparison comparison = (string)filter.Attribute("Compare") == "IgnoreCase" ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
				switch ((string)filter.Attribute("Mode"))
				{
					case "FullString":
						return string.Equals(value, wanted, comparison);
					case "Prefixed":
						return value != null && value.StartsWith(wanted, comparison);
					default:
						return value != null && value.IndexOf(wanted, comparison) >= 0;
				}
			default:
				throw new EwsError("ErrorInvalidRequest", "Unknown filter '" + filter.Name + "'.");
		}
	}

	// FirstClassProperties: every P, HasPicture and the attachments' metadata; otherwise only the named ones.
	// TextBody is made from Body; listed X are added; attachment content only comes through GetAttachments.
	private static XElement ItemXml(XElement item, XElement props)
	{
		bool all = props == null || (string)props.Attribute("Base") == "FirstClassProperties";
		var names = new HashSet<string>(props == null ? Enumerable.Empty<string>() : props.Elements("P").Select(p => (string)p.Attribute("n")));
		HashSet<string> keys = Keys(props);
		IEnumerable<XElement> attachments = item.Elements("Att");
		XElement body = item.Elements("P").FirstOrDefault(p => (string)p.Attribute("n") == "Body");
		return new XElement("Item", item.Attribute("Id"), item.Attribute("Class"), item.Attribute("Modified"),
			item.Elements("P").Where(p => all || names.Contains((string)p.Attribute("n"))),
			names.Contains("TextBody") && body != null ? new XElement("P", new XAttribute("n", "TextBody"), new XAttribute("Type", "Text"), body.Value) : null,
			all || names.Contains("HasPicture")
				? new XElement("P", new XAttribute("n", "HasPicture"), attachments.Any(a => (bool?)a.Attribute("Photo") == true)) : null,
			all || names.Contains("Attachments") ? new XElement("Atts", attachments.Select(a => new XElement("Att", a.Attributes()))) : null,
			item.Elements("X").Where(x => keys.Contains(Key(x))));
	}

	private XElement Attachment(string id)
	{
		XElement attachment = items.SelectMany(i => i.Elements("Att")).FirstOrDefault(a => (string)a.Attribute("Id") == id);
		if (attachment == null)
		{
			throw new EwsError("ErrorItemNotFound", "The attachment was not found.");
		}
		return new XElement(attachment);
	}

	// Helpers

	private static string Text(XElement item, string name) => (string)item.Elements("P").FirstOrDefault(p => (string)p.Attribute("n") == name);

	// Extended properties match on tag, or property set and id, and MAPI type.
	private static string Key(XElement x)
		=> string.Join("|", new[] { "Tag", "Set", "Id", "Type" }.Select(a => ((string)x.Attribute(a) ?? "").ToLowerInvariant()));

	private static HashSet<string> Keys(XElement props) => new HashSet<string>(props == null ? Enumerable.Empty<string>() : props.Elements("X").Select(Key));

	private static XAttribute Attr(string name, string value) => value == null ? null : new XAttribute(name, value);

	private static string Now() => XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc);

	/// <summary>
	/// Ids are short counters with a letter prefix, such as "F000001", and carry no change key,
	/// unlike the long opaque base64 ids and change keys of EWS.
	/// </summary>
	private string NewId(string prefix) => prefix + (++lastId).ToString("D6");
}
