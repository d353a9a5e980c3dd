/*
 * Reason categories; OnHold, Escalated and Closed share BoardType's values 0 to 2.
 */
namespace obnora.Utils.Enums;
    public enum ReasonType
    {
        OnHold,
        Escalated,
        Closed,
        Retrieval
    }
