namespace obnora.DTO.Global.SettingDto.General
{
    // The account's ticket notification settings; the TicketNotification row holds no field besides its owner.
    public class TicketNotificationDto
    {
    }
}
