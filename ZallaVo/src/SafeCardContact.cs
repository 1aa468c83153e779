/*
 * Takes a snapshot of one converted contact: the constructor reads each property of the
 * CardContact once and stores it in a readonly field. The three address objects become nested
 * Address copies, and the sensitivity becomes the Exchange Web Services Sensitivity enum. Nothing
 * is read again later, so a property assigned on the card after construction is not seen here.
 * SafeCardContactSortedList files each instance by PhotoSize and by whether ID2OVERWRITE is empty.
 */
using System;
using Microsoft.Exchange.WebServices.Data;

namespace ZallaVo
{
    /// <summary>
    /// ZallaVo's own copy of one CardConverter4Team.CardContact, made while the card is alive, so
    /// that the import threads never touch the converter's objects.
    /// </summary>
    internal class SafeCardContact
    {
        /// <summary>
        /// Holds the seven fields of one ContactAddress as readonly strings, so the card's address
        /// object is no longer needed once this is built; null fields stay null.
        /// </summary>
        public class Address
        {
            public readonly string Street, City, State, PostalCode, Country, OfficeLocation, PostOfficeBox;

            /// <summary>
            /// oAddress must not be null, since the first member access would throw
            /// NullReferenceException; the outer constructor checks for null before calling.
            /// </summary>
            public Address(CardConverter4Team.ContactAddress oAddress)
            {
                Street = oAddress.Street;
                City = oAddress.City;
                State = oAddress.State;
                PostalCode = oAddress.PostalCode;
                Country = oAddress.Country;
                OfficeLocation = oAddress.OfficeLocation;
                PostOfficeBox = oAddress.PostOfficeBox;
            }
        }

        /// <summary>
        /// Each string field below holds the card's value exactly as read, null and empty included;
        /// no trimming or defaulting is done here.
        /// </summary>
        public readonly string FirstName;
        public readonly string MiddleName;
        public readonly string LastName;
        public readonly string Title;
        public readonly string Suffix;
        public readonly string FormattedName;
        public readonly string NickName;
        public readonly string CompanyName;
        public readonly string Department;
        public readonly string JobTitle;
        public readonly string Body;
        public readonly string Profession;
        public readonly string BusinessTelephoneNumber;
        public readonly string Business2TelephoneNumber;
        public readonly string BusinessFaxNumber;
        public readonly string HomeTelephoneNumber;
        public readonly string Home2TelephoneNumber;
        public readonly string HomeFaxNumber;
        public readonly string MobileTelephoneNumber;
        public readonly string CarTelephoneNumber;
        public readonly string PagerNumber;
        public readonly string ISDNNumber;
        public readonly string PrimaryTelephoneNumber;
        public readonly string OtherTelephoneNumber;
        public readonly string OtherFaxNumber;
        public readonly string AssistantTelephoneNumber;
        public readonly string CompanyMainTelephoneNumber;
        public readonly string CallbackTelephoneNumber;
        public readonly string RadioTelephoneNumber;
        public readonly string TTYTDDTelephoneNumber;
        public readonly string TelexNumber;
        public readonly string Email1;
        public readonly string Email2;
        public readonly string Email3;
        public readonly string IMAddress;
        public readonly string Categories;
        public readonly string ManagerName;
        public readonly string AssistantName;
        public readonly string Spouse;
        public readonly string Children;
        public readonly string BusinessHomePage;
        public readonly string PersonalHomePage;
        public readonly string NetMeetingNames;
        public readonly string InternetFreeBusyAddress;
        public readonly string User1;
        public readonly string User2;
        public readonly string User3;
        public readonly string User4;
        public readonly string Hobby;
        public readonly string YomiFirstName;
        public readonly string YomiLastName;
        public readonly string Account;
        public readonly string BillingInformation;
        public readonly string GovernmentIDNumber;
        public readonly string Keyword;
        public readonly string Location;
        public readonly string LocationEx;
        public readonly string Mileage;
        public readonly string OrganizationalIDNumber;
        public readonly string ReferredBy;
        public readonly string School;
        public readonly string YomiCompany;
        public readonly string PhotoExt;

        /// <summary>
        /// Each address is null when the card's matching property was null.
        /// </summary>
        public readonly Address BusinessAddress, HomeAddress, OtherAddress;
        /// <summary>Index of the mailing address as PhysicalAddressIndex, -1 for none.</summary>
        public readonly int SelectedMailingAddress;
        /// <summary>
        /// Null when the card gave no date.
        /// </summary>
        public readonly DateTime? Birthday, Anniversary;
        /// <summary>
        /// This is the Sensitivity enum of Microsoft.Exchange.WebServices.Data, filled from the
        /// card's numeric value in the constructor.
        /// </summary>
        public readonly Sensitivity Sensitivity;
        public readonly CardConverter4Team.EContactGender Gender;
        /// <summary>
        /// Photo and PhotoSize are copied separately, and PhotoSize is not recomputed from
        /// Photo.Length; SafeCardContactSortedList treats any PhotoSize of zero or less as no
        /// photo.
        /// </summary>
        public readonly byte[] Photo;
        public readonly int PhotoSize;
        /// <summary>Id of the server contact that this card replaces, empty when it is a new one.</summary>
        public readonly string ID2OVERWRITE;

