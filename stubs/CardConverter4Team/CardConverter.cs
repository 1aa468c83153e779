// Stand-in for the maker's COM vCard converter CardConverter4Team, written from its callers in ZallaVo.
// The converter, the card list and the enumerations the callers use.
using System;
using System.Collections.Generic;

namespace CardConverter4Team
{
	public enum EContactAddress { Business = 1, Home = 2, Other = 3 }

	public enum EContactTelephone
	{
		Assistant, BusinessFax, Business, Callback, Car, CompanyMain, HomeFax, Home, Isdn,
		Mobile, OtherFax, Other, Pager, Primary, Radio, Telex, TTYTDD
	}

	public enum EContactRelatedName { Manager, Assistant, Spouse, Child }

	public enum EContactUrl { Business, Personal }

	public enum EContactGender { Unspecified = 0, Female = 1, Male = 2 }

	public enum EDRMethod { SkipDuplicates = 1, OverwriteDuplicates = 2, KeepNewer = 3 }

	public interface CardConverter
	{
		void InitEx(string product, object supEncFile, string progId, bool flag, string logName);
		CardContact CreateCardContact();
		Cards LoadMemory(byte[] data, int flags, object reserved);
		void DR(Cards clientCards, byte[] serverCards, string[] serverIds, EDRMethod method,
			out Cards toImport, out Cards toOverwrite, out int skippedDuplicates, object reserved);
	}

	/// <summary>Parsed cards, each with an optional tag (the server id of the contact to overwrite).</summary>
	public class Cards
	{
		readonly List<CardContact> m_items = new List<CardContact>();
		readonly List<string> m_tags = new List<string>();

		internal void Add(CardContact contact, string tag)
		{
			m_items.Add(contact);
			m_tags.Add(tag ?? string.Empty);
		}

		public int Count => m_items.Count;

		public CardContact get_ItemContact(int i) => m_items[i];

		public string get_Tag(int i) => m_tags[i];
	}

	public class CardConverterClass : CardConverter
	{
		string m_product = "CardConverter4Team";

		// Only the product name matters here: it becomes the PRODID of the written cards.
		public void InitEx(string product, object supEncFile, string progId, bool flag, string logName)
		{
			if (!string.IsNullOrEmpty(product))
				m_product = product;
		}

		public CardContact CreateCardContact() => new CardContact(m_product);

		public Cards LoadMemory(byte[] data, int flags, object reserved)
		{
			var cards = new Cards();
			foreach (var contact in VCard.Parse(data, m_product))
				cards.Add(contact, null);
			return cards;
		}

		// Duplicate resolution: server card i belongs to serverIds[i].
		public void DR(Cards clientCards, byte[] serverCards, string[] serverIds, EDRMethod method,
			out Cards toImport, out Cards toOverwrite, out int skippedDuplicates, object reserved)
		{
			var servers = VCard.Parse(serverCards, m_product);
			var byKey = new Dictionary<string, int>();
			for (int i = 0; i < servers.Count; i++)
			{
				string key = DupKey(servers[i]);
				if (!byKey.ContainsKey(key))
					byKey.Add(key, i);
			}

			toImport = new Cards();
			toOverwrite = new Cards();
			skippedDuplicates = 0;

			for (int i = 0, count = clientCards?.Count ?? 0; i < count; i++)
			{
				var client = clientCards.get_ItemContact(i);
				if (!byKey.TryGetValue(DupKey(client), out int iServer))
				{
					toImport.Add(client, null);
					continue;
				}

				bool overwrite = method == EDRMethod.OverwriteDuplicates
					|| (method == EDRMethod.KeepNewer && client.LastModificationTime > servers[iServer].LastModificationTime);
				if (overwrite)
					toOverwrite.Add(client, serverIds != null && iServer < serverIds.Length ? serverIds[iServer] : null);
				else
					skippedDuplicates++;
			}
		}

		// Names (N, or FN when N is empty) and company, case- and blank-insensitive.
		static string DupKey(CardContact c)
		{
			string names = string.Join("\u0001", Norm(c.LastName), Norm(c.FirstName), Norm(c.MiddleName), Norm(c.Title), Norm(c.Suffix));
			if (names.Trim('\u0001').Length == 0)
				names = Norm(c.FormattedName);
			return names + "\u0002" + Norm(c.CompanyName);
		}

		static string Norm(string s) => (s ?? string.Empty).Trim().ToLowerInvariant();
	}
}
