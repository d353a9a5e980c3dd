/*
 * Groups ARTemplate records under one pipeline and one owner user. A category starts active and
 * reaches its templates through ArTemplates.
 */
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Models
{
    public class ARCategory : BaseModel, ITimezoneAware
    {
        public Pipeline Pipeline { get; set; } = null!;
        public Guid PipelineId { get; set; }
        public Guid UserId { get; set; }
        public User User { get; set; } = null!;
        public bool IsActive { get; set; } = true;
        public ICollection<ARTemplate>? ArTemplates { get; set; }

    }
}
