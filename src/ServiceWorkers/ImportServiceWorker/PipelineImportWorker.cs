/*
 * Polls the database for unfinished pipeline import records, downloads each Excel upload from
 * storage and turns its rows into pipelines, sub-pipelines and stage boards for the record's user.
 * ExecuteAsync repeats DoThePipelineImport on a configurable interval, and each pass opens a DI
 * scope whose DatabaseContext is shared by ProcessPipelines, CreatePipeline and CreateStages.
 * ProcessPipelines wraps one file's rows in a single transaction. The two creators report success
 * or failure through an ExpandoObject Status, which ProcessPipelines turns into exceptions to
 * force a rollback. A failed file is left incomplete and is retried on a later pass.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using obnora.Configurations;
using obnora.Models;
using obnora.Services.Global;
using obnora.Utils.Enums;
using ExcelDataReader;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;

namespace obnora.ServiceWorkers.ImportServiceWorker;

public class PipelineImportWorker : BackgroundService // its loop runs beside the host (as an IHostedService the start never ended)
{
    private readonly ILogger<PipelineImportWorker> _logger;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Read on every loop iteration for Imports:PollSeconds, so the poll interval is looked up
    /// again after each pass.
    /// </summary>
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Resolves a stored file reference into an address that the HttpClient in DoThePipelineImport
    /// can download.
    /// </summary>
    private readonly IGoogleCloudStorageService _storageService;
    
    public PipelineImportWorker(ILogger<PipelineImportWorker> logger, IServiceProvider serviceProvider, IConfiguration configuration, IGoogleCloudStorageService storageService)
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
            await DoThePipelineImport(stoppingToken);
            // Waits Imports:PollSeconds between passes, 600 seconds when the key is absent.
            // Because the delay takes stoppingToken, cancellation throws out of the wait and ends
            // the loop instead of starting another pass.
            await Task.Delay(TimeSpan.FromSeconds(_configuration.GetValue("Imports:PollSeconds", 600)), stoppingToken);
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
    }
    
    /// <summary>
    /// Runs one import pass over every record whose IsCompleted is false, handling them one at a
    /// time in the order the query returns them.
    /// </summary>
    private async Task DoThePipelineImport(CancellationToken stoppingToken)
    {
        // DatabaseContext is resolved from a fresh scope each pass, so no tracked entities carry
        // over from one pass to the next. The scope is disposed when the pass ends.
        using (var scope = _serviceProvider.CreateScope())
        {
            var dbContext = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
            List<PipelineRecord> pipelineRecords = await dbContext.PipelineRecords
                .Where(query => query.IsCompleted == false)
                .ToListAsync(stoppingToken);

            if (pipelineRecords.Count > 0)
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    foreach (PipelineRecord record in pipelineRecords)
                    {
                        
                        // Only Xls and Xlsx records are parsed. Any other extension falls straight
                        // through to the completion step below and is marked done with no
                        // pipelines created.
                        if (record.FileExtension == DocTypeEnum.Xls || record.FileExtension == DocTypeEnum.Xlsx)
                        {
                            try
                            {
                                // The returned string is used directly as the download URL for the
                                // file bytes.
                                string filePath = await _storageService.GetAsync(record.FileUrl, 30);
                                byte[] fileBytes = await httpClient.GetByteArrayAsync(filePath, stoppingToken);
                            
                                // Parse Excel file
                                using (MemoryStream stream = new MemoryStream(fileBytes))
                                {
                                    // ExcelDataReader needs the code-pages encoding provider to
                                    // decode legacy .xls text on .NET Core, so it is registered
                                    // before the reader is created.
                                    System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                                    using (var reader = ExcelReaderFactory.CreateReader(stream))
                                    {
                                        List<PipelineRecordDto> pipelines = new List<PipelineRecordDto>();
                                        // Rows from every worksheet are collected into one list.
                                        // NextResult moves to the next sheet, so a workbook with
                                        // two sheets feeds both into the same transaction.
                                        do
                                        {
                                            while (reader.Read()) 
                                            {
                                                // Depth is the zero-based row index, so row 0 of
                                                // each sheet is skipped as a header. Rows with an
                                                // empty first cell are also dropped, because the
                                                // pipeline name is required.
                                                if(reader.Depth != 0 && reader.GetValue(0) != null)
                                                {
                                                   
                                                    // Columns are read by position: A is the pipeline, B
                                                    // the optional sub-pipeline and C the stage. Every
                                                    // imported stage gets a black color.
                                                    PipelineRecordDto pipeline = new PipelineRecordDto
                                                    {
                                                        PipelineName = reader.GetValue(0).ToString(),
                                                        SubPipelineName = reader.GetValue(1)?.ToString(),
                                                        PipelineStageName = reader.GetValue(2)?.ToString(),
                                                        PipelineStageColor = "#000000",
                                                    };
                                                    
                                                    pipelines.Add(pipeline);
                                                }
                                            }
                                        } while (reader.NextResult());
                                        
                                        await ProcessPipelines(pipelines, record, dbContext, stoppingToken);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Any download, parse or ProcessPipelines failure skips the
                                // completion step below, so the record stays incomplete and is
                                // tried again on the next pass.
                                Console.WriteLine(e);
                                continue;
                            }
                        }

                        // The record is saved on its own right after it is handled, so records
                        // that finished earlier in the pass stay completed even if a later one
                        // fails.
                        record.IsCompleted = true;
                        dbContext.PipelineRecords.Update(record);
                        await dbContext.SaveChangesAsync(stoppingToken);
                    }
                }

            }
        }
    }
    
    /// <summary>
    /// Rows are applied in order inside one transaction. CreatePipeline and CreateStages call
    /// SaveChangesAsync inside that transaction, so generated Ids can be read for later rows while
    /// the whole file can still be undone.
    /// </summary>
    private async Task ProcessPipelines(List<PipelineRecordDto> records, PipelineRecord record, DatabaseContext dbContext, CancellationToken stoppingToken)
    {
        using (var transaction = await dbContext.Database.BeginTransactionAsync(stoppingToken))
        {
            try
            {
                
                // The board index runs across the whole file rather than per pipeline. Rows
                // A/Lead, A/Won and B/Lead give Index 0, 1 and 2 respectively.
                int index = 0;
                foreach (PipelineRecordDto item in records)
                {
                    string pipelineName = item.PipelineName;
                    // An existing top-level pipeline with the same name for the same user is
                    // reused, so repeated names across rows all attach to one pipeline.
                    Pipeline? pipelineRecord =
                        await dbContext
                            .Pipelines
                            .Where(query =>
                                query.Name == pipelineName &&
                                query.UserId == record.UserId)
                            .FirstOrDefaultAsync(stoppingToken);
                    Guid pipelineId;
                    
                    if (pipelineRecord == null)
                    {
                        string parentId = "";
                        // An empty parentId tells CreatePipeline to build a top-level pipeline
                        // named after column A.
                        dynamic newPipeline = await CreatePipeline(item, record, parentId, dbContext, stoppingToken);
                        if (newPipeline.Status != 200)
                        {
                            throw new InvalidOperationException((string)newPipeline.Message);
                        }
                        pipelineId = newPipeline.PipelineId;
                    }
                    else
                    {
                        pipelineId = pipelineRecord.Id;
                    }

                    // When column B is filled, pipelineId is replaced by the sub-pipeline's Id so
                    // the stage board hangs under it. For the row Sales, EMEA, Lead, the board
                    // Lead is created under EMEA, which sits under Sales.
                    if (!string.IsNullOrEmpty(item.SubPipelineName))
                    {
                        string parentId = pipelineId.ToString();
                        Pipeline? subPipelineRecord = await dbContext
                                .Pipelines
                                .Where(query =>
                                    query.ParentId == pipelineId &&
                                    query.Name == item.SubPipelineName &&
                                    query.UserId == record.UserId)
                                .FirstOrDefaultAsync(stoppingToken);

                        if (subPipelineRecord == null)
                        {
                            dynamic newPipeline = await CreatePipeline(item, record, parentId, dbContext, stoppingToken);
                            if (newPipeline.Status != 200)
                            {
                                throw new InvalidOperationException((string)newPipeline.Message);
                            }
                            pipelineId = newPipeline.PipelineId;
                        }
                        else
                        {
                            pipelineId = subPipelineRecord.Id;

                        }
                    }

                    
                    dynamic stageBoard = await CreateStages(pipelineId, index, item, dbContext, stoppingToken);
                    if (stageBoard.Status != 200)
                    {
                        throw new InvalidOperationException((string)stageBoard.Message);
                    }

                    index++;
                }

                await transaction.CommitAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                // Clearing the tracker before rollback drops entities added by failed or partly
                // saved rows. Otherwise the shared context would try to save them again when the
                // next record is marked complete.
                dbContext.ChangeTracker.Clear();
                await transaction.RollbackAsync(stoppingToken);
                Console.WriteLine(ex);
                // Rethrowing sends the failure to the catch in DoThePipelineImport, which leaves
                // the record incomplete.
                throw;
            }
        }
    }

    /// <summary>
    /// Returns Status 200 with PipelineId on success, or Status 500 with the exception message. It
    /// does not throw, so the caller must check Status.
    /// </summary>
    private async Task<ExpandoObject> CreatePipeline(PipelineRecordDto pipeline, PipelineRecord record, string parentId,
        DatabaseContext dbContext, CancellationToken stoppingToken)
    {
        dynamic response = new ExpandoObject();
        try
        {

            Pipeline newPipeline = new Pipeline
            {
                Name = pipeline.PipelineName,
                UserId = record.UserId
            };

            // A non-empty parentId marks a sub-pipeline: the parent Guid is set and the name
            // switches from column A to column B.
            if (!string.IsNullOrEmpty(parentId))
            {
                newPipeline.ParentId = Guid.Parse(parentId);
                newPipeline.Name = pipeline.SubPipelineName;
            }


            dbContext.Pipelines.Add(newPipeline);
            // Saving here fills in newPipeline.Id, which is needed before the response can report
            // it.
            await dbContext.SaveChangesAsync(stoppingToken);

            response.Status = 200;
            response.PipelineId = newPipeline.Id;
            response.Message = "Pipeline added successfully";
            
            return response;
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            response.Status = 500;
            response.Message = e.Message;
            
            return response;
        }
    }
    
    /// <summary>
    /// Creates one board for a row's stage at the given index, using the same Status 200 / 500
    /// response contract as CreatePipeline.
    /// </summary>
    private async Task<ExpandoObject> CreateStages(Guid pipelineId, int index,PipelineRecordDto record, DatabaseContext dbContext, CancellationToken stoppingToken)
    {
        dynamic response = new ExpandoObject();
        try
        {

            // A stage of the file is a board of the pipeline in this product ("closed won"/"closed lost": its Closed-type board);
            // the first commit wrote it against another product's Stage/StageBoard tables.
            bool isClosed = new[] { "closed won", "closed lost" }.Contains(record.PipelineStageName!.ToLower());
            // The stage name is lowercased before matching, so Closed Won and CLOSED LOST both
            // give a Closed board. A missing stage name throws inside the try and comes back as
            // Status 500, which rolls back the file.
            Board stageBoard = new Board
            {
                Name = record.PipelineStageName,
                Color = record.PipelineStageColor,
                PipelineId = pipelineId,
                Index = index,
                BoardType = isClosed ? BoardType.Closed : BoardType.OtherType
            };
            dbContext.Boards.Add(stageBoard);
            await dbContext.SaveChangesAsync(stoppingToken);
            response.Status = 200;
            response.StageBoardId = stageBoard.Id;
            response.Message = "Stage board added successfully";
            
            return response;
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            response.Status = 500;
            response.Message = e.Message;
            
            return response;
        }
    }
}
