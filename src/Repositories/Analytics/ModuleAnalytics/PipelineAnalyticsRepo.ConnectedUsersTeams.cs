/*
 * Builds chart data on how many pipelines each user or team is attached to, for the caller's
 * account and a date range. The method loads every root pipeline owned by the account's parent
 * user, along with its children, boards, deals, users and teams. It narrows the pipelines by the
 * caller's visibility level through the filter helpers, then groups the attached users or teams by
 * name. It returns two parallel lists, names and counts, in matching order.
 */
using obnora.DTO.Analytics.ModuleAnalytics.Pipeline;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.Analytics.ModuleAnalytics
{
	public partial class PipelineAnalyticsRepo : IPipelineAnalyticsRepo
	{
		private async Task<(List<string>, List<int>)> PipelinesConnectedWithUsersTeams(DateTime startDate, DateTime endDate, string connectedWith)
		{
			string userTimezone = _jwtToken.ExtractTimezone();
			Guid authUserId = _jwtToken.ExtractUserId();

			Utils.Helper.ExtractParentId extractParentId = new Utils.Helper.ExtractParentId(_context);
			// Pipelines are owned by the account's parent user, so the query and the owner check
			// below use this id and not the caller's own id.
			Guid parentId = await extractParentId.GetParentIdAsync(authUserId);

			Utils.Helper.GetVisibilityLevel getVisibility = new Utils.Helper.GetVisibilityLevel(_context);
			var visibility = await getVisibility.GetVisibilityAsync(authUserId, "Module Based Analytics");

			// Turns the local calendar range into UTC. The end becomes the last tick of the end
			// day, so picking 1 March to 1 March covers 00:00 through 23:59:59.9999999 local time.
			startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
			endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);

			var pipelines = _context.Pipelines
				.AsNoTracking()
				.Include(p => p.PipelineTeams)
					.ThenInclude(p => p.Team)
				.Include(p => p.PipelineUsers)
					.ThenInclude(p => p.User)
				.Include(p => p.Boards)
					.ThenInclude(b => b.Deals)
						.ThenInclude(b => b.DealUsers)
				.Include(p => p.Boards)
					.ThenInclude(b => b.Deals)
						.ThenInclude(b => b.DealTeams)
				.Include(p => p.Children)
					.ThenInclude(c => c.Boards)
						.ThenInclude(b => b.Deals)
							.ThenInclude(b => b.DealUsers)
				.Include(p => p.Children)
					.ThenInclude(c => c.Boards)
						.ThenInclude(b => b.Deals)
							.ThenInclude(b => b.DealTeams)
				.Include(p => p.Children)
					.ThenInclude(c => c.PipelineTeams)
						.ThenInclude(p => p.Team)
				.Include(p => p.Children)
					.ThenInclude(c => c.PipelineUsers)
						.ThenInclude(p => p.User)
				.Where(p => p.ParentId == null && p.UserId == parentId)
				.AsSplitQuery();

			List<PipelinesConnectedWithUsersTeamsDto> pipelinesConnectedWith = new();
			// The whole graph is loaded before filtering because the filter helpers and grouping
			// run in memory over navigation properties.
			var pipelines1 = await pipelines.ToListAsync();

			// The account owner, or anyone with All visibility, sees every pipeline.
			if (parentId == authUserId || visibility == RoleEnums.VisibilityLevel.All)
			{
				pipelines1 = FilterPipelinesForAll(pipelines1, startDate, endDate);

				// Any other value of connectedWith leaves the list empty, so two empty lists are
				// returned.
				if (connectedWith == "Users")
				{
					pipelinesConnectedWith = pipelines1
						.SelectMany(p =>
						{
							// A pipeline without children counts its own users. Otherwise only
							// children created or updated in range count, and the parent's own
							// users are skipped.
							if (!p.Children.Any())
								return p.PipelineUsers;

							return p.Children
								.Where(c => (c.CreatedAt >= startDate && c.CreatedAt <= endDate) ||
											(c.UpdatedAt >= startDate && c.UpdatedAt <= endDate))
								.SelectMany(child => child.PipelineUsers);
						})
						.Where(pu => pu.User.Status == UserStatus.Active)
						.GroupBy(pu => pu.User.Name)
						.Select(g => new PipelinesConnectedWithUsersTeamsDto
						{
							Name = g.Key,
							Count = g.Count(),
						}).ToList();
				}
				else if (connectedWith == "Teams")
				{
					pipelinesConnectedWith = pipelines1
						.SelectMany(p =>
						{
							if (!p.Children.Any())
								return p.PipelineTeams;

							return p.Children
								.Where(c => (c.CreatedAt >= startDate && c.CreatedAt <= endDate) ||
											(c.UpdatedAt >= startDate && c.UpdatedAt <= endDate))
								.SelectMany(child => child.PipelineTeams);
						})
						.GroupBy(pt => pt.Team.Name)
						.Select(g => new PipelinesConnectedWithUsersTeamsDto
						{
							Name = g.Key,
							Count = g.Count(),
						}).ToList();
				}
			}
			else if (visibility == RoleEnums.VisibilityLevel.Team)
			{
				// Team IDs of the caller, used both to filter pipelines and to keep only the
				// caller's teams in the result.
				var userTeamIds = await _context.UserTeams
					.Where(ut => ut.UserId == authUserId)
					.Select(ut => ut.TeamId)
					.ToListAsync();

				pipelines1 = FilterPipelinesForTeam(pipelines1, authUserId, userTeamIds, startDate, endDate);

				// Team visibility always groups by team, whatever connectedWith asks for.
				pipelinesConnectedWith = pipelines1
					.SelectMany(p => {
						if (!p.Children.Any())
							return p.PipelineTeams;

						return p.Children
							.Where(c => (c.CreatedAt >= startDate && c.CreatedAt <= endDate) ||
										(c.UpdatedAt >= startDate && c.UpdatedAt <= endDate))
							.SelectMany(child => child.PipelineTeams);
					})
					.Where(pt => userTeamIds.Contains(pt.TeamId))
					.GroupBy(pu => pu.Team.Name)
					.Select(g => new PipelinesConnectedWithUsersTeamsDto
					{
						Name = g.Key,
						Count = g.Count(),
					}).ToList();
			}
			else
			{
				// Self visibility keeps only the caller's own entries, so the result has at most
				// one group.
				pipelines1 = FilterPipelinesForSelf(pipelines1, authUserId, startDate, endDate);

				pipelinesConnectedWith = pipelines1
					.SelectMany(p =>
					{
						if (!p.Children.Any())
							return p.PipelineUsers;

						return p.Children
							.Where(c => (c.CreatedAt >= startDate && c.CreatedAt <= endDate) ||
										(c.UpdatedAt >= startDate && c.UpdatedAt <= endDate))
							.SelectMany(child => child.PipelineUsers);
					})
					.Where(pu => pu.UserId == authUserId && pu.User.Status == UserStatus.Active)
					.GroupBy(pt => pt.User.Name)
					.Select(g => new PipelinesConnectedWithUsersTeamsDto
					{
						Name = g.Key,
						Count = g.Count(),
					}).ToList();
			}

			// x holds the names and names holds the counts.
			List<string> x = pipelinesConnectedWith.Select(x => x.Name).ToList();
			List<int> names = pipelinesConnectedWith.Select(x => x.Count).ToList();

			return (x, names);
		}
	}
}
