/*
 * Delivery channels for one-time codes; SMS is 0, Email is 1.
 */
namespace obnora.Utils.Enums;

public enum OTPChannels
{
    SMS,
    Email
}
