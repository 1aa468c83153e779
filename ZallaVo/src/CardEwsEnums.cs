/*
 * Declares shared contracts: progress callbacks that also answer a cancellation query, signed
 * result codes, bit flags for a folder picker, and item kinds.
 */
using System;

namespace ZallaVo {
	public interface ICardEwsProgressBase {
		bool IsCardEwsCancelled();
	}

	public interface ICardEwsProgress : ICardEwsProgressBase {
		void OnCardEwsProgress( int iContact, int cContacts, int StatsSuccess, int StatsSkipped, int StatsErrors );
	}

	/// <summary>
	/// Errors are negative, success is zero, and the two ways of stopping are positive, so the sign
	/// alone separates failures from stops.
	/// </summary>
	public enum HResult {
		errUnauthorized = -2,
		errUnknown = -1,
		OK = 0,
		Cancel = 1,
		Abort = 2,
	}

	/// <summary>
	/// Bits 0–7 allow item kinds and bits 8–15 restrict the same kinds in the same order. Each
	/// Restrict value is its Allow value shifted left by eight: AllowContacts is 4 and
	/// RestrictContacts is 1024.
	/// </summary>
	[Flags]
	public enum EPickFolderFlags {
		AllowMails		 = (1 << 0),
	    AllowAppointments= (1 << 1),
	    AllowContacts	 = (1 << 2),
	    AllowTasks		 = (1 << 3),
	    AllowJournals	 = (1 << 4),
	    AllowNotes		 = (1 << 5),
	    AllowPosts		 = (1 << 6),
	    AllowDistLists	 = (1 << 7),
	    AllowAll          = ( AllowMails | AllowAppointments | AllowContacts | AllowTasks | AllowJournals | AllowNotes | AllowPosts | AllowDistLists ),
	    RestrictMails     = (1 << 8),
	    RestrictAppointments = (1 << 9),
	    RestrictContacts  = (1 << 10),
	    RestrictTasks     = (1 << 11),
	    RestrictJournals  = (1 << 12),
	    RestrictNotes     = (1 << 13),
	    RestrictPosts     = (1 << 14),
	    RestrictDistLists = (1 << 15),
	    RestrictAll       = ( RestrictMails | RestrictAppointments | RestrictContacts | RestrictTasks | RestrictJournals | RestrictNotes | RestrictPosts | RestrictDistLists ),
	    MultiSelect       = (1 << 16),
	    ShowNewButton     = (1 << 19),
	    ShowRefreshButton = (1 << 20),
	    ShowHiddenFolders = (1 << 24),
	    /// <summary>
	    /// Export adds MultiSelect (1 &lt;&lt; 16) to the contact flags, giving 1114628. Import
	    /// instead adds ShowNewButton (1 &lt;&lt; 19), giving 1573892.
	    /// </summary>
	    DefaultContactsExport = AllowContacts | RestrictContacts | MultiSelect | ShowRefreshButton,
	    DefaultContactsImport = AllowContacts | RestrictContacts | ShowNewButton | ShowRefreshButton
	};
	enum EItemType {
		Unknown = 0,
		Appointment = 1,
		Contact = 2,
		Journal = 3,
		Mail = 4,
		Note = 5,
		Task = 6
	}
}
