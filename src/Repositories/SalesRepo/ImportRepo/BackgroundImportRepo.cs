/*
 * Backs the import screens. It lists the pipelines, boards and deals a caller may pick as import
 * targets, builds a sample spreadsheet for deal imports, and accepts uploaded deal, organization,
 * contact, activity and pipeline files. Most methods first read the caller's id from the token and
 * map it to their parent account. The two list methods also read a visibility level, which chooses
 * between an account-wide query and one narrowed to the caller's teams or direct assignments. The
 * upload methods share one sequence: reject requests naming both users and teams, store the file
 * under a configured prefix, then insert a record pointing at the stored path inside a database
 * transaction. Response-returning methods set an HTTP-style status code and turn exceptions into
 * status 500 with the exception message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using obnora.Configurations;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using obnora.Utils.Enums;
using obnora.Models;
using obnora.DTO.Sales;
using obnora.DTO.Sales.PipelineDto;
using Microsoft.EntityFrameworkCore;
using obnora.Utils.Helper;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using System.Threading.Tasks;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Services.Global;
using System.IO;
using Microsoft.Extensions.Configuration;
using VisibilityLevel = obnora.Utils.Enums.RoleEnums.VisibilityLevel;

namespace obnora.Repositories.SalesRepo.ImportRepo
{
    /// <summary>
    /// Repository behind the import endpoints. The primary-constructor dependencies are copied into
    /// readonly fields, and the one DatabaseContext serves every query, insert and transaction in
    /// the class.
    /// </summary>
    public class BackgroundImportRepo(IJwtToken jwtToken, DatabaseContext dbContext, ITimezoneHelper timezoneHelper, IGoogleCloudStorageService storageService, IConfiguration configuration) : IImportPipelineRepo
    {
        /// <summary>
        /// Read at the start of most methods to learn which user is calling.
        /// </summary>
        private readonly IJwtToken _jwtToken = jwtToken;
        /// <summary>
        /// Shared by all methods and also handed to the ExtractParentId and GetVisibilityLevel
        /// helpers they create.
        /// </summary>
        private readonly DatabaseContext _dbContext = dbContext;
        private readonly ITimezoneHelper _timezoneHelper = timezoneHelper;
        /// <summary>
        /// Supplies the storage path prefixes under the FilePaths section, one key per import kind.
        /// </summary>
        private readonly IConfiguration _configuration = configuration;
        /// <summary>
        /// Receives each uploaded file before its database record is written; callers read a
        /// StatusCode from its result at run time.
        /// </summary>
        private readonly IGoogleCloudStorageService _storageService = storageService;

        public async Task<ResponseType> GetPipelineListAsync()
        {
            var response = new ResponseType();

            try
            {
                // The parent id is the account owner's id; when it equals the caller's own id, the
                // caller is the owner.
                var authUserId = _jwtToken.ExtractUserId();
                var end = new ExtractParentId(_dbContext);
                var parentId = await end.GetParentIdAsync(authUserId);
                var u = new GetVisibilityLevel(_dbContext);
                // Visibility is looked up for the "Pipelines" module and decides which branch
                // below runs.
                var visibility = await u.GetVisibilityAsync(authUserId, "Pipelines");

                // Owners and users with All visibility see every top-level pipeline of the
                // account, with no per-pipeline team or user check.
                if(parentId == authUserId || visibility == VisibilityLevel.All)
                {
                    // Sorting puts pipelines that have children first (true before false under
                    // descending order), then orders by name, with creation time breaking ties
                    // between equal names. Each result carries only Id and Name, its boards, and
                    // its direct children with their boards, as anonymous objects.
                    var pipelines = await _dbContext.Pipelines
                    .AsNoTracking()
                    .Where(p => p.ParentId == null &&
                                p.UserId == parentId)
                    .Include(query => query.Children)
                    .ThenInclude(child => child.Boards)
                    .OrderByDescending(p => p.Children.Any())
                    .ThenBy(p => p.Name)
                    .ThenBy(p => p.CreatedAt)
                    .Select(
                                pipeline =>
                                new
                                {
                                    pipeline.Id,
                                    pipeline.Name,
                                    Boards = pipeline.Boards
                                        .Select(pb => new { pb.Id, pb.Name})
                                        .ToList(),
                                    ChildPipelines = pipeline.Children
                                    .Select(child => new
                                    {
                                        child.Id,
                                        child.Name,
                                        Boards = child.Boards
                                            .Select(board => new { board.Id, board.Name })
                                            .ToList()
                                    })
                                    .ToList()
                                }
                            )
                        .ToListAsync();
                    
                    // An account with no top-level pipelines yields 404 rather than an empty 200
                    // list.
                    if(!pipelines.Any())
                    {
                        response.StatusCode = 404;
                        response.Message = "Pipelines not found!";
                        return response;
                    }
                    response.StatusCode = 200;
                    response.Message = "Pipelines fetched successfully!";
                    response.Data = pipelines;
                    return response;
                }

                // From here the caller is not the owner and has Team or narrower visibility, so
                // only pipelines they are linked to are returned.
                var pipelinesMappedToModel = new List<Pipeline>();
                var response1 = new List<ViewPipelineForImportResponse>();
                var TeamIds = new List<Guid>();

                // Team ids are loaded only for Team visibility. For any other level the list stays
                // empty, so the team checks below never match and only direct user links count.
                if(visibility == VisibilityLevel.Team)
                {
                    TeamIds = await _dbContext.UserTeams.Where(x => x.UserId == authUserId).Select(x => x.TeamId).ToListAsync();

                }
                // This query has no Where clause, so every pipeline row with its boards, team and
                // user links and children is read, and access is decided in memory below.
                // AsSplitQuery sends a separate SQL query per included collection instead of one
                // wide join.
                var pipelinesModel = await _dbContext.Pipelines
                    .AsNoTracking()
                    .AsSplitQuery()
                    .Include(p => p.Boards)
                    .Include(p => p.PipelineTeams)
                        .ThenInclude(c => c.Team)
                    .Include(p => p.PipelineUsers)
                        .ThenInclude(p => p.User)
                    .Include(p => p.Children)
                        .ThenInclude(c => c.PipelineTeams)
                    .Include(p => p.Children)
                        .ThenInclude(c => c.PipelineUsers)
                    .Include(p => p.Children)
                        .ThenInclude(c => c.Boards)
                        .ToListAsync();

                    // A top-level pipeline with children is kept when at least one child grants
                    // access; its own links are not consulted then. A top-level pipeline without
                    // children is kept on its own links. Child pipelines return false here and
                    // only appear nested. Example: Team visibility, TeamIds {T1}, parent P with
                    // child A linked to T2 and child B linked to T1, so P is kept because of B.
                    pipelinesMappedToModel = pipelinesModel.Where(p =>
                                                {
                                                    if (p.ParentId == null)
                                                    {
                                                        return (p.Children.Any() && p.Children.Any(child =>
                                                        {
                                                            if (visibility == VisibilityLevel.Team)
                                                            {
                                                                return child.PipelineTeams.Any(ct => TeamIds.Contains(ct.TeamId)) ||
                                                                        child.PipelineUsers.Any(cu => cu.UserId == authUserId);
                                                            }

                                                            return child.PipelineUsers.Any(cu => cu.UserId == authUserId);
                                                        })) ||
                                                        (!p.Children.Any() &&
                                                        (visibility == VisibilityLevel.Team
                                                        ?
                                                        p.PipelineTeams.Any(pt => TeamIds.Contains(pt.TeamId)) ||
                                                        p.PipelineUsers.Any(pu => pu.UserId == authUserId)
                                                        :
                                                        p.PipelineUsers.Any(pu => pu.UserId == authUserId)));
                                                    }

                                                    return false;
                                                })
                                                .ToList();
                    
                    // Children are filtered again with the same rule, so in the example above P is
                    // returned with only B nested under it. The parent's own boards are listed in
                    // full without any check.
                    response1 = pipelinesMappedToModel.Select(pipeline => new ViewPipelineForImportResponse
                    {
                        Id = pipeline.Id,
                        Name = pipeline.Name,
                        Boards = pipeline.Boards.Select(query => new ViewImportBoardDto
                        {
                            Id = query.Id,
                            Name = query.Name
                        }).ToList(),
                        Children = pipeline.Children
                                .Where(child => visibility == VisibilityLevel.Team
                                        ? child.PipelineTeams.Any(ct => TeamIds.Contains(ct.TeamId)) ||
                                            child.PipelineUsers.Any(cu => cu.UserId == authUserId)
                                        : child.PipelineUsers.Any(cu => cu.UserId == authUserId))
                                .Select(child => new ImportParentChildResponse
                                {
                                    Id = child.Id,
                                    Name = child.Name,
                                    Boards = child.Boards.Select(query => new ViewImportBoardDto
                                    {
                                        Id = query.Id,
                                        Name = query.Name
                                    }).ToList()
                                })
                                .ToList(),
                    }).ToList();
                    
                    // 404 when nothing passes the access filter, even if pipelines exist.
                    if(!response1.Any())
                    {
                        response.StatusCode = 404;
                        response.Message = "Pipelines not found!";
                        return response;
                    }

                    response.StatusCode = 200;
                    response.Message = "Pipelines fetched successfully!";
                    response.Data = response1;
                    return response;
            }
            catch (Exception ex)
            {
                // Any failure, including database errors, becomes a 500 whose message is the raw
                // exception text.
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Lists id and name of the deals on boards of the requested pipeline that the caller may
        /// see. Visibility here is read for the "Tickets" module, so it can differ from the level
        /// used for pipelines.
        /// </summary>
        public async Task<ResponseType> GetPipelineDealListAsync(DealImportDealListRequest request)
        {
            var response = new ResponseType();
            try
            {
                var authUserId = _jwtToken.ExtractUserId();
                var end = new ExtractParentId(_dbContext);
                var parentId = await end.GetParentIdAsync(authUserId);
                var u = new GetVisibilityLevel(_dbContext);
                var visibility = await u.GetVisibilityAsync(authUserId, "Tickets");

                // Base query only. Each visibility branch below adds its own filter, and nothing
                // runs against the database until the ToListAsync further down.
                var query = _dbContext.Deals
                .Include(d => d.Board)
                    .ThenInclude(b => b.Pipeline)
                .Include(d => d.DealTeams)
                    .ThenInclude(dt => dt.Team)
                .Include(d => d.DealUsers)
                    .ThenInclude(du => du.User)
                .AsSplitQuery()
                .AsQueryable();
                
                // Owner or All: every deal owned by the parent account whose board belongs to the
                // requested pipeline.
                if(parentId == authUserId || visibility == VisibilityLevel.All)
                {
                    query = query
                            .Where(d => d.UserId == parentId &&
                                        d.Board.PipelineId == request.PipelineId);
                }
                else if(visibility == VisibilityLevel.Team)
                {
                    // Team: deals linked to any of the caller's teams or assigned to the caller
                    // directly. Example: a caller in teams T1 and T2 sees a deal linked only to T2
                    // without a direct assignment.
                    var teamIds = await _dbContext.UserTeams
                        .Where(x => x.UserId == authUserId)
                        .Select(x => x.TeamId)
                        .ToListAsync();
                    
                    query = query
                            .Where(d => (d.DealTeams.Any(dt => teamIds.Contains(dt.TeamId)) ||
                                        d.DealUsers.Any(du => du.UserId == authUserId)) &&
                                        d.Board.PipelineId == request.PipelineId);
                }
                else
                {
                    // Any other level: only deals with a direct user assignment to the caller on
                    // that pipeline.
                    query = query
                            .Where(d => d.DealUsers.Any(du => du.UserId == authUserId) &&
                                        d.Board.PipelineId == request.PipelineId);
                }

                // Only Id and Name are projected into anonymous objects for the response.
                var deals = await query
                            .Select(query => new
                            {
                                query.Id,
                                query.Name
                            }
                        ).ToListAsync();
                        
                // 404 when the pipeline has no visible deals, which also covers a PipelineId that
                // matches no pipeline.
                if(!deals.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "No such deals found against the requested pipeline!";
                    return response;
                }

                response.StatusCode = 200;
                response.Message = "Pipeline deals fetched successfully!";
                response.Data = deals;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Stores an uploaded deal file and inserts a DealRecord pointing at it. The file's
        /// contents are not read here.
        /// </summary>
        public async Task<ResponseType> UploadDealFileAsync(UploadDealFileRequest request)
        {
            var response = new ResponseType();
            // The transaction opens before validation. On the early returns it is disposed in
            // finally without a commit, and no database write has happened by then.
            var transaction = await _dbContext.Database.BeginTransactionAsync();
            try
            {
                // Users and teams are exclusive: both lists non-empty gives 409. Either one alone,
                // or neither, passes.
                if(request.TeamIds != null && request.TeamIds.Any() &&
                    request.UserIds != null && request.UserIds.Any())
                {
                    response.StatusCode = 409;
                    response.Message = "You cannot specify both users and teams in this request. Please choose either users or teams, but not both";
                    return response;
                }

                var authUserId = _jwtToken.ExtractUserId();
                var c = new ExtractParentId(_dbContext);
                var parentId = await c.GetParentIdAsync(authUserId);

                var newRequestedFile = new DealRecord();
                // The path is the configured DealFilesPath prefix, a fresh Guid and the original
                // file name, e.g. prefix/{guid}_deals.xlsx, so two uploads with the same name get
                // distinct paths.
                var filePath = $"{_configuration["FilePaths:DealFilesPath"]}/{Guid.NewGuid()}_{request.DealFile.FileName}";
                // The result is typed dynamic, so StatusCode is bound at run time; if the member
                // cannot be bound, the binder throws and the catch returns 500.
                dynamic storageResult = await _storageService.UploadAsync(request.DealFile, filePath);

                // Path.GetExtension keeps the leading dot, e.g. ".xlsx", which is the form the
                // switch below matches.
                var extension = Path.GetExtension(request.DealFile.FileName);

                // A storage failure returns 409 before any record is added.
                if(storageResult.StatusCode != 200)
                {
                    response.StatusCode = 409;
                    response.Message = "Unable to upload file, please try again later.";
                    return response;
                }


                newRequestedFile.PipelineId = request.PipelineId;
                // An empty list is treated like null and leaves the record's collection as it was
                // created.
                if(request.UserIds != null && request.UserIds.Count > 0)
                {
                    newRequestedFile.UserIds = request.UserIds;
                }
                if(request.TeamIds != null && request.TeamIds.Count > 0)
                {
                    newRequestedFile.TeamIds = request.TeamIds;
                }
                newRequestedFile.FileUrl = filePath;
                // The record is owned by the parent account, not by the uploading user.
                newRequestedFile.UserId = parentId;
                // ToLower makes the match case-insensitive, so "DEALS.CSV" maps to Csv. Any other
                // extension, or none, keeps the value FileExtension already has on the new record.
                newRequestedFile.FileExtension = extension.ToLower() switch
                {
                    ".csv" => DocTypeEnum.Csv,
                    ".xls" => DocTypeEnum.Xls,
                    ".xlsx" => DocTypeEnum.Xlsx,
                    ".vcf" => DocTypeEnum.Vcf,
                    _ => newRequestedFile.FileExtension
                };
                // SaveChanges writes the record inside the transaction, and only the commit makes
                // it durable; an exception in either step goes to the catch.
                _dbContext.Add(newRequestedFile);
                await _dbContext.SaveChangesAsync();
                await transaction.CommitAsync();
                response.StatusCode = 200;
                response.Message = "File uploaded successfully! You will be notified once the process is completed in the background.";
                return response;
            }
            catch (Exception ex)
            {
                // Exceptions from token parsing, storage or the database all become 500 with the
                // exception text.
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
            finally
            {
                // Disposing releases the transaction; one that was never committed is rolled back
                // by EF Core when disposed.
                if (transaction != null)
                {
                    await transaction.DisposeAsync();
                }
            }
        }
        
        /// <summary>
        /// Builds an .xls template for deal imports into the given pipeline and returns the
        /// workbook bytes. It returns null both when the pipeline is not found and when anything
        /// throws, so callers cannot tell the two cases apart.
        /// </summary>
        public async Task<byte[]> DownloadDealSampleFileAsync(Guid id)
        {
            try
            {
                // Boards are included because each one becomes a row of the template; no tracking
                // is needed since nothing is saved.
                var pipeline = await _dbContext.Pipelines
                    .AsNoTracking()
                    .Include(query => query.Boards)
                    .FirstOrDefaultAsync(query => query.Id == id);

                if(pipeline == null)
                {
                    return null;
                }

                // HSSFWorkbook writes the legacy binary Excel format (.xls), not .xlsx, whatever
                // file name the caller gives it.
                using var workbook = new HSSFWorkbook();
                var sheet = workbook.CreateSheet("DealSampleFile");

                // Row 0 holds the seven column names in fixed order, with StageName in column 0.
                var headers = sheet.CreateRow(0);
                headers.CreateCell(0).SetCellValue("StageName");
                headers.CreateCell(1).SetCellValue("DealName");
                headers.CreateCell(2).SetCellValue("DealAmount");
                headers.CreateCell(3).SetCellValue("DealClosingDate");
                headers.CreateCell(4).SetCellValue("DealDescription");
                headers.CreateCell(5).SetCellValue("WonOrLossReasonTitle");
                headers.CreateCell(6).SetCellValue("WonOrLossReasonRemarks");

                // Each board gets one row with only its name in the StageName column; the other
                // cells of that row stay empty. Example: boards Lead and Won produce rows 1 and 2.
                // Row order follows the order the boards were loaded in, since no ordering is
                // applied.
                int rowIndex = 1;
                foreach(var board in pipeline.Boards)
                {
                    var row = sheet.CreateRow(rowIndex);
                    row.CreateCell(0).SetCellValue(board.Name);
                    rowIndex++;
                }

                using (var memoryStream = new MemoryStream())
                {
                    // The workbook is written into memory and copied out as a byte array; both the
                    // stream and the workbook are released by their using statements.
                    workbook.Write(memoryStream, false);
                    return memoryStream.ToArray();
                }

            }
            catch (Exception)
            {
                // Every exception is swallowed and reported as null, the same as a missing
                // pipeline.
                return null;
            }
        }

        /// <summary>
        /// Same flow as the deal upload, with the OrganizationFilesPath prefix and an
        /// OrganizationRecord. No pipeline id is stored.
        /// </summary>
        public async Task<ResponseType> UploadOrganizationFileAsync(UploadOrganizationFileRequest request)
        {
            var response = new ResponseType();
            var transaction = await _dbContext.Database.BeginTransactionAsync();
            try
            {
                // Same exclusivity rule as the other uploads: both users and teams non-empty gives
                // 409.
                if(request.TeamIds != null && request.TeamIds.Any() &&
                    request.UserIds != null && request.UserIds.Any())
                {
                    response.StatusCode = 409;
                    response.Message = "You cannot specify both users and teams in this request. Please choose either users or teams, but not both";
                    return response;
                }

                var authUserId = _jwtToken.ExtractUserId();
                var c = new ExtractParentId(_dbContext);
                var parentId = await c.GetParentIdAsync(authUserId);

                var newOrgRecord = new OrganizationRecord();
                // Prefix from OrganizationFilesPath plus a fresh Guid and the original file name
                // keeps stored names distinct.
                var filePath = $"{_configuration["FilePaths:OrganizationFilesPath"]}/{Guid.NewGuid()}_{request.OrganizationFile.FileName}";
                dynamic storageResult = await _storageService.UploadAsync(request.OrganizationFile, filePath);

                var extension = Path.GetExtension(request.OrganizationFile.FileName);

                // Storage failure returns 409 with no record written.
                if(storageResult.StatusCode != 200)
                {
                    response.StatusCode = 409;
                    response.Message = "Unable to upload file, please try again later.";
                    return response;
                }

                if(request.UserIds != null && request.UserIds.Count > 0)
                {
                    newOrgRecord.UserIds = request.UserIds;
                }
                if(request.TeamIds != null && request.TeamIds.Count > 0)
                {
                    newOrgRecord.TeamIds = request.TeamIds;
                }
                newOrgRecord.FileUrl = filePath;
                // Ownership goes to the parent account, matching the other import records.
                newOrgRecord.UserId = parentId;
                // Unlisted extensions keep the record's existing FileExtension value; matching
                // ignores case.
                newOrgRecord.FileExtension = extension.ToLower() switch
                {
                    ".csv" => DocTypeEnum.Csv,
                    ".xls" => DocTypeEnum.Xls,
                    ".xlsx" => DocTypeEnum.Xlsx,
                    ".vcf" => DocTypeEnum.Vcf,
                    _ => newOrgRecord.FileExtension
                };
                // The commit is what makes the record durable; without it the finally block rolls
                // the insert back on dispose.
                _dbContext.Add(newOrgRecord);
                await _dbContext.SaveChangesAsync();
                await transaction.CommitAsync();
                response.StatusCode = 200;
                response.Message = "File uploaded successfully! You will be notified once the process is completed in the background.";
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
            finally
            {
                if (transaction != null)
                {
                    await transaction.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Same upload flow for contact files, with an optional organization id stored on the
        /// ContactRecord.
        /// </summary>
        public async Task<ResponseType> UploadContactFileAsync(UploadContactFileRequest request)
        {
            var response = new ResponseType();
            var transaction = await _dbContext.Database.BeginTransactionAsync();
            try
            {
                // Users and teams are exclusive here as in the other uploads.
                if(request.TeamIds != null && request.TeamIds.Any() &&
                    request.UserIds != null && request.UserIds.Any())
                {
                    response.StatusCode = 409;
                    response.Message = "You cannot specify both users and teams in this request. Please choose either users or teams, but not both";
                    return response;
                }

                var authUserId = _jwtToken.ExtractUserId();
                var c = new ExtractParentId(_dbContext);
                var parentId = await c.GetParentIdAsync(authUserId);

                var newContactRecord = new ContactRecord();
                // Prefix from ContactFilesPath; the Guid segment keeps same-named uploads apart.
                var filePath = $"{_configuration["FilePaths:ContactFilesPath"]}/{Guid.NewGuid()}_{request.ContactFile.FileName}";
                dynamic storageResult = await _storageService.UploadAsync(request.ContactFile, filePath);

                var extension = Path.GetExtension(request.ContactFile.FileName);

                // 409 when storage reports anything other than 200.
                if(storageResult.StatusCode != 200)
                {
                    response.StatusCode = 409;
                    response.Message = "Unable to upload file, please try again later.";
                    return response;
                }

                if(request.UserIds != null && request.UserIds.Count > 0)
                {
                    newContactRecord.UserIds = request.UserIds;
                }
                if(request.TeamIds != null && request.TeamIds.Count > 0)
                {
                    newContactRecord.TeamIds = request.TeamIds;
                }
                newContactRecord.FileUrl = filePath;
                newContactRecord.UserId = parentId;
                // OrganizationId arrives as a string. Null or empty leaves it unset; a string that
                // is not a Guid makes Guid.Parse throw a FormatException, which the catch returns
                // as 500.
                if(!string.IsNullOrEmpty(request.OrganizationId))
                {
                    newContactRecord.OrganizationId = Guid.Parse(request.OrganizationId);
                }
                // Same case-insensitive extension mapping; unknown extensions keep the record's
                // current value.
                newContactRecord.FileExtension = extension.ToLower() switch
                {
                    ".csv" => DocTypeEnum.Csv,
                    ".xls" => DocTypeEnum.Xls,
                    ".xlsx" => DocTypeEnum.Xlsx,
                    ".vcf" => DocTypeEnum.Vcf,
                    _ => newContactRecord.FileExtension
                };
                // Insert and commit happen together; a failure in either goes to the catch.
                _dbContext.Add(newContactRecord);
                await _dbContext.SaveChangesAsync();
                await transaction.CommitAsync();
                response.StatusCode = 200;
                response.Message = "File uploaded successfully! You will be notified once the process is completed in the background.";
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
            finally
            {
                if (transaction != null)
                {
                    await transaction.DisposeAsync();
                }
            }
        }
        
        /// <summary>
        /// Same upload flow for activity files, with the most extra fields: optional pipeline and
        /// deal ids plus the activity status and type from the request.
        /// </summary>
        public async Task<ResponseType> UploadActivityFileAsync(UploadActivityFileRequest request)
        {
            var response = new ResponseType();
            var transaction = await _dbContext.Database.BeginTransactionAsync();
            try
            {
                // Both users and teams non-empty is rejected with 409, as in the other uploads.
                if(request.TeamIds != null && request.TeamIds.Any() &&
                    request.UserIds != null && request.UserIds.Any())
                {
                    response.StatusCode = 409;
                    response.Message = "You cannot specify both users and teams in this request. Please choose either users or teams, but not both";
                    return response;
                }

                var authUserId = _jwtToken.ExtractUserId();
                var c = new ExtractParentId(_dbContext);
                var parentId = await c.GetParentIdAsync(authUserId);

                var newActivityRecord = new ActivityRecord();
                // Prefix from ActivityFilesPath plus a fresh Guid and the original file name.
                var filePath = $"{_configuration["FilePaths:ActivityFilesPath"]}/{Guid.NewGuid()}_{request.ActivityFile.FileName}";
                dynamic storageResult = await _storageService.UploadAsync(request.ActivityFile, filePath);

                var extension = Path.GetExtension(request.ActivityFile.FileName);

                // A storage failure ends the request with 409 before the record is built further.
                if(storageResult.StatusCode != 200)
                {
                    response.StatusCode = 409;
                    response.Message = "Unable to upload file, please try again later.";
                    return response;
                }

                if(request.UserIds != null && request.UserIds.Count > 0)
                {
                    newActivityRecord.UserIds = request.UserIds;
                }
                if(request.TeamIds != null && request.TeamIds.Count > 0)
                {
                    newActivityRecord.TeamIds = request.TeamIds;
                }
                newActivityRecord.FileUrl = filePath;
                newActivityRecord.UserId = parentId;
                // Pipeline and deal ids are optional strings. Null or empty leaves them unset; a
                // malformed value throws from Guid.Parse and returns 500.
                if(!string.IsNullOrEmpty(request.PipelineId))
                {
                    newActivityRecord.PipelineId = Guid.Parse(request.PipelineId);
                }
                if(!string.IsNullOrEmpty(request.DealId))
                {
                    newActivityRecord.DealId = Guid.Parse(request.DealId);
                }
                // ParentId and UserId both receive the parent account id.
                newActivityRecord.ParentId = parentId;
                // Status and type ids are copied as given; this method does not check that they
                // exist.
                newActivityRecord.ActivityStatusId = request.ActivityStatusId;
                newActivityRecord.ActivityTypeId = request.ActivityTypeId;
                // Extension mapping ignores case; unlisted extensions keep the existing
                // FileExtension.
                newActivityRecord.FileExtension = extension.ToLower() switch
                {
                    ".csv" => DocTypeEnum.Csv,
                    ".xls" => DocTypeEnum.Xls,
                    ".xlsx" => DocTypeEnum.Xlsx,
                    ".vcf" => DocTypeEnum.Vcf,
                    _ => newActivityRecord.FileExtension
                };
                // The record is written and committed as one unit inside the transaction.
                _dbContext.Add(newActivityRecord);
                await _dbContext.SaveChangesAsync();
                await transaction.CommitAsync();
                response.StatusCode = 200;
                response.Message = "File uploaded successfully! You will be notified once the process is completed in the background.";
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
            finally
            {
                if (transaction != null)
                {
                    await transaction.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Same upload flow for pipeline files, using the PipelineFilesPath prefix and a
        /// PipelineRecord with no fields beyond the shared ones.
        /// </summary>
        public async Task<ResponseType> UploadPipelineFileAsync(UploadPipelineFileRequest request)
        {
            var response = new ResponseType();
            var transaction = await _dbContext.Database.BeginTransactionAsync();
            try
            {
                // Both users and teams non-empty is rejected with 409, matching the other uploads.
                if(request.TeamIds != null && request.TeamIds.Any() &&
                    request.UserIds != null && request.UserIds.Any())
                {
                    response.StatusCode = 409;
                    response.Message = "You cannot specify both users and teams in this request. Please choose either users or teams, but not both";
                    return response;
                }

                var authUserId = _jwtToken.ExtractUserId();
                var c = new ExtractParentId(_dbContext);
                var parentId = await c.GetParentIdAsync(authUserId);

                var newPipelineRecord = new PipelineRecord();
                // Prefix from PipelineFilesPath; the Guid segment keeps same-named files from
                // sharing a path.
                var filePath = $"{_configuration["FilePaths:PipelineFilesPath"]}/{Guid.NewGuid()}_{request.PipelineFile.FileName}";
                dynamic storageResult = await _storageService.UploadAsync(request.PipelineFile, filePath);

                var extension = Path.GetExtension(request.PipelineFile.FileName);

                // Non-200 storage results return 409 before any record is added.
                if(storageResult.StatusCode != 200)
                {
                    response.StatusCode = 409;
                    response.Message = "Unable to upload file, please try again later.";
                    return response;
                }
                

                if(request.UserIds != null && request.UserIds.Count > 0)
                {
                    newPipelineRecord.UserIds = request.UserIds;
                }
                if(request.TeamIds != null && request.TeamIds.Count > 0)
                {
                    newPipelineRecord.TeamIds = request.TeamIds;
                }
                newPipelineRecord.FileUrl = filePath;
                // The parent account owns the record, as with the other imports.
                newPipelineRecord.UserId = parentId;
                // Case-insensitive mapping; any other extension keeps the value the new record
                // already holds.
                newPipelineRecord.FileExtension = extension.ToLower() switch
                {
                    ".csv" => DocTypeEnum.Csv,
                    ".xls" => DocTypeEnum.Xls,
                    ".xlsx" => DocTypeEnum.Xlsx,
                    ".vcf" => DocTypeEnum.Vcf,
                    _ => newPipelineRecord.FileExtension
                };
                // Saving and committing here make the record durable; an exception goes to the
                // catch and the uncommitted transaction is rolled back on dispose.
                _dbContext.Add(newPipelineRecord);
                await _dbContext.SaveChangesAsync();
                await transaction.CommitAsync();
                response.StatusCode = 200;
                response.Message = "File uploaded successfully! You will be notified once the process is completed in the background.";
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
            finally
            {
                if (transaction != null)
                {
                    await transaction.DisposeAsync();
                }
            }
        }
    }
}
