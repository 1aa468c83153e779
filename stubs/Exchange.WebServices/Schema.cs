// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data): only the members that ZallaVo calls,
// talking to stubs/ExchangeServer over HTTP. This file: property definitions and sets, extended properties, views, filters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data;

public enum BasePropertySet
{
	IdOnly, FirstClassProperties
}

/// <summary>
/// Only these five MAPI types exist here; others in the library, such as Integer and Binary, are
/// absent. Any type name this enum lacks makes ExtendedPropertyDefinition.FromXml throw in
/// Enum.Parse.
/// </summary>
public enum MapiPropertyType
{
	Boolean, Short, String, StringArray, SystemTime
}

public enum DefaultExtendedPropertySet
{
	Address, Appointment, Common
}

public enum LogicalOperator
{
	/// <summary>
	/// Only Or exists here; the library also has And.
	/// </summary>
	Or
}

public enum ContainmentMode
{
	/// <summary>
	/// The library's Substring, PrefixOnWords and ExactPhrase modes are absent here.
	/// </summary>
	FullString, Prefixed
}

public enum ComparisonMode
{
	/// <summary>
	/// Only IgnoreCase exists here; the library also has Exact and further modes.
	/// </summary>
	IgnoreCase
}

public abstract class PropertyDefinitionBase
{
	internal PropertyDefinitionBase()
	{
	}

	internal abstract XElement ToXml();
}

// An ordinary property, named as on the wire.
public sealed class PropertyDefinition : PropertyDefinitionBase
{
	private readonly string name;

	internal PropertyDefinition(string name) => this.name = name;

	internal override XElement ToXml() => new XElement("P", new XAttribute("n", name));
}

public static class ItemSchema
{
	public static readonly PropertyDefinition Attachments = new PropertyDefinition("Attachments");
	public static readonly PropertyDefinition ItemClass = new PropertyDefinition("ItemClass");
	public static readonly PropertyDefinition LastModifiedTime = new PropertyDefinition("LastModifiedTime");
	public static readonly PropertyDefinition TextBody = new PropertyDefinition("TextBody");
}

public static class ContactSchema
{
	public static readonly PropertyDefinition CompanyName = new PropertyDefinition("CompanyName");
	public static readonly PropertyDefinition Department = new PropertyDefinition("Department");
	public static readonly PropertyDefinition DisplayName = new PropertyDefinition("DisplayName");
	public static readonly PropertyDefinition Generation = new PropertyDefinition("Generation");
	public static readonly PropertyDefinition GivenName = new PropertyDefinition("GivenName");
	public static readonly PropertyDefinition HasPicture = new PropertyDefinition("HasPicture");
	public static readonly PropertyDefinition MiddleName = new PropertyDefinition("MiddleName");
	public static readonly PropertyDefinition Photo = new PropertyDefinition("Photo");
	public static readonly PropertyDefinition Surname = new PropertyDefinition("Surname");
}

// Equal by value: tag, or property set and id, and MAPI type.
public sealed class ExtendedPropertyDefinition : PropertyDefinitionBase
{
	private readonly DefaultExtendedPropertySet? propertySet;
	private readonly int? id;

	public ExtendedPropertyDefinition(int tag, MapiPropertyType mapiType)
	{
		Tag = tag;
		MapiType = mapiType;
	}

	public ExtendedPropertyDefinition(DefaultExtendedPropertySet propertySet, int id, MapiPropertyType mapiType)
	{
		this.propertySet = propertySet;
		this.id = id;
		MapiType = mapiType;
	}

	public int? Tag { get; }
	public MapiPropertyType MapiType { get; }

	internal Type ValueType =>
		MapiType == MapiPropertyType.Boolean ? typeof(bool)
		: MapiType == MapiPropertyType.Short ? typeof(short)
		: MapiType == MapiPropertyType.StringArray ? typeof(string[])
		: MapiType == MapiPropertyType.SystemTime ? typeof(DateTime)
		: typeof(string);

	public static bool operator ==(ExtendedPropertyDefinition a, ExtendedPropertyDefinition b)
	{
		return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
	}

	public static bool operator !=(ExtendedPropertyDefinition a, ExtendedPropertyDefinition b)
	{
		return !(a == b);
	}

	public override bool Equals(object obj)
	{
		var other = obj as ExtendedPropertyDefinition;
		return !ReferenceEquals(other, null) && other.Tag == Tag && other.propertySet == propertySet && other.id == id && other.MapiType == MapiType;
	}

	public override int GetHashCode() => (Tag ?? 0) ^ ((int?)propertySet ?? -1) << 16 ^ (id ?? 0) ^ (int)MapiType << 24;

