/*
 * Imports a buffer of vCards into an Exchange folder on a worker thread. The cards are parsed by
 * the COM converter. With duplicate resolution on, the folder's contacts are first exported in
 * reduced form, and the converter splits the cards into ones to create and ones that replace a
 * server item. Cards are wrapped into a SafeCardContactSortedList. Those without a photo are
 * created in packets of up to 50; the rest are created one at a time by the worker and possibly
 * one extra thread sharing a cursor. A replaced server item is moved to Deleted Items only after
 * its new contact exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using Microsoft.Exchange.WebServices.Data;

using JaldaRel.IO;

namespace ZallaVo
{
	partial class Session
	{
		// Import vCards into folder
		public HResult ImportFolder(
			string				sFolderID,
			byte[]				arCards,
			int					eCR,
			out int				cStatsImported,
			out int				cStatsSkippedAll,
			out int				cStatsSkippedDups,
			out int				cStatsErrors,
			int					cMaxContacts			= 0,
			ICardEwsProgress	oProgress				= null
		)
		{
			// Runs the import on a worker even without a sink; the sink only adds progress
			// callbacks and cancel. eCR is passed to the converter as its duplicate-resolution
			// method, and 0 turns resolution off. Returns counts of imported, skipped (duplicates
			// included) and failed contacts.
			var oParams					= new TImportFolderParams();
			oParams.sFolderID			= sFolderID;
			oParams.arCards				= arCards;
			oParams.cMaxContacts		= cMaxContacts;
			oParams.eCR					= eCR;
			// The import progress object mirrors IsCancelled into the nested export's progress, so
			// a cancel also stops the server export done for duplicate resolution.
			oParams.progress			= new TImportFolderParams.TImportProgressParams(oParams);
			oParams.arImportedIDs		= null;
			// Params for that reduced server export; it reads the same folder and has its own
			// progress and result.
			oParams.params4DRExport		= new TExportFolderParams();
			oParams.params4DRExport.sFolderID = sFolderID;

			ImportFolderMT(oParams, oProgress);

			cStatsImported				= oParams.progress.cStatsSuccess;
			cStatsSkippedAll			= oParams.progress.cStatsSkippedAll;
			cStatsSkippedDups			= oParams.progress.cStatsSkippedDups;
			cStatsErrors				= oParams.progress.cStatsErrors;

			// Failed: count all not processed contacts as errors
			if ((int)oParams.hrResult < 0)
			{
				// After a failure, every contact neither imported nor skipped counts as an error;
				// e.g. 100 parsed, 30 imported and 5 skipped give 65. A result of 0 is raised to
				// 1; a negative result is only raised by one.
				cStatsErrors			= oParams.progress.cContacts - cStatsImported - cStatsSkippedAll;
				if (cStatsErrors <= 0)
				{
					cStatsErrors		= cStatsErrors + 1;
				}
			}

			return oParams.hrResult;
		}

		// MT method
		private void ImportFolderMT(TImportFolderParams p, ICardEwsProgress oProgress)
		{
			// Starts the import worker, then polls until it and every extra thread it created have
			// ended. Meanwhile it pumps messages, handles cancel with the same grace period before
			// aborting all threads, and forwards counter changes to the sink.
			var thread					= new System.Threading.Thread(ImportFolderMT_ThreadProc);
			int? nTickCountCanceling	= null;
			int? nTickCountFinished		= null;

			var oProgressLast			= new TProgressParams();

			Log.TimingStart();

			thread.Start(p);
			// Two phases: wait for the main worker, then for the extra threads one at a time,
			// oldest first, dropping each as it ends.
			while (true)
			{
				// Wait for main thread, then for extra threads
				if (thread != null)
				{
					if (thread.Join(1))
					{
						Log.InfoFormat1(MODULENAME + ".ImportFolderMT", "Main thread({0}) is finished({1})", thread.ManagedThreadId, thread.ThreadState.ToString());
						// Clearing the reference moves the loop on to the extra threads and keeps
						// a later abort from targeting the ended worker.
						thread = null;
					}
				}
				else
				{
					// Only the main worker adds to this list, and it has ended by now, so the list
					// can only shrink while it is locked here.
					lock (p.lstExtraThreads)
					{
						// No extra threads were started, or all have ended.
						if (p.lstExtraThreads.Count == 0)
						{
							break;
						}

						if (p.lstExtraThreads[0].Join(1))
						{
							Log.InfoFormat1(MODULENAME + ".ImportFolderMT", "Extra thread({0}) is finished({1})", p.lstExtraThreads[0].ManagedThreadId, p.lstExtraThreads[0].ThreadState.ToString());
							p.lstExtraThreads.RemoveAt(0);

							if (p.lstExtraThreads.Count == 0)
							{
								break;
							}
						}
					}
				}

				System.Windows.Forms.Application.DoEvents();

				// Handle progress
				if (oProgress != null)
				{
					if (!nTickCountFinished.HasValue)
					{
						if (nTickCountCanceling.HasValue)
						{
							int nTickCountNow = Environment.TickCount;

							// After the grace period, the main worker (if still running) and every
							// extra thread are aborted.
							if ((nTickCountNow - nTickCountCanceling.Value) > CANCEL_TRANSFER_TIMEOUT)
							{
								if (thread != null)
								{
									Log.Info1(MODULENAME + ".ImportFolderMT", "Aborting main thread");
									thread.Abort();
								}

								lock (p.lstExtraThreads)
								{
									for (int iThread = 0; iThread < p.lstExtraThreads.Count; iThread++)
									{
										Log.InfoFormat1(MODULENAME + ".ImportFolderMT", "Aborting extra thread({0})", p.lstExtraThreads[iThread]);
										p.lstExtraThreads[iThread].Abort();
									}
								}

								nTickCountFinished	= Environment.TickCount;
							}
						}
						else if (oProgress.IsCardEwsCancelled())
						{
							Log.Info(MODULENAME + ".ImportFolderMT", "Cancelling");

							// From here the loop waits up to CANCEL_TRANSFER_TIMEOUT ms for the
							// threads to stop on their own.
							nTickCountCanceling = Environment.TickCount;
							lock (p.progress)
							{
								p.progress.IsCancelled = true;
							}
						}
					}

					// Run ImportProgressFn?
					bool bNotifyProgress	= false;

					// Same change detection as in ExportFolderMT: the snapshot is taken under the
					// lock, and the callback runs outside it.
					lock (p.progress)
					{
						if (   oProgressLast.iContact != p.progress.iContact
							|| oProgressLast.cContacts != p.progress.cContacts
							|| oProgressLast.cStatsSuccess != p.progress.cStatsSuccess
							|| oProgressLast.cStatsSkippedAll != p.progress.cStatsSkippedAll
							|| oProgressLast.cStatsSkippedDups != p.progress.cStatsSkippedDups
							|| oProgressLast.cStatsErrors != p.progress.cStatsErrors)
						{
							oProgressLast.iContact = p.progress.iContact;
							oProgressLast.cContacts = p.progress.cContacts;
							oProgressLast.cStatsSuccess = p.progress.cStatsSuccess;
							oProgressLast.cStatsSkippedAll = p.progress.cStatsSkippedAll;
							oProgressLast.cStatsSkippedDups = p.progress.cStatsSkippedDups;
							oProgressLast.cStatsErrors = p.progress.cStatsErrors;

							bNotifyProgress = true;
						}
					}

					if (bNotifyProgress)
					{
						oProgress.OnCardEwsProgress(oProgressLast.iContact, oProgressLast.cContacts, oProgressLast.cStatsSuccess, oProgressLast.cStatsSkippedAll, oProgressLast.cStatsErrors);
					}
				}
			}

			if (oProgress != null)
			{
				// Final report once all threads have ended.
				oProgress.OnCardEwsProgress(p.progress.iContact, p.progress.cContacts, p.progress.cStatsSuccess, p.progress.cStatsSkippedAll, p.progress.cStatsErrors);
				System.Windows.Forms.Application.DoEvents();
			}

			Log.TimingEnd1(MODULENAME + ".ImportFolderMT");
		}

		/// <summary>
		/// Worker entry point for the import; frees the thread's cached service on every exit.
		/// Extra threads started from inside have their own entry point.
		/// </summary>
		private void ImportFolderMT_ThreadProc(object p)
		{
			try
			{
				ImportFolder((TImportFolderParams)p);
			}
			catch (System.Threading.ThreadAbortException)
			{
			}
			catch (Exception e)
			{
				Log.Error(MODULENAME + ".ImportFolderMT_ThreadProc", e);
			}
			finally
			{
				FreeService(System.Threading.Thread.CurrentThread.ManagedThreadId);
			}
		}

		// ST method
		private void ImportFolder(TImportFolderParams p)
		{
			// Worker body: parse, bind the folder, optionally resolve duplicates, wrap the cards,
			// apply the limit, then create contacts in packets and one by one. This method owns
			// the converter and both card collections and releases them in finally; it lends the
			// converter to the nested export.
			var oConverter				= (CardConverter4Team.CardConverter)null;
			var oCards					= (CardConverter4Team.Cards)null;
			var oCardsToOverwrite		= (CardConverter4Team.Cards)null;
			var oSessionFolderID		= default(SessionFolderID);
			var oService				= default(ExchangeService);
			var mapServerCards			= default(Dictionary<string, byte[]>);

			// Reset under the lock, since the polling loop may already be reading.
			lock (p.progress)
			{
				p.progress.iContact          = 0;
				p.progress.cContacts         = 0;
				p.progress.cStatsSuccess     = 0;
				p.progress.cStatsSkippedAll  = 0;
				p.progress.cStatsSkippedDups = 0;
				p.progress.cStatsErrors      = 0;
			}

			p.arImportedIDs = null;

			try
			{
				// Same folder id parsing as in the export; the concrete id or well-known name is
				// resolved further down.
				oSessionFolderID	= SessionFolderID.FromString(p.sFolderID);
				if (oSessionFolderID == null)
				{
					throw new Exception("Invalid argument (sFolderID)!");
				}

				// Create converter
				oConverter					= new CardConverter4Team.CardConverterClass();
				// The converter is created before the cards are parsed, because parsing and
				// duplicate resolution both go through it.
				oConverter.InitEx(m_lib.PRODUCT_SHORT_NAME,
					(!string.IsNullOrEmpty(m_lib.SupEncFilename) ? m_lib.SupEncFilename : System.Type.Missing),
					m_lib.VCARD_PROGID, true, "ZallaVo.CardConverter4Team.Import");

				// Check Cancel
				lock (p.progress)
				{
					if (p.progress.IsCancelled)
					{
						p.hrResult = HResult.Cancel;
						return;
					}
				}

				// Parse vCards
				oCards						= oConverter.LoadMemory(p.arCards, 0, null);
				// If no cards can be parsed, the import ends here without setting hrResult, so it
				// keeps its initial errUnknown.
				if (oCards == null || oCards.Count == 0)
				{
					Log.Error(MODULENAME + ".ImportFolder", "No vcards - invalid argument");
					return;
				}

				// Check Cancel, Set progress status
				lock (p.progress)
				{
					// The parsed card count is the progress total that all later counters add up
					// toward.
					p.progress.cContacts	= oCards.Count;

					if (p.progress.IsCancelled)
					{
						p.hrResult = HResult.Cancel;
						return;
					}
				}

				// Open destination folder
				oService = GetService();

				if (!string.IsNullOrEmpty(oSessionFolderID.id))
				{
					// Kept in the params because batch creation and every per-contact thread save
					// into this folder.
					p.ewsFolderID = new FolderId(oSessionFolderID.id);
				}
				else if (oSessionFolderID.KnownName != null)
				{
					p.ewsFolderID = new FolderId(oSessionFolderID.KnownName.Value);
				}
				else
				{
					throw new Exception("Invalid argument (sFolderID)!");
				}

				this.Log.TimingStart();
				// The bound folder is not kept; a missing folder or rejected credentials fail
				// here, before anything is written.
				Folder.Bind(oService, p.ewsFolderID);
				this.Log.TimingEnd1(MODULENAME + ".ImportFolder", "Folder.Bind");

				// Check Cancel
				lock (p.progress)
				{
					if (p.progress.IsCancelled)
					{
						p.hrResult = HResult.Cancel;
						return;
					}
				}

				// Export server contacts for duplicates resolving
				if (p.eCR != 0)
				{
					Log.Info1(MODULENAME + ".ImportFolder", "before ExportFolderEx");
					// Runs the reduced export synchronously on this worker with the import's
					// converter, filling params4DRExport.mapResultCards with server cards keyed by
					// item id. It resets and updates params4DRExport.progress, not the import's
					// counters.
					ExportFolder(p.params4DRExport, true, oConverter);
					mapServerCards = p.params4DRExport.mapResultCards;
					Log.Info1(MODULENAME + ".ImportFolder", "after  ExportFolderEx");

					lock (p.progress)
					{
						if (p.progress.IsCancelled)
						{
							p.hrResult = HResult.Cancel;
							return;
						}
					}

					// The nested export sees a cancel only through this import's flag, which was
					// tested just above, so a null map here means the export failed.
					if (mapServerCards == null)
					{
						throw new Exception("ExportFolder4DR failed");
					}
				}

				// Resolve duplicates
				if (p.eCR != 0 && mapServerCards.Count + oCards.Count >= 2)
				{
					// Reached only with resolution on and at least two cards across both sides;
					// e.g. one parsed card and an empty folder skip this step.
					byte[] arServerCards = null;
					string[] arServerIDs = null;
					CardConverter4Team.Cards oCardsToImport = null;
					int cSkippedDups = 0;

					if (mapServerCards.Count > 0)
					{
						int iServerID = 0;
						// The cards and ids come from two passes over the same unchanged
						// dictionary, so id i belongs to server card i in the concatenated buffer.
						// With an empty folder, both stay null.
						arServerCards = Tools.ConcatCards(Log, mapServerCards.Values);
						arServerIDs = new string[mapServerCards.Count];
						foreach (KeyValuePair<string, byte[]> pair in mapServerCards)
						{
							arServerIDs[iServerID++] = pair.Key;
						}
					}

					this.Log.TimingStart();
					// DR returns the cards still to create, the cards that replace a server item
					// (each tagged with that item's id), and the number of duplicates skipped.
					oConverter.DR(oCards, arServerCards, arServerIDs, (CardConverter4Team.EDRMethod)p.eCR, out oCardsToImport, out oCardsToOverwrite, out cSkippedDups, null);
					this.Log.TimingEnd1(MODULENAME + ".ImportFolder", "CardConverter4Team.DR" + string.Format("(ClientCards = {0}, ServerCards = {1})", oCards.Count, mapServerCards.Count));

					// The parsed set is released and replaced by the set still to create.
					ReleaseComObject(oCards);
					oCards = oCardsToImport;
					oCardsToImport = null;

					lock (p.progress)
					{
						// Assigned rather than added, because no card has been processed before
						// this point.
						p.progress.iContact = cSkippedDups;
						p.progress.cStatsSkippedAll += cSkippedDups;
						p.progress.cStatsSkippedDups += cSkippedDups;

						if (p.progress.IsCancelled)
						{
							p.hrResult = HResult.Cancel;
							return;
						}
					}
				}

				// Copy cards to the safe list
				p.lstSafeCards = new SafeCardContactSortedList();

				// Cards to create come first, then cards to overwrite, in one index range; with 3
				// to create and 2 to overwrite, iCard 3 reads overwrite item 0 and its tag.
				int cCards = (oCards == null) ? 0 : oCards.Count;
				int cCardsToOverwrite = (oCardsToOverwrite == null) ? 0 : oCardsToOverwrite.Count;

				for (int iCard = 0; iCard < cCards + cCardsToOverwrite; iCard++)
				{
					CardConverter4Team.CardContact oCardContact = null;
					string sID2Overwrite = string.Empty;

					try
					{
						if (iCard < cCards)
						{
							oCardContact = oCards.get_ItemContact(iCard);
						}
						else
						{
							oCardContact = oCardsToOverwrite.get_ItemContact(iCard - cCards);
							sID2Overwrite = oCardsToOverwrite.get_Tag(iCard - cCards);
						}

						// A card that cannot be wrapped counts as processed and as an error; the
						// COM card is released in finally either way.
						var oSafeCard = new SafeCardContact(oCardContact, sID2Overwrite);
						p.lstSafeCards.Add(oSafeCard);
					}
					catch (Exception oException)
					{
						Log.Error(MODULENAME + ".ImportFolder", oException, "CreateSafeCardContact(" + iCard.ToString() + ")");

						lock (p.progress)
						{
							p.progress.iContact++;
							p.progress.cStatsErrors++;
						}
					}
					finally
					{
						if (oCardContact != null)
						{
							ReleaseComObject(oCardContact);
							oCardContact = null;
						}
					}
				}

				Log.InfoFormat1(MODULENAME + ".ImportFolder"
					, "CardsLists2Import:\n\tCards1NooPhotoToCreate.Count = {0}\n\tCards2NooPhotoToOvrwrt.Count = {1}\n\tCards3HasPhotoToCreate.Count = {2}\n\tCards4HasPhotoToOvrwrt.Count = {3}"
					, p.lstSafeCards.Cards1NooPhotoToCreate.Count
					, p.lstSafeCards.Cards2NooPhotoToOvrwrt.Count
					, p.lstSafeCards.Cards3HasPhotoToCreate.Count
					, p.lstSafeCards.Cards4HasPhotoToOvrwrt.Count);

				// The collections are released as soon as the cards are wrapped; setting them to
				// null keeps finally from releasing them again.
				if (oCards != null)
				{
					ReleaseComObject(oCards);
					oCards = null;
				}

				if (oCardsToOverwrite != null)
				{
					ReleaseComObject(oCardsToOverwrite);
					oCardsToOverwrite = null;
				}

				// Limit the number of contacts
				if (p.cMaxContacts > 0 && p.lstSafeCards.Count > p.cMaxContacts)
				{
					// Cards beyond cMaxContacts are removed from the wrapped list and counted as
					// skipped and processed; e.g. 80 cards with a limit of 50 remove 30.
					int cSkipped = p.lstSafeCards.Count - p.cMaxContacts;

					for (int i = 0; i < cSkipped; i++)
					{
						// Removing index cMaxContacts repeatedly drops every entry from that
						// position on.
						p.lstSafeCards.RemoveAt(p.cMaxContacts);
					}

					lock (p.progress)
					{
						p.progress.cStatsSkippedAll += cSkipped;
						p.progress.iContact += cSkipped;

						if (p.progress.IsCancelled)
						{
							p.hrResult = HResult.Cancel;
							return;
						}
					}
				}

				// Shared cursor into lstSafeCards: batch creation advances it over the no-photo
				// cards, then the per-contact threads take the rest from wherever it stands.
				p.iSafeCard = 0;

				// Contacts without photo are created in packets
				if (p.lstSafeCards.CountNoPhoto > 0 && p.cMaxContacts <= 0)
				{
					// Packets are used only when there is no limit; with a limit, every card goes
					// through the one-by-one path on a single thread.
					ImportContactsWithNoPhoto(p);

					lock (p.progress)
					{
						if (p.progress.IsCancelled)
						{
							p.hrResult = HResult.Cancel;
							return;
						}
					}
				}

				// The rest are created one by one
				if (p.lstSafeCards_RestCount > 0)
				{
					// One thread per 5 remaining cards, capped at 2 and at least 1; e.g. 7
					// remaining give 1 thread and 12 give 2. A limit forces a single thread.
					int cThreads = p.lstSafeCards_RestCount / IMPORT_MIN_CONTACTS_PER_THREAD;
					if (cThreads > IMPORT_MAX_THREADS_COUNT)
					{
						cThreads = IMPORT_MAX_THREADS_COUNT;
					}
					if (cThreads <= 0)
					{
						cThreads = 1;
					}
					if (p.cMaxContacts > 0)
					{
						cThreads = 1;
					}

					lock (p.lstExtraThreads)
					{
						// Starts at 1 because this worker is itself the first thread; each extra
						// thread is added under the lock so the polling loop finds it.
						for (int iThread = 1; iThread < cThreads; iThread++)
						{
							Log.Info1(MODULENAME + ".ImportFolder", "Creating extra thread to speed-up final import stage");

							var oExtraThread = new System.Threading.Thread(ImportContacts_ThreadProc);
							oExtraThread.Start(p);
							p.lstExtraThreads.Add(oExtraThread);
						}
					}

					// This worker takes cards too. It returns when the cursor passes the end,
					// while extra threads may still be working; ImportFolderMT waits for them.
					ImportContacts(p);
				}

				// A cancelled import keeps its Cancel.
				if (p.hrResult != HResult.Cancel)
				{
					p.hrResult = HResult.OK;
				}
			}
			catch (System.Threading.ThreadAbortException)
			{
				p.hrResult                  = HResult.Abort;
			}
			catch (Exception oException)
			{
				var requestException = oException as Microsoft.Exchange.WebServices.Data.ServiceRequestException;
				var statusCode = (requestException != null) ? Tools.ServiceRequestException_ResponseCode(requestException) : (HttpStatusCode?)null;

				if (statusCode != null && statusCode.Value == HttpStatusCode.Unauthorized)
				{
					p.hrResult = HResult.errUnauthorized;
				}
				else
				{
					p.hrResult = HResult.errUnknown;
					Log.Error(MODULENAME + ".ImportFolder", oException);
				}
			}
			finally
			{
				if (oCards != null)
				{
					ReleaseComObject(oCards);
					oCards = null;
				}

				if (oCardsToOverwrite != null)
				{
					ReleaseComObject(oCardsToOverwrite);
					oCardsToOverwrite = null;
				}

				if (oConverter != null)
				{
					ReleaseComObject(oConverter);
					oConverter = null;
				}
			}
		}

		/// <summary>
		/// Entry point for extra import threads; each frees its own cached service when it ends.
		/// </summary>
		private void ImportContacts_ThreadProc(object p)
		{
			try
			{
				ImportContacts((TImportFolderParams)p);
			}
			catch (System.Threading.ThreadAbortException)
			{
			}
			catch (Exception e)
			{
				Log.Error(MODULENAME + ".ImportContacts_ThreadProc", e);
			}
			finally
			{
				FreeService(System.Threading.Thread.CurrentThread.ManagedThreadId);
			}
		}

		// Import contacts one by one, shared between threads
		private void ImportContacts(TImportFolderParams p)
		{
			// Takes cards one at a time through the shared cursor, builds and saves each contact,
			// and collects the ids of replaced server items, deleting them in groups of 10. Ends
			// when the cursor passes the end or a cancel is seen; several threads can run it at
			// once.
			ExchangeService oService = null;
			// Per-thread list of server items whose replacements now exist.
			var lstId2Delete = new List<ItemId>();

			while (true)
			{
				int nResult = -1;
				int iSafeCard = -1;
				SafeCardContact oSafeCard = null;
				Contact oContact = null;

				// Take next card
				lock (p.lstSafeCards)
				{
					if (p.iSafeCard >= p.lstSafeCards.Count)
					{
						break;
					}

					// The post-increment under the lock hands each index to exactly one thread.
					iSafeCard = p.iSafeCard++;
					oSafeCard = p.lstSafeCards[iSafeCard];
				}

				if (oService == null)
				{
					// Fetched on first use by the thread running this loop, so each thread gets
					// its own service.
					oService = GetService();
				}

				Log.TimingStart();
				try
				{
					oContact = InitContact(oService, oSafeCard);
					if (oContact == null)
					{
						nResult = -1;
					}
					else
					{
						// Saves the new contact into the target folder; nResult 0 marks success
						// and -1 failure.
						oContact.Save(p.ewsFolderID);
						nResult = 0;
					}

					// Don't delete the server contact, if the new one is not created
					if (oContact != null && !string.IsNullOrEmpty(oSafeCard.ID2OVERWRITE))
					{
						// Reached only when the contact was built and saved, since a throwing Save
						// skips this line; a failed create keeps its server item.
						lstId2Delete.Add(new ItemId(oSafeCard.ID2OVERWRITE));
					}
				}
				catch (System.Threading.ThreadAbortException)
				{
				}
				catch (Exception oException)
				{
					nResult = -1;
					Log.Error(MODULENAME + ".ImportContacts.SaveContact", oException, iSafeCard.ToString());
				}
				Log.TimingEnd(MODULENAME + ".ImportContacts", string.Format(" Contact[{0}] (Photo = {1}, Overwrite = {2}, Result = {3}) "
					, iSafeCard
					, oSafeCard.PhotoSize <= 0 ? " no" : "yes"
					, string.IsNullOrEmpty(oSafeCard.ID2OVERWRITE) ? " no" : "yes"
					, nResult == 0 ? "OK" : "ERROR"));

				// Delete overwritten contacts
				if (lstId2Delete.Count >= 10)
				{
					// Deleting in groups of 10 saves round-trips; whatever is left is deleted
					// after the loop.
					DeleteItems(oService, lstId2Delete);
					lstId2Delete.Clear();
				}

				lock (p.progress)
				{
					p.progress.iContact++;

					if (nResult == 0)
					{
						p.progress.cStatsSuccess++;
					}
					else if (nResult > 0)
					{
						p.progress.cStatsSkippedAll++;
					}
					else
					{
						p.progress.cStatsErrors++;
					}

					if (p.progress.IsCancelled)
					{
						p.hrResult = HResult.Cancel;
						// Leaving the loop rather than returning lets the pending deletions below
						// still run after a cancel.
						break;
					}
				}
			}

			if (lstId2Delete.Count > 0)
			{
				DeleteItems(oService, lstId2Delete);
				lstId2Delete.Clear();
			}
		}

		// Import contacts without photo in packets
		private void ImportContactsWithNoPhoto(TImportFolderParams p)
		{
			// Creates the wrapped no-photo cards in two passes, first the new ones and then the
			// overwrites, in packets of up to 50 per CreateItems call, deleting replaced server
			// items after each packet. It runs on the worker before any extra thread exists, which
			// is why the cursor is advanced here without a lock.
			ExchangeService oService = null;

			oService = GetService();

			for (int iList = 1; iList <= 2; iList++)
			{
				List<SafeCardContact> lstSafeCards = (iList == 1) ? p.lstSafeCards.Cards1NooPhotoToCreate : p.lstSafeCards.Cards2NooPhotoToOvrwrt;
				bool bOverwrite = (iList == 2);

				for (int iFrom = 0; iFrom < lstSafeCards.Count; iFrom += IMPORT_MAX_CONTACTS_PER_PACKET)
				{
					int cCount = -1;
					int cErrors = 0;
					List<Contact> lstContacts = null;
					List<ItemId> lstId2Overwrite = null;

					// Packet size: 120 cards give packets of 50, 50 and 20.
					cCount = (iFrom + IMPORT_MAX_CONTACTS_PER_PACKET <= lstSafeCards.Count) ? IMPORT_MAX_CONTACTS_PER_PACKET : lstSafeCards.Count - iFrom;

					lstContacts = InitContacts(oService, lstSafeCards, iFrom, cCount, out lstId2Overwrite);
					// Cards that could not be built count as errors before the request is sent.
					cErrors = cCount - lstContacts.Count;

					if (lstContacts.Count > 0)
					{
						if (!bOverwrite)
						{
							// New-card packets should yield no overwrite ids, since InitContacts
							// returns null for the list when all ids are empty. Overwrite packets
							// should yield one id per built contact.
							Log.Assert(lstId2Overwrite == null || lstId2Overwrite.Count == 0, MODULENAME + ".ImportContactsWithNoPhoto", "OverwriteList1");
						}
						else
						{
							Log.Assert(lstId2Overwrite != null && lstId2Overwrite.Count == lstContacts.Count, MODULENAME + ".ImportContactsWithNoPhoto", "OverwriteList2");
						}

						try
						{
							ServiceResponseCollection<ServiceResponse> colResponse = null;

							Log.TimingStart();
							colResponse = oService.CreateItems(lstContacts, p.ewsFolderID, null, null);
							Log.TimingEnd(MODULENAME + ".ImportContactsWithNoPhoto", string.Format("CreateItems({0})", lstContacts.Count));

							Log.Assert(colResponse.Count == lstContacts.Count, MODULENAME + ".ImportContactsWithNoPhoto", "748");

							// Walks the responses from last to first, so removing a failed entry
							// from the id list keeps the lower indexes aligned with their
							// responses; a failed create thus keeps its server item.
							for (int iResponse = colResponse.Count - 1; iResponse >= 0; iResponse--)
							{
								ServiceResponse oResponse = colResponse[iResponse];
								if (oResponse.Result != ServiceResult.Success)
								{
									cErrors++;

									// Don't delete the server contact, if the new one is not created
									if (lstId2Overwrite != null)
									{
										if (iResponse < lstId2Overwrite.Count)
										{
											lstId2Overwrite.RemoveAt(iResponse);
										}
										else
										{
											Log.Assert(false, MODULENAME + ".ImportContactsWithNoPhoto", "764");
										}
									}

									Log.ErrorFormat(MODULENAME + ".ImportContactsWithNoPhoto", (int)oResponse.ErrorCode
										, ".CreateItems.Response[?]:\n\t.ErrorCode = {1}\n\t.ErrorMessage = {2}"
										, 0, oResponse.ErrorCode.ToString(), oResponse.ErrorMessage);
								}
							}
						}
						catch (System.Threading.ThreadAbortException)
						{
						}
						catch (Exception oException)
						{
							// A thrown request counts the whole packet as failed and cancels every
							// deletion for it.
							cErrors = cCount;
							lstId2Overwrite = null;
							Log.Error(MODULENAME + ".ImportContactsWithNoPhoto", oException, "CreateItems");
						}

						// Delete overwritten contacts
						int cId2Delete = (lstId2Overwrite == null) ? 0 : lstId2Overwrite.Count;
						// Null ids, which appear when cards with and without an overwrite target
						// share a packet, are dropped from the end backwards so the remaining
						// indexes stay valid.
						for (int iId = cId2Delete - 1; iId >= 0; iId--)
						{
							if (lstId2Overwrite[iId] == null)
							{
								Log.Assert(false, MODULENAME + ".ImportContactsWithNoPhoto", "788");
								lstId2Overwrite.RemoveAt(iId);
								cId2Delete--;
							}
						}

						if (cId2Delete > 0)
						{
							DeleteItems(oService, lstId2Overwrite);
						}
					}

					// The cursor moves by the whole packet, whatever the outcome of each card.
					p.iSafeCard += cCount;

					lock (p.progress)
					{
						// Successes are the packet size minus build and create failures; e.g. 50
						// cards with 2 not built and 1 rejected give 47.
						p.progress.cStatsSuccess += cCount - cErrors;
						p.progress.cStatsErrors += cErrors;
						p.progress.iContact += cCount;

						if (p.progress.IsCancelled)
						{
							p.hrResult = HResult.Cancel;
							return;
						}
					}
				}
			}

			// After both passes the cursor must stand at CountNoPhoto; otherwise this is asserted
			// and the cursor is moved there, so one-by-one creation starts at the right card.
			if (p.iSafeCard != p.lstSafeCards.CountNoPhoto)
			{
				Log.Assert(false, MODULENAME + ".ImportContactsWithNoPhoto", "p.iSafeCard");
				p.iSafeCard = p.lstSafeCards.CountNoPhoto;
			}
		}

		/// <summary>
		/// Moves the given items to Deleted Items in one request and logs each failed response;
		/// exceptions are logged instead of reaching the caller.
		/// </summary>
		private void DeleteItems(ExchangeService oService, List<ItemId> lstItemId)
		{
			if (lstItemId == null || lstItemId.Count == 0)
			{
				return;
			}

			try
			{
				ServiceResponseCollection<ServiceResponse> colResponse = null;

				Log.TimingStart();
				colResponse = oService.DeleteItems(lstItemId, DeleteMode.MoveToDeletedItems, null, null);
				Log.TimingEnd(MODULENAME + ".DeleteItems", string.Format("DeleteItems({0})", lstItemId.Count));

				Log.Assert(colResponse.Count == lstItemId.Count, MODULENAME + ".DeleteItems", "866");

				for (int i = 0; i < colResponse.Count; i++)
				{
					ServiceResponse oResponse = colResponse[i];
					if (oResponse.Result != ServiceResult.Success)
					{
						Log.ErrorFormat(MODULENAME + ".DeleteItems", (int)oResponse.ErrorCode
							, ".Response[{0}]:\n\t.ErrorCode = {1}\n\t.ErrorMessage = {2}"
							, i, oResponse.ErrorCode.ToString(), oResponse.ErrorMessage);
					}
				}
			}
			catch (System.Threading.ThreadAbortException)
			{
			}
			catch (Exception oException)
			{
				Log.Error(MODULENAME + ".DeleteItems", oException);
			}
		}

		/// <summary>
		/// Builds the contacts for one packet and a parallel list of overwrite ids, with one entry
		/// per built contact and null where the card has none. Cards that fail to build are left
		/// out of both lists. When no built card has an overwrite id, the id list is returned as
		/// null.
		/// </summary>
		private List<Contact> InitContacts(
			ExchangeService			oService,
			List<SafeCardContact>	lstSafeContacts,
			int						iFrom,
			int						cCount,
			out List<ItemId>		lstId2Overwrite
		)
		{
			List<Contact> lstResult = null;
			int cEmptyId2Overwrite = 0;

			lstResult = new List<Contact>();
			lstId2Overwrite = new List<ItemId>();

			// Clamps the range to the list; iFrom 100 and cCount 50 on 120 cards builds 20.
			if (cCount > lstSafeContacts.Count - iFrom)
			{
				cCount = lstSafeContacts.Count - iFrom;
			}

			for (int i = iFrom, iLast = iFrom + cCount - 1; i <= iLast; i++)
			{
				SafeCardContact oSafeCard = lstSafeContacts[i];
				Contact oContact = InitContact(oService, oSafeCard);

				if (oContact != null)
				{
					lstResult.Add(oContact);

					if (!string.IsNullOrEmpty(oSafeCard.ID2OVERWRITE))
					{
						lstId2Overwrite.Add(new ItemId(oSafeCard.ID2OVERWRITE));
					}
					else
					{
						lstId2Overwrite.Add(null);
						cEmptyId2Overwrite++;
					}
				}
			}

			// A mix of empty and set ids is only logged; the nulls stay, and the caller strips
			// them before deleting.
			if (cEmptyId2Overwrite > 0)
			{
				if (cEmptyId2Overwrite == lstId2Overwrite.Count)
				{
					lstId2Overwrite = null;
				}
				else
				{
					Log.Error(MODULENAME + ".InitContacts", 0, "some Id2Overwrite is empty");
				}
			}

			return lstResult;
		}

		// Input : a card contact
		// Output: a new server contact filled with the card data
		private Contact InitContact(ExchangeService oService, SafeCardContact oCardContact)
		{
			// Maps a card onto a new, unsaved Contact bound to the service, leaving a field unset
			// when the card's value is empty. Any exception gives null, which callers count as an
			// error.
			Contact oContact = null;

			// Separator of inner collections
			var sListSep = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;

			try
			{
				oContact = new Contact(oService);
				// The file-as order is fixed to surname, comma, given name for every imported
				// contact.
				oContact.FileAsMapping = FileAsMapping.SurnameCommaGivenName;

				if (!string.IsNullOrEmpty(oCardContact.FirstName))
				{
					oContact.GivenName = oCardContact.FirstName;
				}
				if (!string.IsNullOrEmpty(oCardContact.MiddleName))
				{
					oContact.MiddleName = oCardContact.MiddleName;
				}
				if (!string.IsNullOrEmpty(oCardContact.LastName))
				{
					oContact.Surname = oCardContact.LastName;
				}
				if (!string.IsNullOrEmpty(oCardContact.Title))
				{
					oContact.SetExtendedProperty(Tools.prTitle, oCardContact.Title);
				}
				if (!string.IsNullOrEmpty(oCardContact.Suffix))
				{
					oContact.Generation = oCardContact.Suffix;
				}
				// FormattedName becomes the display name only for cards with no structured name
				// part at all; otherwise DisplayName is not set here.
				if (!string.IsNullOrEmpty(oCardContact.FormattedName)
					&& string.IsNullOrEmpty(oCardContact.FirstName)
					&& string.IsNullOrEmpty(oCardContact.MiddleName)
					&& string.IsNullOrEmpty(oCardContact.LastName)
					&& string.IsNullOrEmpty(oCardContact.Title)
					&& string.IsNullOrEmpty(oCardContact.Suffix))
				{
					oContact.DisplayName = oCardContact.FormattedName;
				}
				if (!string.IsNullOrEmpty(oCardContact.NickName))
				{
					oContact.NickName = oCardContact.NickName;
				}
				if (!string.IsNullOrEmpty(oCardContact.CompanyName))
				{
					oContact.CompanyName = oCardContact.CompanyName;
				}
				if (!string.IsNullOrEmpty(oCardContact.Department))
				{
					oContact.Department = oCardContact.Department;
				}
				if (!string.IsNullOrEmpty(oCardContact.JobTitle))
				{
					oContact.JobTitle = oCardContact.JobTitle;
				}
				if (!string.IsNullOrEmpty(oCardContact.Body))
				{
					oContact.Body = new MessageBody(BodyType.Text, oCardContact.Body);
				}
				if (!string.IsNullOrEmpty(oCardContact.Profession))
				{
					oContact.Profession = oCardContact.Profession;
				}
				if (oCardContact.Birthday.HasValue)
				{
					// Converted to UTC; ExportContact converts it back to local time.
					oContact.SetExtendedProperty(Tools.prBirthdayUtc, oCardContact.Birthday.Value.ToUniversalTime());
				}

				// Fill "Business address", "Home address" and "Other address"
				for (int iAddress = 0; iAddress < 3; iAddress++)
				{
					SafeCardContact.Address oAddress = null;
					PhysicalAddressKey eAddressKey = default(PhysicalAddressKey);
					ExtendedPropertyDefinition prPostOfficeBox = null;
					PhysicalAddressEntry oEntry = null;
					bool bEntryExists = false;
					bool bEntryFilled = false;

					// Indexes 0, 1 and 2 select the business, home and other address, each with
					// its matching post-office-box property.
					switch (iAddress)
					{
						case 0:
							eAddressKey = PhysicalAddressKey.Business;
							oAddress = oCardContact.BusinessAddress;
							prPostOfficeBox = Tools.prBusinessAddressPostOfficeBox;
							break;
						case 1:
							eAddressKey = PhysicalAddressKey.Home;
							oAddress = oCardContact.HomeAddress;
							prPostOfficeBox = Tools.prHomeAddressPostOfficeBox;
							break;
						case 2:
							eAddressKey = PhysicalAddressKey.Other;
							oAddress = oCardContact.OtherAddress;
							prPostOfficeBox = Tools.prOtherAddressPostOfficeBox;
							break;
						default:
							Log.Assert(false, MODULENAME + ".InitContact", "361");
							break;
					}

					if (oAddress != null)
					{
						// An existing entry is filled in place. A new one is attached only if at
						// least one field was set, so an all-empty address adds nothing.
						oContact.PhysicalAddresses.TryGetValue(eAddressKey, out oEntry);
						bEntryExists = (oEntry != null);
						if (oEntry == null)
						{
							oEntry = new PhysicalAddressEntry();
						}

						if (!string.IsNullOrEmpty(oAddress.Street))
						{
							oEntry.Street = oAddress.Street;
							bEntryFilled = true;
						}
						if (!string.IsNullOrEmpty(oAddress.City))
						{
							oEntry.City = oAddress.City;
							bEntryFilled = true;
						}
						if (!string.IsNullOrEmpty(oAddress.State))
						{
							oEntry.State = oAddress.State;
							bEntryFilled = true;
						}
						if (!string.IsNullOrEmpty(oAddress.PostalCode))
						{
							oEntry.PostalCode = oAddress.PostalCode;
							bEntryFilled = true;
						}
						if (!string.IsNullOrEmpty(oAddress.Country))
						{
							oEntry.CountryOrRegion = oAddress.Country;
							bEntryFilled = true;
						}

						if (!bEntryExists && bEntryFilled)
						{
							oContact.PhysicalAddresses[eAddressKey] = oEntry;
						}

						// Office location is taken only from the business address, the one address
						// ExportContact writes it into.
						if (eAddressKey == PhysicalAddressKey.Business && !string.IsNullOrEmpty(oAddress.OfficeLocation))
						{
							oContact.OfficeLocation = oAddress.OfficeLocation;
						}

						// The post-office box is stored even when the rest of the address is
						// empty.
						if (!string.IsNullOrEmpty(oAddress.PostOfficeBox))
						{
							oContact.SetExtendedProperty(prPostOfficeBox, oAddress.PostOfficeBox);
						}
					}
				}

				// -1 means no selected mailing address; any other value is cast directly to
				// PhysicalAddressIndex.
				if (oCardContact.SelectedMailingAddress != -1)
				{
					oContact.PostalAddressIndex = (PhysicalAddressIndex)oCardContact.SelectedMailingAddress;
				}

				// Fill telephone numbers
				if (!string.IsNullOrEmpty(oCardContact.BusinessTelephoneNumber))
				{
					oContact.PhoneNumbers[PhoneNumberKey.BusinessPhone] = oCardContact.BusinessTelephoneNumber;
				}
				if (!string.IsNullOrEmpty(oCardContact.Business2TelephoneNumber))
				{
					oContact.PhoneNumbers[PhoneNumberKey.BusinessPhone2] = oCardContact.Business2TelephoneNumber;
				}
				if (!string.IsNullOrEmpty(oCardContact.BusinessFaxNumber))
				{
					oContact.PhoneNumbers[PhoneNumberKey.BusinessFax] = oCardContact.BusinessFaxNumber;
				}
				if (!string.IsNullOrEmpty(oCardContact.HomeTelephoneNumber))
				{
					oContact.PhoneNumbers[PhoneNumberKey.HomePhone] = oCardContact.HomeTelephoneNumber;
				}
				if (!string.IsNullOrEmpty(oCardContact.Home2TelephoneNumber))
				{
					oContact.PhoneNumbers[PhoneNumberKey.HomePhone2] = oCardContact.Home2TelephoneNumber;
				}
				if (!string.IsNullOrEmpty(oCardContact.HomeFaxNumber))
				{
					oContact.PhoneNumbers[PhoneNumberKey.HomeFax] = oCardContact.HomeFaxNumber;
				}
				if (!string.IsNullOrEmpty(oCardContact.MobileTelephoneNumber))
				{
					oContact.PhoneNumbers[PhoneNumberKey.MobilePhone] = oCardContact.MobileTelephoneNumber;
				}
				if (!string.IsNullOrEmpty(oCardContact.CarTelephoneNumber))
				{
					oContact.PhoneNumbers[PhoneNumberKey.CarPhone] = oCardContact.CarTelephoneNumber;
				}
				if (!string.IsNullOrEmpty(oCardContact.PagerNumber))
				{
					oContact.PhoneNumbers[PhoneNumberKey.Pager] = oCardContact.PagerNumber;
				}
				if (!string.IsNullOrEmpty(oCardContact.ISDNNumber))
				{
					oContact.PhoneNumbers[PhoneNumberKey.Isdn] = oCardContact.ISDNNumber;
				}
				if (!string.IsNullOrEmpty(oCardContact.PrimaryTelephoneNumber))
				{
					oContact.PhoneNumbers[PhoneNumberKey.PrimaryPhone] = oCardContact.PrimaryTelephoneNumber;
				}
				if (!string.IsNullOrEmpty(oCardContact.OtherTelephoneNumber))
				{
					oContact.PhoneNumbers[PhoneNumberKey.OtherTelephone] = oCardContact.OtherTelephoneNumber;
				}
				if (!string.IsNullOrEmpty(oCardContact.OtherFaxNumber))
				{
					oContact.PhoneNumbers[PhoneNumberKey.OtherFax] = oCardContact.OtherFaxNumber;
				}
				if (!string.IsNullOrEmpty(oCardContact.AssistantTelephoneNumber))
				{
					oContact.PhoneNumbers[PhoneNumberKey.AssistantPhone] = oCardContact.AssistantTelephoneNumber;
				}
				if (!string.IsNullOrEmpty(oCardContact.CompanyMainTelephoneNumber))
				{
					oContact.PhoneNumbers[PhoneNumberKey.CompanyMainPhone] = oCardContact.CompanyMainTelephoneNumber;
				}
				if (!string.IsNullOrEmpty(oCardContact.CallbackTelephoneNumber))
				{
					oContact.PhoneNumbers[PhoneNumberKey.Callback] = oCardContact.CallbackTelephoneNumber;
				}
				if (!string.IsNullOrEmpty(oCardContact.RadioTelephoneNumber))
				{
					oContact.PhoneNumbers[PhoneNumberKey.RadioPhone] = oCardContact.RadioTelephoneNumber;
				}
				if (!string.IsNullOrEmpty(oCardContact.TTYTDDTelephoneNumber))
				{
					oContact.PhoneNumbers[PhoneNumberKey.TtyTddPhone] = oCardContact.TTYTDDTelephoneNumber;
				}
				if (!string.IsNullOrEmpty(oCardContact.TelexNumber))
				{
					oContact.PhoneNumbers[PhoneNumberKey.Telex] = oCardContact.TelexNumber;
				}

				// Fill "Email",	"Email 2",	"Email 3"
				if (!string.IsNullOrEmpty(oCardContact.Email1) || !string.IsNullOrEmpty(oCardContact.Email2) || !string.IsNullOrEmpty(oCardContact.Email3))
				{
					// One display name serves all three e-mails: first, middle, last and suffix
					// joined by spaces, else FormattedName, else CompanyName. E.g. "First Last"
					// with address M gives "First Last (M)"; with no name at all it is just M.
					string sName = string.Empty;
					string sNameFormat = null;

					if (!string.IsNullOrEmpty(oCardContact.FirstName))
					{
						sName += string.Format("{1}{0}", oCardContact.FirstName, sName.Length > 0 ? " " : "");
					}
					if (!string.IsNullOrEmpty(oCardContact.MiddleName))
					{
						sName += string.Format("{1}{0}", oCardContact.MiddleName, sName.Length > 0 ? " " : "");
					}
					if (!string.IsNullOrEmpty(oCardContact.LastName))
					{
						sName += string.Format("{1}{0}", oCardContact.LastName, sName.Length > 0 ? " " : "");
					}
					if (!string.IsNullOrEmpty(oCardContact.Suffix))
					{
						sName += string.Format("{1}{0}", oCardContact.Suffix, sName.Length > 0 ? " " : "");
					}
					if (string.IsNullOrEmpty(sName) && !string.IsNullOrEmpty(oCardContact.FormattedName))
					{
						sName = oCardContact.FormattedName;
					}
					if (string.IsNullOrEmpty(sName) && !string.IsNullOrEmpty(oCardContact.CompanyName))
					{
						sName = oCardContact.CompanyName;
					}

					if (string.IsNullOrEmpty(sName))
					{
						sNameFormat = "{0}";
					}
					else
					{
						// Braces in the name are doubled so string.Format keeps them literal and
						// {0} stays the only placeholder, for the address.
						sNameFormat = string.Format("{0} ({{0}})", sName.Replace("{", "{{").Replace("}", "}}"));
					}

					if (!string.IsNullOrEmpty(oCardContact.Email1))
					{
						sName = string.Format(sNameFormat, oCardContact.Email1);
						oContact.EmailAddresses[EmailAddressKey.EmailAddress1] = new EmailAddress(sName, oCardContact.Email1);
					}
					if (!string.IsNullOrEmpty(oCardContact.Email2))
					{
						sName = string.Format(sNameFormat, oCardContact.Email2);
						oContact.EmailAddresses[EmailAddressKey.EmailAddress2] = new EmailAddress(sName, oCardContact.Email2);
					}
					if (!string.IsNullOrEmpty(oCardContact.Email3))
					{
						sName = string.Format(sNameFormat, oCardContact.Email3);
						oContact.EmailAddresses[EmailAddressKey.EmailAddress3] = new EmailAddress(sName, oCardContact.Email3);
					}
				}

				// Only one IM address is read from the card, and it goes into slot 1.
				if (!string.IsNullOrEmpty(oCardContact.IMAddress))
				{
					oContact.ImAddresses[ImAddressKey.ImAddress1] = oCardContact.IMAddress;
				}

				// Fill "Categories"
				if (!string.IsNullOrEmpty(oCardContact.Categories))
				{
					// Split on the culture's list separator, the same one ExportContact joins
					// with; entries are trimmed and empty ones dropped, e.g. "A; ;B" with ";"
					// gives A and B.
					string[] arCategories = oCardContact.Categories.Split(new string[] { sListSep }, StringSplitOptions.None);

					oContact.Categories.Clear();
					for (int i = 0, cCategories = (arCategories == null) ? 0 : arCategories.Length; i < cCategories; i++)
					{
						string sCateg = (arCategories[i] ?? string.Empty).Trim();
						if (sCateg.Length > 0)
						{
							oContact.Categories.Add(sCateg);
						}
					}
				}

				if (!string.IsNullOrEmpty(oCardContact.ManagerName))
				{
					oContact.Manager = oCardContact.ManagerName;
				}
				if (!string.IsNullOrEmpty(oCardContact.AssistantName))
				{
					oContact.AssistantName = oCardContact.AssistantName;
				}
				if (!string.IsNullOrEmpty(oCardContact.Spouse))
				{
					oContact.SpouseName = oCardContact.Spouse;
				}

				// Fill "Children"
				if (!string.IsNullOrEmpty(oCardContact.Children))
				{
					// Children are split the same way as categories.
					string[] arChildren = oCardContact.Children.Split(new string[] { sListSep }, StringSplitOptions.None);

					oContact.Children.Clear();
					for (int i = 0, cChildren = (arChildren == null) ? 0 : arChildren.Length; i < cChildren; i++)
					{
						string sChild = (arChildren[i] ?? string.Empty).Trim();
						if (sChild.Length > 0)
						{
							oContact.Children.Add(sChild);
						}
					}
				}

				if (!string.IsNullOrEmpty(oCardContact.BusinessHomePage))
				{
					oContact.SetExtendedProperty(Tools.prBusinessHomePage, oCardContact.BusinessHomePage);
				}
				if (!string.IsNullOrEmpty(oCardContact.PersonalHomePage))
				{
					oContact.SetExtendedProperty(Tools.prPersonalHomePage, oCardContact.PersonalHomePage);
				}
				if (oCardContact.Anniversary.HasValue)
				{
					oContact.SetExtendedProperty(Tools.prAnniversaryUtc, oCardContact.Anniversary.Value.ToUniversalTime());
				}
				if (!string.IsNullOrEmpty(oCardContact.NetMeetingNames))
				{
					// Written as a one-element array, the inverse of ExportContact taking entry 0.
					oContact.SetExtendedProperty(Tools.prNetMeetingNames, new string[] { oCardContact.NetMeetingNames });
				}
				if (!string.IsNullOrEmpty(oCardContact.InternetFreeBusyAddress))
				{
					oContact.SetExtendedProperty(Tools.prInternetFreeBusyAddress, oCardContact.InternetFreeBusyAddress);
				}
				if (!string.IsNullOrEmpty(oCardContact.User1))
				{
					oContact.SetExtendedProperty(Tools.prUser1, oCardContact.User1);
				}
				if (!string.IsNullOrEmpty(oCardContact.User2))
				{
					oContact.SetExtendedProperty(Tools.prUser2, oCardContact.User2);
				}
				if (!string.IsNullOrEmpty(oCardContact.User3))
				{
					oContact.SetExtendedProperty(Tools.prUser3, oCardContact.User3);
				}
				if (!string.IsNullOrEmpty(oCardContact.User4))
				{
					oContact.SetExtendedProperty(Tools.prUser4, oCardContact.User4);
				}
				if (!string.IsNullOrEmpty(oCardContact.Hobby))
				{
					oContact.SetExtendedProperty(Tools.prHobby, oCardContact.Hobby);
				}
				if (!string.IsNullOrEmpty(oCardContact.YomiFirstName))
				{
					oContact.SetExtendedProperty(Tools.prYomiFirstName, oCardContact.YomiFirstName);
				}
				if (!string.IsNullOrEmpty(oCardContact.YomiLastName))
				{
					oContact.SetExtendedProperty(Tools.prYomiLastName, oCardContact.YomiLastName);
				}
				if (!string.IsNullOrEmpty(oCardContact.Account))
				{
					oContact.SetExtendedProperty(Tools.prAccount, oCardContact.Account);
				}
				if (!string.IsNullOrEmpty(oCardContact.BillingInformation))
				{
					oContact.SetExtendedProperty(Tools.prBillingInformation, oCardContact.BillingInformation);
				}
				if (!string.IsNullOrEmpty(oCardContact.GovernmentIDNumber))
				{
					oContact.SetExtendedProperty(Tools.prGovernmentIDNumber, oCardContact.GovernmentIDNumber);
				}
				if (!string.IsNullOrEmpty(oCardContact.Keyword))
				{
					oContact.SetExtendedProperty(Tools.prKeyword, oCardContact.Keyword);
				}
				if (!string.IsNullOrEmpty(oCardContact.Location))
				{
					oContact.SetExtendedProperty(Tools.prLocation, oCardContact.Location);
				}
				if (!string.IsNullOrEmpty(oCardContact.LocationEx))
				{
					oContact.SetExtendedProperty(Tools.prLocationEx, oCardContact.LocationEx);
				}
				if (!string.IsNullOrEmpty(oCardContact.Mileage))
				{
					oContact.Mileage = oCardContact.Mileage;
				}
				if (!string.IsNullOrEmpty(oCardContact.OrganizationalIDNumber))
				{
					oContact.SetExtendedProperty(Tools.prOrganizationalIDNumber, oCardContact.OrganizationalIDNumber);
				}
				if (!string.IsNullOrEmpty(oCardContact.ReferredBy))
				{
					oContact.SetExtendedProperty(Tools.prReferredBy, oCardContact.ReferredBy);
				}
				if (!string.IsNullOrEmpty(oCardContact.School))
				{
					oContact.SetExtendedProperty(Tools.prSchool, oCardContact.School);
				}
				if (!string.IsNullOrEmpty(oCardContact.YomiCompany))
				{
					oContact.SetExtendedProperty(Tools.prYomiCompany, oCardContact.YomiCompany);
				}

				// Sensitivity is copied for every card, unlike the optional fields around it.
				oContact.Sensitivity = oCardContact.Sensitivity;

				// An unspecified gender leaves the property unset instead of writing a value.
				if (oCardContact.Gender != CardConverter4Team.EContactGender.Unspecified)
				{
					oContact.SetExtendedProperty(Tools.prGender, (short)oCardContact.Gender);
				}

				// "Photo"
				if (oCardContact.PhotoSize > 0 && !string.IsNullOrEmpty(oCardContact.PhotoExt))
				{
					FileAttachment oPhotoAttach = null;

					// A photo needs both bytes and an extension; it is attached as
					// ContactPicture.<ext> and flagged as the contact photo.
					oPhotoAttach = oContact.Attachments.AddFileAttachment("ContactPicture." + oCardContact.PhotoExt, oCardContact.Photo);
					oPhotoAttach.IsContactPhoto = true;
				}
			}
			catch (Exception oException)
			{
				Log.Error(MODULENAME + ".InitContact", oException);
				oContact = null;
			}

			return oContact;
		}
	}
}
