namespace obnora.Utils.Enums
{
    // The priority numbers that a deal request sends (CreateDealRequestDto.Priority), as DealRepo maps them.
    public enum TicketPriorityEnum { None, High, Medium, Low }

    // The auto-reply trigger of a closed ticket (DealRepo.CloseDeal), beside TriggerPointEnum's creation and moving.
    public enum Trigger { TicketCreation, TicketMoving, Closed }
}
