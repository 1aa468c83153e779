// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data): only the members that ZallaVo calls,
// talking to stubs/ExchangeServer over HTTP. This file: items, contacts, their value types and attachments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data;

public enum Sensitivity
{
	Normal, Personal, Private, Confidential
}

public enum BodyType
{
	/// <summary>
	/// Only Text exists here; the library also has HTML.
	/// </summary>
	Text
}

public enum FileAsMapping
{
	None, SurnameCommaGivenName
}

public enum PhysicalAddressIndex
{
	None, Business, Home, Other
}

public enum PhoneNumberKey
{
	AssistantPhone, BusinessFax, BusinessPhone, BusinessPhone2, Callback, CarPhone, CompanyMainPhone, HomeFax,
	HomePhone, HomePhone2, Isdn, MobilePhone, OtherFax, OtherTelephone, Pager, PrimaryPhone, RadioPhone, Telex,
	TtyTddPhone
}

public enum EmailAddressKey
{
	EmailAddress1, EmailAddress2, EmailAddress3
}

public enum ImAddressKey
{
	ImAddress1, ImAddress2, ImAddress3
}

public enum PhysicalAddressKey
{
	Business, Home, Other
}

// Callers only pass null for these.
public enum MessageDisposition
{
}

public enum SendInvitationsMode
{
}

public enum SendCancellationsMode
{
}

public enum AffectedTaskOccurrence
{
}

public enum DeleteMode
{
	/// <summary>
	/// Only MoveToDeletedItems exists here; the library also has HardDelete and SoftDelete.
	/// </summary>
	MoveToDeletedItems
}

// An item keeps its ordinary properties by name: as sent by the server (XElement) until first read, then typed.
public class Item : ServiceObject
{
	private readonly Dictionary<string, object> values = new Dictionary<string, object>();
	private string itemClass;

	internal Item(ExchangeService service, string itemClass) : base(service) => this.itemClass = itemClass;

	public ItemId Id { get; private set; }
	public DateTime LastModifiedTime { get; private set; }
	public AttachmentCollection Attachments { get; } = new AttachmentCollection();
	public StringList Categories => GetList<StringList>("Categories");
	public MessageBody TextBody => Get<MessageBody>("TextBody");

	public MessageBody Body { get => Get<MessageBody>("Body"); set => Set("Body", value); }

	public Sensitivity Sensitivity { get => Get<Sensitivity?>("Sensitivity") ?? Sensitivity.Normal; set => Set("Sensitivity", value); }

	public void SetExtendedProperty(ExtendedPropertyDefinition propertyDefinition, object value) => ExtendedProperties.Set(propertyDefinition, value);

	// Creates the item with its attachments in the folder; sets Id, LastModifiedTime and the attachments' Id.
	public void Save(FolderId parentFolderId)
	{
		ServiceResponse response = Service.CreateItems(new[] { this }, parentFolderId, null, null)[0];
		if (response.Result == ServiceResult.Error)
		{
			throw new ServiceResponseException(response);
		}
	}

	internal static Item FromXml(ExchangeService service, XElement x)
	{
		string itemClass = (string)x.Attribute("Class") ?? "";
		bool contact = itemClass.Equals("IPM.Contact", StringComparison.OrdinalIgnoreCase)
			|| itemClass.StartsWith("IPM.Contact.", StringComparison.OrdinalIgnoreCase);
		Item item = contact ? new Contact(service) : new Item(service, itemClass);
		item.Load(x);
		return item;
	}

	internal void Load(XElement x)
	{
		if (x == null)
		{
			return;
		}
		Id = new ItemId((string)x.Attribute("Id"));
		itemClass = (string)x.Attribute("Class") ?? itemClass;
		string modified = (string)x.Attribute("Modified");
		if (modified != null)
		{
			LastModifiedTime = XmlConvert.ToDateTime(modified, XmlDateTimeSerializationMode.Local);
		}
		foreach (XElement p in x.Elements("P"))
		{
			values[(string)p.Attribute("n")] = p;
		}
		ExtendedProperties.Load(x);
		XElement attachments = x.Element("Atts");
		if (attachments != null)
		{
			Attachments.Load(attachments);
		}
	}

