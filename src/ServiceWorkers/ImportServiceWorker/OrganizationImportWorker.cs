/*
 * Imports organizations from uploaded CSV and Excel files on a repeating timer. Each pass opens a
 * fresh DI scope, loads every OrganizationRecords row not yet marked completed, fetches its file
 * through a temporary URL from the storage service, and parses the rows into OrganizationRecordDto
 * objects. ProcessOrganizations then creates one Organization per row and links it to the record's
 * users and teams. A record is flagged completed only when its file is processed without an
 * exception, so failed records are picked up again on the next pass.
 */
using CsvHelper;
using Microsoft.EntityFrameworkCore;
using obnora.Configurations;
using obnora.Models;
using obnora.Services.Global;
using ExcelDataReader;
using System.Text;
using System.Data;
using obnora.Utils.Enums;
using System.Globalization;

namespace obnora.ServiceWorkers.ImportServiceWorker
{
    public class OrganizationImportWorker : BackgroundService // its loop runs beside the host (as an IHostedService the start never ended)
    {
        private readonly ILogger<OrganizationImportWorker> _logger;
        /// <summary>
        /// Used to create a new scope on each pass, so every pass gets its own DatabaseContext
        /// instead of holding one for the worker's whole lifetime.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Turns a record's stored FileUrl into a temporary URL that the HttpClient below can
        /// download.
        /// </summary>
        private readonly IGoogleCloudStorageService _storageService;

