namespace obnora.DTO.SortBy
{
    // sortBy of the list routes: 2 sorts descending, anything else ascending.
    public static class SortBy
    {
        public enum SortByActivity
        {
            Ascending = 1,
            Descending = 2
        }
    }
}