        /// <summary>
        /// Reads every card property once, so oCard must not be null. sID2Overwrite is stored
        /// unchanged, so null and empty both file the contact as one to create, because
        /// SafeCardContactSortedList tests it with string.IsNullOrEmpty.
        /// </summary>
        public SafeCardContact(CardConverter4Team.CardContact oCard, string sID2Overwrite)
        {
            FirstName = oCard.FirstName;
            MiddleName = oCard.MiddleName;
            LastName = oCard.LastName;
            Title = oCard.Title;
            Suffix = oCard.Suffix;
            FormattedName = oCard.FormattedName;
            NickName = oCard.NickName;
            CompanyName = oCard.CompanyName;
            Department = oCard.Department;
            JobTitle = oCard.JobTitle;
            Body = oCard.Body;
            Profession = oCard.Profession;
            BusinessTelephoneNumber = oCard.BusinessTelephoneNumber;
            Business2TelephoneNumber = oCard.Business2TelephoneNumber;
            BusinessFaxNumber = oCard.BusinessFaxNumber;
            HomeTelephoneNumber = oCard.HomeTelephoneNumber;
            Home2TelephoneNumber = oCard.Home2TelephoneNumber;
            HomeFaxNumber = oCard.HomeFaxNumber;
            MobileTelephoneNumber = oCard.MobileTelephoneNumber;
            CarTelephoneNumber = oCard.CarTelephoneNumber;
            PagerNumber = oCard.PagerNumber;
            ISDNNumber = oCard.ISDNNumber;
            PrimaryTelephoneNumber = oCard.PrimaryTelephoneNumber;
            OtherTelephoneNumber = oCard.OtherTelephoneNumber;
            OtherFaxNumber = oCard.OtherFaxNumber;
            AssistantTelephoneNumber = oCard.AssistantTelephoneNumber;
            CompanyMainTelephoneNumber = oCard.CompanyMainTelephoneNumber;
            CallbackTelephoneNumber = oCard.CallbackTelephoneNumber;
            RadioTelephoneNumber = oCard.RadioTelephoneNumber;
            TTYTDDTelephoneNumber = oCard.TTYTDDTelephoneNumber;
            TelexNumber = oCard.TelexNumber;
            Email1 = oCard.Email1;
            Email2 = oCard.Email2;
            Email3 = oCard.Email3;
            IMAddress = oCard.IMAddress;
            Categories = oCard.Categories;
            ManagerName = oCard.ManagerName;
            AssistantName = oCard.AssistantName;
            Spouse = oCard.Spouse;
            Children = oCard.Children;
            BusinessHomePage = oCard.BusinessHomePage;
            PersonalHomePage = oCard.PersonalHomePage;
            NetMeetingNames = oCard.NetMeetingNames;
            InternetFreeBusyAddress = oCard.InternetFreeBusyAddress;
            User1 = oCard.User1;
            User2 = oCard.User2;
            User3 = oCard.User3;
            User4 = oCard.User4;
            Hobby = oCard.Hobby;
            YomiFirstName = oCard.YomiFirstName;
            YomiLastName = oCard.YomiLastName;
            Account = oCard.Account;
            BillingInformation = oCard.BillingInformation;
            GovernmentIDNumber = oCard.GovernmentIDNumber;
            Keyword = oCard.Keyword;
            Location = oCard.Location;
            LocationEx = oCard.LocationEx;
            Mileage = oCard.Mileage;
            OrganizationalIDNumber = oCard.OrganizationalIDNumber;
            ReferredBy = oCard.ReferredBy;
            School = oCard.School;
            YomiCompany = oCard.YomiCompany;
            PhotoExt = oCard.PhotoExt;
            // The null check keeps a missing address as null instead of passing null into the
            // Address constructor, which would throw.
            BusinessAddress = oCard.BusinessAddress == null ? null : new Address(oCard.BusinessAddress);
            HomeAddress = oCard.HomeAddress == null ? null : new Address(oCard.HomeAddress);
            OtherAddress = oCard.OtherAddress == null ? null : new Address(oCard.OtherAddress);
            // Copied without checking that the address it points to is non-null.
            SelectedMailingAddress = oCard.SelectedMailingAddress;
            Birthday = oCard.Birthday;
            Anniversary = oCard.Anniversary;
            // The card gives sensitivity as an object, so Convert.ToInt32 unboxes any numeric type
            // or parses a numeric string, and a null object gives 0, which is Sensitivity.Normal.
            // The cast has no range check: 7 becomes an undefined Sensitivity value, not an error.
            Sensitivity = (Sensitivity)Convert.ToInt32(oCard.Sensitivity);
            Gender = oCard.Gender;
            // The array reference from the card's getter is stored; no copy is made here.
            Photo = oCard.Photo;
            PhotoSize = oCard.PhotoSize;
            ID2OVERWRITE = sID2Overwrite;
        }
    }
}
