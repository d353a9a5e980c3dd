namespace obnora.Utils.Enums
{
    public class Pipelines
    {
        public Pipelines()
        {

        }

        public enum WorkModes
        {
            Status,
            Priority,
            StatusTimeout,
            MeMode
        }
    }
}
