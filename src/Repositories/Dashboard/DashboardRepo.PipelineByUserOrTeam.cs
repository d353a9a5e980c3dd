/*
 * Builds the pipeline tree that a team or user is linked to, with the boards holding that team's
 * or user's undeleted deals, and also lists the pipelines a user owns.
 * GetPipelinesByUserOrTeamIdAsync runs two raw SQL queries through Dapper on one MySQL connection.
 * The first returns a flat list of linked pipelines and the second returns boards per pipeline;
 * both are then joined in memory into root nodes with nested children. GetPipelinesByUserIdAsync
 * uses Entity Framework instead.
 */
using System.Text;
using Dapper;
using obnora.DTO.Dashboard;
using obnora.Models;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using static obnora.Utils.Enums.RoleEnums;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo
    {
        /// <summary>
        /// teamId wins over userId when both are given; with neither, every pipeline appears.
        /// totalRows counts the flat pipeline rows, roots and children alike, not the root nodes
        /// returned.
        /// </summary>
        public async Task<(List<PipelineBoardByUserOrTeamDto>? pipelines, long totalRows)> GetPipelinesByUserOrTeamIdAsync(
            string? teamId, string userId)
        {
            // Each UNION branch yields one row per pipeline and link: every root with a null user
            // and team, then the user and team links of roots and children, including
            // child_pipeline_users and child_pipeline_teams. The unlinked root rows survive only
            // when no filter is added. WHERE 1 = 1 lets the optional conditions be appended with
            // AND.
            const string fixedPipelinesSql = @"
        WITH AllPipelines AS (
    SELECT 
        CAST(p.id AS CHAR(36)) AS pipeline_id,
        p.name AS pipeline_name,
        CAST(p.parent_id AS CHAR(36)) AS parent_id,
        NULL AS user_id,
        NULL AS team_id
    FROM pipelines p
    WHERE p.parent_id IS NULL

    UNION

    SELECT 
        CAST(pu.pipeline_id AS CHAR(36)) AS pipeline_id,
        p.name AS pipeline_name,
        CAST(p.parent_id AS CHAR(36)) AS parent_id,
        CAST(pu.user_id AS CHAR(36)) AS user_id,
        NULL AS team_id
    FROM pipeline_users pu
    INNER JOIN pipelines p ON pu.pipeline_id = p.id
    WHERE p.parent_id IS NULL

    UNION

    -- pipeline_teams where p.parent_id IS NULL
    SELECT
        CAST(pt.pipeline_id AS CHAR(36)) AS pipeline_id,
        p.name AS pipeline_name,
        CAST(p.parent_id AS CHAR(36)) AS parent_id,
        NULL AS user_id,
        CAST(pt.team_id AS CHAR(36)) AS team_id
    FROM pipeline_teams pt
    INNER JOIN pipelines p ON pt.pipeline_id = p.id
    WHERE p.parent_id IS NULL

    UNION

    -- pipeline_teams where p.parent_id IS NOT NULL
    SELECT
        CAST(pt.pipeline_id AS CHAR(36)) AS pipeline_id,
        p.name AS pipeline_name,
        CAST(p.parent_id AS CHAR(36)) AS parent_id,
        NULL AS user_id,
        CAST(pt.team_id AS CHAR(36)) AS team_id
    FROM pipeline_teams pt
    INNER JOIN pipelines p ON pt.pipeline_id = p.id
    WHERE p.parent_id IS NOT NULL

    UNION

    -- pipeline_users where p.parent_id IS NOT NULL
    SELECT
        CAST(pu.pipeline_id AS CHAR(36)) AS pipeline_id,
        p.name AS pipeline_name,
        CAST(p.parent_id AS CHAR(36)) AS parent_id,
        CAST(pu.user_id AS CHAR(36)) AS user_id,
        NULL AS team_id
    FROM pipeline_users pu
    INNER JOIN pipelines p ON pu.pipeline_id = p.id
    WHERE p.parent_id IS NOT NULL

    UNION 

    SELECT
        CAST(cpu.pipeline_id AS CHAR(36)) AS pipeline_id,
        p.name AS pipeline_name,
        CAST(p.parent_id AS CHAR(36)) AS parent_id,
        CAST(cpu.user_id AS CHAR(36)) AS user_id,
        NULL AS team_id
    FROM child_pipeline_users cpu
    INNER JOIN pipelines p ON cpu.pipeline_id = p.id
    WHERE p.parent_id IS NOT NULL

    UNION 

    SELECT
        CAST(cpt.pipeline_id AS CHAR(36)) AS pipeline_id,
        p.name AS pipeline_name,
        CAST(p.parent_id AS CHAR(36)) AS parent_id,
        NULL AS user_id,
        CAST(cpt.team_id AS CHAR(36)) AS team_id
    FROM child_pipeline_teams cpt
    INNER JOIN pipelines p ON cpt.pipeline_id = p.id
    WHERE p.parent_id IS NOT NULL
)
SELECT 
    ap.pipeline_id, 
    ap.pipeline_name, 
    ap.parent_id
FROM AllPipelines ap
WHERE 1 = 1
        ";

            var queryBuilder = new StringBuilder(fixedPipelinesSql);
            var queryParameters = new DynamicParameters();

            // Filter values are passed as query parameters rather than written into the SQL text.
            if (!string.IsNullOrEmpty(teamId))
            {
                queryBuilder.Append(" AND ap.team_id = @TeamId");
                queryParameters.Add("TeamId", teamId);
            }
            else if (!string.IsNullOrEmpty(userId))
            {
                queryBuilder.Append(" AND ap.user_id = @UserId");
                queryParameters.Add("UserId", userId);
            }

            // Grouping collapses the several link rows of one pipeline into a single row.
            queryBuilder.Append(" GROUP BY ap.pipeline_id, ap.pipeline_name, ap.parent_id");
            // parent_id IS NULL is 1 for roots, so descending order puts roots first; each part is
            // then sorted by name.
            queryBuilder.Append(" ORDER BY ap.parent_id IS NULL DESC, ap.pipeline_name;");

            string query = queryBuilder.ToString();

            using var mysqlConnection = new MySqlConnection(_connectionString);

            // Rows come back as dynamic objects whose properties are the SQL column aliases.
            var flatPipelines = (await mysqlConnection.QueryAsync<dynamic>(query, queryParameters)).ToList();
            var totalRows = flatPipelines.Count;

            // Lists each board once if it has at least one undeleted deal. The optional condition
            // below narrows this to deals of the same team or user.
            var boardsSql = @"
        SELECT DISTINCT
            b.pipeline_id,
            CAST(b.id AS CHAR(36)) AS id,
            b.name
         FROM boards b
          INNER JOIN deals d ON b.id = d.board_id
         WHERE d.deleted = 0";

            var boardsParams = new DynamicParameters();

            // Uses the same teamId-first precedence as the pipeline filter, so both queries
            // describe the same team or user.
            if (!string.IsNullOrEmpty(teamId))
            {
                boardsSql += @"
            AND d.id IN (
                SELECT deal_id FROM deal_teams WHERE team_id = @TeamId
            )";
                boardsParams.Add("TeamId", teamId);
            }
            else if (!string.IsNullOrEmpty(userId))
            {
                boardsSql += @"
            AND d.id IN (
                SELECT deal_id FROM deal_users WHERE user_id = @UserId
            )";
                boardsParams.Add("UserId", userId);
            }

            var boards = await mysqlConnection.QueryAsync<PipelineBoardDto>(boardsSql, boardsParams);

            // Indexes the boards by pipeline id for the lookups made while building the tree.
            var boardLookup = boards
                .GroupBy(b => b.PipelineId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Only root rows become top-level nodes. Each gets its boards, or null when it has
            // none, and the child rows whose parent_id equals its id, one level deep. A child
            // whose root row was filtered out has nowhere to attach, so it is left out of the
            // result but still counted in totalRows.
            var result = flatPipelines.Where(p => p.parent_id == null)
                .Select(p => new PipelineBoardByUserOrTeamDto
                {
                    PipelineId = p.pipeline_id,
                    PipelineName = p.pipeline_name,
                    PipelineBoardResponse = boardLookup.TryGetValue(p.pipeline_id, out List<PipelineBoardDto>? value) ? value : null,
                    PipelineChildResponse = flatPipelines
                        .Where(child => child.parent_id == p.pipeline_id)
                        .Select(child => new PipelineBoardByUserOrTeamDto
                        {
                            PipelineId = child.pipeline_id,
                            PipelineName = child.pipeline_name,
                            PipelineBoardResponse = boardLookup.TryGetValue(child.pipeline_id, out List<PipelineBoardDto>? value) ? value : null
                        })
                        .OrderBy(c => c.PipelineName)
                        .ToList()
                })
                .OrderBy(r => r.PipelineName)
                .ToList();

            return (result, totalRows);
        }

        /// <summary>
        /// Returns owned root pipelines as dynamic id-and-name objects, plus all owned pipelines,
        /// roots and children, with the user and team links of each and of its children.
        /// </summary>
        public async Task<(List<dynamic>? pipelinesMain, List<Pipeline>? pipelines)> GetPipelinesByUserIdAsync(Guid authUserId)
        {
            // The projection fills only Id and Name, so the other members of these Pipeline
            // objects keep their defaults.
            var data = await appDbContext.Pipelines
              .Where(p => p.OwnerId == authUserId && p.ParentId == null)
              .Select(p => new Pipeline
              {
                  Id = p.Id,
                  Name = p.Name
              })
              .ToListAsync();

            var pipelinesMain = data
                .Select(p => (dynamic)new
                {
                    p.Id,
                    p.Name
                })
                .ToList();

            // A second round trip loads the full entities and their links for the same owner.
            var pipelines = await appDbContext.Pipelines
                .Where(p => p.OwnerId == authUserId)
                .Include(p => p.PipelineUsers)
                .Include(p => p.PipelineTeams)
                .Include(p => p.Children)
                .ThenInclude(c => c.PipelineUsers)
                .Include(p => p.Children)
                .ThenInclude(c => c.PipelineTeams)
                .ToListAsync();

            return (pipelinesMain, pipelines);
        }
    }
}
