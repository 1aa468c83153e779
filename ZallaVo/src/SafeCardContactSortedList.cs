using System;
using System.Collections.Generic;

namespace ZallaVo
{
    /// <summary>
    /// Sorted List of SafeCardContact
    /// contacts are sorted to efficiently bulk-import them:
    /// - without photo first
    /// - if no _ID2, to create
    /// - if with existing _ID2, to overwrite
    /// </summary>
    class SafeCardContactSortedList
    {
        // SafeCardContact list if no photo, and no ID2 property, to create
        List<SafeCardContact> m_lstCards1NooPhotoToCreate;
        public List<SafeCardContact> Cards1NooPhotoToCreate { get { return m_lstCards1NooPhotoToCreate; } }

        // SafeCardContact list if no photo, and ID2 property, and to overwrite
        List<SafeCardContact> m_lstCards2NooPhotoToOvrwrt;
        public List<SafeCardContact> Cards2NooPhotoToOvrwrt { get { return m_lstCards2NooPhotoToOvrwrt; } }
        
        // SafeCardContact list if photo, and no ID2 property, to create
        List<SafeCardContact> m_lstCards3HasPhotoToCreate;
        public List<SafeCardContact> Cards3HasPhotoToCreate { get { return m_lstCards3HasPhotoToCreate; } }
        
        // SafeCardContact list if photo, and ID2 property, to overwrite
        List<SafeCardContact> m_lstCards4HasPhotoToOvrwrt;
        public List<SafeCardContact> Cards4HasPhotoToOvrwrt { get { return m_lstCards4HasPhotoToOvrwrt; } }

        // count of all cards
        public int Count { get { return m_lstCards1NooPhotoToCreate.Count + m_lstCards2NooPhotoToOvrwrt.Count + m_lstCards3HasPhotoToCreate.Count + m_lstCards4HasPhotoToOvrwrt.Count; } }
        // count of no-photo cards
        public int CountNoPhoto { get { return m_lstCards1NooPhotoToCreate.Count + m_lstCards2NooPhotoToOvrwrt.Count; } }
        // count of no-photo cards to create
        public int CountNoPhotoToCreate { get { return m_lstCards1NooPhotoToCreate.Count; } }
        // count of no-photo cards to overwrite
        public int CountNoPhotoToOvrwrt { get { return m_lstCards2NooPhotoToOvrwrt.Count; } }
        // count of photo cards
        public int CountHasPhoto { get { return m_lstCards3HasPhotoToCreate.Count + m_lstCards4HasPhotoToOvrwrt.Count; } }

        /// <summary>
        /// Constructor
        /// </summary>
        public SafeCardContactSortedList()
        {
            m_lstCards1NooPhotoToCreate      = new List<SafeCardContact>();
            m_lstCards2NooPhotoToOvrwrt      = new List<SafeCardContact>();
            m_lstCards3HasPhotoToCreate      = new List<SafeCardContact>();
            m_lstCards4HasPhotoToOvrwrt      = new List<SafeCardContact>();
        }

        /// <summary>
        /// Add an SafeCardContact in one of the sorted list
        /// </summary>
        /// <param name="oContact">Contact to add</param>
        public void Add(SafeCardContact oContact)
        {
        	if(oContact.PhotoSize <= 0) //no photo

        		if(string.IsNullOrEmpty(oContact.ID2OVERWRITE)) //to create
        			m_lstCards1NooPhotoToCreate.Add(oContact);
        		else //to overwrite
        			m_lstCards2NooPhotoToOvrwrt.Add(oContact);
        	
        	else // there is a photo
        		
        		if(string.IsNullOrEmpty(oContact.ID2OVERWRITE)) //to create
        			m_lstCards3HasPhotoToCreate.Add(oContact);
        		else //to overwrite
        			m_lstCards4HasPhotoToOvrwrt.Add(oContact);
    	}

        /// <summary>
        /// Get an SafeCardContact in one of the list giving an index looping on the lists
        /// </summary>
        /// <param name="index">Index to query</param>
        /// <returns></returns>
        public SafeCardContact this[int index]
        {
            get
            {
                int iSubIndex = -1;

                List<SafeCardContact> lstCards = Index2List(index, out iSubIndex);

                return lstCards[iSubIndex];
            }
        }

        /// <summary>
        /// Removes an item in one of the list given an index looping on the lists
        /// </summary>
        /// <param name="index">Index to remove</param>
        public void RemoveAt(int index)
        {
            int iSubIndex = -1;

            List<SafeCardContact> lstCards = Index2List(index, out iSubIndex);

            lstCards.RemoveAt(iSubIndex);
        }

        private List<SafeCardContact> Index2List(int index,out int subIndex)
        {
            //local counts
            int iEnd1 = m_lstCards1NooPhotoToCreate.Count;
            int iEnd2 = m_lstCards2NooPhotoToOvrwrt.Count + iEnd1;
            int iEnd3 = m_lstCards3HasPhotoToCreate.Count + iEnd2;
            int iEnd4 = m_lstCards4HasPhotoToOvrwrt.Count + iEnd3;

            //check validity
            if (index < 0 || index >= iEnd4)
            {
                throw new ArgumentOutOfRangeException();
            }

            // Now find the sub index:
            // Index1 is created because photo=0 and _ID2 is empty
            if (index < iEnd1)
            {
                subIndex = index;
                return m_lstCards1NooPhotoToCreate;
            }
            // Index2 overwrite because photo=0 and _ID2 is not empty
            if (index < iEnd2)
            {
                subIndex = index - iEnd1;
                return m_lstCards2NooPhotoToOvrwrt;
            }
            // Index3 is created because photo<>0 and _ID2 is empty
            if (index < iEnd3)
            {
                subIndex = index - iEnd2;
                return m_lstCards3HasPhotoToCreate;
            }

            // Index4 overwrite because photo<>0 and _ID2 is not empty
            subIndex = index - iEnd3;
            return m_lstCards4HasPhotoToOvrwrt;
        }

    }
}
