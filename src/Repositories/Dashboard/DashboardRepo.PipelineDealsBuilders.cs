/*
 * Turns deal and pipeline entities into dashboard DTOs whose amounts and dates are formatted for
 * the signed-in user. The user's id, time zone, date format and currency are read from
 * _claimsService each time they are needed, and every date is converted with _dateTimeHelper
 * before it is formatted. Counts, totals and deal lists keep only deals where one of the DealUsers
 * matches the user. Each pipeline's figures come from the deals on its boards, going down one
 * level of child pipelines.
 */
using CsvHelper;
using CsvHelper.Configuration;
using obnora.CustomActionFilters;
using obnora.DataContext;
using obnora.DTO;
using obnora.DTO.Dashboard;
using obnora.DTO.Deal;
using obnora.Enums;
using obnora.Models;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo : IDashboardRepo
    {
        #region Anonymous Methods

        /// <summary>
        /// Returns a new filter each time it is read. The user id is fetched when the filter is
        /// invoked, and Where is lazy, so deals are checked only when the result is enumerated.
        /// </summary>
        Func<IEnumerable<Models.Deal>, IEnumerable<Models.Deal>> filterDeals => deals =>
        {
            var authUserId = _claimsService.GetAuthUserId();
            // A deal that has only DealTeams entries and no DealUsers entries never passes this
            // test.
            return deals.Where(d => d.DealUsers.Any(du => du.UserId == authUserId));
        };

        /// <summary>
        /// Enumerable.Sum over double? skips null amounts and gives 0 for an empty set, not null.
        /// So amounts 1500, null and 250.5 give 1750.5, and no deals give 0, which formats as
        /// "0.00".
        /// </summary>
        Func<IEnumerable<Models.Deal>, double?> sumDealsAmount = deals => deals.Sum(d => d.Amount);

        Func<IEnumerable<Models.Deal>, Int32> countDeals = deals => deals.Count();

        /// <summary>
        /// These three getters call _claimsService on every read, so each DTO field that uses them
        /// asks for the value again.
        /// </summary>
        string userTimezone => _claimsService.GetAuthUserTimezone();
        string userDateFormat => _claimsService.GetAuthUserDateFormat();
        string userCurrency => _claimsService.GetAuthUserCurrency();

        /// <summary>
        /// Maps the deals exactly as given, with no user filter. Select is deferred, so claims and
        /// time conversion run only when the result is enumerated. A null Amount leaves only the
        /// currency character, and a null ClosingDate stays null. Assignees lists user names when
        /// the deal has any DealUsers, and team names otherwise.
        /// </summary>
        IEnumerable<PipelineWithDealsDto> BuildPipelineWithDealsDto(IEnumerable<Models.Deal> deals)
        {
            // userCurrency[0] takes just the first character of the currency string as the prefix,
            // and an empty string would throw IndexOutOfRangeException here.
            return deals.Select(deal => new PipelineWithDealsDto
            {
                DealId = deal.Id,
                DealName = deal.Name,
                Amount = $"{userCurrency[0]}" + deal.Amount?.ToString("N2"),
                BoardName = deal.Board.Name,
                ClosingDate = deal.ClosingDate.HasValue ? _dateTimeHelper.ConvertToLocalTime(deal.ClosingDate.Value, userTimezone).ToString(userDateFormat) : null,
                CreatedDate = _dateTimeHelper.ConvertToLocalTime(deal.CreatedAt, userTimezone).ToString(userDateFormat),
                Assignees = deal.DealUsers.Any()
                    ? deal.DealUsers.Select(u => u.User.Name).ToList()
                    : deal.DealTeams.Select(t => t.Team.Name).ToList()
            });
        }

        /// <summary>
        /// Builds the same fields in the same way as BuildPipelineWithDealsDto and does not filter
        /// the deals either.
        /// </summary>
        IEnumerable<PipelineWithDealsDto> BuildPipelineWithDealsDtoForAuthUser(IEnumerable<Models.Deal> deals)
            {
                return deals.Select(deal => new PipelineWithDealsDto
                {
                    DealId = deal.Id,
                    DealName = deal.Name,
                    Amount = $"{userCurrency[0]}" + deal.Amount?.ToString("N2"),
                    BoardName = deal.Board.Name,
                    ClosingDate = deal.ClosingDate.HasValue ? _dateTimeHelper.ConvertToLocalTime(deal.ClosingDate.Value, userTimezone).ToString(userDateFormat) : null,
                    CreatedDate = _dateTimeHelper.ConvertToLocalTime(deal.CreatedAt, userTimezone).ToString(userDateFormat),
                    Assignees = deal.DealUsers.Any()
                        ? deal.DealUsers.Select(u => u.User.Name).ToList()
                        : deal.DealTeams.Select(t => t.Team.Name).ToList()
                });
            }

        /// <summary>
        /// When the pipeline has no children, Value and NoOfDeals count the user's deals on its own
        /// boards. When it has children, they count only the children's boards and leave out the
        /// parent's own. For example, a parent with a user deal of 100 and children with 200 and
        /// 300 shows Value as the prefix plus "500.00" and NoOfDeals as 2. Deals always lists the
        /// parent's own matching deals. Grandchildren are not included.
        /// </summary>
        DealsWithPipelinesDto BuildDealsWithPipelinesDto(Pipeline p)
        {
            // The nested ChildPipelines entries are built inline with the same rules as
            // BuildChildPipelineDto. ToList makes each list and its formatted strings at this
            // point rather than later.
            var pipelineDTO = new DealsWithPipelinesDto
            {
                PipelineId = p.Id,
                PipelineName = p.Name,
                CreatedDate = _dateTimeHelper.ConvertToLocalTime(p.CreatedAt, userTimezone).ToString(userDateFormat),
                Value = $"{userCurrency[0]}" + (!p.Children.Any()
                    ? sumDealsAmount(p.Boards.SelectMany(b => b.Deals).Where(d => d.DealUsers.Any(du => du.UserId == _claimsService.GetAuthUserId())))?.ToString("N2")
                    : sumDealsAmount(p.Children.SelectMany(cid => cid.Boards).SelectMany(b => b.Deals).Where(d => d.DealUsers.Any(du => du.UserId == _claimsService.GetAuthUserId())))?.ToString("N2")),
                NoOfDeals = !p.Children.Any()
                    ? countDeals(p.Boards.SelectMany(b => b.Deals).Where(d => d.DealUsers.Any(du => du.UserId == _claimsService.GetAuthUserId())))
                    : countDeals(p.Children.SelectMany(cid => cid.Boards).SelectMany(b => b.Deals).Where(d => d.DealUsers.Any(du => du.UserId == _claimsService.GetAuthUserId()))),
                ChildPipelines = p.Children.Select(child => new ChildPipelinesDto
                {
                    PipelineId = child.Id,
                    PipelineName = child.Name,
                    NoOfDeals = countDeals(child.Boards.SelectMany(b => b.Deals).Where(d => d.DealUsers.Any(du => du.UserId == _claimsService.GetAuthUserId()))),
                    Value = $"{userCurrency[0]}" + sumDealsAmount(child.Boards.SelectMany(b => b.Deals).Where(d => d.DealUsers.Any(du => du.UserId == _claimsService.GetAuthUserId())))?.ToString("N2"),
                    CreatedDate = _dateTimeHelper.ConvertToLocalTime(child.CreatedAt, userTimezone).ToString(userDateFormat),
                    Deals = filterDeals(child.Boards.SelectMany(b => b.Deals)
                    .Where(d => d.DealUsers.Any(du => du.UserId == _claimsService.GetAuthUserId()))).Select(deal => new PipelineWithDealsDto
                    {
                        DealId = deal.Id,
                        DealName = deal.Name,
                        Amount = $"{userCurrency[0]}" + deal.Amount?.ToString("N2"),
                        BoardName = deal.Board.Name,
                        ClosingDate = deal.ClosingDate.HasValue ? _dateTimeHelper.ConvertToLocalTime(deal.ClosingDate.Value, userTimezone).ToString(userDateFormat) : null,
                        CreatedDate = _dateTimeHelper.ConvertToLocalTime(deal.CreatedAt, userTimezone).ToString(userDateFormat),
                        Assignees = deal.DealUsers.Any()
                            ? deal.DealUsers.Select(u => u.User.Name).ToList()
                            : deal.DealTeams.Select(t => t.Team.Name).ToList()
                    }).ToList()
                }).ToList(),
                Deals = filterDeals(p.Boards.SelectMany(b => b.Deals).Where(d => d.DealUsers.Any(du => du.UserId == _claimsService.GetAuthUserId()))).Select(deal => new PipelineWithDealsDto
                {
                    DealId = deal.Id,
                    DealName = deal.Name,
                    Amount = $"{userCurrency[0]}" + deal.Amount?.ToString("N2"),
                    BoardName = deal.Board.Name,
                    ClosingDate = deal.ClosingDate.HasValue ? _dateTimeHelper.ConvertToLocalTime(deal.ClosingDate.Value, userTimezone).ToString(userDateFormat) : null,
                    CreatedDate = _dateTimeHelper.ConvertToLocalTime(deal.CreatedAt, userTimezone).ToString(userDateFormat),
                    Assignees = deal.DealUsers.Any()
                        ? deal.DealUsers.Select(u => u.User.Name).ToList()
                        : deal.DealTeams.Select(t => t.Team.Name).ToList()
                }).ToList()
            };

            // Every collection in the DTO is already a List, so reading it again does not re-query
            // or re-format.
            return pipelineDTO;
        }

        /// <summary>
        /// Builds the totals and the deal list for one child pipeline from its own boards only,
        /// keeping the user's deals. Its own children are ignored. N2 output uses the current
        /// culture, so 1750.5 shows as "1,750.50" under en-US.
        /// </summary>
        ChildPipelinesDto BuildChildPipelineDto(Pipeline child)
        {
            // NoOfDeals, Value and Deals each enumerate the filtered boards separately. They stay
            // in agreement as long as the loaded collections do not change between the calls.
            var childpipelineDTO = new ChildPipelinesDto
            {
                PipelineId = child.Id,
                PipelineName = child.Name,
                NoOfDeals = countDeals(child.Boards.SelectMany(b => b.Deals).Where(d => d.DealUsers.Any(du => du.UserId == _claimsService.GetAuthUserId()))),
                Value = $"{userCurrency[0]}" + sumDealsAmount(child.Boards.SelectMany(b => b.Deals).Where(d => d.DealUsers.Any(du => du.UserId == _claimsService.GetAuthUserId())))?.ToString("N2"),
                CreatedDate = _dateTimeHelper.ConvertToLocalTime(child.CreatedAt, userTimezone).ToString(userDateFormat),
                Deals = filterDeals(child.Boards.SelectMany(b => b.Deals).Where(d => d.DealUsers.Any(du => du.UserId == _claimsService.GetAuthUserId()))).Select(deal => new PipelineWithDealsDto
                {
                    DealId = deal.Id,
                    DealName = deal.Name,
                    Amount = $"{userCurrency[0]}" + deal.Amount?.ToString("N2"),
                    BoardName = deal.Board.Name,
                    ClosingDate = deal.ClosingDate.HasValue ? _dateTimeHelper.ConvertToLocalTime(deal.ClosingDate.Value, userTimezone).ToString(userDateFormat) : null,
                    CreatedDate = _dateTimeHelper.ConvertToLocalTime(deal.CreatedAt, userTimezone).ToString(userDateFormat),
                    Assignees = deal.DealUsers.Any()
                        ? deal.DealUsers.Select(u => u.User.Name).ToList()
                        : deal.DealTeams.Select(t => t.Team.Name).ToList()
                }).ToList()
            };

            return childpipelineDTO;
        }
        #endregion
    }
}
