namespace obnora.Utils.Helper
{
    public static class GlobalConstants
    {
        // The mail templates, copied beside the program from src/Utils/Templates.
        public static string TemplatesBaseDirectory => Path.Combine(AppContext.BaseDirectory, "Utils", "Templates");
    }
}
