/*
 * Polls the database for unfinished deal-import records and turns each uploaded Excel workbook
 * into deals. On every pass, ExecuteAsync calls DoTheDealImport. That method opens a DI scope for
 * a DatabaseContext, downloads each pending .xls/.xlsx file through a storage-service URL, and
 * reads its rows into DealRecordDto objects. ProcessDeals then writes one Deal for each row whose
 * stage names a board in the record's pipeline, and attaches pipeline users and teams, a won/loss
 * reason and notes. The same context instance is passed to every helper, and a spreadsheet record
 * is flagged completed only after its import finishes without an exception.
 */
using obnora.Configurations;
using obnora.Services.Global;
using obnora.Utils.Helper;
using ExcelDataReader;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Net.Http;
using System.Text;

namespace obnora.ServiceWorkers.ImportServiceWorker;

public class DealImportWorker: BackgroundService // its loop runs beside the host (as an IHostedService the start never ended)
{
    private readonly ILogger<DealImportWorker> _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly IConfiguration _configuration;
    private readonly IGoogleCloudStorageService _storageService;
    

    public DealImportWorker(ILogger<DealImportWorker> logger, IServiceProvider serviceProvider,
        IConfiguration configuration, IGoogleCloudStorageService storageService)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _configuration = configuration;
        _storageService = storageService;
    }
    
    /// <summary>
    /// Runs passes back to back, pausing Imports:PollSeconds between them, or 600 seconds (ten
    /// minutes) when the key is absent. The pause starts after a pass ends, so a slow pass
    /// lengthens the interval. Cancelling stoppingToken during the delay throws and ends the loop.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await DoTheDealImport(stoppingToken);
            await Task.Delay(TimeSpan.FromSeconds(_configuration.GetValue("Imports:PollSeconds", 600)), stoppingToken);
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
       
    }
    
    private async Task DoTheDealImport(CancellationToken stoppingToken)
    {
        // DatabaseContext is resolved from a fresh scope rather than the root provider, so each
        // pass gets its own context, disposed when the pass returns.
        using var scope = _serviceProvider.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
        // Loads every pending record at once; an empty list ends the pass before any HTTP client
        // is created.
        var records = await dbContext.DealRecords.Where(query => query.IsCompleted == false).ToListAsync(stoppingToken);
        if (records.Count <= 0)
            return;
        using var httpClient = new HttpClient();
        foreach (var record in records)
        {
            // Only spreadsheet records are imported; any other file type falls through and is
            // marked completed without being read.
            if (record.FileExtension == Utils.Enums.DocTypeEnum.Xls || record.FileExtension == Utils.Enums.DocTypeEnum.Xlsx)
            {
                try
                {
                    // The stored FileUrl is turned into a download URL by the storage service, and
                    // the whole file is buffered in memory before parsing.
                    var xlsDownloadUrl = await _storageService.GetAsync(record.FileUrl, 30);
                    byte[] fileBytes = await httpClient.GetByteArrayAsync(xlsDownloadUrl, stoppingToken);
                    using var stream = new MemoryStream(fileBytes);
                    // Ensure encoding support is registered
                    System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                    using var reader = ExcelReaderFactory.CreateReader(stream);
                    var xlsRecords = new List<DealRecordDto>();
                    // The outer loop walks every sheet via NextResult and the inner loop every
                    // row, collecting rows from all sheets into one list.
                    do
                    {
                        // Depth is the zero-based row index within the current sheet, so the first
                        // row of each sheet is treated as a header.
                        while (reader.Read())
                        {
                            // Skip header row(s)
                            if (reader.Depth == 0)
                                continue;
                            // Skip empty rows
                            if (reader.GetValue(0)?.ToString() != null && reader.GetValue(1)?.ToString() != null && reader.GetValue(3)?.ToString() != null)
                            {
                                // A row is kept only if columns 0, 1 and 3 (stage, name, closing
                                // date) have values; columns 2 and 4 to 6 may be empty and then
                                // stay null.
                                var xlRecord = new DealRecordDto()
                                {
                                    DealStage = reader.GetValue(0).ToString(),
                                    DealName = reader.GetValue(1).ToString(),
                                    DealAmount = reader.GetValue(2)?.ToString(),
                                    DealClosingDate = reader.GetValue(3)?.ToString(),
                                    DealDescription = reader.GetValue(4)?.ToString(),
                                    WonOrLossReasonTitle = reader.GetValue(5)?.ToString(),
                                    WonOrLossReasonRemarks = reader.GetValue(6)?.ToString()
                                    
                                };
                                List<DealNotesDto> dealNotes = new List<DealNotesDto>();
                                // Columns from 7 onward are notes, read until the first empty
                                // cell: with notes in columns 7, 8 and 10, only the first two are
                                // kept.
                                for (int i = 7; i < reader.FieldCount; i++)
                                {
                                    var note =  reader.GetValue(i)?.ToString();
                                    if (string.IsNullOrEmpty(note))
                                        break;
                                    var DealNote = new DealNotesDto()
                                    {
                                        Note = note
                                    };
                                    dealNotes.Add(DealNote);
                                }

                                xlRecord.Notes = dealNotes;
                                xlsRecords.Add(xlRecord);
                            }
                        }
                    } while (reader.NextResult());
                    
                    // Deals are written only after every sheet has been parsed, so a read error
                    // leaves no deals for this record.
                    await ProcessDeals(xlsRecords, record, dbContext, stoppingToken);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    // On any failure the record is left incomplete and skips the save below, so
                    // the next poll tries it again.
                    continue;
                }
            }

            // Each record is saved on its own, so records finished before a later failure stay
            // completed.
            record.IsCompleted = true;
            dbContext.DealRecords.Update(record);
            await dbContext.SaveChangesAsync(stoppingToken);
        }
    }

    /// <summary>
    /// Creates the deals row by row, saving after each insert; the catch logs and rethrows, so any
    /// exception reaches DoTheDealImport and keeps the record pending.
    /// </summary>
    private async Task ProcessDeals(List<DealRecordDto> records, Models.DealRecord record, DatabaseContext dbContext, CancellationToken stoppingToken)
    {
        try
        {
            foreach (var item in records)
            {
                // The row's stage text must exactly equal a board name in the record's pipeline; a
                // row with no match creates nothing.
                var checkBoard = await dbContext.Boards.Where(query => query.PipelineId == record.PipelineId && query.Name == item.DealStage).FirstOrDefaultAsync(stoppingToken);
                if (checkBoard == null)
                    continue;
                // The highest existing TicketId is read fresh for each row, and since the previous
                // deal was already saved, the next id is generated from the one just created; with
                // no deals at all, null is passed.
                var ticketObject = await dbContext.Deals.OrderByDescending(query=>query.TicketId).FirstOrDefaultAsync();
                var lastTicketId = ticketObject;
                // ClosingDate falls back to one day from now when the cell is empty or unparsable.
                // Amount is null when the text is not a number, so "1500.50" gives 1500.5 and
                // "n/a" gives null; both parses use the current culture.
                var newDeal = new Models.Deal
                {
                    Name = item.DealName,
                    UserId = record.UserId,
                    TicketId = TicketIdCreator.GenerateTicketId(lastTicketId?.TicketId),
                    BoardId = checkBoard.Id,
                    TicketCreatedAt = DateTime.UtcNow,
                    ClosingDate = string.IsNullOrEmpty(item.DealClosingDate) ? DateTime.UtcNow.AddDays(1) : DateTime.TryParse(item.DealClosingDate, out var parsedDate) ? parsedDate : DateTime.UtcNow.AddDays(1),
                    Amount = double.TryParse(item.DealAmount, out var amount) ? amount : null,
                };

                if (!string.IsNullOrEmpty(item.DealDescription))
                {
                    newDeal.Description = item.DealDescription;
                }

                dbContext.Deals.Add(newDeal);
                // Saved before the links below so the deal row exists when they reference
                // newDeal.Id.
                await dbContext.SaveChangesAsync(stoppingToken);

                // Every user and team of the pipeline is attached to each new deal.
                var pipelineUsers = await dbContext.PipelineUsers.Where(query => query.PipelineId == record.PipelineId)
                    .ToListAsync(stoppingToken);
                var userIds = pipelineUsers.Select(query => query.UserId).ToList();


                var pipelineTeams = await dbContext.PipelineTeams.Where(query => query.PipelineId == record.PipelineId)
                    .ToListAsync(stoppingToken);
                var teamIds = pipelineTeams.Select(query => query.TeamId).ToList();


                if (userIds != null && userIds.Count > 0)
                {
                    await AssignDealToUsers(userIds, newDeal.Id, dbContext);
                }

                if (teamIds != null && teamIds.Count > 0)
                {
                    await AssignDealToTeams(teamIds, newDeal.Id, dbContext);
                }
                
                // A reason is linked only when both title and remarks are present. The title is
                // matched per user, and a missing one is created and saved first to obtain its Id,
                // so repeated titles reuse one Reason row.
                if(!string.IsNullOrEmpty(item.WonOrLossReasonTitle) && !string.IsNullOrEmpty(item.WonOrLossReasonRemarks)){
                    var reasonObject = await dbContext.Reasons.Where(query=>query.UserId == record.UserId && query.Title == item.WonOrLossReasonTitle).FirstOrDefaultAsync(stoppingToken);
                    var reason = reasonObject;
                    Guid reasonID;
                    
                    if(reason == null){
                        var newReason = new Models.Reason{
                            UserId = record.UserId,
                            Title = item.WonOrLossReasonTitle
                        };
                        dbContext.Reasons.Add(newReason);
                        await dbContext.SaveChangesAsync(stoppingToken);
                        reasonID = newReason.Id;
                    }else{
                        reasonID = reason.Id;
                    }
                    
                    
                    var dealReason = new Models.DealReason()
                    {
                        ReasonId = reasonID,
                        DealId = newDeal.Id,
                    };
                    dbContext.DealReasons.Add(dealReason);
                    await dbContext.SaveChangesAsync(stoppingToken);
                }

                // Notes is always set by the reader, so an empty list skips this block; each note
                // is saved on its own.
                if (item?.Notes?.Count != 0)
                {
                    foreach (var t1 in item.Notes)
                    {
                        var dealNote = new Models.Note
                        {
                            UserId = record.UserId,
                            Notes = t1.Note,
                            DealId = newDeal.Id
                        };
                        dbContext.Notes.Add(dealNote);
                        await dbContext.SaveChangesAsync(stoppingToken);
                    }
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            throw;
        }
    }
    
    /// <summary>
    /// Replaces the deal's user links: existing DealUser rows are removed and saved, then one row
    /// per id is added. For a freshly created deal the delete finds nothing. These saves do not
    /// receive the cancellation token.
    /// </summary>
    private async Task AssignDealToUsers(List<Guid> userIds, Guid dealId, DatabaseContext dbContext)
    {
        var existingDealUsers = await dbContext.DealUsers.Where(x => x.DealId == dealId).ToListAsync();
        dbContext.DealUsers.RemoveRange(existingDealUsers);
        await dbContext.SaveChangesAsync();

        var dealUserList = userIds.Select(userId => new Models.DealUser
        {
            DealId = dealId,
            UserId = userId
        }).ToList();

        dbContext.DealUsers.AddRange(dealUserList);
        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Same replace-then-add pattern as AssignDealToUsers, applied to DealTeam rows for the given
    /// team ids.
    /// </summary>
    private async Task AssignDealToTeams(List<Guid> teamIds, Guid dealId, DatabaseContext dbContext)
    {
        var existingDealTeams = await dbContext.DealTeams.Where(x => x.DealId == dealId).ToListAsync();
        dbContext.DealTeams.RemoveRange(existingDealTeams);
        await dbContext.SaveChangesAsync();

        var dealTeamList = teamIds.Select(teamId => new Models.DealTeam
        {
            DealId = dealId,
            TeamId = teamId
        }).ToList();

        dbContext.DealTeams.AddRange(dealTeamList);
        await dbContext.SaveChangesAsync();
    }
}
