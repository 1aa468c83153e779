/*
 * Counts and exports the contacts of an Exchange folder, either synchronously or on a worker
 * thread while the calling thread pumps Windows messages and watches for cancel. Each public entry
 * point fills a params object, takes the threaded path only when a progress sink is given, and
 * reads its results back from that object afterwards. The worker and the polling loop share a
 * TProgressParams guarded by lock statements on it: the worker updates counters and tests
 * IsCancelled, and the loop sets IsCancelled and forwards changed counters. Export finds contact
 * ids, loads properties in batches and converts each contact to vCard bytes through a COM
 * converter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Windows.Forms;

using Microsoft.Exchange.WebServices.Data;

using JaldaRel.IO;

namespace ZallaVo
{
	partial class Session
	{
		/// <summary>
		/// Returns in cFoundContacts how many items the contact search filter matches in the folder
		/// named by sFolderID, together with an HResult. A null oProgress runs the count
		/// synchronously on this thread. A sink runs it on a worker so the UI stays responsive and
		/// the sink can cancel. A late cancel can return the count found so far together with
		/// HResult.Cancel.
		/// </summary>
		public HResult CountFolderContacts(
			string				sFolderID,
			out int				cFoundContacts,
			ICardEwsProgressBase	oProgress		= null
		)
		{
			// The sink both selects threaded mode and is the only source of cancel requests;
			// without it nothing sets IsCancelled.
			var bAsync					= (oProgress != null);
			var oParams					= new TCountContactsParams();

			oParams.sFolderID			= sFolderID;
			oParams.cFoundContacts		= 0;
			// A fresh progress object is made for each call, since the worker and the polling loop
			// lock on this very instance.
			oParams.progress           	= new TProgressParams();

			if (!bAsync)
			{
				CountFolderContacts(oParams);
			}
			else
			{
				CountFolderContactsMT(oParams, oProgress);
			}

			// Read only after the worker has ended or been aborted.
			cFoundContacts				= oParams.cFoundContacts;

			return oParams.hrResult;
		}

		// MT method
		private void CountFolderContactsMT(TCountContactsParams p, ICardEwsProgressBase oProgress)
		{
			// Runs the count on a new thread and loops until it ends, pumping messages between 1
			// ms joins. On cancel it sets the shared flag and, if the worker has not stopped
			// within CANCEL_TRANSFER_TIMEOUT ms, aborts it.
			var thread					= new System.Threading.Thread(CountFolderContactsMT_ThreadProc);

			int nMainThreadID			= thread.ManagedThreadId;
			// Tick count at the first cancel request; while it is set, the loop only waits for the
			// grace period to run out and does not ask the sink again.
			int? nTickCountCanceling    = null;
	        // Set after the abort so that neither cancel nor abort is attempted a second time.
	        int? nTickCountFinished     = null;

			Log.TimingStart();

			thread.Start(p);
			// Join(1) returns false while the worker is alive, so each pass waits about a
			// millisecond before pumping messages and checking cancel again.
			while (!thread.Join(1))
			{
				// Lets the window keep handling input and repainting while this thread loops.
				System.Windows.Forms.Application.DoEvents();

	            // Handle progress
	            if (oProgress != null && !nTickCountFinished.HasValue)
	            {
	                if (nTickCountCanceling.HasValue)
	                {
	                    int nTickCountNow = Environment.TickCount;

	                    // Elapsed milliseconds since cancel; e.g. cancel at tick 1000 and now
	                    // 21001 gives 20001, which is over the 20000 limit, so the worker is
	                    // aborted.
	                    if ((nTickCountNow - nTickCountCanceling.Value) > CANCEL_TRANSFER_TIMEOUT)
	                    {
	                        Log.Info(MODULENAME + ".CountFolderContactsMT", "Aborting");

	                        // The worker's ST method catches ThreadAbortException and records
	                        // HResult.Abort before the thread ends.
	                        thread.Abort();
	                        nTickCountFinished = Environment.TickCount;
	                    }
	                }
	                else if (oProgress.IsCardEwsCancelled())
	                {
	                    Log.Info(MODULENAME + ".CountFolderContactsMT", "Cancelling");

	                    nTickCountCanceling = Environment.TickCount;
	                    // The flag is written under the same lock the worker takes when it checks
	                    // it between server calls.
	                    lock (p.progress)
	                    {
	                        p.progress.IsCancelled = true;
	                    }
	                }
	            }
	        }

			Log.TimingEnd1(MODULENAME + ".CountFolderContactsMT");

		}

		/// <summary>
		/// Worker entry point: runs the synchronous count and, in finally, frees the
		/// ExchangeService that GetService cached under this thread's id, whether the count
		/// succeeds, fails or is aborted.
		/// </summary>
		private void CountFolderContactsMT_ThreadProc(object p)
		{
			try
			{
				CountFolderContacts((TCountContactsParams)p);
			}
			catch (System.Threading.ThreadAbortException)
			{
			}
			catch (Exception e)
			{
				Log.Error(MODULENAME + ".CountFolderContactsMT_ThreadProc", e);
			}
			finally
			{
				FreeService(System.Threading.Thread.CurrentThread.ManagedThreadId);
			}
		}

		// ST method
		private void CountFolderContacts(TCountContactsParams p)
		{
	        // Synchronous count: resolves the folder id, binds the folder, pages through the
	        // matching items and stores the total. Every outcome, including cancel and failure, is
	        // reported in p.hrResult rather than thrown, so the public method reads it the same
	        // way on both paths.
	        ExchangeService oService = null;
			SessionFolderID	oSessionFolderID = null;
			FolderId		oExchangeFolderID = null;
			Folder			oFolder = null;
			Collection<Contact> colContacts = null;

			try
			{
				int cCount = 0;

				// get oExchangeFolderID
				{
					// The id string must parse into a SessionFolderID; null means it is malformed,
					// and the count fails with errUnknown.
					oSessionFolderID = SessionFolderID.FromString(p.sFolderID);
					if (oSessionFolderID == null)
					{
						throw new Exception("Invalid argument (sFolderID)!");
					}

					// The service is cached per thread, so on a worker this creates a new
					// instance, which the thread proc frees at the end.
					oService = this.GetService();

					// A concrete folder id takes precedence over a well-known folder name; if
					// neither is set, the argument is rejected.
					if (!string.IsNullOrEmpty(oSessionFolderID.id))
					{
						oExchangeFolderID = new FolderId(oSessionFolderID.id);
					}
					else if (oSessionFolderID.KnownName != null)
					{
						oExchangeFolderID = new FolderId(oSessionFolderID.KnownName.Value);
					}
					else
					{
						throw new Exception("Invalid argument (sFolderID)!");
					}
				}

				// Open our contacts folder, bind with minimum information
				{
	        		this.Log.TimingStart();
				    // Bind contacts the server, so a missing folder or rejected credentials throw
				    // here, before any search is issued.
				    oFolder	= Folder.Bind(oService, oExchangeFolderID);
					this.Log.TimingEnd1(MODULENAME + ".CountFolderContacts", "Folder.Bind");
				}

				// Check Cancel
				{
					// Cancel is tested between server calls, reading the flag under the shared
					// lock.
					lock (p.progress)
					{
						if (p.progress.IsCancelled)
						{
							p.hrResult = HResult.Cancel;
							return;
						}
					}
				}

				// Find all "Count" contacts
				{
					// FindContacts pages through the folder with an id-only view, so counting
					// loads no contact properties. It updates cContacts as pages arrive and stops
					// paging early on cancel.
					colContacts = FindContacts(oFolder, p.progress);
					cCount = (colContacts == null) ? 0 : colContacts.Count;

                    this.Log.InfoFormat1(MODULENAME + ".CountFolderContacts", "Found {0} contacts", cCount);
				}

				// Check Cancel
				{
					// The count is stored before the cancel test, so a cancel that arrives during
					// the search still returns the partial total along with HResult.Cancel.
					lock (p.progress)
					{
						// Set cFoundContacts
						p.cFoundContacts			= cCount;

						// Set progress status
						p.progress.cContacts		= cCount;

						if (p.progress.IsCancelled)
						{
							p.hrResult = HResult.Cancel;
							return;
						}
					}
				}

				p.hrResult = HResult.OK;
			}
			catch(System.Threading.ThreadAbortException)
	        {
				// Records Abort; the runtime raises ThreadAbortException again after this block,
				// and the thread proc absorbs it.
				p.hrResult					= HResult.Abort;
	        }
			catch (Exception oException)
			{
				// Only a ServiceRequestException carries an HTTP status. A 401 becomes
				// errUnauthorized without logging; any other failure is logged and becomes
				// errUnknown.
				var requestException = oException as Microsoft.Exchange.WebServices.Data.ServiceRequestException;
				var statusCode = (requestException != null) ? Tools.ServiceRequestException_ResponseCode(requestException) : (HttpStatusCode?)null;

				if (statusCode != null && statusCode.Value == HttpStatusCode.Unauthorized)
				{
					p.hrResult = HResult.errUnauthorized;
                }
				else
				{
					p.hrResult = HResult.errUnknown;
					Log.Error(MODULENAME + ".CountFolderContacts", oException);
				}
			}
		}

	    // Export all contacts in folder
		public HResult ExportFolder(
			string				sFolderID,
			out byte[]			arExportedCards,
			out int				cStatsExported,
			out int				cStatsSkipped,
			out int				cStatsErrors,
			string[]			arItemID2Export			= null,
			int					cMaxContacts			= 0,
			double				fCardVersion			= 3.0,
		    int					nEncodingCP				= 65001,	// CP_UTF8
			string				sEncodingIsoName		= "utf-8",
			ICardEwsProgress		oProgress						= null
		)
		{
			// Exports the folder's contacts as one concatenated vCard byte array, plus counts of
			// exported, skipped and failed contacts. A cMaxContacts of 0 means no limit.
			// fCardVersion, nEncodingCP and sEncodingIsoName are passed unchanged to the converter
			// for each card. A null oProgress runs the export on this thread; a sink runs it on a
			// worker with progress callbacks and cancel.
			var bAsync					= (oProgress != null);

			var oParams					= new TExportFolderParams();
			oParams.sFolderID			= sFolderID;
			oParams.arItemID2Export		= arItemID2Export;
			oParams.cMaxContacts		= cMaxContacts;
			oParams.fCardVersion		= fCardVersion;
			oParams.nEncodingCP			= nEncodingCP;
			oParams.sEncodingIsoName	= sEncodingIsoName;
			oParams.progress           	= new TProgressParams();

			if (!bAsync)
			{
				// The synchronous path does a full export with a converter created inside the
				// worker method, not the reduced duplicate-resolution form.
				ExportFolder(oParams, false, null);
			}
			else
			{
				ExportFolderMT(oParams, oProgress);
			}

			// mapResultCards is assigned only after every batch is done, so failure or cancel
			// leaves it null and the caller gets null. Otherwise Tools.ConcatCards joins the cards
			// in dictionary order.
			arExportedCards				= (oParams.mapResultCards==null || oParams.mapResultCards.Count==0) 
											? null
											: Tools.ConcatCards(Log, oParams.mapResultCards.Values);

			// After a completed export these counters are normalized so that exported + skipped +
			// errors equals the number found. After a failure, every found contact counts as an
			// error.
			cStatsExported				= oParams.progress.cStatsSuccess;
			cStatsSkipped				= oParams.progress.cStatsSkippedAll;
			cStatsErrors				= oParams.progress.cStatsErrors;
			return oParams.hrResult;
		}

		// MT method
		private void ExportFolderMT(TExportFolderParams p, ICardEwsProgress oProgress)
		{
			// Uses the same poll, cancel and abort scheme as CountFolderContactsMT, and also
			// forwards counter changes to the sink's OnCardEwsProgress.
			var thread					= new System.Threading.Thread(ExportFolderMT_ThreadProc);
			int nMainThreadID			= thread.ManagedThreadId;
			int? nTickCountCanceling	= null;
            int? nTickCountFinished     = null;

			// Copy of the counters last sent to the sink; comparing against it limits callbacks to
			// passes in which some counter changed.
			var oProgressLast			= new TProgressParams();

			Log.TimingStart();

			thread.Start(p);
			while (!thread.Join(1))
			{
				bool bNotifyProgress	= false;

				System.Windows.Forms.Application.DoEvents();

				// Handle progress
				if (oProgress != null)
				{
					{
						if (!nTickCountFinished.HasValue)
						{
							if (nTickCountCanceling.HasValue)
							{
								int nTickCountNow = Environment.TickCount;

								if ((nTickCountNow - nTickCountCanceling.Value) > CANCEL_TRANSFER_TIMEOUT)
								{
									Log.Info(MODULENAME + ".ExportFolderMT", "Aborting");

									thread.Abort();
									nTickCountFinished	= Environment.TickCount;
								}
							}
							else if (oProgress.IsCardEwsCancelled())
							{
                                Log.Info(MODULENAME + ".ExportFolderMT", "Cancelling");

	                            nTickCountCanceling = Environment.TickCount;
	                            lock (p.progress)
	                            {
	                                p.progress.IsCancelled = true;
	                            }
							}
						}

						// Run ExportProgressFn?
						lock (p.progress)
						{
							// Any changed counter triggers a callback, including
							// cStatsSkippedDups, which the sink does not receive. The copy is
							// taken under the lock and the callback runs after the lock is
							// released, so sink code does not hold up the worker.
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
			}

			if (oProgress != null)
			{
				// One last report after the worker has ended, so the sink sees the final,
				// normalized totals even if they changed after the last poll.
				oProgress.OnCardEwsProgress(p.progress.iContact, p.progress.cContacts, p.progress.cStatsSuccess, p.progress.cStatsSkippedAll, p.progress.cStatsErrors);
				System.Windows.Forms.Application.DoEvents();
			}

			Log.TimingEnd1(MODULENAME + ".ExportFolderMT");
		}

		/// <summary>
		/// Worker entry point for export: runs the full export and frees this thread's cached
		/// service on every exit.
		/// </summary>
		private void ExportFolderMT_ThreadProc(object p)
		{
			try
			{
				ExportFolder((TExportFolderParams)p);
			}
			catch(System.Threading.ThreadAbortException)
			{}
			catch (Exception e)
			{
				Log.Error(MODULENAME + ".ExportFolderMT_ThreadProc", e);
			}
			finally
			{
				FreeService(System.Threading.Thread.CurrentThread.ManagedThreadId);
			}
		}

		// ST method
		private void ExportFolder(
			TExportFolderParams				p,
			bool							bExport4DR			= false,
			CardConverter4Team.CardConverter	oConverter_			= null
		)
		{
			// Shared body of both exports. The public export calls it with bExport4DR false;
			// ImportFolder calls it with bExport4DR true and its own converter, to read the
			// server's contacts in reduced form for duplicate resolution. It resets the counters,
			// finds the contacts, loads properties batch by batch and converts each contact,
			// publishing the card map only on completion.
			int cItemIDs2Export = (p.arItemID2Export == null ? 0 : p.arItemID2Export.Length);

			// Init
			var oConverter				= (CardConverter4Team.CardConverter)null;
			var oCardContact			= (CardConverter4Team.CardContact)null;
			var oSessionFolderID		= default(SessionFolderID);
			FolderId		oExchangeFolderID = default(FolderId);
            var oService				= default(ExchangeService);
			var oFolder			        = default(Folder);
			var colContacts				= default(Collection<Contact>);
			Dictionary<string,byte[]>	mapRequestedCards = new Dictionary<string,byte[]>();

			// Reset under the lock because the polling loop may already be reading these counters.
			lock (p.progress)
			{
				p.progress.iContact          = 0;
				p.progress.cContacts         = 0;
				p.progress.cStatsSuccess     = 0;
				p.progress.cStatsSkippedAll  = 0;
				p.progress.cStatsSkippedDups = 0;
				p.progress.cStatsErrors      = 0;
			}

			// Cleared first so that an early return or exception leaves no result from an earlier
			// run with the same params.
			p.mapResultCards = null;

			int cLoadRequests = 0; // counts LoadContactsProps requests
			int cContactsToDiscover = 0; // counts found contacts on server
		    int cContactsPerLoadRequest = 0; // contacts per LoadContactsProps request
		    bool bStopped = false; // so that inner action can be stopped without stopping the outer loop

			// run
			try
			{
				// Get cached folder ID (brief)
				{
					oSessionFolderID	= SessionFolderID.FromString(p.sFolderID);
					if (oSessionFolderID == null)
					{
						throw new Exception("Invalid argument (sFolderID)!");
					}

				    if (cItemIDs2Export != 0)
					{
						throw new Exception("Export contacts from folder by IDs is not implemented!");
					}
				}

				// A converter passed in is used as is and is not released in finally. Otherwise a
				// new converter is created here and released at the end.
				if (oConverter_ != null)
				{
					oConverter = oConverter_;
				}
				else
				{
					// Create converter
					oConverter					= new CardConverter4Team.CardConverterClass();
					// System.Type.Missing stands for an omitted optional COM argument when no
					// SupEncFilename is configured.
					oConverter.InitEx(m_lib.PRODUCT_SHORT_NAME,
						(!string.IsNullOrEmpty(m_lib.SupEncFilename) ? m_lib.SupEncFilename : System.Type.Missing),
						m_lib.VCARD_PROGID, true, "ZallaVo.CardConverter4Team.Export");
				}

                // Create CardContact
				oCardContact				= oConverter.CreateCardContact();

				// Check Cancel
				{
					// Cancel is tested after setup, after the bind, after the search, after each
					// batch load and after each contact.
					lock (p.progress)
					{
						if (p.progress.IsCancelled)
						{
							p.hrResult = HResult.Cancel;
							return;
						}
					}
				}

				// Open our contacts folder,
				{
					// Per-thread service, as in CountFolderContacts; the same folder id rules
					// apply below.
					oService = GetService();

					if (!string.IsNullOrEmpty(oSessionFolderID.id))
					{
						oExchangeFolderID = new FolderId(oSessionFolderID.id);
					}
					else if (oSessionFolderID.KnownName != null)
					{
						oExchangeFolderID = new FolderId(oSessionFolderID.KnownName.Value);
					}
					else
					{
						throw new Exception("Invalid argument (sFolderID)!");
					}

	        		this.Log.TimingStart();
				    oFolder = Folder.Bind(oService, oExchangeFolderID);
					this.Log.TimingEnd1(MODULENAME + ".ExportFolder", "Folder.Bind");
				}

				// Check Cancel
				{
					lock (p.progress)
					{
						if (p.progress.IsCancelled)
						{
							p.hrResult = HResult.Cancel;
							return;
						}
					}
				}

                // total matched contacts
                colContacts = FindContacts(oFolder, p.progress);

                // A cancelled search returns the items found so far; the check below then ends the
                // export with Cancel.
                cContactsToDiscover = (colContacts == null) ? 0 : colContacts.Count;


                this.Log.InfoFormat1(MODULENAME + ".ExportFolder", "Found {0} contacts", cContactsToDiscover);

				// Check Cancel, Set progress status
				{
					lock (p.progress)
					{
						// cContacts becomes the total that iContact counts toward and that the
						// final normalization uses.
						p.progress.cContacts		= cContactsToDiscover;

						if (p.progress.IsCancelled)
						{
							p.hrResult = HResult.Cancel;
							return;
						}
					}
				}

		        // Batch size for property loads: 250 when fewer than 2500 contacts are found, 1000
		        // from 2500 on, and never more than the total. E.g. 600 found gives 250 per
		        // request; 3000 found gives 1000.
		        int upperLimitMaxLoads = MaxContactsPerLoadPropsRequest(cContactsToDiscover);
		        cContactsPerLoadRequest = upperLimitMaxLoads <=0
		            ? cContactsToDiscover
                    : cContactsToDiscover > upperLimitMaxLoads 
		                ? upperLimitMaxLoads
		                : cContactsToDiscover;

		        // With a limit, a batch holds twice the limit, still bounded by the upper size and
		        // by the total, so one batch can absorb some failed conversions and still reach
		        // the limit. E.g. cMaxContacts 10 with 600 found loads 20 per batch.
		        if (p.cMaxContacts > 0) // count more for dups
		        {
		            cContactsPerLoadRequest = p.cMaxContacts*2;

		            if (upperLimitMaxLoads > 0 && cContactsPerLoadRequest > upperLimitMaxLoads)
		                cContactsPerLoadRequest = upperLimitMaxLoads;

		            if (cContactsPerLoadRequest > cContactsToDiscover)
		                cContactsPerLoadRequest = cContactsToDiscover;
		        }

                // Ceiling division: 600 contacts in batches of 250 give (600 + 249) / 250 = 3
                // requests. The zero test skips the division when nothing was found, since the
                // batch size would then also be 0.
                var cLoadLoops = cContactsToDiscover == 0
                    ? 0
                    : ((cContactsToDiscover + cContactsPerLoadRequest - 1) / cContactsPerLoadRequest);

				this.Log.TimingStart();

				// bStopped is set when the limit is reached and ends this loop as soon as the
				// inner loop breaks.
				for (int iLoadContactLoop = 0; iLoadContactLoop < cLoadLoops && !bStopped; iLoadContactLoop++)
				{
					// create load contact piece part
					Collection<Contact> colLoadContactPartition = null;

					int cLoadRequestCounts = 0; // counts requested
					int cLoadItemResultCount = 0;
					// A single batch reuses the found collection itself instead of copying it.
					if (cLoadLoops == 1)
					{
						// Only one packet: take the whole collection
						colLoadContactPartition = colContacts;
					}
					else
					{
						// Slice for this batch: the third of three batches of 250 over 600
						// contacts covers indexes 500 to 599, with the end clamped to the total.
						int cLoadsContactsPositionMarker = iLoadContactLoop*cContactsPerLoadRequest;
						int cLoadsContactsPositionMarkerCeiling = cLoadsContactsPositionMarker + cContactsPerLoadRequest <= cContactsToDiscover ? cLoadsContactsPositionMarker + cContactsPerLoadRequest : cContactsToDiscover;

						colLoadContactPartition = new Collection<Contact>();

						for (int y = cLoadsContactsPositionMarker; y < cLoadsContactsPositionMarkerCeiling; y++)
						{
							colLoadContactPartition.Add(colContacts[y]);
						}
					}

					cLoadRequestCounts = colLoadContactPartition.Count;

					// Returns only the contacts whose properties loaded, or null on cancel. The
					// full export loads the complete property set plus pictures. The reduced
					// export loads only ids, names, title, company, department and modification
					// time, without pictures.
					colLoadContactPartition = LoadContactsProps(oService, colLoadContactPartition, p.progress, (!bExport4DR) ? Tools.GetContactPropertySet() : GetContactPropertySet4DR(), !bExport4DR);

					// Check Cancel
					{
						lock (p.progress)
						{
							if (p.progress.IsCancelled)
							{
								p.hrResult = HResult.Cancel;
								return;
							}
						}
					}

					cLoadRequests = cLoadRequests+1;

					// A cancel inside LoadContactsProps returns null, but in that case the test
					// just above has already returned.
					cLoadItemResultCount = colLoadContactPartition == null ? 0 : colLoadContactPartition.Count;

					// Contacts failed to load are errors
					if (cLoadRequestCounts != cLoadItemResultCount)
					{
						// Contacts dropped by the load count as errors and as processed, so
						// iContact still reaches the total. E.g. a batch of 250 with 3 failed
						// loads adds 3 errors and leaves 247 to convert.
						lock (p.progress)
						{
							p.progress.cStatsErrors += cLoadRequestCounts - cLoadItemResultCount;
							p.progress.iContact += cLoadRequestCounts - cLoadItemResultCount;

							if (p.progress.IsCancelled)
							{
								p.hrResult = HResult.Cancel;
								return;
							}
						}
					}

					for (int iLoadCounter = 0; iLoadCounter < cLoadItemResultCount && !bStopped; iLoadCounter++)
					{
						// All contacts reuse one CardContact COM object; both export methods clear
						// it before filling it.
						byte[] arExportedCard     = (!bExport4DR)
							? ExportContact(colLoadContactPartition[iLoadCounter], oCardContact, p.fCardVersion, p.nEncodingCP, p.sEncodingIsoName)
							: ExportContact4DR(colLoadContactPartition[iLoadCounter], oCardContact);

						bool bSuccess = (arExportedCard != null);

						if (arExportedCard != null)
						{
							// Keyed by the server item's UniqueId; ImportFolder later passes these
							// keys to DR as the server card ids. A second Add with the same id
							// would throw and end the export with errUnknown.
							mapRequestedCards.Add(colLoadContactPartition[iLoadCounter].Id.UniqueId, arExportedCard);
						}

						// Check Cancel
						{
							lock(p.progress)
							{
								p.progress.iContact++;             // number of accessed/previewed contacts

								if (bSuccess)
								{
									p.progress.cStatsSuccess++; // number of actually exported contacts
								}
								else
								{
									p.progress.cStatsErrors++;
								}

								// check max contacts
								if (p.cMaxContacts > 0 && p.progress.cStatsSuccess >= p.cMaxContacts)
								{
									// The limit counts successful conversions only. On reaching
									// it, break leaves this contact loop and bStopped ends the
									// batch loop.
									bStopped = true;
									break;
								}

								// Check Cancel
								if (p.progress.IsCancelled)
								{
									p.hrResult = HResult.Cancel;
									return;
								}
							}
						}
					}
				}

				// Log performance
				this.Log.TimingEnd1(MODULENAME + ".ExportFolder", "LoadProps & Export Contacts - " + cLoadRequests + " requests");

				// Published only here, after all batches, so readers do not see a partial map.
				p.mapResultCards			= mapRequestedCards;
				Log.InfoFormat(MODULENAME + ".ExportFolder", "Exported {0} contacts", mapRequestedCards.Count);

				// Last
				{
					lock (p.progress)
					{
						// Progress normalization
						p.progress.iContact = p.progress.cContacts;
						// Found contacts that were neither exported nor failed count as skipped.
						// E.g. 600 found with a limit of 10, 10 exported and 0 errors give 590
						// skipped. iContact is set to the total first, so progress reads as
						// complete.
						p.progress.cStatsSkippedAll = p.progress.cContacts - p.progress.cStatsSuccess - p.progress.cStatsErrors;
						// A negative result would mean the counters overran the total; it is
						// asserted and clamped to 0.
						if (p.progress.cStatsSkippedAll < 0)
						{
							this.Log.Assert(false, MODULENAME + ".ExportFolder", "ProgressNormalization");
							p.progress.cStatsSkippedAll = 0;
						}
					}
				}

				p.hrResult = HResult.OK;
			}
			catch (System.Threading.ThreadAbortException)
			{
				// Same abort handling as in the count.
				p.hrResult                  = HResult.Abort;
			}
			catch (Exception oException)
			{
				// Convert oException to HRESULT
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
						Log.Error(MODULENAME + ".ExportFolder", oException);
					}
				}

				// Update stats to error state
				try
				{
					lock(p.progress)
					{
						// On failure the stats are rewritten. If nothing was found, a single error
						// is reported; otherwise every found contact counts as an error, and
						// earlier successes and skips are discarded.
						if (p.progress.cContacts == 0)
						{
							p.progress.cStatsErrors = 1;
						}
						else
						{
							p.progress.iContact	= p.progress.cContacts;
							p.progress.cStatsSkippedAll = 0;
							p.progress.cStatsSkippedDups = 0;
							p.progress.cStatsSuccess = 0;
							p.progress.cStatsErrors = p.progress.cContacts;
						}
					}
				}
				catch (Exception oException_2)
				{
					// A failure while rewriting the stats is logged, so it does not replace the
					// HResult already set.
					Log.Error(MODULENAME + ".ExportFolder", oException_2, "UpdateStatsOnFatalError");
				}
			}
			finally
			{
				// The CardContact is released first, then the converter, but only if this call
				// created it. A converter passed in by ImportFolder stays with that caller, which
				// releases it.
				if (oCardContact != null)
				{
					ReleaseComObject(oCardContact);
					oCardContact = null;
				}

				if (oConverter != null)
				{
					if (oConverter_ == null)
					{
						ReleaseComObject(oConverter);
					}

					oConverter = null;
				}
			}
		}

		// Input : a contact
		// Output: a fragment of VCARD except BEGIN/END lines
		//         formatted according to the options
		private byte[] ExportContact(
			Contact					oContact,
			CardConverter4Team.CardContact	oCardContact,
			double					fCardVersion		= 3.0,
			int						nEncodingCP			= 65001,	// CP_UTF8
			string					sEncodingIsoName	= "utf-8"
		)
		{
			// Converts one loaded contact into card bytes using the shared CardContact. Any error
			// returns null, which ExportFolder counts as an error. A failure reading the photo is
			// logged but does not fail the contact.
			byte[]	arResult			= null;    // resulted data

			// Separator "," is inacceptable for inner collection usage
			var sCategSep				= System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;

	        // Get the data from the contact and set them to the components of the vCard
			try
			{
				// Each extended property is looked up by its definition among what
				// LoadContactsProps loaded. A property absent on the item becomes an empty string,
				// a null date or 0.
				var titleProp			= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prTitle);
				string sTitle			= (titleProp == null) ? string.Empty : (string)titleProp.Value;

				var birthdayProp		= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prBirthdayUtc);
				// Dates are converted to local time for the card; InitContact converts them back
				// with ToUniversalTime on import.
				DateTime? dtBirthday	= (birthdayProp == null) ? (DateTime?)null : ((DateTime)birthdayProp.Value).ToLocalTime();

				var prBusinessHomePage  = oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prBusinessHomePage);
				string sBusinessHomePage= (prBusinessHomePage == null) ? string.Empty : (string)prBusinessHomePage.Value;

				var prPersonalHomePage	= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prPersonalHomePage);
				string sPersonalHomePage= (prPersonalHomePage == null) ? string.Empty : (string)prPersonalHomePage.Value;

				var prAnniversaryUtc    = oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prAnniversaryUtc);
				DateTime? dtAnniversary= (prAnniversaryUtc == null) ? (DateTime?)null : ((DateTime)prAnniversaryUtc.Value).ToLocalTime();

				var prInternetFreeBusyAddress = oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prInternetFreeBusyAddress);
				string sInternetFreeBusyAddress = (prInternetFreeBusyAddress == null) ? string.Empty : (string)prInternetFreeBusyAddress.Value;

				var prUser1				= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prUser1);
				string sUser1			= (prUser1 == null) ? string.Empty : (string)prUser1.Value;

				var prUser2				= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prUser2);
				string sUser2			= (prUser2 == null) ? string.Empty : (string)prUser2.Value;

				var prUser3				= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prUser3);
				string sUser3			= (prUser3 == null) ? string.Empty : (string)prUser3.Value;

				var prUser4				= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prUser4);
				string sUser4			= (prUser4 == null) ? string.Empty : (string)prUser4.Value;

				var prGender			= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prGender);
				// Stored as a short; 0 when absent, then cast to the converter's gender enum
				// further down.
				short nGender			= (prGender == null) ? (short)0 : (short)prGender.Value;

				var prYomiFirstName		= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prYomiFirstName);
				string sYomiFirstName	= (prYomiFirstName == null) ? string.Empty : (string)prYomiFirstName.Value;

				var prYomiLastName		= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prYomiLastName);
				string sYomiLastName	= (prYomiLastName == null) ? string.Empty : (string)prYomiLastName.Value;

				var prYomiCompany		= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prYomiCompany);
				string sYomiCompany		= (prYomiCompany == null) ? string.Empty : (string)prYomiCompany.Value;

				var prAccount			= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prAccount);
				string sAccount			= (prAccount == null) ? string.Empty : (string)prAccount.Value;

				var prBillingInformation= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prBillingInformation);
				string sBillingInformation = (prBillingInformation == null) ? string.Empty : (string)prBillingInformation.Value;

				var prGovernmentIDNumber= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prGovernmentIDNumber);
				string sGovernmentIDNumber= (prGovernmentIDNumber == null) ? string.Empty : (string)prGovernmentIDNumber.Value;

				var prHobby				= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prHobby);
				string sHobby			= (prHobby == null) ? string.Empty : (string)prHobby.Value;

				var prKeyword			= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prKeyword);
				string sKeyword			= (prKeyword == null) ? string.Empty : (string)prKeyword.Value;

				var prLocation			= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prLocation);
				string sLocation		= (prLocation == null) ? string.Empty : (string)prLocation.Value;

				var prLocationEx		= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prLocationEx);
				string sLocationEx		= (prLocationEx == null) ? string.Empty : (string)prLocationEx.Value;

				var prNetMeetingNames	= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prNetMeetingNames);
				var prNetMeetingNames_= (prNetMeetingNames == null) ? null : (string[])prNetMeetingNames.Value;
				// Multi-valued property: only the first name is exported, and InitContact writes
				// it back as a one-element array.
				string sNetMeetingNames	= (prNetMeetingNames_ == null || prNetMeetingNames_.Length == 0) ? null : prNetMeetingNames_[0];

				var prOrganizationalIDNumber = oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prOrganizationalIDNumber);
				string sOrganizationalIDNumber= (prOrganizationalIDNumber == null) ? string.Empty : (string)prOrganizationalIDNumber.Value;

				var prReferredBy		= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prReferredBy);
				string sReferredBy		= (prReferredBy == null) ? string.Empty : (string)prReferredBy.Value;

				var prSchool			= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prSchool);
				string sSchool			= (prSchool == null) ? string.Empty : (string)prSchool.Value;

				// Init oCardContact
                oCardContact.Clear();

				// The CardContact was just cleared, so nothing carries over from the previously
				// exported contact.
				oCardContact.FirstName		= oContact.GivenName;
				oCardContact.MiddleName		= oContact.MiddleName;
				oCardContact.LastName		= oContact.Surname;
				oCardContact.Title			= sTitle;
				oCardContact.Suffix			= oContact.Generation;
				oCardContact.FormattedName	= oContact.DisplayName;
				oCardContact.NickName		= oContact.NickName;
				oCardContact.MaidenName		= "";											// ???
				oCardContact.CompanyName	= oContact.CompanyName;
				oCardContact.Department		= oContact.Department;
				oCardContact.JobTitle		= oContact.JobTitle;
				oCardContact.Body			= oContact.TextBody;
				oCardContact.Profession		= oContact.Profession;
				// Without a birthday, the card keeps whatever Clear left.
				if (dtBirthday != null)
				{
					oCardContact.Birthday		= dtBirthday.Value;
				}

				// Fill "Business address", "Home address" and "Other address"
				if (oContact.PhysicalAddresses != null)
				{
					PhysicalAddressEntry bus	= null;
					PhysicalAddressEntry home	= null;
					PhysicalAddressEntry other	= null;
					// TryGetValue leaves the entry null when the contact has no address of that
					// kind, and that kind is then skipped.
					oContact.PhysicalAddresses.TryGetValue(PhysicalAddressKey.Business, out bus);
					oContact.PhysicalAddresses.TryGetValue(PhysicalAddressKey.Home, out home);
					oContact.PhysicalAddresses.TryGetValue(PhysicalAddressKey.Other, out other);

					if (bus != null)
					{
						var prBusinessAddressPostOfficeBox = oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prBusinessAddressPostOfficeBox);
						string sBusinessAddressPostOfficeBox = (prBusinessAddressPostOfficeBox == null) ? string.Empty : (string)prBusinessAddressPostOfficeBox.Value;

						// Only the business address passes OfficeLocation as the second argument;
						// home and other pass an empty string. This matches InitContact, which
						// reads OfficeLocation only from the business address.
						oCardContact.AddAddress(sBusinessAddressPostOfficeBox
							, oContact.OfficeLocation
							, bus.Street
							, bus.City
							, bus.State
							, bus.PostalCode
							, bus.CountryOrRegion
							, CardConverter4Team.EContactAddress.Business
						);
					}

					if (home != null)
					{
						var prHomeAddressPostOfficeBox = oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prHomeAddressPostOfficeBox);
						string sHomeAddressPostOfficeBox = (prHomeAddressPostOfficeBox == null) ? string.Empty : (string)prHomeAddressPostOfficeBox.Value;

						oCardContact.AddAddress(sHomeAddressPostOfficeBox, string.Empty
							, home.Street
							, home.City
							, home.State
							, home.PostalCode
							, home.CountryOrRegion
							, CardConverter4Team.EContactAddress.Home
						);
					}

					if (other != null)
					{
						var prOtherAddressPostOfficeBox = oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prOtherAddressPostOfficeBox);
						string sOtherAddressPostOfficeBox = (prOtherAddressPostOfficeBox == null) ? string.Empty : (string)prOtherAddressPostOfficeBox.Value;

						oCardContact.AddAddress(sOtherAddressPostOfficeBox, string.Empty
							, other.Street
							, other.City
							, other.State
							, other.PostalCode
							, other.CountryOrRegion
							, CardConverter4Team.EContactAddress.Other
						);
					}

					// When the helper returns a value, the contact's PostalAddressIndex is copied
					// to the card as its selected mailing address. This is reached only when the
					// contact has physical addresses.
					var postalAddressIndex = Tools.SafeContact_PostalAddressIndex(oContact);
					if (postalAddressIndex != null)
					{
						oCardContact.SelectedMailingAddress = (int)oContact.PostalAddressIndex;
					}
				}

				// Fill telephone numbers
				if (oContact.PhoneNumbers != null)
				{
					// Pairs of EWS phone key and card phone type, flattened into one int array:
					// entry i*2 is the EWS key and i*2+1 the card type. BusinessPhone2 and
					// HomePhone2 map onto the same card types as the first business and home
					// numbers.
					var arPhoneProperties = new int[] {
						(int)PhoneNumberKey.AssistantPhone				, (int)CardConverter4Team.EContactTelephone.Assistant,
						(int)PhoneNumberKey.BusinessFax					, (int)CardConverter4Team.EContactTelephone.BusinessFax,
						(int)PhoneNumberKey.BusinessPhone				, (int)CardConverter4Team.EContactTelephone.Business,
						(int)PhoneNumberKey.BusinessPhone2				, (int)CardConverter4Team.EContactTelephone.Business,
	                    (int)PhoneNumberKey.Callback			        , (int)CardConverter4Team.EContactTelephone.Callback,
						(int)PhoneNumberKey.CarPhone					, (int)CardConverter4Team.EContactTelephone.Car,
	                    (int)PhoneNumberKey.CompanyMainPhone			, (int)CardConverter4Team.EContactTelephone.CompanyMain,
						(int)PhoneNumberKey.HomeFax						, (int)CardConverter4Team.EContactTelephone.HomeFax,
						(int)PhoneNumberKey.HomePhone					, (int)CardConverter4Team.EContactTelephone.Home,
						(int)PhoneNumberKey.HomePhone2					, (int)CardConverter4Team.EContactTelephone.Home,
						(int)PhoneNumberKey.Isdn						, (int)CardConverter4Team.EContactTelephone.Isdn,
						(int)PhoneNumberKey.MobilePhone					, (int)CardConverter4Team.EContactTelephone.Mobile,
						(int)PhoneNumberKey.OtherFax					, (int)CardConverter4Team.EContactTelephone.OtherFax,
						(int)PhoneNumberKey.OtherTelephone				, (int)CardConverter4Team.EContactTelephone.Other,
						(int)PhoneNumberKey.Pager						, (int)CardConverter4Team.EContactTelephone.Pager,
						(int)PhoneNumberKey.PrimaryPhone				, (int)CardConverter4Team.EContactTelephone.Primary,
                        (int)PhoneNumberKey.RadioPhone					, (int)CardConverter4Team.EContactTelephone.Radio,
	                    (int)PhoneNumberKey.Telex						, (int)CardConverter4Team.EContactTelephone.Telex,
	                    (int)PhoneNumberKey.TtyTddPhone					, (int)CardConverter4Team.EContactTelephone.TTYTDD,
					};

					// Length / 2 is the number of pairs, 19 here; e.g. i = 2 reads BusinessPhone
					// and maps it to Business.
					for (int i = 0, cProperties = arPhoneProperties.Length / 2; i < cProperties; i++)
					{
						string sPhoneNumber = null;

						var eWebPhoneType	= (PhoneNumberKey)(arPhoneProperties[i * 2]);
						var eCardPhoneType	= (CardConverter4Team.EContactTelephone)(arPhoneProperties[i * 2 + 1]);

						// Keys the contact lacks, and empty numbers, add nothing.
						if (oContact.PhoneNumbers.TryGetValue(eWebPhoneType, out sPhoneNumber) && !string.IsNullOrEmpty(sPhoneNumber))
						{
							oCardContact.AddTelephone(sPhoneNumber, eCardPhoneType);
						}
					}
				}

				// Fill "Email",	"Email 2",	"Email 3"
				if (oContact.EmailAddresses != null)
				{
					EmailAddress email1			= null;
					EmailAddress email2			= null;
					EmailAddress email3			= null;

					oContact.EmailAddresses.TryGetValue(EmailAddressKey.EmailAddress1, out email1);
					oContact.EmailAddresses.TryGetValue(EmailAddressKey.EmailAddress2, out email2);
					oContact.EmailAddresses.TryGetValue(EmailAddressKey.EmailAddress3, out email3);

					// Empty addresses are skipped, and a null routing type is passed as an empty
					// string.
					if (email1 != null && !string.IsNullOrEmpty(email1.Address))
					{
						oCardContact.AddEmail(email1.Address, email1.RoutingType ?? string.Empty);
					}

					if (email2 != null && !string.IsNullOrEmpty(email2.Address))
					{
						oCardContact.AddEmail(email2.Address, email2.RoutingType ?? string.Empty);
					}

					if (email3 != null && !string.IsNullOrEmpty(email3.Address))
					{
						oCardContact.AddEmail(email3.Address, email3.RoutingType ?? string.Empty);
					}
				}

				// Fill "IMAddress",	"IMAddress 2",	"IMAddress 3"
				if (oContact.ImAddresses != null)
				{
					string imAddress1			= null;
					string imAddress2			= null;
					string imAddress3			= null;

					oContact.ImAddresses.TryGetValue(ImAddressKey.ImAddress1, out imAddress1);
					oContact.ImAddresses.TryGetValue(ImAddressKey.ImAddress2, out imAddress2);
					oContact.ImAddresses.TryGetValue(ImAddressKey.ImAddress3, out imAddress3);

					if (!string.IsNullOrEmpty(imAddress1))
					{
						oCardContact.AddIMAddress(imAddress1);
					}

					if (!string.IsNullOrEmpty(imAddress2))
					{
						oCardContact.AddIMAddress(imAddress2);
					}

					if (!string.IsNullOrEmpty(imAddress3))
					{
						oCardContact.AddIMAddress(imAddress3);
					}
				}

				// Fill "Categories"
				if (oContact.Categories != null && oContact.Categories.Count > 0)
				{
					// Empty categories are dropped before joining; e.g. "A", "" and "B" with list
					// separator ";" give "A;B". InitContact splits on the same separator on
					// import.
					string sCategories		= string.Empty;

		            foreach (string sCateg in oContact.Categories)
		            {
						if (!string.IsNullOrEmpty(sCateg))
						{
							sCategories		+= (sCategories.Length > 0 ? sCategSep : string.Empty) + sCateg;
						}
					}

					if (!string.IsNullOrEmpty(sCategories))
					{
						oCardContact.Categories	= sCategories;
					}
				}

				// Related names are added only when present; the third argument is left as a
				// missing optional COM argument.
				if (!string.IsNullOrEmpty(oContact.Manager))
				{
					oCardContact.AddRelatedName(oContact.Manager, CardConverter4Team.EContactRelatedName.Manager, System.Type.Missing);
				}

				if (!string.IsNullOrEmpty(oContact.AssistantName))
				{
					oCardContact.AddRelatedName(oContact.AssistantName, CardConverter4Team.EContactRelatedName.Assistant, System.Type.Missing);
				}

				if (!string.IsNullOrEmpty(oContact.SpouseName))
				{
					oCardContact.AddRelatedName(oContact.SpouseName, CardConverter4Team.EContactRelatedName.Spouse, System.Type.Missing);
				}

				// Each non-empty child becomes its own related name of kind Child.
				if (oContact.Children != null && oContact.Children.Count > 0)
				{
	                foreach (string sChild in oContact.Children)
	                {
						if (!string.IsNullOrEmpty(sChild))
						{
							oCardContact.AddRelatedName(sChild, CardConverter4Team.EContactRelatedName.Child, System.Type.Missing);
						}
					}
				}

				if (!string.IsNullOrEmpty(sBusinessHomePage))
				{
					oCardContact.AddUrl(sBusinessHomePage, CardConverter4Team.EContactUrl.Business);
				}
				if (!string.IsNullOrEmpty(sPersonalHomePage))
				{
					oCardContact.AddUrl(sPersonalHomePage, CardConverter4Team.EContactUrl.Personal);
				}

				// The anniversary was converted to local time above and is sent without the
				// optional argument.
				if (dtAnniversary != null)
				{
					oCardContact.AddAnniversaryDate(dtAnniversary.Value, System.Type.Missing);
				}

				if (!string.IsNullOrEmpty(sNetMeetingNames))
				{
					oCardContact.NetMeetingNames	= sNetMeetingNames;
				}

				if (!string.IsNullOrEmpty(sInternetFreeBusyAddress))
				{
					oCardContact.InternetFreeBusyAddress = sInternetFreeBusyAddress;
				}

				// Copy
				oCardContact.LastModificationTime = oContact.LastModifiedTime;
				// These fields are copied unconditionally; missing extended properties arrive as
				// empty strings.
				oCardContact.User1				= sUser1;
				oCardContact.User2				= sUser2;
				oCardContact.User3				= sUser3;
				oCardContact.User4				= sUser4;
				oCardContact.Hobby				= sHobby;
				oCardContact.PhoneticFirstName	= sYomiFirstName;
				oCardContact.PhoneticMiddleName	= "";											// ???
				oCardContact.PhoneticLastName	= sYomiLastName;
				oCardContact.Account			= sAccount;
				oCardContact.BillingInformation	= sBillingInformation;
				oCardContact.GovernmentIDNumber	= sGovernmentIDNumber;
				oCardContact.Keyword			= sKeyword;
				oCardContact.Location			= sLocation;
				oCardContact.LocationEx			= sLocationEx;
				oCardContact.Mileage			= oContact.Mileage;
				oCardContact.OrganizationalIDNumber = sOrganizationalIDNumber;
				oCardContact.ReferredBy			= sReferredBy;
				oCardContact.School				= sSchool;
				oCardContact.YomiCompany		= sYomiCompany;

                oCardContact.Sensitivity		= oContact.Sensitivity;

				// The short read above is cast directly to the converter's enum; 0 is used when
				// the property was absent.
				oCardContact.Gender				= (CardConverter4Team.EContactGender)nGender;

				// "Photo"
				try
				{
					// The photo has its own try, so a failure there is logged with a PHOTO tag and
					// the card is still generated.
					FileAttachment oPhotoAttach	= null;
					byte[] arPhoto = null;
	                try
	                {
	                    // Errors getting the picture attachment are ignored and mean no photo. Its
	                    // Content is present only if LoadContactsProps fetched the attachment;
	                    // null or empty content sets no photo.
	                    oPhotoAttach = oContact.GetContactPictureAttachment();
					}
					catch
					{
					}
					if (oPhotoAttach != null)
					{
						arPhoto = oPhotoAttach.Content;
					}

	                if (arPhoto != null && arPhoto.Length > 0)
					{
						oCardContact.SetPhoto(arPhoto);
					}
				}
				catch(Exception oException0)
				{
					Log.Error(MODULENAME + ".ExportContact", oException0, "PHOTO");
				}

				// Generate Result
				arResult					= (byte[])oCardContact.GenerateCard(fCardVersion, nEncodingCP, sEncodingIsoName);
			}
			catch(Exception oException)
			{
				// Any failure while filling or generating gives null for this contact only; the
				// caller goes on with the next one.
				Log.Error(MODULENAME + ".ExportContact", oException);
				arResult					= null;
			}

			return arResult;
		}

		/// <summary>
		/// Reduced property set for duplicate resolution: the item id plus exactly the fields that
		/// ExportContact4DR copies to the card.
		/// </summary>
		private static PropertySet GetContactPropertySet4DR()
		{
			return new PropertySet(BasePropertySet.IdOnly,
				ContactSchema.GivenName,
				ContactSchema.MiddleName,
				ContactSchema.Surname,
				ContactSchema.Generation,
				Tools.prTitle,
				ContactSchema.DisplayName,
				ContactSchema.CompanyName,
				ContactSchema.Department,
				ItemSchema.LastModifiedTime
				);
		}

		/// <summary>
		/// Builds a reduced card for duplicate resolution from the fields loaded by
		/// GetContactPropertySet4DR, as version 3.0 with code page 65001 and no ISO name. Returns
		/// null on error, which ExportFolder counts as an error.
		/// </summary>
		private byte[] ExportContact4DR(
			Contact						oContact,
			CardConverter4Team.CardContact	oCardContact
		)
		{
			byte[]						arResult;

			try
			{
				var titleProp			= oContact.ExtendedProperties.FirstOrDefault(pr => pr.PropertyDefinition == Tools.prTitle);
				string sTitle			= (titleProp == null) ? string.Empty : (string)titleProp.Value;

				// Init oCardContact
				oCardContact.Clear();

				oCardContact.FirstName		= oContact.GivenName;
				oCardContact.MiddleName		= oContact.MiddleName;
				oCardContact.LastName		= oContact.Surname;
				oCardContact.Title			= sTitle;
				oCardContact.Suffix			= oContact.Generation;
				oCardContact.FormattedName	= oContact.DisplayName;
				oCardContact.CompanyName	= oContact.CompanyName;
				oCardContact.Department	= oContact.Department;

				oCardContact.LastModificationTime = oContact.LastModifiedTime;

				// Generate Result
				arResult					= (byte[])oCardContact.GenerateCard(3.0, 65001, System.Type.Missing);
			}
			catch(Exception oException)
			{
				Log.Error(MODULENAME + ".ExportContact4DR", oException);
				arResult					= null;
			}
			return arResult;
		}
	}
}
