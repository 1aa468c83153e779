/*
 * Constants, fields and EWS helpers shared by the import and export code. FindContacts pages
 * through a folder for items matching the contact filter, coping with servers that return short
 * pages. LoadContactsProps fills in properties and fetches contact pictures for a batch, one
 * request each, and returns only the contacts that loaded. Both check the shared progress object
 * for cancel between requests. DeleteItem removes one item, and ReleaseComObject releases COM
 * wrappers, logging errors instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Microsoft.Exchange.WebServices.Data;

using JaldaRel.IO;

using System.Linq;

namespace ZallaVo
{
	public partial class Session
	{
		/// <summary>
		/// None when not logged in, RegLoaded when restored by OnRegLoaded, Logged after a live
		/// login.
		/// </summary>
		public enum ELoggedMode
		{
			None = 0,
			RegLoaded = 1,
			Logged = 2
		}
	}

	partial class Session
	{
		/// <summary>
		/// Contacts per CreateItems request when importing contacts without a photo.
		/// </summary>
		private const int IMPORT_MAX_CONTACTS_PER_PACKET	= 50;
		/// <summary>
		/// Upper bound on threads for one-by-one import, counting the import worker itself.
		/// </summary>
		private const int IMPORT_MAX_THREADS_COUNT			= 2;
		/// <summary>
		/// Remaining cards needed for each thread in that stage.
		/// </summary>
		private const int IMPORT_MIN_CONTACTS_PER_THREAD	= 5;

		/// <summary>
		/// Grace period between a cancel request and aborting the worker threads.
		/// </summary>
		private const int CANCEL_TRANSFER_TIMEOUT			= 20000; // msec

	    /// <summary>
	    /// Batch size for property loads: 250 when there are fewer than 2500 contacts, otherwise
	    /// 1000. E.g. 2499 contacts give 250 per request and 10 requests; 2500 give 1000 per
	    /// request and 3 requests.
	    /// </summary>
	    private int MaxContactsPerLoadPropsRequest(int nTotalContactsToProcess)
	    {
	        int nMaxRequestsAandB = _MAX_CONTACTS_PER_LOADPROPS_REQUEST_A * _MAX_REQUESTS_A; // 2500

	        // The > 0 test keeps a zero product from always selecting the large size.
	        bool bProcessAll = (nTotalContactsToProcess >= nMaxRequestsAandB
	            && nMaxRequestsAandB > 0);

	        return bProcessAll
	            ? _MAX_CONTACTS_PER_LOADPROPS_REQUEST_B
	            : _MAX_CONTACTS_PER_LOADPROPS_REQUEST_A;
	    }
		private const int _MAX_CONTACTS_PER_LOADPROPS_REQUEST_A = 250;
		private const int _MAX_REQUESTS_A = 10;
		private const int _MAX_CONTACTS_PER_LOADPROPS_REQUEST_B = 1000; //exchange server 2013 limit

		private const int MAX_CONTACTS_PER_FIND_REQUEST		    = 1000; // Exchange Server 2013 uses 1000

		private const string MODULENAME						= "Session";

		private Lib m_lib;

		/// <summary>
		/// Per-thread services keyed by managed thread id; see GetServiceWrp and FreeService.
		/// </summary>
		Dictionary<int, ServiceWrp> m_mapTID2Service;

		SessionCredentials m_oCredentials;

		/// <summary>
		/// Created lazily by CachedFolders.
		/// </summary>
		SessionFolders m_oCachedFolders;

		// Find our contacts
		private Collection<Contact> FindContacts(
			Folder		oFolder,
			TProgressParams oProgress			= null,
			PropertySet	oPropertySet		= null,
			int			nFindPageSize		= MAX_CONTACTS_PER_FIND_REQUEST
		)
		{
			// Returns every item matching the contact search filter, as Contact objects holding
			// only oPropertySet (id only by default). Pages with an ItemView whose Offset moves
			// forward until MoreAvailable is false; a cancel returns the items found so far.
			// Non-Contact items are asserted and skipped.
			var colResult				= default(Collection<Contact>);
			var oView			        = default(ItemView);
			var oSearchFilter			= default(SearchFilter);
			var oFindItemsResult        = default(FindItemsResults<Item>);
			var bWarnedAboutMaxPageSize = false;

			// create oView
			{
				oView				= new ItemView(nFindPageSize);
				oView.PropertySet	= oPropertySet ?? new PropertySet(BasePropertySet.IdOnly);
			}

			oSearchFilter				= Tools.GetContactSearchFilter();

			// Find our contacts
			var nView = 1; while ((oFindItemsResult == null) || oFindItemsResult.MoreAvailable)
			{
				// The loop runs at least once because the result starts null.
				this.Log.TimingStart();
				oFindItemsResult			= oFolder.FindItems(oSearchFilter, oView);
				this.Log.TimingEnd1(MODULENAME + ".FindContacts", "Folder.FindItems" + (nView == 1 ? "" : nView.ToString()));

				if (colResult == null)
				{
					colResult					= new Collection<Contact>();
				}

				foreach (Item oItem in oFindItemsResult)
				{
					var oContact = oItem as Contact;

					if (oContact == null)
					{
						this.Log.Assert(false, MODULENAME + ".FindContacts", "oContact != null");
						continue;
					}

					colResult.Add(oContact);
				}

				// handle progress
				if (oProgress != null)
				{
					lock (oProgress)
					{
						if (colResult != null)
						{
							// cContacts follows the running total, so progress moves during long
							// searches.
							oProgress.cContacts = colResult.Count;
						}

	                    if (oProgress.IsCancelled)
	                    {
	                        // Leaves the loop with the partial collection, skipping the offset
	                        // update.
	                        break;
	                    }
	                }
	            }

	            // !!! WORKAROUND (Start) !!! Exchange Server return more items within each request, but ignores PageSize and MORE_AVAILABLE
				if (oFindItemsResult.MoreAvailable)
				{
					// When a page comes back short yet MoreAvailable is set, Offset moves by the
					// count actually returned; e.g. PageSize 1000 with 500 returned moves it by
					// 500, so no items are skipped. An empty page with MoreAvailable is logged,
					// and Offset moves by the full page size.
					int nUsedPageSize = oView.PageSize;

					int nResultCount = oFindItemsResult.Count();

					if (nResultCount == 0)
					{
						Log.Error(MODULENAME + ".FindContacts", "colResultTmp.Count == 0 && colResultTmp.MoreAvailable");
					}
					else if (nResultCount < oView.PageSize)
					{
						if (!bWarnedAboutMaxPageSize)
						{
							Log.Warning(MODULENAME + ".FindContacts"
				                , string.Format("PageSize({0}) is ignored by server({2}), coz \"MoreAvailable\" & returned only {1} items."
                                    , oView.PageSize
                                    , nResultCount
                                    , (oFolder as ServiceObject).Service.Url)
                            );

							bWarnedAboutMaxPageSize = true;
						}

						nUsedPageSize = nResultCount;
					}

					oView.Offset		+= nUsedPageSize;
				}
	            // !!! WORKAROUND (End) !!!

	            nView++;
	        }

	        return colResult;
	    }

		// Loads properties that were not returned in an earlier request.
	    private Collection<Contact> LoadContactsProps(
            ExchangeService         oService,
        	Collection<Contact>     colContacts2Load,
			TProgressParams         oProgress			= null,
	        PropertySet             oPropertySet		= null,
	        bool                    bLoadPhotos         = true)
	    {
	    	// Loads oPropertySet for the whole batch in one LoadPropertiesForItems call and, with
	    	// bLoadPhotos, all contact pictures in one GetAttachments call. Returns the same
	    	// collection when every load succeeded, a new one with only the successful contacts
	    	// otherwise, or null on cancel.
	    	Collection<Contact> colResult = null;

	        if (oPropertySet == null)
	        {
	            oPropertySet = Tools.GetContactPropertySet();
	        }

	        // HasPicture is added when pictures are wanted, unless the base set is first-class
	        // properties or it is already listed; the set passed in is modified.
	        if (bLoadPhotos
	            && oPropertySet.BasePropertySet != BasePropertySet.FirstClassProperties
	            && oPropertySet.FirstOrDefault(pr => pr == ContactSchema.HasPicture) == null)
	        {
	            oPropertySet.Add(ContactSchema.HasPicture);
	        }

	        // Loads properties
	        Log.TimingStart();
	        ServiceResponseCollection<ServiceResponse>  oLoadPropsResult 
	                                        = oService.LoadPropertiesForItems(colContacts2Load, oPropertySet);

	        Log.TimingEnd1(MODULENAME + ".LoadContactsProps", "LoadPropertiesForItems");

	        // handle progress
	        if (oProgress != null)
	        {
	            lock (oProgress)
	            {
	                if (oProgress.IsCancelled)
	                {
	                    // A cancel after the load discards the batch by returning null.
	                    return null;
	                }
	            }
	        }

            // create list of items successfully loaded
	        if (oLoadPropsResult.OverallResult == ServiceResult.Success)
	        {
	            colResult = colContacts2Load;
	        }
	        else
	        {
	            // Responses are matched to contacts by index, so their count must equal the batch
	            // size.
	            Log.Assert(oLoadPropsResult.Count == colContacts2Load.Count, MODULENAME + ".LoadContactsProps", "LoadPropertiesForItems.Responses.Count");
	            colResult = new Collection<Contact>();

	            for (int i = 0; i < oLoadPropsResult.Count; i++)
	            {
	                ServiceResponse oServiceResponse = oLoadPropsResult[i];
	                if (oServiceResponse.Result != ServiceResult.Success)
	                {
	                    Log.Error(MODULENAME + ".LoadContactsProps" + string.Format(".LoadPropertiesForItems[{0}]", i)
	                        , (int)oServiceResponse.ErrorCode
	                        , oServiceResponse.ErrorCode.ToString() + "\n" + oServiceResponse.ErrorMessage);
	                }
	                else
	                {
	                    colResult.Add(colContacts2Load[i]);
	                }
	            }
	        }


	        if (bLoadPhotos && colResult != null && colResult.Count > 0)
	        {
	            Collection<Attachment> colAttachments = null;
	            // Picture attachments of the loaded contacts are gathered and fetched together;
	            // ExportContact later reads their Content.
	            foreach (Contact oContact in colResult)
	            {
	                FileAttachment oPicAttachment = null;
	                
	                try
	                {
	                    oPicAttachment = oContact.GetContactPictureAttachment();
	                }
	                catch
	                {
	                }
	                
	                if (oPicAttachment != null)
	                {
	                    if (colAttachments == null)
	                    {
	                        colAttachments = new Collection<Attachment>();
	                    }

	                    colAttachments.Add(oPicAttachment);
	                }
	            }

	            if (colAttachments != null && colAttachments.Count > 0)
	            {
	                ServiceResponseCollection<GetAttachmentResponse> colResponse = null;

	                Log.TimingStart();
	                colResponse = oService.GetAttachments(colAttachments.ToArray(), null, null);
	                Log.TimingEnd1(MODULENAME + ".LoadContactsProps", string.Format("GetAttachments({0})", colAttachments.Count));

	                // handle progress
	                if (oProgress != null)
	                {
	                    lock (oProgress)
	                    {
	                        if (oProgress.IsCancelled)
	                        {
	                            return null;
	                        }
	                    }
	                }

	                // results
	                if (colResponse != null && colResponse.OverallResult != ServiceResult.Success)
	                {
	                    // Failures for single attachments are only logged as warnings; the contact
	                    // stays in the result.
	                    Log.Assert(colResponse.Count == colAttachments.Count, MODULENAME + ".LoadContactsProps", "GetAttachments.Responses.Count");
	                    for (int i = 0; i < colResponse.Count; i++)
	                    {
	                        GetAttachmentResponse oServiceResponse = colResponse[i];
	                        if (oServiceResponse.Result != ServiceResult.Success)
	                        {
	                            Log.Warning(MODULENAME + ".LoadContactsProps" + string.Format(".GetAttachments[{0}]", i)
	                                , oServiceResponse.ErrorCode.ToString() + "\n" + oServiceResponse.ErrorMessage);
	                        }
	                    }
	                }
	            }
	        }

	        return colResult;
	    }

	    private bool DeleteItem(ExchangeService oService, ItemId id, DeleteMode mode)
	    {
	        // Deletes one item with the given mode and returns true only if its response reports
	        // NoError; exceptions are logged and give false.
	        ServiceError? eResult = null;

	        var lst = new List<ItemId>();
	        ServiceResponseCollection<ServiceResponse> oDeleteContactsResult = null;

	        try
	        {
	            lst.Add(id);

	            oDeleteContactsResult = oService.DeleteItems(lst, mode, null, null);
	            eResult = oDeleteContactsResult[0].ErrorCode;

	            if (eResult != ServiceError.NoError)
	            {
	                Log.Error(MODULENAME + ".DeleteItem", (int)oDeleteContactsResult[0].ErrorCode, oDeleteContactsResult[0].ErrorMessage);
	            }
	        }
	        catch (Exception oException)
	        {
	            Log.Error(MODULENAME + ".DeleteItem.DeleteServerContact", oException);
	        }

	        return eResult != null && eResult.Value == ServiceError.NoError;
	    }

	    void ReleaseComObject(object obj)
	    {
	        // Releases the COM wrapper of obj; null is ignored, and any exception is logged
	        // instead of thrown.
	        try
	        {
	            if (obj != null)
	            {
	                // Release COM object
	                System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
	            }
	        }

	        catch (Exception ex)
	        {
	            Log.Error(MODULENAME + ".ReleaseComObject", ex);
	        }
	    }

	}
}
