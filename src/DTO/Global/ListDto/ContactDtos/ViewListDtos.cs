namespace obnora.DTO.Global.ListDto.ContactDtos
{
    public class ViewContactLogs
    {
        public Guid Id { get; set; }
        public string? UserName { get; set; }
        public string? Text { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string? FormattedCreatedAt { get; set; }
        public string? FormattedUpdatedAt { get; set; }
    }

    public class ViewContactNotesDto
    {
        public Guid Id { get; set; }
        public string? UserName { get; set; }
        public string? Note { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string? FormattedCreatedAt { get; set; }
        public string? FormattedUpdatedAt { get; set; }
    }

    public class ViewAttachmentsDto
    {
        public Guid Id { get; set; }
        public string? UserName { get; set; }
        public string? FileName { get; set; }
        public string? FilePath { get; set; }
        public string? FileExtension { get; set; }
        public long FileSize { get; set; }
        public string? Description { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string? FormattedCreatedAt { get; set; }
        public string? FormattedUpdatedAt { get; set; }
    }
}
