/*
 * Static helpers for a program that reads contacts, mail and folders through the Exchange Web
 * Services managed API: extended property definitions and the property set that requests them,
 * guarded getters for contact fields, folder-class and item-class mapping, search filters,
 * exception inspection, e-mail string checks, and concatenation of byte-array cards. The
 * Get*PropertySet definitions feed GetContactPropertySet, and Contact2DebugString later looks up
 * the same definitions in a contact's ExtendedProperties, so a contact must have been loaded with
 * that set for those lines to show values. FolderChanges2String works in two passes over one
 * change collection, first indexing folders by id and then formatting each change with a path
 * built by GetFolderPath. None of the members keep state between calls.
 */
namespace ZallaVo
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using EmailAddressKey = Microsoft.Exchange.WebServices.Data.EmailAddressKey;
	using ExtendedProperty = Microsoft.Exchange.WebServices.Data.ExtendedProperty;
	using ExtendedPropertyCollection = Microsoft.Exchange.WebServices.Data.ExtendedPropertyCollection;
	using ExtendedPropertyDefinition = Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition;
	using ImAddressKey = Microsoft.Exchange.WebServices.Data.ImAddressKey;
	using LogicalOperator = Microsoft.Exchange.WebServices.Data.LogicalOperator;
	using PhoneNumberKey = Microsoft.Exchange.WebServices.Data.PhoneNumberKey;
	using PhysicalAddressEntry = Microsoft.Exchange.WebServices.Data.PhysicalAddressEntry;
	using PhysicalAddressKey = Microsoft.Exchange.WebServices.Data.PhysicalAddressKey;
	using SearchFilter = Microsoft.Exchange.WebServices.Data.SearchFilter;

	/// <summary>
	/// Holds only static members, so it is never instantiated for state; every helper takes all of
	/// its input as arguments.
	/// </summary>
	class Tools
	{
		#region Property Tags
		//-----------------------------------------------------------------------------
		private const int PR_ACCOUNT = unchecked((int) 0x3A00001F);
		/// <summary>
		/// Each constant's upper 16 bits equal the id passed to the ExtendedPropertyDefinition
		/// getter of the same field below, for example 0x3A00 for the account and 0x10F4 for the
		/// hidden flag.
		/// </summary>
		private const int PR_ATTR_HIDDEN = unchecked((int) 0x10F4000B);
		private const int PR_BUSINESS_HOME_PAGE = unchecked((int) 0x3A51001F);
		private const int PR_DISPLAY_NAME_PREFIX = unchecked((int) 0x3A45001F);
		private const int PR_GOVERNMENT_ID_NUMBER = unchecked((int) 0x3A07001F);
		private const int PR_HOBBIES = unchecked((int) 0x3A43001F);
		private const int PR_KEYWORD = unchecked((int) 0x3A0B001F);
		private const int PR_LOCATION = unchecked((int) 0x3A0D001F);
		private const int PR_ORGANIZATIONAL_ID_NUMBER = unchecked((int) 0x3A10001F);
		private const int PR_PERSONAL_HOME_PAGE = unchecked((int) 0x3A50001F);
		private const int PR_PREFERRED_BY_NAME = unchecked((int) 0x3A47001F);
		//-----------------------------------------------------------------------------
		#endregion

		#region Get*PropertySet()
		//-----------------------------------------------------------------------------
		// 
		//	internal static X Get*PropertySet()
		// 
		//-----------------------------------------------------------------------------
		internal static ExtendedPropertyDefinition prAccount { get { return new ExtendedPropertyDefinition(0x3A00, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		/// <summary>
		/// Each getter builds a new definition on every call, so instances are never shared.
		/// Lookups elsewhere compare definitions with == or by tag and type, not by reference.
		/// Definitions built with an id alone address tagged properties, and those built with a
		/// DefaultExtendedPropertySet address named properties in that set.
		/// </summary>
		internal static ExtendedPropertyDefinition prAnniversaryUtc { get { return new ExtendedPropertyDefinition(0x3A41, Microsoft.Exchange.WebServices.Data.MapiPropertyType.SystemTime); } }
		/// <summary>
		/// This is the only definition here that GetContactPropertySet does not request. It is used
		/// for folders, by FolderChanges2String and, through the same tag and Boolean type, by
		/// GetAttrHidden.
		/// </summary>
		internal static ExtendedPropertyDefinition prAttrHidden { get { return new ExtendedPropertyDefinition(0x10F4, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Boolean); } }
		/// <summary>
		/// A named property in the Common set, unlike the surrounding tag-only definitions, so its
		/// identity is the pair (set, 0x8535) and not a bare tag.
		/// </summary>
		internal static ExtendedPropertyDefinition prBillingInformation { get { return new ExtendedPropertyDefinition(Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.Common, 0x8535, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		internal static ExtendedPropertyDefinition prBirthdayUtc { get { return new ExtendedPropertyDefinition(0x3A42, Microsoft.Exchange.WebServices.Data.MapiPropertyType.SystemTime); } }
		internal static ExtendedPropertyDefinition prBusinessAddressPostOfficeBox { get { return new ExtendedPropertyDefinition(Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.Address, 0x804A, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		internal static ExtendedPropertyDefinition prBusinessHomePage { get { return new ExtendedPropertyDefinition(0x3A51, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		internal static ExtendedPropertyDefinition prGender { get { return new ExtendedPropertyDefinition(0x3A4D, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Short); } }
		internal static ExtendedPropertyDefinition prGovernmentIDNumber { get { return new ExtendedPropertyDefinition(0x3A07, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		internal static ExtendedPropertyDefinition prHobby { get { return new ExtendedPropertyDefinition(0x3A43, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		internal static ExtendedPropertyDefinition prHomeAddressPostOfficeBox { get { return new ExtendedPropertyDefinition(0x3A5E, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		internal static ExtendedPropertyDefinition prInternetFreeBusyAddress { get { return new ExtendedPropertyDefinition(Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.Address, 0x80D8, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		internal static ExtendedPropertyDefinition prKeyword { get { return new ExtendedPropertyDefinition(0x3A0B, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		internal static ExtendedPropertyDefinition prLocation { get { return new ExtendedPropertyDefinition(0x3A0D, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		internal static ExtendedPropertyDefinition prLocationEx { get { return new ExtendedPropertyDefinition(Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.Appointment, 0x8208, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		/// <summary>
		/// The only multi-valued definition. Contact2DebugString casts its value to string[] and
		/// formats it with StringArray2DebugString instead of String2DebugString.
		/// </summary>
		internal static ExtendedPropertyDefinition prNetMeetingNames { get { return new ExtendedPropertyDefinition(Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.Address, 0x8056, Microsoft.Exchange.WebServices.Data.MapiPropertyType.StringArray); } }
		internal static ExtendedPropertyDefinition prOrganizationalIDNumber { get { return new ExtendedPropertyDefinition(0x3A10, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		internal static ExtendedPropertyDefinition prOtherAddressPostOfficeBox { get { return new ExtendedPropertyDefinition(0x3A64, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		internal static ExtendedPropertyDefinition prPersonalHomePage { get { return new ExtendedPropertyDefinition(0x3A50, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		internal static ExtendedPropertyDefinition prReferredBy { get { return new ExtendedPropertyDefinition(0x3A47, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		internal static ExtendedPropertyDefinition prSchool { get { return new ExtendedPropertyDefinition(Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.Address, 0x80E9, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		internal static ExtendedPropertyDefinition prTitle { get { return new ExtendedPropertyDefinition(0x3A45, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		internal static ExtendedPropertyDefinition prUser1 { get { return new ExtendedPropertyDefinition(Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.Address, 0x804F, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		internal static ExtendedPropertyDefinition prUser2 { get { return new ExtendedPropertyDefinition(Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.Address, 0x8050, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		internal static ExtendedPropertyDefinition prUser3 { get { return new ExtendedPropertyDefinition(Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.Address, 0x8051, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		internal static ExtendedPropertyDefinition prUser4 { get { return new ExtendedPropertyDefinition(Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.Address, 0x8052, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		internal static ExtendedPropertyDefinition prYomiCompany { get { return new ExtendedPropertyDefinition(Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.Address, 0x802E, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		internal static ExtendedPropertyDefinition prYomiFirstName { get { return new ExtendedPropertyDefinition(Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.Address, 0x802C, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }
		internal static ExtendedPropertyDefinition prYomiLastName { get { return new ExtendedPropertyDefinition(Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.Address, 0x802D, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String); } }

		/// <summary>
		/// Returns the set to pass when binding or loading contacts, so that the fields
		/// Contact2DebugString prints are present on the item.
		/// </summary>
		public static Microsoft.Exchange.WebServices.Data.PropertySet GetContactPropertySet()
		{
			// Starts from the first-class properties and adds the text body, attachments, photo
			// and every extended definition above except prAttrHidden. A definition left out of
			// this list is absent from the contact's ExtendedProperties, and its debug line then
			// reads null.
			return new Microsoft.Exchange.WebServices.Data.PropertySet(Microsoft.Exchange.WebServices.Data.BasePropertySet.FirstClassProperties,
				// message properties
				Microsoft.Exchange.WebServices.Data.ItemSchema.TextBody,
				// attachments
				Microsoft.Exchange.WebServices.Data.ItemSchema.Attachments,
				// contact picture
				Microsoft.Exchange.WebServices.Data.ContactSchema.Photo,
				// extended properties
				prAnniversaryUtc,
				prBirthdayUtc,
				prBusinessAddressPostOfficeBox,
				prBusinessHomePage,
				prGender,
				             prHomeAddressPostOfficeBox,
				prInternetFreeBusyAddress,
				prLocationEx,
				prLocation,
				prOtherAddressPostOfficeBox,
				prPersonalHomePage,
				prSchool,
				prTitle,
				prUser1,
				prUser2,
				prUser3,
				prUser4,
				prYomiCompany,
				prYomiFirstName,
				prYomiLastName,
				prNetMeetingNames,
				prHobby,
				prAccount,
				prBillingInformation,
				prGovernmentIDNumber,
				prKeyword,
				prOrganizationalIDNumber,
				prReferredBy
				);
		}
		//-----------------------------------------------------------------------------
		#endregion

		#region Items
		//-----------------------------------------------------------------------------
		// 
		//	internal static X Safe*(Item item, ...);
		// 
		//-----------------------------------------------------------------------------
		public static bool SafeContact_HasPicture(Microsoft.Exchange.WebServices.Data.Contact contact)
		{
			// Any exception from the getter is swallowed and replaced by false, so a caller cannot
			// tell a contact without a picture from one whose flag could not be read.
			try
			{
				return contact.HasPicture;
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// Same pattern as SafeContact_HasPicture: null stands both for "no birthday" and for a
		/// getter that threw.
		/// </summary>
		public static Nullable<DateTime> SafeContact_Birthday(Microsoft.Exchange.WebServices.Data.Contact contact)
		{
			try
			{
				return contact.Birthday;
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// Falls back to FileAsMapping.None when the getter throws. Contact2DebugString prints that
		/// value as if it had been read.
		/// </summary>
		public static Microsoft.Exchange.WebServices.Data.FileAsMapping SafeContact_FileAsMapping(Microsoft.Exchange.WebServices.Data.Contact contact)
		{
			try
			{
				return contact.FileAsMapping;
			}
			catch
			{
				// None is returned for every failure, whatever the exception was.
				return Microsoft.Exchange.WebServices.Data.FileAsMapping.None;
			}
		}
		/// <summary>
		/// Wrapped in Nullable so that a failure can be reported as null, because the index itself
		/// is a value type with no empty value.
		/// </summary>
		public static Nullable<Microsoft.Exchange.WebServices.Data.PhysicalAddressIndex> SafeContact_PostalAddressIndex(Microsoft.Exchange.WebServices.Data.Contact contact)
		{
			try
			{
				return contact.PostalAddressIndex;
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// Same guarded pattern as SafeContact_Birthday, applied to the wedding anniversary.
		/// </summary>
		public static Nullable<DateTime> SafeContact_WeddingAnniversary(Microsoft.Exchange.WebServices.Data.Contact contact)
		{
			try
			{
				return contact.WeddingAnniversary;
			}
			catch
			{
				return null;
			}
		}

		//-----------------------------------------------------------------------------
		#endregion

		#region Other
		//-----------------------------------------------------------------------------
		// 
		//	internal static X *(...)
		// 
		//-----------------------------------------------------------------------------
		internal static bool GetAttrHidden(Microsoft.Exchange.WebServices.Data.ExtendedPropertyCollection extendedProperties)
		{
			// Finds the first extended property whose definition has tag 0x10F4 and Boolean type,
			// which is the same tag and type as prAttrHidden. Matching on those two fields, rather
			// than on a definition instance, works for whatever definition object the collection
			// holds.
			ExtendedProperty pr = extendedProperties.FirstOrDefault(
				delegate(ExtendedProperty prExtended)
				{
					// Tag is null for named properties, which are identified by set and id; the
					// lifted comparison below then yields false for them.
					int? tag = prExtended.PropertyDefinition.Tag;
					// With a nullable int, the comparison with 0x10F4 is already false when tag is
					// null, so the explicit null test adds no case. The type check keeps the later
					// bool cast from meeting a non-Boolean value.
					return (tag == 0x10F4 && tag != null &&
						prExtended.PropertyDefinition.MapiType == Microsoft.Exchange.WebServices.Data.MapiPropertyType.Boolean);
				}
				);
			// Result is true only when the property exists, has a value, and that value is true. A
			// missing property or a null value reads as not hidden.
			return (pr != null && pr.Value != null && (bool) pr.Value);
		}


		#region FolderChanges2String()
		//-----------------------------------------------------------------------------
		// 
		//	internal static string FolderChanges2String(Collection<FolderChange> colFC)
		// 
		//	Create a string representation of the changes in <pr_colFC>.
		// 
		//-----------------------------------------------------------------------------
		internal static string FolderChanges2String(System.Collections.ObjectModel.Collection<Microsoft.Exchange.WebServices.Data.FolderChange> colFC)
		{
			// The result is built by appending one line per change. Entries are separated by "\n",
			// with none at the start or end, so an empty collection returns "".
			string			s = "";
			// Maps a folder's UniqueId to the folder, for every change that carries a Folder
			// object. GetFolderPath uses it to climb from a folder to its parents, but only
			// through folders that appear in this same batch.
			Dictionary<string, Microsoft.Exchange.WebServices.Data.Folder>	mapID2Folder = new Dictionary<string,Microsoft.Exchange.WebServices.Data.Folder>();

			// Build dictionary for getting the folders path.
			ExtendedPropertyDefinition	prAttrHidden = Tools.prAttrHidden;
			// The first pass only fills the map. It must finish before formatting starts, so that
			// a parent listed after its child can still contribute to the child's path.
			for (int iFC = 0; iFC < colFC.Count; iFC++)
			{
				Microsoft.Exchange.WebServices.Data.Folder f = colFC[iFC].Folder;
				// Changes without a Folder object are not indexed. Two changes carrying the same
				// UniqueId make Dictionary.Add throw ArgumentException.
				if (f != null)
					mapID2Folder.Add(f.Id.UniqueId, f);
			}
			// The second pass formats the entries in collection order, numbering them from 1.
			for (int iFC = 0; iFC < colFC.Count; iFC++)
			{
				Microsoft.Exchange.WebServices.Data.FolderChange fc = colFC[iFC];
				string sChangeType = null;
				Microsoft.Exchange.WebServices.Data.Folder f = fc.Folder;
				// Delete and read-flag changes carry no Folder, so ecol and prop stay null and the
				// hidden flag is false for them.
				ExtendedPropertyCollection ecol = (f == null ? null : f.ExtendedProperties);
				ExtendedProperty prop = (ecol == null ? null : ecol.FirstOrDefault(pr => pr.PropertyDefinition == prAttrHidden));
				// The value is cast to bool only after both null checks, so a missing value never
				// reaches the cast.
				bool bHidden = (prop != null && prop.Value != null && (bool) prop.Value);
				switch (fc.ChangeType)
				{
					case Microsoft.Exchange.WebServices.Data.ChangeType.Create: sChangeType = "NEW"; break;
					case Microsoft.Exchange.WebServices.Data.ChangeType.Update: sChangeType = "MOD"; break;
					case Microsoft.Exchange.WebServices.Data.ChangeType.ReadFlagChange: sChangeType = "REA"; break;
					case Microsoft.Exchange.WebServices.Data.ChangeType.Delete: sChangeType = "DEL"; break;
					// Change types without a three-letter code print as their numeric enum value,
					// for example "[5]" instead of "[NEW]".
					default: sChangeType = ((int) fc.ChangeType).ToString(); break;
				}
				// These two kinds print only the folder id from FolderId, for example "002[DEL]:
				// <id>", because there is no Folder to take a name, class or path from.
				if (fc.ChangeType == Microsoft.Exchange.WebServices.Data.ChangeType.Delete || fc.ChangeType == Microsoft.Exchange.WebServices.Data.ChangeType.ReadFlagChange)
				{
					// According to online help, the Folder object is always null for these change types.
					s += string.Format("{0}{1}[{2}]: {3}",
						(iFC > 0 ? "\n" : ""),
						(iFC + 1).ToString("000"),
						sChangeType,
						fc.FolderId.UniqueId);
				}
				else
				{
					s += string.Format("{0}{1}[{2}]: \"{3}\"\t{4}\t{5}\t{6}",
						(iFC > 0 ? "\n" : ""),
						(iFC + 1).ToString("000"),
						sChangeType,
						GetFolderPath(mapID2Folder, f),
						f.FolderClass,
						(bHidden ? "[HIDDEN]" : ""),
						f.Id.UniqueId);
				}
			}
			// Returns the joined lines without a trailing newline.
			return s;
		}


		/// <summary>
		/// Builds a backslash-separated display path by walking up ParentFolderId. It only climbs
		/// through folders present in mapID2Folder, so the path is relative to the highest ancestor
		/// found in the map, not necessarily to the mailbox root.
		/// </summary>
		internal static string GetFolderPath(Dictionary<string, Microsoft.Exchange.WebServices.Data.Folder> mapID2Folder, Microsoft.Exchange.WebServices.Data.Folder f)
		{
			string s = f.DisplayName;
			// The loop ends at the first folder whose parent id is null or missing from the map.
			for ( ; ; )
			{
				Microsoft.Exchange.WebServices.Data.Folder parent = null;
				Microsoft.Exchange.WebServices.Data.FolderId idParent = f.ParentFolderId;
				// The id lookup is by UniqueId string, the same key FolderChanges2String uses when
				// it fills the map.
				if (idParent == null || !mapID2Folder.TryGetValue(idParent.UniqueId, out parent))
					break;
				// Prepends the parent's name at each step. For Sub under Inbox, where Inbox's own
				// parent is not in the map, s goes from "Sub" to "Inbox\Sub" and the loop then
				// stops.
				s = parent.DisplayName + "\\" + s;
				f = parent;
			}
			return s;
		}


		//-----------------------------------------------------------------------------
		#endregion


		#region FolderClass2ItemType()
		//-----------------------------------------------------------------------------
		// 
		//	internal static EItemType FolderClass2ItemType(string sFolderClass)
		// 
		//	Get the EItemType from <pr_sFolderClass>; we only compare up to the second '.',
		//	in order to allow for sub-classes.
		// 
		//-----------------------------------------------------------------------------
		internal static EItemType FolderClass2ItemType(string sFolderClass)
		{
			// Null and empty input skip all comparisons and return Unknown.
			EItemType	et = EItemType.Unknown;
			if (!string.IsNullOrEmpty(sFolderClass))
			{
				// Keeps the text up to, but not including, the second dot. For "IPF.Note.Custom",
				// i1 is 3 and i2 is 8, so s is "IPF.Note" and the result is Mail.
				int	i1 = sFolderClass.IndexOf('.');
				// With no first dot, i2 is also -1, so the whole string is compared. "IPF", for
				// example, matches nothing and gives Unknown.
				int	i2 = (i1 == -1 ? -1 : sFolderClass.IndexOf('.', i1 + 1));
				// When there is exactly one dot, the whole class is compared, so "IPF.Note" maps
				// directly while "IPF.Notes" matches no entry.
				string	s = (i2 == -1 ? sFolderClass : sFolderClass.Substring(0, i2));
				// Comparisons ignore case, so "ipf.contact" yields Contact. Only these six
				// prefixes are recognised, and everything else is Unknown.
				if (string.Compare(s, "IPF.Appointment", true) == 0)
					et = EItemType.Appointment;
				else if (string.Compare(s, "IPF.Contact", true) == 0)
					et = EItemType.Contact;
				else if (string.Compare(s, "IPF.Journal", true) == 0)
					et = EItemType.Journal;
				else if (string.Compare(s, "IPF.Note", true) == 0)
					et = EItemType.Mail;
				else if (string.Compare(s, "IPF.StickyNote", true) == 0)
					et = EItemType.Note;
				else if (string.Compare(s, "IPF.Task", true) == 0)
					et = EItemType.Task;
				else
					et = EItemType.Unknown;
			}
			// The result is Unknown unless a prefix matched exactly.
			return et;
		}
		//-----------------------------------------------------------------------------
		#endregion


		#region ItemType2FolderClass()
		//-----------------------------------------------------------------------------
		// 
		//	internal static string ItemType2FolderClass(EItemType eItemType)
		// 
		//	Return the folder class corresponding to the specified mailbox type.
		// 
		//-----------------------------------------------------------------------------
		internal static string ItemType2FolderClass(EItemType eItemType)
		{
			// The reverse of FolderClass2ItemType for the six known types. Round-tripping
			// "IPF.Note.Custom" through both functions yields the base class "IPF.Note".
			switch (eItemType)
			{
				case EItemType.Appointment : return "IPF.Appointment";
				case EItemType.Contact : return "IPF.Contact";
				case EItemType.Journal : return "IPF.Journal";
				case EItemType.Mail : return "IPF.Note";
				case EItemType.Note : return "IPF.StickyNote";
				case EItemType.Task : return "IPF.Task";
			}

			// Reached for Unknown and any value not listed, so callers must handle a null folder
			// class.
			return null;
		}
		//-----------------------------------------------------------------------------
		#endregion


		#region ServiceRequestException_*()
		//-----------------------------------------------------------------------------
		// 
		//	internal static X ServiceRequestException_*(ServiceRequestException e)
		// 
		//-----------------------------------------------------------------------------
		internal static Nullable<System.Net.WebExceptionStatus> ServiceRequestException_Status(Microsoft.Exchange.WebServices.Data.ServiceRequestException e)
		{
			// Reads the transport-level status only when the inner exception is a WebException.
			// Any other inner exception, or none, gives null.
			System.Net.WebException we = e.InnerException as System.Net.WebException;
			if (we != null)
				return we.Status;
			return null;
		}

		/// <summary>
		/// Gives the HTTP status code only when the failure carries an HttpWebResponse. A request
		/// that never got a response, such as a failed connection, yields null.
		/// </summary>
		internal static Nullable<System.Net.HttpStatusCode> ServiceRequestException_ResponseCode(Microsoft.Exchange.WebServices.Data.ServiceRequestException e)
		{
			System.Net.WebException we = e.InnerException as System.Net.WebException;
			// Both the inner exception and its Response are tested with as-casts, so each missing
			// link in the chain short-circuits to null instead of throwing.
			System.Net.HttpWebResponse hwr = (we == null ? null : we.Response as System.Net.HttpWebResponse);
			return (hwr == null ? null : new Nullable<System.Net.HttpStatusCode>(hwr.StatusCode));
		}
		//-----------------------------------------------------------------------------
		#endregion


		#region GetEmailDomain()
		//-----------------------------------------------------------------------------
		// 
		//	internal static string GetEmailDomain(string sEmailAddress)
		//
		//	Get the DNS sub-domain part from the email address.
		//	
		//	Parameters:
		//		sEmailAddress		in:		the full email address
		// 
		//	Return Value:
		//		The domain part; null if the function failed
		//
		//-----------------------------------------------------------------------------
		internal static string GetEmailDomain(string sEmailAddress)
		{
			// Null, blank and malformed input all return null and never throw.
			if (sEmailAddress == null)
				return null;

			sEmailAddress = sEmailAddress.Trim();
			if (sEmailAddress.Length == 0)
				return null;
	
			// Splits at the first '@'. Everything after it is returned unchanged, so "a@b@c" gives
			// "b@c".
			int i = sEmailAddress.IndexOf('@');
			// No '@', or an '@' as the last character as in "a@", gives null. A leading '@', as in
			// "@x", still returns "x".
			if (i == -1 || (i == sEmailAddress.Length - 1))
				return null;

			// The domain part is not validated further; IsEmailAddress is the stricter check.
			return sEmailAddress.Substring(i + 1);
		}
		//-----------------------------------------------------------------------------
		#endregion


		//-----------------------------------------------------------------------------
		#endregion

		#region SearchFilters
		//-----------------------------------------------------------------------------
		// 
		//	public static X Get*SearchFilter()
		// 
		//-----------------------------------------------------------------------------
		public static Microsoft.Exchange.WebServices.Data.SearchFilter GetContactSearchFilter()
		{
			// Matches contact item classes, the base class or any subclass, through
			// GetItemClassSearchFilter.
			return GetItemClassSearchFilter("IPM.Contact");
		}

		public static Microsoft.Exchange.WebServices.Data.SearchFilter GetMailSearchFilter()
		{
			return GetItemClassSearchFilter("IPM.Note");
		}

		/// <summary>
		/// Builds a case-insensitive filter that accepts an item class equal to sBaseClass or
		/// starting with sBaseClass followed by a dot.
		/// </summary>
		public static Microsoft.Exchange.WebServices.Data.SearchFilter GetItemClassSearchFilter(string sBaseClass)
		{
			// The OR of two conditions. For "IPM.Note", "IPM.Note" and "ipm.note.SMIME" match,
			// while "IPM.Notes" matches neither, because the prefix test requires the dot.
			return new Microsoft.Exchange.WebServices.Data.SearchFilter.SearchFilterCollection(LogicalOperator.Or,
				new Microsoft.Exchange.WebServices.Data.SearchFilter.ContainsSubstring(
					Microsoft.Exchange.WebServices.Data.ItemSchema.ItemClass, sBaseClass,
					Microsoft.Exchange.WebServices.Data.ContainmentMode.FullString,
					Microsoft.Exchange.WebServices.Data.ComparisonMode.IgnoreCase
					),
				new Microsoft.Exchange.WebServices.Data.SearchFilter.ContainsSubstring(
					Microsoft.Exchange.WebServices.Data.ItemSchema.ItemClass, sBaseClass + ".",
					Microsoft.Exchange.WebServices.Data.ContainmentMode.Prefixed,
					Microsoft.Exchange.WebServices.Data.ComparisonMode.IgnoreCase
					)
				);
		}
		//-----------------------------------------------------------------------------
		#endregion


		#region Debug Functions
		// ****************************************************************************
		// ****************************************************************************
		// 
		// 	Debug Functions
		// 
		// ****************************************************************************
		// ****************************************************************************

		#region Contact2DebugString()
		//-----------------------------------------------------------------------------
		// 
		//	public static string Contact2DebugString(Contact oContact)
		// 
		//	Get the details (of interest to us) of the contact as a string with line feeds.
		// 
		//-----------------------------------------------------------------------------
		public static string Contact2DebugString(Microsoft.Exchange.WebServices.Data.Contact oContact)
		{
			// Builds one "Name = value\n" line per field, with values padded to a fixed column.
			// Strings are quoted and absent values read null, and nested objects print as a braced
			// block of indented lines.
			string	s = "";
			s += string.Format("Alias                        = {0}\n", String2DebugString(oContact.Alias));
			s += string.Format("AssistantName                = {0}\n", String2DebugString(oContact.AssistantName));
			// The guarded Safe* getters are used for fields whose getter can throw, so a single
			// unreadable field cannot abort the whole dump.
			s += string.Format("Birthday                     = {0}\n", Date2DebugString(Tools.SafeContact_Birthday(oContact)));
			s += string.Format("BusinessHomePage             = {0}\n", String2DebugString(oContact.BusinessHomePage));
			s += string.Format("Children                     = {0}\n", StringList2DebugString(oContact.Children));
			s += string.Format("Companies                    = {0}\n", StringList2DebugString(oContact.Companies));
			s += string.Format("CompanyName                  = {0}\n", String2DebugString(oContact.CompanyName));
			// The {{ and }} in the format below are escaped braces, so the block prints as
			// "CompleteName\n{\n ... }\n".
			if (oContact.CompleteName == null)
				s += string.Format("CompleteName                 = null\n");
			else
				s += string.Format("CompleteName\n{{\n" +
				                   "    FullName                 = {0}\n" +
				                   "    GivenName                = {1}\n" +
				                   "    Initials                 = {2}\n" +
				                   "    MiddleName               = {3}\n" +
				                   "    NickName                 = {4}\n" +
				                   "    Suffix                   = {5}\n" +
				                   "    Surname                  = {6}\n" +
				                   "    Title                    = {7}\n" +
				                   "    YomiGivenName            = {8}\n" +
				                   "    YomiSurname              = {9}\n" +
				                   "}}\n",
				                   String2DebugString(oContact.CompleteName.FullName),
				                   String2DebugString(oContact.CompleteName.GivenName),
				                   String2DebugString(oContact.CompleteName.Initials),
				                   String2DebugString(oContact.CompleteName.MiddleName),
				                   String2DebugString(oContact.CompleteName.NickName),
				                   String2DebugString(oContact.CompleteName.Suffix),
				                   String2DebugString(oContact.CompleteName.Surname),
				                   String2DebugString(oContact.CompleteName.Title),
				                   String2DebugString(oContact.CompleteName.YomiGivenName),
				                   String2DebugString(oContact.CompleteName.YomiSurname)
				                   );
			s += string.Format("Department                   = {0}\n", String2DebugString(oContact.Department));
			s += string.Format("DirectoryId                  = {0}\n", String2DebugString(oContact.DirectoryId));
			// Binary photo data is reported only by its byte count, for example "byte[2048]",
			// never as content.
			s += string.Format("DirectoryPhoto               = {0}\n", (oContact.DirectoryPhoto == null ? "null" : string.Format("byte[{0}]", oContact.DirectoryPhoto.Length)));
			s += string.Format("DirectReports                = {0}\n", (oContact.DirectReports == null ? "null" : string.Format("EmailAddressCollection[{0}]", oContact.DirectReports.Count)));
			s += string.Format("DisplayName                  = {0}\n", String2DebugString(oContact.DisplayName));
			s += string.Format("EmailAddresses               = {0}\n", EmailAddressDictionary2DebugString(oContact.EmailAddresses));
			s += string.Format("FileAs                       = {0}\n", String2DebugString(oContact.FileAs));
			// The mapping prints as its enum name, which is None when the getter threw.
			s += string.Format("FileAsMapping                = {0}\n", Tools.SafeContact_FileAsMapping(oContact).ToString());
			s += string.Format("Generation                   = {0}\n", String2DebugString(oContact.Generation));
			s += string.Format("GivenName                    = {0}\n", String2DebugString(oContact.GivenName));
			// Booleans print as lowercase "true" or "false" instead of the default Boolean text.
			s += string.Format("HasPicture                   = {0}\n", (Tools.SafeContact_HasPicture(oContact) ? "true" : "false"));
			s += string.Format("ImAddresses                  = {0}\n", ImAddressDictionary2DebugString(oContact.ImAddresses));
			s += string.Format("Initials                     = {0}\n", String2DebugString(oContact.Initials));
			s += string.Format("JobTitle                     = {0}\n", String2DebugString(oContact.JobTitle));
			s += string.Format("Manager                      = {0}\n", String2DebugString(oContact.Manager));
			s += string.Format("ManagerMailbox               = {0}\n", EmailAddress2DebugString(oContact.ManagerMailbox));
			s += string.Format("MiddleName                   = {0}\n", String2DebugString(oContact.MiddleName));
			s += string.Format("Mileage                      = {0}\n", String2DebugString(oContact.Mileage));
			s += string.Format("NickName                     = {0}\n", String2DebugString(oContact.NickName));
			s += string.Format("Notes                        = {0}\n", String2DebugString(oContact.Notes));
			s += string.Format("OfficeLocation               = {0}\n", String2DebugString(oContact.OfficeLocation));
			// The picture attachment is requested only when the contact reports a picture, so fa
			// stays null otherwise.
			Microsoft.Exchange.WebServices.Data.FileAttachment fa = (Tools.SafeContact_HasPicture(oContact) ? oContact.GetContactPictureAttachment() : null);
			int? iSize = null;
			// When fa is null or its Content cannot be read, the exception is swallowed and iSize
			// stays null. A null Content also leaves iSize null.
			try { if (fa.Content != null) iSize = fa.Content.Length; } catch { }
			// Prints "null" when there is no attachment, "byte[?]" when the size is unknown, and
			// "byte[n]" otherwise, followed by the attachment id.
			s += string.Format("Picture                      = {0}; Id = {1}\n", (fa == null ? "null" : string.Format("byte[{0}]", (iSize == null ? "?" : iSize.Value.ToString()))), String2DebugString(fa == null ? null : fa.Id));
			// The phone block lists all nineteen keys in a fixed order. A key the dictionary lacks
			// prints as null instead of being omitted.
			if (oContact.PhoneNumbers == null)
				s += string.Format("PhoneNumbers                 = null\n");
			else
				s += string.Format("PhoneNumbers\n{{\n" +
				                   "    AssistantPhone           = {0}\n" +
				                   "    BusinessFax              = {1}\n" +
				                   "    BusinessPhone            = {2}\n" +
				                   "    BusinessPhone2           = {3}\n" +
				                   "    Callback                 = {4}\n" +
				                   "    CarPhone                 = {5}\n" +
				                   "    CompanyMainPhone         = {6}\n" +
				                   "    HomeFax                  = {7}\n" +
				                   "    HomePhone                = {8}\n" +
				                   "    HomePhone2               = {9}\n" +
				                   "    Isdn                     = {10}\n" +
				                   "    MobilePhone              = {11}\n" +
				                   "    OtherFax                 = {12}\n" +
				                   "    OtherTelephone           = {13}\n" +
				                   "    Pager                    = {14}\n" +
				                   "    PrimaryPhone             = {15}\n" +
				                   "    RadioPhone               = {16}\n" +
				                   "    Telex                    = {17}\n" +
				                   "    TtyTddPhone              = {18}\n}}\n",
				                   PhoneNumberDictionary_Item2DebugString(oContact.PhoneNumbers, PhoneNumberKey.AssistantPhone),
				                   PhoneNumberDictionary_Item2DebugString(oContact.PhoneNumbers, PhoneNumberKey.BusinessFax),
				                   PhoneNumberDictionary_Item2DebugString(oContact.PhoneNumbers, PhoneNumberKey.BusinessPhone),
				                   PhoneNumberDictionary_Item2DebugString(oContact.PhoneNumbers, PhoneNumberKey.BusinessPhone2),
				                   PhoneNumberDictionary_Item2DebugString(oContact.PhoneNumbers, PhoneNumberKey.Callback),
				                   PhoneNumberDictionary_Item2DebugString(oContact.PhoneNumbers, PhoneNumberKey.CarPhone),
				                   PhoneNumberDictionary_Item2DebugString(oContact.PhoneNumbers, PhoneNumberKey.CompanyMainPhone),
				                   PhoneNumberDictionary_Item2DebugString(oContact.PhoneNumbers, PhoneNumberKey.HomeFax),
				                   PhoneNumberDictionary_Item2DebugString(oContact.PhoneNumbers, PhoneNumberKey.HomePhone),
				                   PhoneNumberDictionary_Item2DebugString(oContact.PhoneNumbers, PhoneNumberKey.HomePhone2),
				                   PhoneNumberDictionary_Item2DebugString(oContact.PhoneNumbers, PhoneNumberKey.Isdn),
				                   PhoneNumberDictionary_Item2DebugString(oContact.PhoneNumbers, PhoneNumberKey.MobilePhone),
				                   PhoneNumberDictionary_Item2DebugString(oContact.PhoneNumbers, PhoneNumberKey.OtherFax),
				                   PhoneNumberDictionary_Item2DebugString(oContact.PhoneNumbers, PhoneNumberKey.OtherTelephone),
				                   PhoneNumberDictionary_Item2DebugString(oContact.PhoneNumbers, PhoneNumberKey.Pager),
				                   PhoneNumberDictionary_Item2DebugString(oContact.PhoneNumbers, PhoneNumberKey.PrimaryPhone),
				                   PhoneNumberDictionary_Item2DebugString(oContact.PhoneNumbers, PhoneNumberKey.RadioPhone),
				                   PhoneNumberDictionary_Item2DebugString(oContact.PhoneNumbers, PhoneNumberKey.Telex),
				                   PhoneNumberDictionary_Item2DebugString(oContact.PhoneNumbers, PhoneNumberKey.TtyTddPhone)
				                   );
			// The phonetic names are quoted inline, which gives the same output String2DebugString
			// would.
			s += string.Format("PhoneticFirstName            = {0}\n", (oContact.PhoneticFirstName == null ? "null" : string.Format("\"{0}\"", oContact.PhoneticFirstName)));
			s += string.Format("PhoneticFullName             = {0}\n", (oContact.PhoneticFullName == null ? "null" : string.Format("\"{0}\"", oContact.PhoneticFullName)));
			s += string.Format("PhoneticLastName             = {0}\n", (oContact.PhoneticLastName == null ? "null" : string.Format("\"{0}\"", oContact.PhoneticLastName)));
			if (oContact.PhysicalAddresses == null)
				s += string.Format("PhysicalAddresses            = null\n");
			else
				s += string.Format("PhysicalAddresses\n{{\n" +
				                   "    Business                 = {0}\n" +
				                   "    Home                     = {1}\n" +
				                   "    Other                    = {2}\n}}\n",
				                   PhysicalAddressesDictionary_Item2DebugString(oContact.PhysicalAddresses, PhysicalAddressKey.Business),
				                   PhysicalAddressesDictionary_Item2DebugString(oContact.PhysicalAddresses, PhysicalAddressKey.Home),
				                   PhysicalAddressesDictionary_Item2DebugString(oContact.PhysicalAddresses, PhysicalAddressKey.Other)
				                   );
			// The index prints as its enum name, or "null" when the guarded getter failed or
			// returned no value.
			s += string.Format("PostalAddressIndex           = {0}\n", (Tools.SafeContact_PostalAddressIndex(oContact) == null ? "null" : Tools.SafeContact_PostalAddressIndex(oContact).Value.ToString()));
			s += string.Format("Profession                   = {0}\n", (oContact.Profession == null ? "null" : string.Format("\"{0}\"", oContact.Profession)));
			s += string.Format("SpouseName                   = {0}\n", (oContact.SpouseName == null ? "null" : string.Format("\"{0}\"", oContact.SpouseName)));
			s += string.Format("Surname                      = {0}\n", (oContact.Surname == null ? "null" : string.Format("\"{0}\"", oContact.Surname)));
			s += string.Format("WeddingAnniversary           = {0}\n", Date2DebugString(Tools.SafeContact_WeddingAnniversary(oContact)));
			// The lines that follow come from the base item properties, which the
			// FirstClassProperties part of GetContactPropertySet supplies.
			s += string.Format("--BaseProperties-----\n");
			s += string.Format("Categories                   = {0}\n", StringList2DebugString(oContact.Categories));
			s += string.Format("LastModifiedTime             = {0}\n", oContact.LastModifiedTime.ToString());
			s += string.Format("Sensitivity                  = {0}\n", oContact.Sensitivity.ToString());
			s += string.Format("TextBody                     = {0}\n", String2DebugString(oContact.TextBody));
			// The lines that follow come from the extended properties, and each is found only if
			// the contact was loaded with the matching definition in its property set.
			s += string.Format("--ExtendedProperties-\n");
			// Each lookup compares a stored definition with a newly built one using ==. A property
			// the server did not return gives null and is printed as null.
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prAnniversaryUtc	= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prAnniversaryUtc);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prBirthdayUtc		= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prBirthdayUtc);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prBusinessAddressPostOfficeBox	= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prBusinessAddressPostOfficeBox);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prBusinessHomePage	= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prBusinessHomePage);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prGender			= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prGender);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prHomeAddressPostOfficeBox		= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prHomeAddressPostOfficeBox);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prInternetFreeBusyAddress		= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prInternetFreeBusyAddress);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prLocationEx		= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prLocationEx);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prLocation			= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prLocation);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prOtherAddressPostOfficeBox		= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prOtherAddressPostOfficeBox);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prPersonalHomePage	= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prPersonalHomePage);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prSchool			= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prSchool);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prTitle				= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prTitle);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prUser1				= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prUser1);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prUser2				= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prUser2);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prUser3				= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prUser3);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prUser4				= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prUser4);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prYomiCompany		= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prYomiCompany);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prYomiFirstName		= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prYomiFirstName);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prYomiLastName		= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prYomiLastName);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prAccount			= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prAccount);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prBillingInformation	= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prBillingInformation);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prGovernmentIDNumber		= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prGovernmentIDNumber);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prHobby				= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prHobby);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prKeyword			= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prKeyword);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prNetMeetingNames	= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prNetMeetingNames);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prOrganizationalIDNumber	= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prOrganizationalIDNumber);
			Microsoft.Exchange.WebServices.Data.ExtendedProperty	prReferredBy		= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prReferredBy);
			// The two date values are converted with ToString and not cast, so whatever runtime
			// type the value has is printed in its own text form.
			s += string.Format("Anniversary(UTC)             = {0}\n", String2DebugString(prAnniversaryUtc == null ? null : prAnniversaryUtc.Value.ToString()));
			s += string.Format("Birthday(UTC)                = {0}\n", String2DebugString(prBirthdayUtc == null ? null : prBirthdayUtc.Value.ToString()));
			// The string properties are cast to string before quoting, matching their String MAPI
			// type in the definitions.
			s += string.Format("BusinessAddressPostOfficeBox = {0}\n", String2DebugString(prBusinessAddressPostOfficeBox == null ? null : (string) prBusinessAddressPostOfficeBox.Value));
			s += string.Format("BusinessHomePage             = {0}\n", String2DebugString(prBusinessHomePage == null ? null : (string) prBusinessHomePage.Value));
			// Gender is a Short property, so it prints as a bare number without quotes.
			s += string.Format("Gender                       = {0}\n", (prGender == null ? "null" : prGender.Value.ToString()));
			s += string.Format("HomeAddressPostOfficeBox     = {0}\n", String2DebugString(prHomeAddressPostOfficeBox == null ? null : (string) prHomeAddressPostOfficeBox.Value));
			s += string.Format("InternetFreeBusyAddress      = {0}\n", String2DebugString(prInternetFreeBusyAddress == null ? null : (string) prInternetFreeBusyAddress.Value));
			s += string.Format("LocationEx                   = {0}\n", String2DebugString(prLocationEx == null ? null : (string) prLocationEx.Value));
			s += string.Format("Location                     = {0}\n", String2DebugString(prLocation == null ? null : (string) prLocation.Value));
			s += string.Format("OtherAddressPostOfficeBox    = {0}\n", String2DebugString(prOtherAddressPostOfficeBox == null ? null : (string) prOtherAddressPostOfficeBox.Value));
			s += string.Format("PersonalHomePage             = {0}\n", String2DebugString(prPersonalHomePage == null ? null : (string) prPersonalHomePage.Value));
			s += string.Format("School                       = {0}\n", String2DebugString(prSchool == null ? null : (string) prSchool.Value));
			s += string.Format("Title                        = {0}\n", String2DebugString(prTitle == null ? null : (string) prTitle.Value));
			s += string.Format("User1                        = {0}\n", String2DebugString(prUser1 == null ? null : (string) prUser1.Value));
			s += string.Format("User2                        = {0}\n", String2DebugString(prUser2 == null ? null : (string) prUser2.Value));
			s += string.Format("User3                        = {0}\n", String2DebugString(prUser3 == null ? null : (string) prUser3.Value));
			s += string.Format("User4                        = {0}\n", String2DebugString(prUser4 == null ? null : (string) prUser4.Value));
			s += string.Format("YomiCompany                  = {0}\n", String2DebugString(prYomiCompany == null ? null : (string) prYomiCompany.Value));
			s += string.Format("YomiFirstName                = {0}\n", String2DebugString(prYomiFirstName == null ? null : (string) prYomiFirstName.Value));
			s += string.Format("YomiLastName                 = {0}\n", String2DebugString(prYomiLastName == null ? null : (string) prYomiLastName.Value));
			s += string.Format("Account                      = {0}\n", String2DebugString(prAccount == null ? null : (string) prAccount.Value));
			s += string.Format("BillingInformation           = {0}\n", String2DebugString(prBillingInformation == null ? null : (string) prBillingInformation.Value));
			s += string.Format("GovernmentIDNumber           = {0}\n", String2DebugString(prGovernmentIDNumber == null ? null : (string) prGovernmentIDNumber.Value));
			s += string.Format("Hobby                        = {0}\n", String2DebugString(prHobby == null ? null : (string) prHobby.Value));
			s += string.Format("Keyword                      = {0}\n", String2DebugString(prKeyword == null ? null : (string) prKeyword.Value));
			// The multi-valued property is cast to string[] and printed as a braced,
			// comma-separated list.
			s += string.Format("NetMeetingNames              = {0}\n", StringArray2DebugString(prNetMeetingNames == null ? null : (string[]) prNetMeetingNames.Value));
			s += string.Format("OrganizationalIDNumber       = {0}\n", String2DebugString(prOrganizationalIDNumber == null ? null : (string) prOrganizationalIDNumber.Value));
			s += string.Format("ReferredBy                   = {0}\n", String2DebugString(prReferredBy == null ? null : (string) prReferredBy.Value));
			return s;
		}


		/// <summary>
		/// Quotes a non-null string, so an empty value prints as "" (two quote marks) and stays
		/// distinct from a missing one, which prints as null.
		/// </summary>
		private static string String2DebugString(string s)
		{
			if (s != null)
				return "\"" + s + "\"";

			return "null";
		}

		/// <summary>
		/// Formats a StringList as {"a", "b"}. A null entry prints as null, an empty list as {},
		/// and a null list as null without braces.
		/// </summary>
		private static string StringList2DebugString(Microsoft.Exchange.WebServices.Data.StringList lst)
		{
			string s = "";
			if (lst == null)
				s = "null";
			else
			{
				foreach (string si in lst)
				{
					// A separator is added only once something has been appended, so the output
					// has no leading comma.
					s += s.Length > 0 ? ", " : "";
					s += si == null ? "null" : string.Format("\"{0}\"", si);
				}
				s = "{" + s + "}";
			}
			return s;
		}

		/// <summary>
		/// Same format as StringList2DebugString, applied to a plain array. This is the formatter
		/// for multi-valued extended properties.
		/// </summary>
		private static string StringArray2DebugString(string[] ar)
		{
			string	s = "";
			if (ar == null)
				s = "null";
			else
			{
				foreach (string si in ar)
				{
					s += s.Length > 0 ? ", " : "";
					s += si == null ? "null" : string.Format("\"{0}\"", si);
				}
				s = "{" + s + "}";
			}
			return s;
		}

		/// <summary>
		/// A null date prints as "null"; otherwise the date's default ToString text is used.
		/// </summary>
		private static string Date2DebugString(Nullable<DateTime> pdt)
		{
			if (pdt != null)
				return pdt.Value.ToString();
			return "null";
		}

		/// <summary>
		/// A null address prints as "null"; otherwise the address's ToString text is used.
		/// </summary>
		private static string EmailAddress2DebugString(Microsoft.Exchange.WebServices.Data.EmailAddress oEmail)
		{
			if (oEmail != null)
				return oEmail.ToString();
			return "null";
		}

		/// <summary>
		/// Prints only the address slots that are set, in key order 1 to 3, inside braces; an empty
		/// dictionary prints as {}.
		/// </summary>
		private static string EmailAddressDictionary2DebugString(Microsoft.Exchange.WebServices.Data.EmailAddressDictionary mapEmails)
		{
			string s = "";
			// A null dictionary returns null, not the text "null". string.Format renders a null
			// argument as an empty string, so the line then ends after "=".
			if (mapEmails == null)
				s = null;
			else
			{
				Microsoft.Exchange.WebServices.Data.EmailAddress	e1 = null;
				Microsoft.Exchange.WebServices.Data.EmailAddress	e2 = null;
				Microsoft.Exchange.WebServices.Data.EmailAddress	e3 = null;
				// TryGetValue leaves its out value null when the key is absent, so missing slots
				// are skipped by the checks that follow.
				mapEmails.TryGetValue(EmailAddressKey.EmailAddress1, out e1);
				mapEmails.TryGetValue(EmailAddressKey.EmailAddress2, out e2);
				mapEmails.TryGetValue(EmailAddressKey.EmailAddress3, out e3);
				// Because empty slots are skipped, a contact with only the second address prints a
				// single entry, with no placeholder for the first.
				if (e1 != null)
					s = s + (s.Length > 0 ? ", " : "") + EmailAddress2DebugString(e1);
				if (e2 != null)
					s = s + (s.Length > 0 ? ", " : "") + EmailAddress2DebugString(e2);
				if (e3 != null)
					s = s + (s.Length > 0 ? ", " : "") + EmailAddress2DebugString(e3);
				// The braces are added even when no slot is set.
				s = "{" + s + "}";
			}
			return s;
		}

		/// <summary>
		/// Same shape and null behaviour as EmailAddressDictionary2DebugString, except that IM
		/// entries are plain strings and are quoted with String2DebugString.
		/// </summary>
		private static string ImAddressDictionary2DebugString(Microsoft.Exchange.WebServices.Data.ImAddressDictionary mapImAddresses)
		{
			string s = "";
			if (mapImAddresses == null)
				s = null;
			else
			{
				string	e1 = null;
				string	e2 = null;
				string	e3 = null;
				// Missing IM slots leave their variable null and drop out of the list.
				mapImAddresses.TryGetValue(ImAddressKey.ImAddress1, out e1);
				mapImAddresses.TryGetValue(ImAddressKey.ImAddress2, out e2);
				mapImAddresses.TryGetValue(ImAddressKey.ImAddress3, out e3);
				if (e1 != null)
					s = s + (s.Length > 0 ? ", " : "") + String2DebugString(e1);
				if (e2 != null)
					s = s + (s.Length > 0 ? ", " : "") + String2DebugString(e2);
				if (e3 != null)
					s = s + (s.Length > 0 ? ", " : "") + String2DebugString(e3);
				s = "{" + s + "}";
			}
			return s;
		}

		/// <summary>
		/// Returns one phone entry, quoted, or null when the dictionary is null or lacks the key.
		/// </summary>
		private static string PhoneNumberDictionary_Item2DebugString(Microsoft.Exchange.WebServices.Data.PhoneNumberDictionary mapPhones, PhoneNumberKey key)
		{
			string	s = null;

			// With a null dictionary the lookup is skipped, so s keeps its initial null.
			if (mapPhones != null)
				mapPhones.TryGetValue(key, out s);
			return String2DebugString(s);
		}

		/// <summary>
		/// Returns one address as a braced field list, or "null" when the dictionary or the entry
		/// is missing.
		/// </summary>
		private static string PhysicalAddressesDictionary_Item2DebugString(Microsoft.Exchange.WebServices.Data.PhysicalAddressDictionary mapAddresses, PhysicalAddressKey key)
		{
			string						s = "null";
			Microsoft.Exchange.WebServices.Data.PhysicalAddressEntry	e = null;
			if (mapAddresses != null)
			{
				// TryGetValue sets e to null when the key is absent, which keeps the "null"
				// default.
				mapAddresses.TryGetValue(key, out e);
				if (e != null)
					s = PhysicalAddressEntry2DebugString(e);
			}
			return s;
		}

		/// <summary>
		/// Prints the five address fields in a fixed order, each quoted or null, inside escaped
		/// braces.
		/// </summary>
		private static string PhysicalAddressEntry2DebugString(Microsoft.Exchange.WebServices.Data.PhysicalAddressEntry oAddress)
		{
			string s = "";
			if (oAddress == null)
				s = "null";
			else
				s = string.Format("{{Street={0}, City={1}, State={2}, PostalCode={3}, Country={4}}}",
					String2DebugString(oAddress.Street),
					String2DebugString(oAddress.City),
					String2DebugString(oAddress.State),
					String2DebugString(oAddress.PostalCode),
					String2DebugString(oAddress.CountryOrRegion)
					);
			return s;
		}

		//-----------------------------------------------------------------------------
		#endregion

		#endregion

		#region Miscellaneous
		// ****************************************************************************
		// ****************************************************************************
		// 
		//	Miscellaneous
		// 
		// ****************************************************************************
		// ****************************************************************************


		#region ConcatCards()
		//-----------------------------------------------------------------------------
		// 
		//	public static byte[] ConcatCards(Log log, ICollection<byte[]> colCards)
		// 
		//	Concat all cards in <pr_colCards>, which supports Foreach().
		//	
		//	When all contacts contain strings with length > 0, there will be a simple concatenation.
		//	When someContacts contain an empty string, we'll add separator and make sure that there
		//	is a newline at the end of the previous Contact.
		//	
		//	Each string is treated as _A_S_C_I_I_ !!
		// 
		//-----------------------------------------------------------------------------
		public static byte[] ConcatCards(JaldaRel.IO.Log log, System.Collections.Generic.ICollection<byte[]> colCards)
		{
			// A null collection is treated as having zero cards.
			int cCards = (colCards == null ? 0 : colCards.Count);
			// Null is returned, never an empty array, both for no cards and (below) for cards that
			// are all blank.
			if (cCards == 0)
				return null;

			byte[]	arConcat					= null;
			int		nConcatLength				= 0;
			List<int>	lstEffectiveCardLength	= null;
			int		iNonEmptyCards				= 0;
			int		i							= 0;

			//	First allocate the result and compute its exact length.

			 // Initialize the list.
			lstEffectiveCardLength = new List<int>(cCards);

			 // Loop through contacts, allocate the result, and compute its exact length.
			foreach (byte[] s in colCards)
			{
				// A null card counts as length 0, so it is skipped without being read in either
				// pass.
				int nCardLength = (s == null ? 0 : s.GetLength(0));

				// Don't copy trailing empty lines or the like.
				for (; nCardLength > 0; nCardLength--)
				{
					// Trims trailing spaces, tabs, CR and LF by shortening the effective length.
					// Leading whitespace and inner bytes are kept. For example "AB\r\n " has an
					// effective length of 2.
					byte b = s[nCardLength - 1];
					if (b != 32 && b != 9 && b != 13 && b != 10)
						break;
				}

				// The trimmed lengths are stored by position. The second pass reads them by
				// position while enumerating the same collection again, so both passes must see
				// the cards in the same order.
				lstEffectiveCardLength.Add(nCardLength);
				nConcatLength += nCardLength;

				// Cards that are empty after trimming add nothing to the total and are not
				// counted.
				if (nCardLength > 0)
					iNonEmptyCards++;
			}

			// We'll need either this:
			if (iNonEmptyCards == 0)
				return null;

			// Or this:
			nConcatLength += ((iNonEmptyCards - 1) * 2);

			// Allocate the string.
			arConcat = new byte[nConcatLength];

			//	Now copy all contacts to the result string.
			nConcatLength = 0;

			 // Concatenating two contact cards requires a line feed as separator.

			 // Loop through contacts and append them to the string.
			foreach (byte[] arCard in colCards)
			{
				// The index i pairs this card with the length computed for it in the first pass.
				int nCardLength = lstEffectiveCardLength[i++];

				// Do not copy empty cards.
				if (nCardLength > 0)
				{
					// First:	do we need a line feed? We need one if target buffer is not empty.
					if (nConcatLength > 0)
					{
						// A CRLF goes between non-empty cards only, never before the first or
						// after the last. This is why the first pass reserved 2 × (nonEmpty − 1)
						// bytes.
						arConcat[nConcatLength++] = 0x0D;
						arConcat[nConcatLength++] = 0x0A;
					}

					// Copy source buffer <arCard> to the end of target buffer.
					System.Array.Copy(arCard, 0, arConcat, nConcatLength, nCardLength);
					// Worked example: cards "A\r\n", empty and "BC " have effective lengths 1, 0
					// and 2. The total is 3 + 2 = 5, and the output is "A\r\nBC".
					nConcatLength += nCardLength;
				}
			}

			// Checks through the log that the copy filled exactly the precomputed length, which
			// holds when both passes saw the same cards.
			log.Assert(nConcatLength == arConcat.Length, "Tools.ConcatCards", "1465");

			// The returned array has no trailing line break, because each card's trailing
			// whitespace was trimmed.
			return arConcat;
		}

		//-----------------------------------------------------------------------------
		#endregion


		#region IsEmailAddress()
		//-----------------------------------------------------------------------------
		// 
		//	public static bool IsEmailAddress(string s)
		// 
		//	Check whether the passed string could contain a valid email address.
		//	
		//	This is a rather trivial implementation and will owe us the EWS UI the
		//	occasional call.
		// 
		//-----------------------------------------------------------------------------
		public static bool IsEmailAddress(string s)
		{
			// The three parts all start empty, and the check at the end passes only when the
			// parsing below fills every one of them.
			int		index				= -1;
			string	sAccount			= string.Empty;
			string	sDomainName			= string.Empty;
			string	sTopDomainName		= string.Empty;

			// Null, empty and whitespace-only input are rejected before any parsing.
			if (string.IsNullOrEmpty(s))
				return false;

			s = s.Trim();
			if (string.IsNullOrEmpty(s))
				return false;

			// Without '@', the whole string becomes the account, and the empty domain parts then
			// make the result false.
			index = s.IndexOf('@');
			if (index < 0)
				sAccount = s;
			else
			{
				string	sDomain = null;

				// Splits at the first '@'. A leading '@' gives an empty account, which fails the
				// final check.
				sAccount = (index == 0 ? string.Empty : s.Substring(0, index));
				sDomain = (index == s.Length - 1 ? string.Empty : s.Substring(index + 1));
				index = sDomain.LastIndexOf('.');
				if (index < 0)
					sDomainName = sDomain;
				else
				{
					// A dot at the start of the domain, as in "a@.c", leaves the name empty and
					// fails.
					sDomainName = (index == 0 ? string.Empty : sDomain.Substring(0, index));
					sTopDomainName = (index == sDomain.Length - 1 ? string.Empty : sDomain.Substring(index + 1));
				}
			}

			return (sAccount.Length > 0 && sDomainName.Length > 0 && sTopDomainName.Length > 0);
		}

		//-----------------------------------------------------------------------------
		#endregion


		// ****************************************************************************
		// ****************************************************************************
		// 
		//	Miscellaneous
		// 
		// ****************************************************************************
		// ****************************************************************************
		#endregion
	}

	// End of class Tools
}

// End of namespace ZallaVo
