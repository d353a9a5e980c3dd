/*
 * Serves the import side of the sales area. It lists the pipelines and deals the signed-in user
 * may target, builds a sample deal spreadsheet, and accepts uploaded deal, organization, contact,
 * activity and pipeline files. Each method except the sample download first reads the caller's id
 * from the JWT and resolves a parent id through ExtractParentId, which decides whose data is in
 * scope. The listing methods combine that parent id with a per-module visibility level to choose
 * between an owner-wide query and a team or user membership filter. The upload methods store the
 * file through the cloud storage service, then save one record describing it inside a database
 * transaction.
 */
using obnora.Configurations;
using obnora.Models;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using obnora.Utils.Helper.TimezoneHelpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using obnora.Services.Global;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.DTO.Sales;
using obnora.DTO.Sales.PipelineDto;
using NPOI.HSSF.UserModel;
using VisibilityLevel = obnora.Utils.Enums.RoleEnums.VisibilityLevel;

namespace obnora.Repositories.SalesRepo.ImportRepo;

public class DirectImportRepo : IImportPipelineRepo
{
    /// <summary>
    /// Supplies the caller's user id. Every public method except the sample download reads it
    /// first.
    /// </summary>
    private readonly IJwtToken _jwtToken;
    private readonly DatabaseContext _dbContext;
    private readonly ITimezoneHelper _timezoneHelper;
    /// <summary>
    /// Holds the FilePaths keys whose values prefix the storage path of each uploaded file kind.
    /// </summary>
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Receives uploaded files. Its result is read dynamically and must report a StatusCode of 200
    /// before any record is saved.
    /// </summary>
    private readonly IGoogleCloudStorageService _storageService;

    /// <summary>
    /// Stores the injected services. The same database context is handed to the parent-id and
    /// visibility helpers that each method creates per call.
    /// </summary>
    public DirectImportRepo(
        IJwtToken jwtToken,
        DatabaseContext dbContext,
        ITimezoneHelper timezoneHelper,
        IGoogleCloudStorageService storageService,
        IConfiguration configuration)
    {
        _jwtToken = jwtToken;
        _dbContext = dbContext;
        _timezoneHelper = timezoneHelper;
        _storageService = storageService;
        _configuration = configuration;
    }

