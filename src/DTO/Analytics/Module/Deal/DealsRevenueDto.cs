/*
 * Groups deal revenue results into per-user and per-team entries, each with a name, a deal count
 * and revenue held as text.
 */
using System.Collections.Generic;

namespace obnora.DTO.Analytics.Module.Deal
{
    public class RevenueDataDto
    {
        /// <summary>
        /// Both lists start empty rather than null.
        /// </summary>
        public List<DealsRevenueUserDto> UsersRevenue { get; set; } = [];
        public List<DealsRevenueTeamDto> TeamsRevenue { get; set; } = [];
    }

    public class DealsRevenueUserDto
    {
        public string Name {get;set;}
        public int DealsCount { get; set; }
        public string Revenue { get; set; }
    }

    public class DealsRevenueTeamDto
    {
        public string Name { get; set; }
        public int DealsCount { get; set; }
        public string Revenue { get; set; }
    }
}
