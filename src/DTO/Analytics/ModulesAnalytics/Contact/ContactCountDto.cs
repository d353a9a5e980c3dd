/*
 * Holds counts of all contacts, active contacts and inactive contacts.
 */
namespace obnora.DTO.Analytics.ModuleAnalytics.Contact{
    public class ContactCountDto{
       public int TotalContacs { get; set; }
        public int ActiveContacts { get; set; }
        public int InActiveContacts { get; set; }
    }
}
