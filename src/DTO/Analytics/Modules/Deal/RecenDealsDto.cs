/*
 * Describes one recent activity by its name, its status and its creation time.
 */
using System;

namespace obnora.DTO.Analytics.Module.Deal
{
    public class RecentActivityDto
    {
        public string ActivityName {get;set;}
        public string Status {get;set;}
        public DateTime CreatedOn {get;set;}
    }
}