        public OrganizationImportWorker(
            ILogger<OrganizationImportWorker> logger,
            IServiceProvider serviceProvider,
            IConfiguration configuration,
            IGoogleCloudStorageService storageService)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
            _configuration = configuration;
            _storageService = storageService;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await DoTheOrganizationImport(stoppingToken);
                // The wait between passes comes from "Imports:PollSeconds" and defaults to 600
                // seconds when the key is absent. Cancelling the token ends the delay early and
                // stops the loop.
                await Task.Delay(TimeSpan.FromSeconds(_configuration.GetValue("Imports:PollSeconds", 600)), stoppingToken);
            }
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
        }

        /// <summary>
        /// Runs one import pass over all pending records. A failure on one record is caught inside
        /// the loop, so it does not stop the records after it.
        /// </summary>
        private async Task DoTheOrganizationImport(CancellationToken stoppingToken)
        {
            // The scope and its DatabaseContext are disposed at the end of the pass, so tracked
            // entities are not carried over into the next pass.
            using (var scope = _serviceProvider.CreateScope())
            {
                var dbContext = scope.ServiceProvider.GetRequiredService<DatabaseContext>();

                var unCompletedDealsRecords = await dbContext.OrganizationRecords
                    .Where(query => query.IsCompleted == false)
                    .ToListAsync(stoppingToken);

                // When nothing is pending, the method returns before creating an HttpClient or
                // making any request.
                if (unCompletedDealsRecords.Count <= 0)
                {
                    return;
                }

                using (var httpClient = new HttpClient())
                {
                    foreach (var record in unCompletedDealsRecords)
                    {
                        try
                        {
                        // The file is downloaded as text first, and both branches below use this
                        // same URL. For Xls and Xlsx files the string is not used, because the
                        // bytes are fetched again further down.
                        var temporaryDownloadUrl = await _storageService.GetAsync(record.FileUrl, 30);
                        var fileContent = await httpClient.GetStringAsync(temporaryDownloadUrl, stoppingToken);

                        // When the extension matches neither this branch nor the Excel branch,
                        // nothing is parsed, but the record still reaches the completion step and
                        // is marked done.
                        if (record.FileExtension == Utils.Enums.DocTypeEnum.Csv)
                        {
                            using var reader = new StringReader(fileContent);
                            // With invariant culture, parsing does not depend on the server's
                            // locale. GetRecords matches the CSV header names to the
                            // OrganizationRecordDto property names.
                            using var csv = new CsvReader(reader, new CsvHelper.Configuration.CsvConfiguration(CultureInfo.InvariantCulture));
                            try
                            {
                                List<OrganizationRecordDto> organizationRecords = csv.GetRecords<OrganizationRecordDto>().ToList();
                                await ProcessOrganizations(organizationRecords, record, dbContext, stoppingToken);
                            }
                            catch (Exception)
                            {
                                _logger.LogInformation("############################################# ---- [Organization Import]: Failed to process the uploaded deals file.");
                                // Going to the next record skips the completion step, so this
                                // record stays pending and is retried on the next pass. Any
                                // organizations already saved before the failure stay in the
                                // database.
                                continue;
                            }
                        }

                        if (record.FileExtension == DocTypeEnum.Xls || record.FileExtension == DocTypeEnum.Xlsx)
                        {
                            try
                            {
                                var fileBytes = await httpClient.GetByteArrayAsync(temporaryDownloadUrl, stoppingToken);
                                using (var stream = new MemoryStream(fileBytes))
                                {
                                    // Makes the legacy code-page encodings available to
                                    // ExcelDataReader, which needs them for older .xls files.
                                    // Registering the same provider on every file is harmless.
                                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                                    using (var reader = ExcelReaderFactory.CreateReader(stream))
                                    {
                                        List<OrganizationRecordDto> organizationRecords = new List<OrganizationRecordDto>();
                                        do
                                        {
                                            while (reader.Read())
                                            {

                                                // Depth is the zero-based row index within the
                                                // current sheet, so the first row of each sheet is
                                                // treated as a header and skipped. Rows with an
                                                // empty first cell are skipped too. Columns are read
                                                // by position: name, email, website, address,
                                                // description. For example, the row "Acme | |
                                                // acme.io" gives OrganizationName "Acme",
                                                // OrganizationEmail null and OrganizationWebsite
                                                // "acme.io".
                                                if (reader.Depth != 0 && reader.GetValue(0) != null)
                                                {
                                                    OrganizationRecordDto organizationRecordDto = new OrganizationRecordDto
                                                    {
                                                        OrganizationName = reader.GetValue(0).ToString(),
                                                        OrganizationEmail = reader.GetValue(1)?.ToString(),
                                                        OrganizationWebsite = reader.GetValue(2)?.ToString(),
                                                        OrganizationAddress = reader.GetValue(3)?.ToString(),
                                                        OrganizationDescription = reader.GetValue(4)?.ToString()
                                                    };
                                                    organizationRecords.Add(organizationRecordDto);
                                                }
                                            }
                                        } while (reader.NextResult());

                                        // Rows from all sheets have been collected by this point,
                                        // because NextResult moves the reader to the next sheet.
                                        // They are saved in one call after the last sheet.
                                        await ProcessOrganizations(organizationRecords, record, dbContext, stoppingToken);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e);
                                // Like the CSV failure path, this leaves the record incomplete so
                                // it is retried on the next pass.
                                continue;

                            }
                        }

                        // Only reached when neither parse branch went to the next record. Saving
                        // the flag here stops the next poll from loading the record again.
                        record.IsCompleted = true;
                        dbContext.OrganizationRecords.Update(record);
                        await dbContext.SaveChangesAsync(stoppingToken);
                        }
                        catch (Exception ex)
                        {
                            // Catches download or storage failures and any other exception outside
                            // the inner handlers. The record stays pending.
                            _logger.LogError(ex, "[Organization Import]: Failed to import record {RecordId}.", record.Id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates the organizations in row order and saves each one at once, so its generated Id
        /// is available for the link tables. A record with 3 rows, two UserIds and one TeamId
        /// produces 3 organizations, 6 user links and 3 team links across 15 SaveChangesAsync
        /// calls. An exception is logged and rethrown, which sends the caller to its failure path.
        /// </summary>
        private async Task ProcessOrganizations(List<OrganizationRecordDto> records, OrganizationRecord record, DatabaseContext dbContext, CancellationToken stoppingToken)
        {
            try
            {
                // Process each organization in the records
                foreach (var organizationRecord in records)
                {
                    // Create new organization
                    var newOrganization = new Organization
                    {
                        Name = organizationRecord.OrganizationName,
                        UserId = record.UserId,
                        CreatedById = record.UserId // Set the creator as the current user
                    };

                    // Set optional fields if they are provided
                    if (!string.IsNullOrEmpty(organizationRecord.OrganizationEmail))
                    {
                        newOrganization.Email = organizationRecord.OrganizationEmail;
                    }

                    if (!string.IsNullOrEmpty(organizationRecord.OrganizationWebsite))
                    {
                        newOrganization.Website = organizationRecord.OrganizationWebsite;
                    }

                    if (!string.IsNullOrEmpty(organizationRecord.OrganizationAddress))
                    {
                        newOrganization.Address = organizationRecord.OrganizationAddress;
                    }

                    if (!string.IsNullOrEmpty(organizationRecord.OrganizationDescription))
                    {
                        newOrganization.Description = organizationRecord.OrganizationDescription;
                    }

                    // Add the new organization to the database
                    dbContext.Organizations.Add(newOrganization);
                    // Saving here, before the link methods run, is what fills in
                    // newOrganization.Id.
                    await dbContext.SaveChangesAsync(stoppingToken);

                    // Assign organization users if UserIds is provided
                    if (record.UserIds != null && record.UserIds.Count > 0)
                    {
                        // The caller's token is not passed on, so these saves cannot be cancelled.
                        await AssignOrganizationToUsers(record.UserIds, newOrganization.Id, dbContext);
                    }

                    // Assign organization teams if TeamIds is provided
                    if (record.TeamIds != null && record.TeamIds.Count > 0)
                    {
                        await AssignOrganizationToTeams(record.TeamIds, newOrganization.Id, dbContext);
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
        /// Replaces the organization's user links with exactly one link per entry in userIds.
        /// Existing links are deleted and saved first, then the new ones are added. Duplicate ids
        /// in the list produce duplicate link rows.
        /// </summary>
        private async Task AssignOrganizationToUsers(List<Guid> userIds, Guid organizationId, DatabaseContext dbContext)
        {
            // Remove existing organization users
            var existingUsers = await dbContext.OrganizationUsers
                .Where(x => x.OrganizationId == organizationId)
                .ToListAsync();
            dbContext.OrganizationUsers.RemoveRange(existingUsers);
            await dbContext.SaveChangesAsync();

            // Add new organization users
            var newOrganizationUsers = userIds.Select(userId => new OrganizationUser
            {
                OrganizationId = organizationId,
                UserId = userId
            }).ToList();
            dbContext.OrganizationUsers.AddRange(newOrganizationUsers);
            await dbContext.SaveChangesAsync();
        }

        /// <summary>
        /// Works the same way as AssignOrganizationToUsers but for team links: it deletes every
        /// OrganizationTeam row for the organization, then adds one row per teamId.
        /// </summary>
        private async Task AssignOrganizationToTeams(List<Guid> teamIds, Guid organizationId, DatabaseContext dbContext)
        {
            // Remove existing organization teams
            var existingTeams = await dbContext.OrganizationTeams
                .Where(x => x.OrganizationId == organizationId)
                .ToListAsync();
            dbContext.OrganizationTeams.RemoveRange(existingTeams);
            await dbContext.SaveChangesAsync();

            // Add new organization teams
            var newOrganizationTeams = teamIds.Select(teamId => new OrganizationTeam
            {
                OrganizationId = organizationId,
                TeamId = teamId
            }).ToList();
            dbContext.OrganizationTeams.AddRange(newOrganizationTeams);
            await dbContext.SaveChangesAsync();
        }

    }
}