	internal XElement ToXml()
	{
		return new XElement("Item", new XAttribute("Class", itemClass),
			values.Select(p => p.Value as XElement ?? Xml.Write(new XElement("P", new XAttribute("n", p.Key)), p.Value)),
			ExtendedProperties.Select(e => Xml.Write(e.PropertyDefinition.ToXml(), e.Value)),
			Attachments.Items.Select(a => a.ToXml()));
	}

	/// <summary>
	/// An unset property gives the type's default here, which is null or a caller's fallback such
	/// as Sensitivity.Normal or HasPicture false. The library throws ServiceObjectPropertyException
	/// when a property was neither loaded nor assigned.
	/// </summary>
	internal T Get<T>(string name)
	{
		object value;
		if (!values.TryGetValue(name, out value))
		{
			return default(T);
		}
		XElement e = value as XElement;
		if (e != null)
		{
			values[name] = value = Xml.Read(e, typeof(T));
		}
		return (T)value;
	}

	internal T GetList<T>(string name) where T : class
	{
		T value = Get<T>(name);
		if (value == null)
		{
			values[name] = value = (T)Activator.CreateInstance(typeof(T), true);
		}
		return value;
	}

	internal void Set(string name, object value)
	{
		if (value == null)
		{
			values.Remove(name);
		}
		else
		{
			values[name] = value;
		}
	}

	internal string GetText([CallerMemberName] string name = null) => Get<string>(name);

	internal void SetText(string value, [CallerMemberName] string name = null) => Set(name, value);
}

public class Contact : Item
{
	public Contact(ExchangeService service) : base(service, "IPM.Contact")
	{
	}

	/// <summary>
	/// This property and the next eight have no setter here. The library lets FileAs, Initials and
	/// BusinessHomePage be set.
	/// </summary>
	public string Alias => GetText();
	public string BusinessHomePage => GetText();
	public string DirectoryId => GetText();
	public string FileAs => GetText();
	public string Initials => GetText();
	public string Notes => GetText();
	public string PhoneticFirstName => GetText();
	public string PhoneticFullName => GetText();
	public string PhoneticLastName => GetText();
	public string AssistantName { get => GetText(); set => SetText(value); }
	public string CompanyName { get => GetText(); set => SetText(value); }
	public string Department { get => GetText(); set => SetText(value); }
	public string DisplayName { get => GetText(); set => SetText(value); }
	public string Generation { get => GetText(); set => SetText(value); }
	public string GivenName { get => GetText(); set => SetText(value); }
	public string JobTitle { get => GetText(); set => SetText(value); }
	public string Manager { get => GetText(); set => SetText(value); }
	public string MiddleName { get => GetText(); set => SetText(value); }
	public string Mileage { get => GetText(); set => SetText(value); }
	public string NickName { get => GetText(); set => SetText(value); }
	public string OfficeLocation { get => GetText(); set => SetText(value); }
	public string Profession { get => GetText(); set => SetText(value); }
	public string SpouseName { get => GetText(); set => SetText(value); }
	public string Surname { get => GetText(); set => SetText(value); }

	// Dates come back in local time; extended SystemTime properties stay UTC.
	public DateTime? Birthday => Get<DateTime?>("Birthday")?.ToLocalTime();
	public DateTime? WeddingAnniversary => Get<DateTime?>("WeddingAnniversary")?.ToLocalTime();
	public bool HasPicture => Get<bool?>("HasPicture") ?? false;
	public byte[] DirectoryPhoto => Get<byte[]>("DirectoryPhoto");
	public EmailAddress ManagerMailbox => Get<EmailAddress>("ManagerMailbox");
	public EmailAddressCollection DirectReports => Get<EmailAddressCollection>("DirectReports");
	public CompleteName CompleteName => new CompleteName(this);
	public StringList Children => GetList<StringList>("Children");
	public StringList Companies => GetList<StringList>("Companies");
	public EmailAddressDictionary EmailAddresses => GetList<EmailAddressDictionary>("EmailAddresses");
	public ImAddressDictionary ImAddresses => GetList<ImAddressDictionary>("ImAddresses");
	public PhoneNumberDictionary PhoneNumbers => GetList<PhoneNumberDictionary>("PhoneNumbers");
	public PhysicalAddressDictionary PhysicalAddresses => GetList<PhysicalAddressDictionary>("PhysicalAddresses");

	public FileAsMapping FileAsMapping { get => Get<FileAsMapping?>("FileAsMapping") ?? FileAsMapping.None; set => Set("FileAsMapping", value); }

