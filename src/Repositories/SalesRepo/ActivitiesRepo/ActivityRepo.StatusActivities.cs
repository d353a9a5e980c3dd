/*
 * Lists one page of activities that have a given status, as seen by the signed-in user. The user's
 * identity, company, visibility level and company time zone drive a set of filter parameters.
 * These parameters narrow a query over activities, which also loads the activities' tags, priority
 * and related contact, lead and client. The query is then filtered by status, sorted, paginated
 * and wrapped in a successful response.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading.Tasks;
using AutoMapper;
using Azure;
using ClosedXML.Excel;
using CsvHelper;
using DocumentFormat.OpenXml.InkML;
using obnora.Data;
using obnora.Data.Migrations;
using obnora.DTO;
using obnora.DTO.Pagination;
using obnora.DTO.UserTypes.Customer;
using obnora.Models;
using obnora.Repositories.CompanySettingRepo;
using obnora.Repositories.TicketingRepo.CompanyAccessMembersRepo;
using obnora.Repositories.UsersRepo.CompanyUsersRepo;
using obnora.RequestHandler;
using obnora.Utils;
using obnora.Utils.Enums;
using obnora.Utils.Extensions;
using obnora.Utils.QueryableUtility;
using obnora.Utils.ResponseTypes;
using obnora.Utils.Validators;
using ExcelDataReader;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.EntityFrameworkCore;
using Swashbuckle.AspNetCore.Filters;
using static Google.Apis.Requests.BatchRequest;
using static obnora.Utils.Enums.RoleEnums;
using static obnora.Utils.Validators.LeadsValidators;

namespace obnora.Repositories.SalesRepo.ActivitiesRepo
{
    public partial class ActivityRepo : IActivitiesRepo
    {
        /// <summary>
        /// Null filterBy means ActivityFilter.ALL, null search skips nothing at this level, and
        /// null sortBy falls back to enum value 2.
        /// </summary>
        public async Task<DynamicResponseType<PaginatedResult<ActivitiesStatusDto>>> GetAllStatusActivities(
        Guid statusId,
        ActivityFilter? filterBy,
        string? search,
        int? sortBy,
        PaginationFilter filter)
        {
            // Only OLDEST sorts ascending (see below); every other value, including the fallback,
            // sorts descending.
            SortEnums.SortLeadBy sortName = (SortEnums.SortLeadBy)(sortBy ?? 2);

            // fetch company settings for authenticated user
            var defaultTimeZone = httpContextAccessor.HttpContext?.Items[Constants.CompanyDefaultTimeZone]?.ToString() ?? DateTime.UtcNow.ToString();

            // Without a name-identifier claim, the user id becomes the all-zero Guid string rather
            // than null, so the lookups below still receive a value.
            var userIdClaimValue = httpContextAccessor.HttpContext?.User?.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? Guid.Empty.ToString();

            var companyId = await companyUserBridgeRepo.GetCompanyIdAsync(userIdClaimValue, default);

            var visibilityLevel = await roleRepo.GetVisibilityLevel(userIdClaimValue, default);

            // The current time is converted to the company time zone separately for the lead
            // filters and for the search, so the two may differ slightly.
            var leadFilteringParams = new LeadFilteringConsumer(context)
                .WithLeadFilters(filterBy ?? ActivityFilter.ALL, TimeZoneConverter.ConvertUtcToTimeZone(defaultTimeZone, DateTime.UtcNow, TimeZoneSuffixes.AddTimeZoneAbbreviation(defaultTimeZone)))
                .WithVisibilityFilters(visibilityLevel, userIdClaimValue)
                .WithAccessibilityFilter()
                .WithSearch(search, TimeZoneConverter.ConvertUtcToTimeZone(defaultTimeZone, DateTime.UtcNow, TimeZoneSuffixes.AddTimeZoneAbbreviation(defaultTimeZone)))
                .Build();

            // Status filtering is applied after ApplyCondition, so it narrows the result whatever
            // the filter parameters contain.
            var query = context.Activities
                .AsQueryable()
                .Include(activity => activity.TagLinks)
                .Include(activity => activity.Priority)
                .Include(activity => activity.RelatedContact)
                .Include(activity => activity.RelatedLead)
                .Include(activity => activity.RelatedClient)
                .ApplyCondition(
                    leadFilteringParams,
                    query => query.ApplyFilterConditions(leadFilteringParams)
                                .ApplyAccessibilityFilter()
                                .ApplySearch(search, companyId))
                .FilterByStatus(statusId);

            var shouldSortAscending = sortName == SortEnums.SortLeadBy.OLDEST;
            // Sorting must come before pagination so that page boundaries follow the chosen order.
            query = query.ApplySorting(SortActivitiesProvider.GetSortKeySelector(sortName), shouldSortAscending);

            #pragma warning disable CS8604 // Possible null reference argument.
            var paginatedResult = await query.ToPaginatedResultAsync(filter);
            #pragma warning restore CS8604 // Possible null reference argument.

            // Only the success shape is built here; an empty page still returns Success true with
            // status 200.
            return new DynamicResponseType<PaginatedResult<ActivitiesStatusDto>>()
            {
                Success = true,
                StatusCode = (int)HttpStatusCode.OK,
                Data = paginatedResult
            };
        }
    }
}
