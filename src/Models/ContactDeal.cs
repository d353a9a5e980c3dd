/*
 * Joins one Contact to one Deal, so a deal can have many contacts and a contact many deals.
 */
using System.ComponentModel.DataAnnotations;
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models;

public class ContactDeal : BaseModel, ITimezoneAware
{
    public Guid ContactId { get; set; }
    public Guid DealId { get; set; }
    public Deal? Deal { get; set; }
    public Contact? Contact { get; set; }
}
