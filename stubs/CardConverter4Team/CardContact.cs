// Stand-in for the maker's COM vCard converter CardConverter4Team, written from its callers in ZallaVo.
// One contact: filled by ExportContact / ExportContact4DR and written with GenerateCard,
// or read from a vCard by LoadMemory and copied by ZallaVo's SafeCardContact.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CardConverter4Team
{
	public class ContactAddress
	{
		public string PostOfficeBox { get; set; }
		public string OfficeLocation { get; set; }
		public string Street { get; set; }
		public string City { get; set; }
		public string State { get; set; }
		public string PostalCode { get; set; }
		public string Country { get; set; }
	}

	public class CardContact
	{
		// Single-valued text properties, keyed by the vCard property written for them (in writing order).
		const string MAIDEN = "X-MS-MAIDENNAME", MANAGER = "X-MS-MANAGER", ASSISTANT = "X-MS-ASSISTANT", SPOUSE = "X-MS-SPOUSE",
			NETMEETING = "X-MS-NETMEETING", FREEBUSY = "X-MS-FREEBUSYADDRESS", HOBBY = "X-MS-HOBBY",
			PH_FIRST = "X-PHONETIC-FIRST-NAME", PH_MIDDLE = "X-PHONETIC-MIDDLE-NAME", PH_LAST = "X-PHONETIC-LAST-NAME",
			YOMI_COMPANY = "X-MS-YOMICOMPANY", ACCOUNT = "X-MS-ACCOUNT", BILLING = "X-MS-BILLINGINFO", GOVID = "X-MS-GOVERNMENTID",
			KEYWORD = "X-MS-KEYWORD", LOCATION = "X-MS-LOCATION", LOCATIONEX = "X-MS-LOCATIONEX", MILEAGE = "X-MS-MILEAGE",
			ORGID = "X-MS-ORGANIZATIONALID", REFERREDBY = "X-MS-REFERREDBY", SCHOOL = "X-MS-SCHOOL";

		static readonly string[] TextProps = {
			"NICKNAME", "TITLE", "ROLE", "NOTE", MAIDEN, MANAGER, ASSISTANT, SPOUSE, NETMEETING, FREEBUSY,
			"X-MS-USER1", "X-MS-USER2", "X-MS-USER3", "X-MS-USER4", HOBBY, PH_FIRST, PH_MIDDLE, PH_LAST, YOMI_COMPANY,
			ACCOUNT, BILLING, GOVID, KEYWORD, LOCATION, LOCATIONEX, MILEAGE, ORGID, REFERREDBY, SCHOOL };

		// TYPE values written for each EContactTelephone (index = enum value).
		static readonly string[] TelTypes = {
			"X-ASSISTANT", "WORK,FAX", "WORK,VOICE", "X-CALLBACK", "CAR,VOICE", "X-COMPANYMAIN", "HOME,FAX", "HOME,VOICE", "ISDN",
			"CELL,VOICE", "FAX", "X-OTHER", "PAGER", "PREF,VOICE", "X-RADIO", "X-TELEX", "X-TTYTDD" };

		static readonly string[] ClassValues = { "PUBLIC", "X-PERSONAL", "PRIVATE", "CONFIDENTIAL" };

		readonly string m_product;
		readonly string[] m_n = new string[5];   // family; given; middle; prefix; suffix
		string m_fn, m_company, m_department, m_categories, m_urlWork, m_urlHome, m_photoExt;
		readonly Dictionary<string, string> m_text = new Dictionary<string, string>();
		readonly Dictionary<EContactAddress, ContactAddress> m_adr = new Dictionary<EContactAddress, ContactAddress>();
		readonly List<KeyValuePair<EContactTelephone, string>> m_tel = new List<KeyValuePair<EContactTelephone, string>>();
		readonly List<string> m_email = new List<string>(), m_im = new List<string>(), m_children = new List<string>();
		DateTime? m_birthday, m_anniversary;
		int? m_class;
		byte[] m_photo;

		internal CardContact(string product)
		{
			m_product = product;
			Clear();
		}

		public void Clear()
		{
			Array.Clear(m_n, 0, m_n.Length);
			m_fn = m_company = m_department = m_categories = m_urlWork = m_urlHome = m_photoExt = null;
			m_text.Clear();
			m_adr.Clear();
			m_tel.Clear();
			m_email.Clear();
			m_im.Clear();
			m_children.Clear();
			m_birthday = m_anniversary = null;
			m_class = null;
			m_photo = null;
			SelectedMailingAddress = -1;
			LastModificationTime = default(DateTime);
			Gender = EContactGender.Unspecified;
		}

		static string ListSep => CultureInfo.CurrentCulture.TextInfo.ListSeparator;

		string Text(string key) => m_text.TryGetValue(key, out string v) ? v : null;

		void Text(string key, string value)
		{
			if (string.IsNullOrEmpty(value))
				m_text.Remove(key);
			else
				m_text[key] = value;
		}

		// A date only: the local calendar date of the value.
		static DateTime LocalDate(DateTime d) =>
			DateTime.SpecifyKind((d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d).Date, DateTimeKind.Local);

		// --- names and organization ---
		public string LastName { get => m_n[0]; set => m_n[0] = value; }
		public string FirstName { get => m_n[1]; set => m_n[1] = value; }
		public string MiddleName { get => m_n[2]; set => m_n[2] = value; }
		public string Title { get => m_n[3]; set => m_n[3] = value; }
		public string Suffix { get => m_n[4]; set => m_n[4] = value; }
		public string FormattedName { get => m_fn; set => m_fn = value; }
		public string NickName { get => Text("NICKNAME"); set => Text("NICKNAME", value); }
		public string MaidenName { get => Text(MAIDEN); set => Text(MAIDEN, value); }
		public string CompanyName { get => m_company; set => m_company = value; }
		public string Department { get => m_department; set => m_department = value; }
		public string JobTitle { get => Text("TITLE"); set => Text("TITLE", value); }
		public string Profession { get => Text("ROLE"); set => Text("ROLE", value); }
		public string Body { get => Text("NOTE"); set => Text("NOTE", value); }
		public string PhoneticFirstName { get => Text(PH_FIRST); set => Text(PH_FIRST, value); }
		public string PhoneticMiddleName { get => Text(PH_MIDDLE); set => Text(PH_MIDDLE, value); }
		public string PhoneticLastName { get => Text(PH_LAST); set => Text(PH_LAST, value); }
		public string YomiFirstName => PhoneticFirstName;
		public string YomiLastName => PhoneticLastName;
		public string YomiCompany { get => Text(YOMI_COMPANY); set => Text(YOMI_COMPANY, value); }

		public DateTime? Birthday
		{
			get => m_birthday;
			set => m_birthday = value.HasValue ? LocalDate(value.Value) : (DateTime?)null;
		}

		// --- addresses ---
		public void AddAddress(string poBox, string officeLocation, string street, string city, string state,
			string postalCode, string country, EContactAddress type)
		{
			m_adr[type] = new ContactAddress {
				PostOfficeBox = poBox, OfficeLocation = officeLocation, Street = street, City = city,
				State = state, PostalCode = postalCode, Country = country };
		}

		ContactAddress Address(EContactAddress type) => m_adr.TryGetValue(type, out var a) ? a : null;
		public ContactAddress BusinessAddress => Address(EContactAddress.Business);
		public ContactAddress HomeAddress => Address(EContactAddress.Home);
		public ContactAddress OtherAddress => Address(EContactAddress.Other);

		/// <summary>EContactAddress number of the mailing address (PREF ADR), -1 when none.</summary>
		public int SelectedMailingAddress { get; set; }

		// --- telephones, e-mail, IM ---
		public void AddTelephone(string number, EContactTelephone type)
		{
			if (!string.IsNullOrEmpty(number))
				m_tel.Add(new KeyValuePair<EContactTelephone, string>(type, number));
		}

		string Tel(EContactTelephone type, int nth = 0) =>
			m_tel.Where(t => t.Key == type).Select(t => t.Value).Skip(nth).FirstOrDefault();

		public string BusinessTelephoneNumber => Tel(EContactTelephone.Business);
		public string Business2TelephoneNumber => Tel(EContactTelephone.Business, 1);
		public string BusinessFaxNumber => Tel(EContactTelephone.BusinessFax);
		public string HomeTelephoneNumber => Tel(EContactTelephone.Home);
		public string Home2TelephoneNumber => Tel(EContactTelephone.Home, 1);
		public string HomeFaxNumber => Tel(EContactTelephone.HomeFax);
		public string MobileTelephoneNumber => Tel(EContactTelephone.Mobile);
		public string CarTelephoneNumber => Tel(EContactTelephone.Car);
		public string PagerNumber => Tel(EContactTelephone.Pager);
		public string ISDNNumber => Tel(EContactTelephone.Isdn);
		public string PrimaryTelephoneNumber => Tel(EContactTelephone.Primary);
		public string OtherTelephoneNumber => Tel(EContactTelephone.Other);
		public string OtherFaxNumber => Tel(EContactTelephone.OtherFax);
		public string AssistantTelephoneNumber => Tel(EContactTelephone.Assistant);
		public string CompanyMainTelephoneNumber => Tel(EContactTelephone.CompanyMain);
		public string CallbackTelephoneNumber => Tel(EContactTelephone.Callback);
		public string RadioTelephoneNumber => Tel(EContactTelephone.Radio);
		public string TTYTDDTelephoneNumber => Tel(EContactTelephone.TTYTDD);
		public string TelexNumber => Tel(EContactTelephone.Telex);

		/// <summary>Every address is written as EMAIL;TYPE=INTERNET; the routing type is not kept.</summary>
		public void AddEmail(string address, string routingType)
		{
			if (!string.IsNullOrEmpty(address))
				m_email.Add(address);
		}

		public string Email1 => m_email.ElementAtOrDefault(0);
		public string Email2 => m_email.ElementAtOrDefault(1);
		public string Email3 => m_email.ElementAtOrDefault(2);

		public void AddIMAddress(string address)
		{
			if (!string.IsNullOrEmpty(address))
				m_im.Add(address);
		}

		public string IMAddress => m_im.FirstOrDefault();

		// --- related names, URLs, dates ---
		public void AddRelatedName(string name, EContactRelatedName type, object reserved)
		{
			switch (type)
			{
				case EContactRelatedName.Manager: Text(MANAGER, name); break;
				case EContactRelatedName.Assistant: Text(ASSISTANT, name); break;
				case EContactRelatedName.Spouse: Text(SPOUSE, name); break;
				default: if (!string.IsNullOrEmpty(name)) m_children.Add(name); break;
			}
		}

		public string ManagerName => Text(MANAGER);
		public string AssistantName => Text(ASSISTANT);
		public string Spouse => Text(SPOUSE);
		public string Children => m_children.Count == 0 ? null : string.Join(ListSep, m_children);

		/// <summary>Joined with the current culture's list separator.</summary>
		public string Categories { get => m_categories; set => m_categories = value; }

		public void AddUrl(string url, EContactUrl type)
		{
			if (type == EContactUrl.Business)
				m_urlWork = url;
			else
				m_urlHome = url;
		}

		public string BusinessHomePage => m_urlWork;
		public string PersonalHomePage => m_urlHome;

		public void AddAnniversaryDate(DateTime date, object reserved) => m_anniversary = LocalDate(date);

		public DateTime? Anniversary => m_anniversary;

		public DateTime LastModificationTime { get; set; }

		// --- further Outlook fields ---
		public string NetMeetingNames { get => Text(NETMEETING); set => Text(NETMEETING, value); }
		public string InternetFreeBusyAddress { get => Text(FREEBUSY); set => Text(FREEBUSY, value); }
		public string User1 { get => Text("X-MS-USER1"); set => Text("X-MS-USER1", value); }
		public string User2 { get => Text("X-MS-USER2"); set => Text("X-MS-USER2", value); }
		public string User3 { get => Text("X-MS-USER3"); set => Text("X-MS-USER3", value); }
		public string User4 { get => Text("X-MS-USER4"); set => Text("X-MS-USER4", value); }
		public string Hobby { get => Text(HOBBY); set => Text(HOBBY, value); }
		public string Account { get => Text(ACCOUNT); set => Text(ACCOUNT, value); }
		public string BillingInformation { get => Text(BILLING); set => Text(BILLING, value); }
		public string GovernmentIDNumber { get => Text(GOVID); set => Text(GOVID, value); }
		public string Keyword { get => Text(KEYWORD); set => Text(KEYWORD, value); }
		public string Location { get => Text(LOCATION); set => Text(LOCATION, value); }
		public string LocationEx { get => Text(LOCATIONEX); set => Text(LOCATIONEX, value); }
		public string Mileage { get => Text(MILEAGE); set => Text(MILEAGE, value); }
		public string OrganizationalIDNumber { get => Text(ORGID); set => Text(ORGID, value); }
		public string ReferredBy { get => Text(REFERREDBY); set => Text(REFERREDBY, value); }
		public string School { get => Text(SCHOOL); set => Text(SCHOOL, value); }

		/// <summary>Normal = 0, Personal = 1, Private = 2, Confidential = 3 (boxed int; 0 when no CLASS).</summary>
		public object Sensitivity
		{
			get => m_class ?? 0;
			set => m_class = value == null || value == Type.Missing ? (int?)null : Convert.ToInt32(value);
		}

		public EContactGender Gender { get; set; }

		// --- photo ---
		public void SetPhoto(byte[] data)
		{
			m_photo = data == null || data.Length == 0 ? null : (byte[])data.Clone();
			m_photoExt = PhotoSignature(m_photo);
		}

		public byte[] Photo => m_photo;
		public int PhotoSize => m_photo?.Length ?? 0;
		public string PhotoExt => m_photoExt;

		static string PhotoSignature(byte[] b)
		{
			if (b == null || b.Length < 4) return null;
			if (b[0] == 0xFF && b[1] == 0xD8) return "jpg";
			if (b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') return "png";
			if (b[0] == 'G' && b[1] == 'I' && b[2] == 'F') return "gif";
			if (b[0] == 'B' && b[1] == 'M') return "bmp";
			return null;
		}

		// --- writing ---

		/// <summary>Writes one vCard in the given version (2.1 or 3.0) and code page. 2.1 uses bare type parameters
		/// and names the iso name as CHARSET of a value that is not plain ASCII.</summary>
		public object GenerateCard(double version, int codePage, object isoName)
		{
			bool v21 = version < 3.0;
			var sb = new StringBuilder();
			string Types(string types) => v21 ? ";" + types.Replace(',', ';') : ";TYPE=" + types;
			void Line(string head, string value)
			{
				if (v21 && isoName is string charset && charset.Length > 0 && value.Any(c => c > 0x7F))
					head += ";CHARSET=" + charset;
				VCard.Append(sb, head, value);
			}
			Line("BEGIN", "VCARD");
			Line("VERSION", version.ToString("0.0", CultureInfo.InvariantCulture));
			Line("PRODID", "-//" + VCard.Escape(m_product) + "//NONSGML vCard//EN");
			Line("N", string.Join(";", m_n.Select(VCard.Escape)));
			Line("FN", VCard.Escape(m_fn));
			if (!string.IsNullOrEmpty(m_company) || !string.IsNullOrEmpty(m_department))
				Line("ORG", VCard.Escape(m_company) + ";" + VCard.Escape(m_department));
			foreach (string key in TextProps)
				if (m_text.TryGetValue(key, out string v))
					Line(key, VCard.Escape(v));
			if (m_birthday.HasValue)
				Line("BDAY", m_birthday.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
			if (m_anniversary.HasValue)
				Line("X-MS-ANNIVERSARY", m_anniversary.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

			foreach (var type in new[] { EContactAddress.Business, EContactAddress.Home, EContactAddress.Other })
			{
				var a = Address(type);
				if (a == null)
					continue;
				string head = "ADR" + Types((type == EContactAddress.Business ? "WORK" : type == EContactAddress.Home ? "HOME" : "OTHER")
					+ (SelectedMailingAddress == (int)type ? ",PREF" : ""));
				Line(head, string.Join(";", new[] { a.PostOfficeBox, a.OfficeLocation, a.Street, a.City, a.State, a.PostalCode, a.Country }.Select(VCard.Escape)));
			}
			foreach (var t in m_tel)
				Line("TEL" + Types(TelTypes[(int)t.Key]), VCard.Escape(t.Value));
			foreach (string e in m_email)
				Line("EMAIL" + Types("INTERNET"), VCard.Escape(e));
			foreach (string im in m_im)
				Line("X-MS-IMADDRESS", VCard.Escape(im));
			foreach (string child in m_children)
				Line("X-MS-CHILD", VCard.Escape(child));
			if (!string.IsNullOrEmpty(m_urlWork))
				Line("URL" + Types("WORK"), m_urlWork);
			if (!string.IsNullOrEmpty(m_urlHome))
				Line("URL" + Types("HOME"), m_urlHome);
			if (!string.IsNullOrEmpty(m_categories))
			{
				var items = m_categories.Split(new[] { ListSep }, StringSplitOptions.RemoveEmptyEntries);
				if (items.Length > 0)
					Line("CATEGORIES", string.Join(",", items.Select(VCard.Escape)));
			}
			if (m_class.HasValue && m_class.Value >= 0 && m_class.Value < ClassValues.Length)
				Line("CLASS", ClassValues[m_class.Value]);
			if (Gender != EContactGender.Unspecified)
				Line("X-MS-GENDER", Gender == EContactGender.Female ? "Female" : "Male");
			if (m_photo != null)
			{
				string ext = PhotoSignature(m_photo);
				string type = ext == "jpg" ? ";TYPE=JPEG" : ext != null ? ";TYPE=" + ext.ToUpperInvariant() : "";
				Line("PHOTO;ENCODING=" + (v21 ? "BASE64" : "b") + type, Convert.ToBase64String(m_photo));
			}
			if (LastModificationTime != default(DateTime))
				Line("REV", LastModificationTime.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
			Line("END", "VCARD");
			return Encoding.GetEncoding(codePage).GetBytes(sb.ToString());
		}

		// --- reading ---

		static readonly string[] DateFormats = { "yyyy-MM-dd", "yyyyMMdd" };
		static readonly string[] RevFormats = {
			"yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyyMMdd'T'HHmmss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
			"yyyy-MM-dd'T'HH:mm:ss", "yyyyMMdd'T'HHmmss", "yyyy-MM-dd", "yyyyMMdd" };

		static DateTime? ParseDate(string s)
		{
			s = s?.Trim() ?? "";
			int t = s.IndexOf('T');
			if (t > 0)
				s = s.Substring(0, t);
			return DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d)
				? DateTime.SpecifyKind(d, DateTimeKind.Local) : (DateTime?)null;
		}

		/// <summary>Applies one property line of a parsed card.</summary>
		internal void Read(VLine line)
		{
			string name = line.Name, raw = line.Raw;
			if (name == "PHOTO")
			{
				if (line.Data != null && line.Data.Length > 0 && m_photo == null)
				{
					m_photo = line.Data;
					string type = line.Types.FirstOrDefault(x => x != "PREF")?.ToLowerInvariant();
					if (type != null && type.StartsWith("image/")) type = type.Substring(6);
					m_photoExt = PhotoSignature(m_photo) ?? (type == "jpeg" ? "jpg" : type);
				}
				return;
			}
			if (raw == null)
				return;

			if (TextProps.Contains(name))
			{
				if (!m_text.ContainsKey(name))
					Text(name, VCard.Unescape(raw));
				return;
			}

			switch (name)
			{
				case "N":
					var n = VCard.Split(raw, ';');
					for (int i = 0; i < m_n.Length; i++)
						m_n[i] = i < n.Count ? n[i] : null;
					break;
				case "FN":
					m_fn = m_fn ?? VCard.Unescape(raw);
					break;
				case "ORG":
					var org = VCard.Split(raw, ';');
					m_company = org[0];
					m_department = org.Count > 1 ? string.Join("; ", org.Skip(1).Where(x => x.Length > 0)) : null;
					break;
				case "BDAY":
					m_birthday = ParseDate(raw);
					break;
				case "X-MS-ANNIVERSARY":
				case "ANNIVERSARY":
					m_anniversary = m_anniversary ?? ParseDate(raw);
					break;
				case "ADR":
					var kind = line.Is("WORK") ? EContactAddress.Business : line.Is("HOME") ? EContactAddress.Home : EContactAddress.Other;
					if (m_adr.ContainsKey(kind))
						break;
					var p = VCard.Split(raw, ';');
					string P(int i) => i < p.Count ? p[i] : null;
					AddAddress(P(0), P(1), P(2), P(3), P(4), P(5), P(6), kind);
					if (line.Is("PREF") && SelectedMailingAddress == -1)
						SelectedMailingAddress = (int)kind;
					break;
				case "TEL":
					AddTelephone(VCard.Unescape(raw).Trim(), TelType(line));
					break;
				case "EMAIL":
					AddEmail(VCard.Unescape(raw).Trim(), null);
					break;
				case "X-MS-IMADDRESS":
				case "IMPP":
					AddIMAddress(VCard.Unescape(raw).Trim());
					break;
				case "X-MS-CHILD":
					AddRelatedName(VCard.Unescape(raw), EContactRelatedName.Child, null);
					break;
				case "URL":
					string url = raw.Trim();
					if (line.Is("WORK")) m_urlWork = m_urlWork ?? url;
					else m_urlHome = m_urlHome ?? url;
					break;
				case "CATEGORIES":
					string cats = string.Join(ListSep, VCard.Split(raw, ',').Where(x => x.Trim().Length > 0));
					if (cats.Length > 0)
						m_categories = string.IsNullOrEmpty(m_categories) ? cats : m_categories + ListSep + cats;
					break;
				case "CLASS":
					int c = Array.IndexOf(ClassValues, raw.Trim().ToUpperInvariant());
					if (c >= 0) m_class = c;
					break;
				case "X-MS-GENDER":
				case "GENDER":
					string g = raw.Trim().ToUpperInvariant();
					Gender = g.StartsWith("F") ? EContactGender.Female : g.StartsWith("M") ? EContactGender.Male : EContactGender.Unspecified;
					break;
				case "REV":
					if (DateTime.TryParseExact(raw.Trim(), RevFormats, CultureInfo.InvariantCulture,
						DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime rev))
						LastModificationTime = rev.ToLocalTime();
					break;
			}
		}

		static EContactTelephone TelType(VLine l)
		{
			if (l.Is("X-ASSISTANT")) return EContactTelephone.Assistant;
			if (l.Is("X-CALLBACK")) return EContactTelephone.Callback;
			if (l.Is("X-COMPANYMAIN")) return EContactTelephone.CompanyMain;
			if (l.Is("X-RADIO")) return EContactTelephone.Radio;
			if (l.Is("X-TELEX")) return EContactTelephone.Telex;
			if (l.Is("X-TTYTDD") || l.Is("TEXTPHONE")) return EContactTelephone.TTYTDD;
			if (l.Is("FAX")) return l.Is("WORK") ? EContactTelephone.BusinessFax : l.Is("HOME") ? EContactTelephone.HomeFax : EContactTelephone.OtherFax;
			if (l.Is("CELL")) return EContactTelephone.Mobile;
			if (l.Is("CAR")) return EContactTelephone.Car;
			if (l.Is("PAGER")) return EContactTelephone.Pager;
			if (l.Is("ISDN")) return EContactTelephone.Isdn;
			if (l.Is("WORK")) return EContactTelephone.Business;
			if (l.Is("HOME")) return EContactTelephone.Home;
			if (l.Is("PREF")) return EContactTelephone.Primary;
			return EContactTelephone.Other;
		}
	}
}