    // Pipeline
    public async Task<ResponseType> GetPipelineListAsync()
    {
        // Builds the list of top-level pipelines that the caller may import into, each with its
        // boards and its visible child pipelines. Visibility is read for the "Pipelines" module. A
        // failure anywhere is returned as status 500 with the exception message.
        var response = new ResponseType();
        try
        {
            var authUserId = _jwtToken.ExtractUserId();

            // The parent id and the visibility level are the only inputs that choose between the
            // two branches below.
            var parentId = await new ExtractParentId(_dbContext).GetParentIdAsync(authUserId);
            var visibility = await new GetVisibilityLevel(_dbContext).GetVisibilityAsync(authUserId, "Pipelines");

            // The restricted path runs when the caller is not their own parent and lacks All
            // visibility. A caller whose parent id equals their own id, or who has All, takes the
            // owner-wide branch instead.
            if (parentId != authUserId && visibility != VisibilityLevel.All)
            {
                List<Pipeline> pipelines = new();
                List<ViewPipelineForImportResponse> queryPipelines = new();
                List<Guid> TeamIds = new();

                // Team ids are loaded only for Team visibility. For any other restricted level the
                // list stays empty, and only direct user assignments count.
                if (visibility == VisibilityLevel.Team)
                {
                    TeamIds = await _dbContext.UserTeams.Where(x => x.UserId == authUserId).Select(x => x.TeamId).ToListAsync();
                }

                // No database-side filter is applied here. Every pipeline is loaded with its
                // boards, team and user assignments and children, and the visibility rules below
                // run in memory on that list. AsSplitQuery sends the many includes as separate SQL
                // queries rather than one wide join.
                var allPipelines = await _dbContext.Pipelines
                    .AsNoTracking()
                    .AsSplitQuery()
                    .Include(p => p.Boards)
                    .Include(p => p.PipelineTeams)
                        .ThenInclude(p => p.Team)
                    .Include(p => p.PipelineUsers)
                        .ThenInclude(p => p.User)
                    .Include(p => p.Children)
                        .ThenInclude(c => c.PipelineTeams)
                    .Include(p => p.Children)
                        .ThenInclude(c => c.PipelineUsers)
                    .Include(p => p.Children)
                        .ThenInclude(c => c.Boards)
                    .ToListAsync();

                // Only top-level pipelines (ParentId null) are kept. A parent with children
                // qualifies when at least one child matches the caller. A parent without children
                // qualifies when it matches the caller itself. Under Team visibility a match is a
                // shared team or a direct user assignment; otherwise it is a direct user
                // assignment only. Example: a caller in teams A and B sees a parent whose only
                // child is assigned to team B, even though the parent has no assignment of its
                // own.
                pipelines = allPipelines
                    .Where(p => p.ParentId == null &&
                            ((p.Children.Any() &&
                                p.Children.Any(child => visibility == VisibilityLevel.Team
                                    ? child.PipelineTeams.Any(ct => TeamIds.Contains(ct.TeamId)) || child.PipelineUsers.Any(cu => cu.UserId == authUserId)
                                    : child.PipelineUsers.Any(cu => cu.UserId == authUserId))) ||
                            (!p.Children.Any() &&
                                (visibility == VisibilityLevel.Team
                                    ? p.PipelineTeams.Any(pt => TeamIds.Contains(pt.TeamId)) || p.PipelineUsers.Any(pu => pu.UserId == authUserId)
                                    : p.PipelineUsers.Any(pu => pu.UserId == authUserId)))))
                    .ToList();

                // Projects each kept parent to the response DTO. The parent's own boards are
                // listed in full. Its children are filtered again with the same matching rule, so
                // in the team B example only that child appears under the parent.
                queryPipelines = pipelines
                    .Select(pipeline => new ViewPipelineForImportResponse
                    {
                        Id = pipeline.Id,
                        Name = pipeline.Name,
                        Boards = pipeline.Boards
                            .Select(query => new ViewImportBoardDto
                            {
                                Id = query.Id,
                                Name = query.Name
                            }).ToList(),
                        Children = pipeline.Children
                            .Where(child => visibility == VisibilityLevel.Team
                                ? child.PipelineTeams.Any(ct => TeamIds.Contains(ct.TeamId)) || child.PipelineUsers.Any(cu => cu.UserId == authUserId)
                                : child.PipelineUsers.Any(cu => cu.UserId == authUserId))
                            .Select(child => new ImportParentChildResponse
                            {
                                Id = child.Id,
                                Name = child.Name,
                                Boards = child.Boards
                                    .Select(query => new ViewImportBoardDto
                                    {
                                        Id = query.Id,
                                        Name = query.Name
                                    }).ToList()
                            }).ToList()
                    }).ToList();

                // An empty result after filtering is reported as 404 rather than as an empty 200
                // list.
                if (!queryPipelines.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "Pipelines not found!";
                    return response;
                }

                response.StatusCode = 200;
                response.Message = "Pipelines fetched successfully!";
                response.Data = queryPipelines;
                return response;
            }
            else
            {
                // Owner-wide branch. It takes every top-level pipeline whose UserId is the
                // resolved parent id, with no membership check on the pipeline or its children.
                // The projection to anonymous objects runs in the database, and the child list is
                // exposed as ChildPipelines, while the restricted branch's DTO uses Children.
                var queryPipelines = await _dbContext.Pipelines
                    .AsNoTracking()
                    .Where(p => 
                        p.ParentId == null && p.UserId == parentId)
                    .Include(p => p.Children)
                        .ThenInclude(pc => pc.Boards)
                    .OrderByDescending(p => p.Children.Any())
                    .ThenBy(p => p.Name)
                    .OrderBy(p => p.CreatedAt)
                    .Select(pipeline => new
                    {
                        Id = pipeline.Id,
                        Name = pipeline.Name,
                        Boards = pipeline.Boards
                            .Select(pb => new
                            {
                                Id = pb.Id,
                                Name = pb.Name
                            }).ToList(),
                        ChildPipelines = pipeline.Children
                            .Select(child => new
                            {
                                Id = child.Id,
                                Name = child.Name,
                                Boards = child.Boards
                                    .Select(board => new
                                    {
                                        Id = board.Id,
                                        Name = board.Name
                                    }).ToList()
                            }).ToList()
                    })
                    .ToListAsync();

                // As in the restricted branch, no matching pipelines yields 404.
                if (!queryPipelines.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "Pipelines not found!";
                    return response;
                }

                response.StatusCode = 200;
                response.Message = "Pipelines fetched successfully!";
                response.Data = queryPipelines;
                return response;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the parent-id or visibility lookups, and from the queries, all end
            // here, and the exception message is passed back as the response message.
            response.StatusCode = 500;
            response.Message = ex.Message;
        }
        return response;
    }

    // Deal --------------------------------------------------------------------------------------
    public async Task<ResponseType> GetPipelineDealListAsync(DealImportDealListRequest request)
    {
        // Lists the Id and Name of deals on boards of request.PipelineId that the caller may see,
        // using the visibility level of the "Tickets" module. The three access branches differ
        // only in who must own or be assigned the deal. Every branch also requires the deal's
        // board to belong to the requested pipeline.
        var response = new ResponseType();
        try
        {
            var authUserId = _jwtToken.ExtractUserId();
            var parentId = await new ExtractParentId(_dbContext).GetParentIdAsync(authUserId);
            VisibilityLevel visibility = await new GetVisibilityLevel(_dbContext).GetVisibilityAsync(authUserId, "Tickets");

            // Kept as an IQueryable so that the branch filters below are appended and translated
            // into SQL. Nothing executes until ToListAsync runs on the projection.
            var deals = _dbContext.Deals
                .Include(d => d.Board)
                .ThenInclude(b => b.Pipeline)
                .Include(d => d.DealTeams)
                .ThenInclude(dt => dt.Team)
                .Include(d => d.DealUsers)
                .ThenInclude(du => du.User)
                .AsSplitQuery()
                .AsQueryable();

            // Same owner-wide rule as the pipeline list: all deals owned by the parent id in that
            // pipeline, regardless of team or user assignment.
            if (parentId == authUserId || visibility == VisibilityLevel.All)
            {
                deals = deals.Where(d => d.UserId == parentId && d.Board.PipelineId == request.PipelineId);

            }
            else if (visibility == VisibilityLevel.Team)
            {
                // Team visibility: a deal qualifies through any team the caller belongs to, or
                // through a direct assignment to the caller. The local teamIds list turns Contains
                // into an IN condition. With no teams, only direct assignments match.
                var teamIds = await _dbContext.UserTeams.Where(x => x.UserId == authUserId).Select(x => x.TeamId).ToListAsync();

                deals = deals.Where(d => (d.DealTeams.Any(dt => teamIds.Contains(dt.TeamId))
                    || d.DealUsers.Any(du => du.UserId == authUserId)) && d.Board.PipelineId == request.PipelineId);
            }
            else
            {
                // Remaining levels: only deals the caller is directly assigned to.
                deals = deals.Where(d => d.DealUsers.Any(du => du.UserId == authUserId) && d.Board.PipelineId == request.PipelineId);
            }

            // Only Id and Name are selected, so the included board, team and user data are not
            // part of the returned payload.
            var dealsQuery = await deals.Select(query => new { query.Id, query.Name }).ToListAsync();

            // No visible deals in the pipeline is reported as 404.
            if (!dealsQuery.Any())
            {
                response.StatusCode = 404;
                response.Message = "No such deals found against the requested pipeline!";
                return response;
            }

            response.StatusCode = 200;
            response.Message = "Pipeline deals fetched successfully!";
            response.Data = dealsQuery;
            return response;
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = ex.Message;
        }
        return response;
    }
    /// <summary>
    /// Stores an uploaded deal file and records it as a DealRecord tied to a pipeline and,
    /// optionally, to users or teams. The steps run in order: reject a request naming both users
    /// and teams, resolve the parent id, upload to storage, then add and save the record inside the
    /// transaction.
    /// </summary>
    public async Task<ResponseType> UploadDealFileAsync(UploadDealFileRequest request)
    {
        var response = new ResponseType();
        // The transaction is disposed when the method returns. CommitAsync runs only after a
        // successful save, so early returns and exceptions leave no committed record.
        await using var transaction = await _dbContext.Database.BeginTransactionAsync();
        try
        {
            // Refused with 409 only when both lists are non-empty. One list alone, or neither, is
            // accepted, and a null list counts the same as an empty one.
            if (request.TeamIds != null && request.TeamIds.Any() && request.UserIds != null && request.UserIds.Any())
            {
                response.StatusCode = 409;
                response.Message = "You cannot specify both users and teams in this request. Please choose either users or teams, but not both";
                return response;
            }

            Guid authUserId = _jwtToken.ExtractUserId();

            var parentId = await new ExtractParentId(_dbContext).GetParentIdAsync(authUserId);

            DealRecord newRequestedFile = new DealRecord();
            // The storage path is the configured folder, a slash, a fresh Guid and the original
            // extension. Example: folder "deals" and file "Q3.XLSX" give "deals/<new guid>.XLSX",
            // keeping the extension's case. The new Guid keeps repeated uploads of the same file
            // name from sharing a path.
            var filePath = _configuration["FilePaths:DealFilesPath"] + "/" + Guid.NewGuid() + Path.GetExtension(request.DealFile.FileName);
            var storedFile = await _storageService.UploadAsync(request.DealFile, filePath);
            // The storage result is read through dynamic, so StatusCode is resolved at run time. A
            // result without that member throws, and the catch reports it as 500.
            dynamic data = storedFile;
            var ext = Path.GetExtension(request.DealFile.FileName);

            // Any storage status other than 200 stops before a record is created and is reported
            // as 409.
            if (data.StatusCode != 200)
            {
                response.StatusCode = 409;
                response.Message = "Unable to upload file, please try again later.";
                return response;
            }

            // Empty or null lists are not copied, so the record keeps whatever its UserIds and
            // TeamIds properties start with.
            if (request.UserIds != null && request.UserIds.Count != 0)
            {
                newRequestedFile.UserIds = request.UserIds;
            }

            if (request.TeamIds != null && request.TeamIds.Count != 0)
            {
                newRequestedFile.TeamIds = request.TeamIds;
            }
            // FileUrl holds the storage path built above, not a full URL. The record belongs to
            // the parent id rather than to the caller.
            newRequestedFile.FileUrl = filePath;
            newRequestedFile.UserId = parentId;
            newRequestedFile.PipelineId = request.PipelineId;
            // The extension is matched after ToLower, so ".XLSX" maps to Xlsx. Any other
            // extension, including the empty one from a file name without a dot, leaves
            // FileExtension at its current value instead of failing.
            newRequestedFile.FileExtension = ext.ToLower() switch
            {
                ".csv" => DocTypeEnum.Csv,
                ".xls" => DocTypeEnum.Xls,
                ".xlsx" => DocTypeEnum.Xlsx,
                ".vcf" => DocTypeEnum.Vcf,
                _ => newRequestedFile.FileExtension
            };

            // The record is saved before the commit, and the success status is set only after the
            // commit completes.
            _dbContext.Add(newRequestedFile);
            await _dbContext.SaveChangesAsync();
            await transaction.CommitAsync();
            response.StatusCode = 200;
            response.Message = "File uploaded successfully! You will be notified once the process is completed in the background.";
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = ex.Message;
        }
        return response;
    }

    /// <summary>
    /// Builds a legacy binary .xls workbook (NPOI HSSF) as a deal template for one pipeline.
    /// Returns null both when the pipeline id does not exist and when any step throws, so callers
    /// see the same result for either case.
    /// </summary>
    public async Task<byte[]?> DownloadDealSampleFileAsync(Guid id)
    {
        try
        {
            var pipeline = await _dbContext.Pipelines
                .AsNoTracking()
                .Include(query => query.Boards)
                .Where(query => query.Id == id)
                .FirstOrDefaultAsync();

            if (pipeline == null)
                return null;

            using var workbook = new HSSFWorkbook();
            var sheet1 = workbook.CreateSheet("DealSampleFile");
            var headerRow = sheet1.CreateRow(0);

            headerRow.CreateCell(0).SetCellValue("StageName");
            headerRow.CreateCell(1).SetCellValue("DealName");
            headerRow.CreateCell(2).SetCellValue("DealAmount");
            headerRow.CreateCell(3).SetCellValue("DealClosingDate");
            headerRow.CreateCell(4).SetCellValue("DealDescription");
            headerRow.CreateCell(5).SetCellValue("WonOrLossReasonTitle");
            headerRow.CreateCell(6).SetCellValue("WonOrLossReasonRemarks");

            // Each board of the pipeline gets a row from row 1 down, with only its name in the
            // StageName column. Example: boards New, Won and Lost fill rows 1 to 3. A pipeline
            // with no boards yields a sheet with only the header. Rows follow the order the boards
            // were loaded in, since the query sets no ordering.
            int rowIndex = 1;
            foreach (var board in pipeline.Boards)
            {
                var row = sheet1.CreateRow(rowIndex);
                row.CreateCell(0).SetCellValue(board.Name);
                rowIndex++;
            }

            using (var stream = new MemoryStream())
            {
                // Closing the stream after writing does not lose the data, because
                // MemoryStream.ToArray still returns the contents of a closed stream.
                workbook.Write(stream, leaveOpen: false);
                var buffer = stream.ToArray();
                return buffer;
            }
        }
        catch (Exception) {
            return null;
        }
    }

    // Organization ------------------------------------------------------------------------------
    public async Task<ResponseType> UploadOrganizationFileAsync(UploadOrganizationFileRequest request)
    {
        // Same flow as the deal upload, using the OrganizationFilesPath folder and an
        // OrganizationRecord that carries no pipeline id.
        var response = new ResponseType();
        await using var transaction = await _dbContext.Database.BeginTransactionAsync();
        try
        {
            if (request.TeamIds != null && request.TeamIds.Any() && request.UserIds != null && request.UserIds.Any())
            {
                response.StatusCode = 409;
                response.Message = "You cannot specify both users and teams in this request. Please choose either users or teams, but not both";
                return response;
            }

            Guid authUserId = _jwtToken.ExtractUserId();

            var parentId = await new ExtractParentId(_dbContext).GetParentIdAsync(authUserId);

            OrganizationRecord newOrgRecord = new OrganizationRecord();
            var filePath = _configuration["FilePaths:OrganizationFilesPath"] + "/" + Guid.NewGuid() + Path.GetExtension(request.OrganizationFile.FileName);
            var storedFile = await _storageService.UploadAsync(request.OrganizationFile, filePath);
            dynamic data = storedFile;

            var ext = Path.GetExtension(request.OrganizationFile.FileName);

            if (data.StatusCode != 200)
            {
                response.StatusCode = 409;
                response.Message = "Unable to upload file, please try again later.";
                return response;
            }

            if (request.UserIds != null && request.UserIds.Count != 0)
            {
                newOrgRecord.UserIds = request.UserIds;
            }

            if (request.TeamIds != null && request.TeamIds.Count != 0)
            {
                newOrgRecord.TeamIds = request.TeamIds;
            }
            newOrgRecord.FileUrl = filePath;
            newOrgRecord.UserId = parentId;

            // Unknown extensions keep the record's current FileExtension value, as in the deal
            // upload.
            newOrgRecord.FileExtension = ext.ToLower() switch
            {
                ".csv" => DocTypeEnum.Csv,
                ".xls" => DocTypeEnum.Xls,
                ".xlsx" => DocTypeEnum.Xlsx,
                ".vcf" => DocTypeEnum.Vcf,
                _ => newOrgRecord.FileExtension
            };

            _dbContext.Add(newOrgRecord);
            await _dbContext.SaveChangesAsync();
            await transaction.CommitAsync();
            response.StatusCode = 200;
            response.Message = "File uploaded successfully! You will be notified once the process is completed in the background.";
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = ex.Message;
        }
        return response;
    }

    // Contact -----------------------------------------------------------------------------------
    public async Task<ResponseType> UploadContactFileAsync(UploadContactFileRequest request)
    {
        // Same flow as the other uploads, using the ContactFilesPath folder, with an optional link
        // to an organization.
        var response = new ResponseType();
        await using var transaction = await _dbContext.Database.BeginTransactionAsync();
        try
        {
            if (request.TeamIds != null && request.TeamIds.Any() && request.UserIds != null && request.UserIds.Any())
            {
                response.StatusCode = 409;
                response.Message = "You cannot specify both users and teams in this request. Please choose either users or teams, but not both";
                return response;
            }

            Guid authUserId = _jwtToken.ExtractUserId();

            var parentId = await new ExtractParentId(_dbContext).GetParentIdAsync(authUserId);

            ContactRecord newContactRecord = new ContactRecord();
            var filePath = _configuration["FilePaths:ContactFilesPath"] + "/" + Guid.NewGuid() + Path.GetExtension(request.ContactFile.FileName);
            var storedFile = await _storageService.UploadAsync(request.ContactFile, filePath);
            dynamic data = storedFile;

            var ext = Path.GetExtension(request.ContactFile.FileName);

            if (data.StatusCode != 200)
            {
                response.StatusCode = 409;
                response.Message = "Unable to upload file, please try again later.";
                return response;
            }

            if (request.UserIds != null && request.UserIds.Count != 0)
            {
                newContactRecord.UserIds = request.UserIds;
            }

            if (request.TeamIds != null && request.TeamIds.Count != 0)
            {
                newContactRecord.TeamIds = request.TeamIds;
            }
            newContactRecord.FileUrl = filePath;
            newContactRecord.UserId = parentId;

            // OrganizationId arrives as a string. Null or empty leaves it unset, and valid Guid
            // text is parsed. Any other text makes Guid.Parse throw a FormatException, which the
            // catch turns into 500 with nothing committed.
            if (!string.IsNullOrEmpty(request.OrganizationId))
            {
                newContactRecord.OrganizationId = Guid.Parse(request.OrganizationId);
            }

            newContactRecord.FileExtension = ext.ToLower() switch
            {
                ".csv" => DocTypeEnum.Csv,
                ".xls" => DocTypeEnum.Xls,
                ".xlsx" => DocTypeEnum.Xlsx,
                ".vcf" => DocTypeEnum.Vcf,
                _ => newContactRecord.FileExtension
            };

            _dbContext.Add(newContactRecord);
            await _dbContext.SaveChangesAsync();
            await transaction.CommitAsync();
            response.StatusCode = 200;
            response.Message = "File uploaded successfully! You will be notified once the process is completed in the background.";
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = ex.Message;
        }
        return response;
    }

    // Activity ----------------------------------------------------------------------------------
    public async Task<ResponseType> UploadActivityFileAsync(UploadActivityFileRequest request)
    {
        // Same flow again, using the ActivityFilesPath folder. The record also carries an optional
        // pipeline and deal, the parent id, and the requested activity status and type.
        var response = new ResponseType();
        await using var transaction = await _dbContext.Database.BeginTransactionAsync();
        try
        {
            if (request.TeamIds != null && request.TeamIds.Any() && request.UserIds != null && request.UserIds.Any())
            {
                response.StatusCode = 409;
                response.Message = "You cannot specify both users and teams in this request. Please choose either users or teams, but not both";
                return response;
            }

            Guid authUserId = _jwtToken.ExtractUserId();

            var parentId = await new ExtractParentId(_dbContext).GetParentIdAsync(authUserId);

            ActivityRecord newActivityRecord = new ActivityRecord();
            var filePath = _configuration["FilePaths:ActivityFilesPath"] + "/" + Guid.NewGuid() + Path.GetExtension(request.ActivityFile.FileName);
            var storedFile = await _storageService.UploadAsync(request.ActivityFile, filePath);
            dynamic data = storedFile;

            var ext = Path.GetExtension(request.ActivityFile.FileName);

            if (data.StatusCode != 200)
            {
                response.StatusCode = 409;
                response.Message = "Unable to upload file, please try again later.";
                return response;
            }

            if (request.UserIds != null && request.UserIds.Count != 0)
            {
                newActivityRecord.UserIds = request.UserIds;
            }

            if (request.TeamIds != null && request.TeamIds.Count != 0)
            {
                newActivityRecord.TeamIds = request.TeamIds;
            }
            newActivityRecord.FileUrl = filePath;
            newActivityRecord.UserId = parentId;

            // PipelineId and DealId are optional strings, handled like the contact's
            // OrganizationId. An empty value is skipped, valid text is parsed, and invalid text
            // throws and is reported as 500.
            if (!string.IsNullOrEmpty(request.PipelineId))
            {
                newActivityRecord.PipelineId = Guid.Parse(request.PipelineId);
            }

            if (!string.IsNullOrEmpty(request.DealId))
            {
                newActivityRecord.DealId = Guid.Parse(request.DealId);
            }
            // On this record kind the parent id is stored twice: as the owning UserId and as
            // ParentId.
            newActivityRecord.ParentId = parentId;
            newActivityRecord.ActivityStatusId = request.ActivityStatusId;
            newActivityRecord.ActivityTypeId = request.ActivityTypeId;

            newActivityRecord.FileExtension = ext.ToLower() switch
            {
                ".csv" => DocTypeEnum.Csv,
                ".xls" => DocTypeEnum.Xls,
                ".xlsx" => DocTypeEnum.Xlsx,
                ".vcf" => DocTypeEnum.Vcf,
                _ => newActivityRecord.FileExtension
            };

            _dbContext.Add(newActivityRecord);
            await _dbContext.SaveChangesAsync();
            await transaction.CommitAsync();
            response.StatusCode = 200;
            response.Message = "File uploaded successfully! You will be notified once the process is completed in the background.";
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = ex.Message;
        }
        return response;
    }

    // Pipeline ----------------------------------------------------------------------------------
    public async Task<ResponseType> UploadPipelineFileAsync(UploadPipelineFileRequest request)
    {
        // Same flow for pipeline files, using the PipelineFilesPath folder. Unlike the deal
        // upload, this record gets no pipeline id.
        var response = new ResponseType();
        await using var transaction = await _dbContext.Database.BeginTransactionAsync();
        try
        {
            if (request.TeamIds != null && request.TeamIds.Any() && request.UserIds != null && request.UserIds.Any())
            {
                response.StatusCode = 409;
                response.Message = "You cannot specify both users and teams in this request. Please choose either users or teams, but not both";
                return response;
            }

            Guid authUserId = _jwtToken.ExtractUserId();

            var parentId = await new ExtractParentId(_dbContext).GetParentIdAsync(authUserId);

            PipelineRecord newPipelineRecord = new PipelineRecord();
            var filePath = _configuration["FilePaths:PipelineFilesPath"] + "/" + Guid.NewGuid() + Path.GetExtension(request.PipelineFile.FileName);
            var storedFile = await _storageService.UploadAsync(request.PipelineFile, filePath);
            dynamic data = storedFile;

            var ext = Path.GetExtension(request.PipelineFile.FileName);

            if (data.StatusCode != 200)
            {
                response.StatusCode = 409;
                response.Message = "Unable to upload file, please try again later.";
                return response;
            }

            if (request.UserIds != null && request.UserIds.Count != 0)
            {
                newPipelineRecord.UserIds = request.UserIds;
            }

            if (request.TeamIds != null && request.TeamIds.Count != 0)
            {
                newPipelineRecord.TeamIds = request.TeamIds;
            }
            newPipelineRecord.FileUrl = filePath;
            newPipelineRecord.UserId = parentId;

            // csv, xls, xlsx and vcf map to their DocTypeEnum values. Anything else keeps the
            // property's existing value.
            newPipelineRecord.FileExtension = ext.ToLower() switch
            {
                ".csv" => DocTypeEnum.Csv,
                ".xls" => DocTypeEnum.Xls,
                ".xlsx" => DocTypeEnum.Xlsx,
                ".vcf" => DocTypeEnum.Vcf,
                _ => newPipelineRecord.FileExtension
            };

            _dbContext.Add(newPipelineRecord);
            await _dbContext.SaveChangesAsync();
            await transaction.CommitAsync();
            response.StatusCode = 200;
            response.Message = "File uploaded successfully! You will be notified once the process is completed in the background.";
        }
        catch (Exception ex)
        {
            // Exceptions from the upload, the dynamic status check or the save all end here as 500
            // with the exception message. The uncommitted transaction is discarded when it is
            // disposed.
            response.StatusCode = 500;
            response.Message = ex.Message;
        }
        return response;
    }
}
