/*
 * Adds two members to the partial DealRepo. The first narrows a deal query by a DealFilterBy
 * choice, using the current calendar month and the user's own or team deals. The second sends a
 * delayed reply-all through Microsoft Graph to the message linked to a deal. It authenticates with
 * the access token stored for the pipeline's email record and takes its DatabaseContext from a new
 * service scope rather than the injected _context.
 */
using obnora.Utils.Enums;
using obnora.DTO.Sales.PipelineDto.BoardsDto.Request;
using Azure.Core;
using System.Net.Http.Json;
using CsvHelper;
using obnora.Configurations;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto;
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using obnora.DTO.Sales.PipelineDto.DealDto.Response;
using obnora.Models;
using obnora.Utils;
using obnora.Utils.Extensions;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Google.Apis.Storage.v1.Data;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using ClosedXML.Excel;
using MimeKit;
using Newtonsoft.Json;
using System;
using System.Linq.Expressions;
using Microsoft.Graph;
using Microsoft.Graph.Me.SendMail;
using Microsoft.Graph.Models;
using obnora.Utils.ResponseTypes;
using obnora.Utils.Config;
using static System.Net.WebRequestMethods;
using Microsoft.AspNetCore.Mvc;
using static obnora.Utils.Enums.Pipelines;
using ClosedXML.Excel;
using MimeKit;
using Google.Apis.Storage.v1.Data;
using Google.Apis.Storage.v1.Data;
using obnora.Utils.TokenClaims;
using obnora.Utils.ResponseTypes;
using Newtonsoft.Json;
using System.Web;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class DealRepo : IDealRepo 
    {


        private async Task<IQueryable<Deal>> ApplyDealFilterBy(IQueryable<Deal> deals, DealFilterBy? filter, Guid userId, Guid parentId)
        {

            // Runs the query now and rewrites ClosingDate on the loaded objects into the timezone
            // from the caller's token; the query returned at the end is built separately from the
            // deals parameter.
            deals.Where(d => d.ClosingDate != null).ToList().ForEach(d => d.ClosingDate = _timezoneHelper.ConvertToLocalTime(d.ClosingDate.Value, _jwt.ExtractTimezone()));

            // On a day in March, nextMonthStart is April 1 at midnight and nextMonthEnd is April
            // 30 at midnight; both bounds are inclusive below.
            var nextMonthStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(1);
            var nextMonthEnd = nextMonthStart.AddMonths(1).AddDays(-1);


            // Uses DateTime.Now, so the window follows the server clock: the first through the
            // last day of the current month.
            var thisMonthStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            var thisMonthEnd = thisMonthStart.AddMonths(1).AddDays(-1);


            // A null filter, All, or any value without a case returns the query unchanged.
            if (filter != null)
            {
                switch (filter)
                {
                    case DealFilterBy.All:
                        break;

                    case DealFilterBy.ClosingNextMonth:
                        deals = deals.Where(d => d.ClosingDate >= nextMonthStart && d.ClosingDate <= nextMonthEnd);

                        break;

                    case DealFilterBy.ClosingThisMonth:
                        deals = deals.Where(d => d.ClosingDate >= thisMonthStart && d.ClosingDate <= thisMonthEnd);

                        break;

                    case DealFilterBy.MyDeals:
                        // When the user is its own parent, only deals whose owner UserId matches
                        // are kept; otherwise a deal matches if the user is on it directly through
                        // DealUsers or through any team in DealTeams.
                        if (userId == parentId)
                        {
                            deals = deals.Where(d => d.UserId == parentId);
                        }
                        else
                        {
                            // Team ids are loaded into a list first so that Contains can be used
                            // inside the deal query.
                            var TeamIds = await _context.UserTeams
                            .Where(x => x.UserId == userId)
                            .Select(x => x.TeamId)
                            .ToListAsync();

                            deals = deals.Where(d => d.DealUsers.Any(du => du.UserId == userId) ||
                            d.DealTeams.Any(dt => TeamIds.Contains(dt.TeamId)));

                        }
                        break;

                    // Applies the same ownership rule as MyDeals, combined with the next-month
                    // closing window.
                    case DealFilterBy.MyDealsClosingNextMonth:
                        if (userId == parentId)
                        {
                            deals = deals.Where(d => d.UserId == parentId && d.ClosingDate >= nextMonthStart && d.ClosingDate <= nextMonthEnd);
                        }
                        else
                        {
                            var TeamIds = await _context.UserTeams
                            .Where(x => x.UserId == userId)
                            .Select(x => x.TeamId)
                            .ToListAsync();

                            deals = deals.Where(d => (d.DealUsers.Any(du => du.UserId == userId) ||
                            d.DealTeams.Any(dt => TeamIds.Contains(dt.TeamId))) && d.ClosingDate >= nextMonthStart && d.ClosingDate <= nextMonthEnd);

                        }
                        break;

                }
            }

            return deals;

        }
        /// <summary>
        /// delay is passed to Task.Delay, so it is in milliseconds and runs between updating the
        /// draft and sending it.
        /// </summary>
        public async Task SendAutoReplyEmailMessage(string dealId,string templateBody,string pipelineId, int delay)
        {
            try 
            {
                using (var scope = _serviceScopeFactory.CreateScope())
                {
                    var dbContext = scope.ServiceProvider.GetRequiredService<DatabaseContext>();


                    // Takes the first Emails record for the pipeline; its stored AccessToken
                    // authenticates every Graph call below.
                    var repo = await dbContext.Emails.Where(qurey => qurey.PipelineId == Guid.Parse(pipelineId)).FirstOrDefaultAsync();
                    var scopes = new[] { "Mail.Read" };
                    var tokenCredential = new SimpleTokenCredential(repo.AccessToken);
                    var graphClient = new GraphServiceClient(obnora.Utils.Config.Settings.GraphAuthentication(tokenCredential, scopes), obnora.Utils.Config.Settings.GraphBaseUrl);
                    var replyRequestBody = new Microsoft.Graph.Me.Messages.Item.CreateReplyAll.CreateReplyAllPostRequestBody();

                    var query = await dbContext.Deals.FirstOrDefaultAsync(query => query.Id == Guid.Parse(dealId));

                    // Creates a reply-all draft to the deal's LinkedMessageId; the returned draft
                    // id is used for the patch and the send.
                    var dF = await graphClient.Me.Messages[query.LinkedMessageId].CreateReplyAll.PostAsync(replyRequestBody);


                    var body = new Message
                    {
                        Body = new ItemBody
                        {
                            ContentType = BodyType.Html,
                            Content = templateBody,
                        }
                    };

                    // Sets the draft body to templateBody as HTML before anything is sent.
                    await graphClient.Me.Messages[dF?.Id].PatchAsync(body);
                    await Task.Delay(delay);
                    // Sends the draft only after the wait, so it stays in the mailbox for the
                    // whole delay.
                    await graphClient.Me.Messages[dF?.Id].Send.PostAsync();
                }

            }
            catch(Exception er)
            {
                // Logs to the console and rethrows with the original stack trace, so the caller
                // still sees the failure.
                Console.WriteLine(er);
                throw;
            }


        }
      
     
     
    }
}
