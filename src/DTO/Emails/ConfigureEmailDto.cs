/*
 * Request for linking a mailbox to a pipeline: provider kind, pipeline Id as a string, and
 * address. Unlike the token-based requests, it carries no AccountId.
 */
using obnora.Utils.Enums;
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Emails
{
    public class ConfigureEmailDto
    {
        [Required]
        public EmailProviderType Provider { get; set; }

        [Required]
        public string PipelineId {  get; set; }

        [Required]
        public string EmailAddress { get; set; } = string.Empty;        
    }
}
