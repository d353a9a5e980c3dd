/*
 * Records that a user holds a License, together with the date it was purchased.
 */
namespace obnora.Models
{
    public class AssignLicense : BaseModel
    {
        public Guid UserId { get; set; }
        public User? User { get; set; }
        public Guid LicenseId { get; set; }
        public License? License { get; set; }
        public DateTime PurchasedDate { get; set; }
    }
}
