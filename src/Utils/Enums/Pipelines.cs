namespace obnora.Utils.Enums
{
    public class Pipelines
    {
        public Pipelines()
        {

        }

        /// <summary>
        /// Values are numbered by position (Status 0 through OPEN 9), so inserting one shifts all
        /// later numbers.
        /// </summary>
        public enum WorkModes
        {
            Status,
            Priority,
            StatusTimeout,
            MeMode
            , Default, All, FollowedPeople, Assigned, None, OPEN // named by the deal and pipeline repositories
        }
    }
}
