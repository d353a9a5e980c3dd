/*
 * Action kinds for deal ownership, numbered from 1, so a default of 0 matches no member.
 */
namespace obnora.DTO.Sales.PipelineDto.DealDto.Request
{
    public enum OwnershipTakenAt
    {
        AddingAttachment = 1,
        AddingActivity = 2,
        AddingNote = 3,
        ReplyingToThread = 4,
        MovedToAnotherBoard = 5
    }
}