	internal override XElement ToXml()
	{
		return new XElement("X", Xml.Attr("Tag", Hex(Tag)), Xml.Attr("Set", propertySet), Xml.Attr("Id", Hex(id)), new XAttribute("Type", MapiType));
	}

	internal static ExtendedPropertyDefinition FromXml(XElement x)
	{
		var type = (MapiPropertyType)Enum.Parse(typeof(MapiPropertyType), (string)x.Attribute("Type"));
		string tag = (string)x.Attribute("Tag");
		return tag != null ? new ExtendedPropertyDefinition(Convert.ToInt32(tag, 16), type)
			: new ExtendedPropertyDefinition((DefaultExtendedPropertySet)Enum.Parse(typeof(DefaultExtendedPropertySet), (string)x.Attribute("Set")),
				Convert.ToInt32((string)x.Attribute("Id"), 16), type);
	}

	private static string Hex(int? value) => value == null ? null : "0x" + value.Value.ToString("X4");
}

public sealed class ExtendedProperty
{
	internal ExtendedProperty(ExtendedPropertyDefinition propertyDefinition, object value)
	{
		PropertyDefinition = propertyDefinition;
		Value = value;
	}

	public ExtendedPropertyDefinition PropertyDefinition { get; }
	public object Value { get; internal set; }
}

public sealed class ExtendedPropertyCollection : IEnumerable<ExtendedProperty>
{
	private readonly List<ExtendedProperty> items = new List<ExtendedProperty>();

	internal ExtendedPropertyCollection()
	{
	}

	internal void Set(ExtendedPropertyDefinition definition, object value)
	{
		ExtendedProperty property = items.FirstOrDefault(p => p.PropertyDefinition == definition);
		if (property == null)
		{
			items.Add(new ExtendedProperty(definition, value));
		}
		else
		{
			property.Value = value;
		}
	}

	// Takes the <X> elements of a folder or item from the server, typed by their MAPI type.
	internal void Load(XElement x)
	{
		foreach (XElement e in x.Elements("X"))
		{
			ExtendedPropertyDefinition definition = ExtendedPropertyDefinition.FromXml(e);
			Set(definition, Xml.Read(e, definition.ValueType));
		}
	}

	public IEnumerator<ExtendedProperty> GetEnumerator() => items.GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}
}

public sealed class PropertySet : IEnumerable<PropertyDefinitionBase>
{
	private readonly List<PropertyDefinitionBase> properties;

	public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties)
	{
		BasePropertySet = basePropertySet;
		properties = new List<PropertyDefinitionBase>(additionalProperties);
	}

	public BasePropertySet BasePropertySet { get; }

	public void Add(PropertyDefinitionBase property) => properties.Add(property);

	public IEnumerator<PropertyDefinitionBase> GetEnumerator() => properties.GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	internal XElement ToXml()
	{
		return new XElement("Props", new XAttribute("Base", BasePropertySet), properties.Select(p => p.ToXml()));
	}
}

public sealed class ItemView
{
	public ItemView(int pageSize) => PageSize = pageSize;

	public int PageSize { get; }
	public int Offset { get; set; }
	public PropertySet PropertySet { get; set; }
}

// Evaluated by the server.
public abstract class SearchFilter
{
	internal SearchFilter()
	{
	}

	internal abstract XElement ToXml();

	public sealed class SearchFilterCollection : SearchFilter
	{
		private readonly LogicalOperator logicalOperator;
		private readonly SearchFilter[] searchFilters;

		public SearchFilterCollection(LogicalOperator logicalOperator, params SearchFilter[] searchFilters)
		{
			this.logicalOperator = logicalOperator;
			this.searchFilters = searchFilters;
		}

		internal override XElement ToXml() => new XElement(logicalOperator.ToString(), searchFilters.Select(f => f.ToXml()));
	}

	public sealed class ContainsSubstring : SearchFilter
	{
		private readonly PropertyDefinitionBase propertyDefinition;
		private readonly string value;
		private readonly ContainmentMode containmentMode;
		private readonly ComparisonMode comparisonMode;

		public ContainsSubstring(PropertyDefinitionBase propertyDefinition, string value, ContainmentMode containmentMode, ComparisonMode comparisonMode)
		{
			this.propertyDefinition = propertyDefinition;
			this.value = value;
			this.containmentMode = containmentMode;
			this.comparisonMode = comparisonMode;
		}

		internal override XElement ToXml()
		{
			return new XElement("Contains", new XAttribute("Value", value), new XAttribute("Mode", containmentMode),
				new XAttribute("Compare", comparisonMode), propertyDefinition.ToXml());
		}
	}
}