	public PhysicalAddressIndex? PostalAddressIndex { get => Get<PhysicalAddressIndex?>("PostalAddressIndex"); set => Set("PostalAddressIndex", value); }

	// The attachment marked IsContactPhoto, or null.
	public FileAttachment GetContactPictureAttachment() => Attachments.Items.FirstOrDefault(a => a.IsContactPhoto);
}

// Built from the contact's name properties (Title from the extended property 0x3A45).
public sealed class CompleteName
{
	internal CompleteName(Contact contact)
	{
		FullName = contact.DisplayName;
		GivenName = contact.GivenName;
		Initials = contact.Initials;
		MiddleName = contact.MiddleName;
		NickName = contact.NickName;
		Suffix = contact.Generation;
		Surname = contact.Surname;
		Title = contact.ExtendedProperties.FirstOrDefault(p => p.PropertyDefinition.Tag == 0x3A45)?.Value as string;
		YomiGivenName = contact.PhoneticFirstName;
		YomiSurname = contact.PhoneticLastName;
	}

	public string FullName { get; }
	public string GivenName { get; }
	public string Initials { get; }
	public string MiddleName { get; }
	public string NickName { get; }
	public string Suffix { get; }
	public string Surname { get; }
	public string Title { get; }
	public string YomiGivenName { get; }
	public string YomiSurname { get; }
}

public sealed class MessageBody : IXmlValue
{
	private BodyType bodyType;
	private string text;

	internal MessageBody()
	{
	}

	public MessageBody(BodyType bodyType, string text)
	{
		this.bodyType = bodyType;
		this.text = text;
	}

	/// <summary>
	/// Only the conversion to string exists here; the library also converts a string to a
	/// MessageBody implicitly.
	/// </summary>
	public static implicit operator string(MessageBody body) => body?.text;

	void IXmlValue.Read(XElement e)
	{
		Enum.TryParse((string)e.Attribute("Type"), out bodyType);
		text = e.Value;
	}

	void IXmlValue.Write(XElement e)
	{
		e.SetAttributeValue("Type", bodyType);
		e.Value = text ?? "";
	}
}

public sealed class StringList : IEnumerable<string>, IXmlValue
{
	private readonly List<string> items = new List<string>();

	internal StringList()
	{
	}

	public int Count => items.Count;

	public void Add(string s) => items.Add(s);

	public void Clear() => items.Clear();

	public IEnumerator<string> GetEnumerator() => items.GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	void IXmlValue.Read(XElement e)
	{
		items.AddRange(e.Elements("s").Select(s => s.Value));
	}

	void IXmlValue.Write(XElement e)
	{
		e.Add(items.Select(s => new XElement("s", s)));
	}
}

public sealed class EmailAddress : IXmlValue
{
	private string name;

	internal EmailAddress()
	{
	}

	public EmailAddress(string name, string address)
	{
		this.name = name;
		Address = address;
	}

	public string Address { get; private set; }
	public string RoutingType { get; private set; }

	public override string ToString() => string.IsNullOrEmpty(name) ? Address : name + " <" + Address + ">";

	void IXmlValue.Read(XElement e)
	{
		name = (string)e.Attribute("Name");
		RoutingType = (string)e.Attribute("RoutingType");
		Address = e.Value;
	}

	void IXmlValue.Write(XElement e)
	{
		e.Add(Xml.Attr("Name", name), Xml.Attr("RoutingType", RoutingType), Address);
	}
}

/// <summary>
/// Only Count is exposed here; the library's collection can also be enumerated.
/// </summary>
public sealed class EmailAddressCollection : IXmlValue
{
	private readonly List<EmailAddress> items = new List<EmailAddress>();

	internal EmailAddressCollection()
	{
	}

	public int Count => items.Count;

	void IXmlValue.Read(XElement e)
	{
		items.AddRange(e.Elements("e").Select(x => (EmailAddress)Xml.Read(x, typeof(EmailAddress))));
	}

	void IXmlValue.Write(XElement e)
	{
		e.Add(items.Select(a => Xml.Write(new XElement("e"), a)));
	}
}

public sealed class PhysicalAddressEntry : IXmlValue
{
	public string Street { get; set; }
	public string City { get; set; }
	public string State { get; set; }
	public string PostalCode { get; set; }
	public string CountryOrRegion { get; set; }

