// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data): only the members that ZallaVo calls,
// talking to stubs/ExchangeServer over HTTP. This file: folders, ids and hierarchy changes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data;

/// <summary>
/// Calendar and the other names of the library's enum beyond these are absent here.
/// </summary>
public enum WellKnownFolderName
{
	Conflicts, Contacts, DeletedItems, Drafts, Inbox, Journal, JunkEmail, LocalFailures, MsgFolderRoot, Notes,
	Outbox, PublicFoldersRoot, Root, SearchFolders, SentItems, ServerFailures, Tasks
}

[Flags]
public enum EffectiveRights
{
	/// <summary>
	/// Only CreateHierarchy exists here, with the value 1. The library's flags also include Read,
	/// Modify and Delete, and Folder.Load drops any right name from the server that this enum
	/// lacks.
	/// </summary>
	CreateHierarchy = 1
}

public enum ChangeType
{
	Create, Update, Delete, ReadFlagChange
}

public abstract class ServiceObject
{
	internal ServiceObject(ExchangeService service) => Service = service;

	public ExchangeService Service { get; }
	public ExtendedPropertyCollection ExtendedProperties { get; } = new ExtendedPropertyCollection();
}

public sealed class FolderId
{
	private readonly WellKnownFolderName? wellKnownName;

	public FolderId(string uniqueId) => UniqueId = uniqueId;

	public FolderId(WellKnownFolderName folderName) => wellKnownName = folderName;

	public string UniqueId { get; }

	internal XElement ToXml(string name)
	{
		return new XElement(name, Xml.Attr("Id", UniqueId), Xml.Attr("WellKnown", wellKnownName));
	}
}

public sealed class ItemId
{
	public ItemId(string uniqueId) => UniqueId = uniqueId;

	public string UniqueId { get; }
}

public class Folder : ServiceObject
{
	public Folder(ExchangeService service) : base(service)
	{
	}

	internal Folder(ExchangeService service, XElement x) : base(service) => Load(x);

	public FolderId Id { get; private set; }
	public FolderId ParentFolderId { get; private set; }
	public string DisplayName { get; set; }
	public string FolderClass { get; set; }
	public WellKnownFolderName? WellKnownFolderName { get; private set; }
	public EffectiveRights EffectiveRights { get; private set; }

	public static Folder Bind(ExchangeService service, WellKnownFolderName name) => Bind(service, new FolderId(name));

	public static Folder Bind(ExchangeService service, FolderId id)
	{
		XElement answer = service.Call("GetFolder", id.ToXml("Folder"), new PropertySet(BasePropertySet.FirstClassProperties).ToXml());
		return new Folder(service, answer.Element("Folder"));
	}

	// Creates the folder under the parent; sets Id.
	public void Save(FolderId parentFolderId)
	{
		XElement answer = Service.Call("CreateFolder", parentFolderId.ToXml("Parent"),
			new XElement("Folder", Xml.Attr("Name", DisplayName), Xml.Attr("Class", FolderClass)));
		Load(answer.Element("Folder"));
	}

	public FindItemsResults<Item> FindItems(SearchFilter searchFilter, ItemView view)
	{
		XElement answer = Service.Call("FindItems", Id.ToXml("Folder"), new XElement("Filter", searchFilter?.ToXml()),
			new XElement("View", new XAttribute("Offset", view.Offset), new XAttribute("PageSize", view.PageSize)),
			(view.PropertySet ?? new PropertySet(BasePropertySet.FirstClassProperties)).ToXml());
		return new FindItemsResults<Item>(answer.Elements("Item").Select(x => Item.FromXml(Service, x)).ToList(), (bool)answer.Attribute("More"));
	}

	private void Load(XElement x)
	{
		Id = new FolderId((string)x.Attribute("Id"));
		string parent = (string)x.Attribute("Parent");
		ParentFolderId = parent == null ? null : new FolderId(parent);
		DisplayName = (string)x.Attribute("Name");
		FolderClass = (string)x.Attribute("Class");
		WellKnownFolderName name;
		WellKnownFolderName = Enum.TryParse((string)x.Attribute("WellKnown"), out name) ? name : default(WellKnownFolderName?);
		EffectiveRights rights = 0;
		foreach (string token in ((string)x.Attribute("Rights") ?? "").Split(','))
		{
			EffectiveRights right;
			if (Enum.TryParse(token.Trim(), out right))
			{
				rights |= right;
			}
		}
		EffectiveRights = rights;
		ExtendedProperties.Load(x);
	}
}

public sealed class FolderChange
{
	internal FolderChange(ChangeType changeType, FolderId folderId, Folder folder)
	{
		ChangeType = changeType;
		FolderId = folderId;
		Folder = folder;
	}

	public ChangeType ChangeType { get; }
	public FolderId FolderId { get; }
	public Folder Folder { get; }
}

public sealed class ChangeCollection<TChange> : IEnumerable<TChange>
{
	private readonly List<TChange> changes = new List<TChange>();

	internal ChangeCollection(string syncState, bool moreChangesAvailable)
	{
		SyncState = syncState;
		MoreChangesAvailable = moreChangesAvailable;
	}

	public string SyncState { get; }
	public bool MoreChangesAvailable { get; }

	internal void Add(TChange change) => changes.Add(change);

	public IEnumerator<TChange> GetEnumerator() => changes.GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}
}

/// <summary>
/// Only MoreAvailable and enumeration are offered here. The library's results also carry TotalCount
/// and NextPageOffset.
/// </summary>
public sealed class FindItemsResults<TItem> : IEnumerable<TItem>
{
	private readonly List<TItem> items;

	internal FindItemsResults(List<TItem> items, bool moreAvailable)
	{
		this.items = items;
		MoreAvailable = moreAvailable;
	}

	public bool MoreAvailable { get; }

	public IEnumerator<TItem> GetEnumerator() => items.GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}
}