	void IXmlValue.Read(XElement e)
	{
		Street = (string)e.Attribute("Street");
		City = (string)e.Attribute("City");
		State = (string)e.Attribute("State");
		PostalCode = (string)e.Attribute("PostalCode");
		CountryOrRegion = (string)e.Attribute("CountryOrRegion");
	}

	void IXmlValue.Write(XElement e)
	{
		e.Add(Xml.Attr("Street", Street), Xml.Attr("City", City), Xml.Attr("State", State),
			Xml.Attr("PostalCode", PostalCode), Xml.Attr("CountryOrRegion", CountryOrRegion));
	}
}

// Common part of the contact's keyed collections: one <e k="KEY"> element per entry on the wire.
public abstract class KeyedValues<TKey, TValue> : IXmlValue where TKey : struct
{
	private readonly Dictionary<TKey, TValue> map = new Dictionary<TKey, TValue>();

	internal KeyedValues()
	{
	}

	/// <summary>
	/// Only a setter exists here, and assigning null removes the entry. Reading goes through
	/// TryGetValue, while the library's indexer can also be read.
	/// </summary>
	public TValue this[TKey key]
	{
		set
		{
			if (value == null)
			{
				map.Remove(key);
			}
			else
			{
				map[key] = value;
			}
		}
	}

	public bool TryGetValue(TKey key, out TValue value) => map.TryGetValue(key, out value);

	void IXmlValue.Read(XElement e)
	{
		foreach (XElement x in e.Elements("e"))
		{
			map[(TKey)Enum.Parse(typeof(TKey), (string)x.Attribute("k"))] = (TValue)Xml.Read(x, typeof(TValue));
		}
	}

	void IXmlValue.Write(XElement e)
	{
		e.Add(map.Select(p => Xml.Write(new XElement("e", new XAttribute("k", p.Key)), p.Value)));
	}
}

public sealed class PhoneNumberDictionary : KeyedValues<PhoneNumberKey, string>
{
	internal PhoneNumberDictionary()
	{
	}
}

public sealed class ImAddressDictionary : KeyedValues<ImAddressKey, string>
{
	internal ImAddressDictionary()
	{
	}
}

public sealed class EmailAddressDictionary : KeyedValues<EmailAddressKey, EmailAddress>
{
	internal EmailAddressDictionary()
	{
	}
}

public sealed class PhysicalAddressDictionary : KeyedValues<PhysicalAddressKey, PhysicalAddressEntry>
{
	internal PhysicalAddressDictionary()
	{
	}
}

public abstract class Attachment
{
	internal Attachment()
	{
	}

	public string Id { get; internal set; }
}

public sealed class FileAttachment : Attachment
{
	internal string Name;

	internal FileAttachment()
	{
	}

	public bool IsContactPhoto { get; set; }

	// Filled when the attachment is added, or by ExchangeService.GetAttachments.
	public byte[] Content { get; internal set; }

	internal XElement ToXml()
	{
		return new XElement("Att", Xml.Attr("Name", Name), new XAttribute("Photo", IsContactPhoto),
			Content == null ? "" : Convert.ToBase64String(Content));
	}
}

public sealed class AttachmentCollection
{
	internal readonly List<FileAttachment> Items = new List<FileAttachment>();

	internal AttachmentCollection()
	{
	}

	public FileAttachment AddFileAttachment(string name, byte[] content)
	{
		var attachment = new FileAttachment { Name = name, Content = content };
		Items.Add(attachment);
		return attachment;
	}

	// The server lists the attachments (without content) in the order they were created.
	internal void Load(XElement attachments)
	{
		List<XElement> list = attachments.Elements("Att").ToList();
		for (int i = 0; i < list.Count; i++)
		{
			if (i == Items.Count)
			{
				Items.Add(new FileAttachment());
			}
			FileAttachment attachment = Items[i];
			string id = (string)list[i].Attribute("Id");
			if (attachment.Id != null && attachment.Id != id)
			{
				attachment.Content = null;
			}
			attachment.Id = id;
			attachment.Name = (string)list[i].Attribute("Name");
			attachment.IsContactPhoto = (bool?)list[i].Attribute("Photo") ?? false;
		}
		Items.RemoveRange(list.Count, Items.Count - list.Count);
	}
}
