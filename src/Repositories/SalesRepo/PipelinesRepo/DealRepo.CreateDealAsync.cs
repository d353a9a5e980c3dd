/*
 * Creates a sales deal for the signed-in user inside a database transaction and wraps the outcome
 * in a ResponseType. The request is checked in a fixed order: board, then pipeline, stage, ticket
 * category, organization and email addresses. The first failing check returns a 400 response
 * before anything is written. When every check passes, a customer is fetched or created through
 * the customer repository, the deal is staged and checked against a per-stage limit read from
 * configuration, and then saved and committed. Errors thrown along the way are rethrown as
 * CustomForbiddenException, so callers see one exception type for every thrown failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using obnora.Models;
using Newtonsoft.Json;
using obnora.Utils.ResponseTypes;
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using AutoMapper;
namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class DealRepo : IDealRepo
    {
        /// <summary>
        /// Returns either a 201 ResponseType whose Result holds the new deal and the custom field
        /// result, or a 400 ResponseType describing the first failed check. Unexpected failures
        /// throw instead of returning.
        /// </summary>
        public async Task<object> CreateDealAsync(CreateDealRequestDto dealDto)
        {
            // Built before any check runs but used only by the organization lookup further down,
            // which is skipped when OrgId is null. It carries the same OrgId as the request.
            OrganizationDetailRequestParams requestParams = new()
            {
                OrgId = dealDto.OrgId,
                SupportLevelQuery = false,
            };
            // Every return below assigns a new object to this variable, so this initial instance
            // is never returned.
            ResponseType response = new ResponseType();
            Board? board = null;
            ValidationErrorResponse validationError = null;
            Dictionary<string, List<string>> errors = null;
            // Every early return happens inside this block before SaveChangesAsync, so the
            // transaction is disposed without a commit and nothing is stored.
            using (var transaction = await _context.Database.BeginTransactionAsync())
            {
                try
                {
                    // An admin may pick any board in the caller's organization; any other role
                    // must also be the employee linked to the board.
                    if (_loggedInRoleName == "admin")
                    {
                        board = await _context.Boards.Include(e => e.Employee).Where(t => t.Org == LoggedInUser.GetOrganizationId(_httpContextAccessor) && t.BoardId == dealDto.BoardId).FirstOrDefaultAsync();
                    }
                    else
                    {
                        board = await _context.Boards.Include(e => e.Employee).Where(t => t.Org == LoggedInUser.GetOrganizationId(_httpContextAccessor) && t.BoardId == dealDto.BoardId && t.Employee.EmployeeId == LoggedInUser.GetEmployeeId(_httpContextAccessor)).FirstOrDefaultAsync();
                    }
                    // The same null result covers a board in another organization, an unknown
                    // BoardId and, for non-admins, a board owned by someone else.
                    if (board == null)
                    {
                        errors = new Dictionary<string, List<string>>
                        {
                            { "boardId", new List<string>() { "Invalid Board Selection" } }
                        };
                        validationError = new ValidationErrorResponse
                        {
                            Message = "Invalid submitted data",
                            Errors = errors
                        };
                        // Each 400 response repeats the error in two shapes: Response holds errors
                        // keyed by the request field (here boardId), while the top-level Errors
                        // uses a fixed key, "title" here and "data" in the later checks.
                        return response = new ResponseType
                        {
                            StatusCode = 400,
                            Response = validationError,
                            Message = "Invalid submitted data",
                            Errors = new Dictionary<string, List<string>>()
                    {
                        {"title",new List<string>(){"Invalid Board Selection"}}
                    },
                            Success = false,
                            Result = new { }
                        };
                    }
                    // The pipeline is checked only when one is given; a null PipelineId passes
                    // through and is stored as null on the deal.
                    if (dealDto.PipelineId is not null)
                    {
                        // The cast is safe here because the null case has just been excluded.
                        var pipeline = await _partialRepo.GetPipelineAsync((int)dealDto.PipelineId);
                        if (pipeline == null)
                        {
                            errors = new Dictionary<string, List<string>>
                        {
                            { "pipelineId", new List<string>() { "The selected pipeline id is invalid" } }
                        };
                            validationError = new ValidationErrorResponse
                            {
                                Message = "Invalid submitted data",
                                Errors = errors
                            };
                            return response = new ResponseType
                            {
                                StatusCode = 400,
                                Response = validationError,
                                Message = "Invalid submitted data",
                                Errors = new Dictionary<string, List<string>>()
                    {
                        {"title",new List<string>(){"The selected pipeline id is invalid"}}
                    },
                                Success = false,
                                Result = new { }
                            };
                        }
                    }
                    if (dealDto.StageId is not null)
                    {
                        // Stage lookup is limited to the caller's organization, so a StageId from
                        // another organization fails the same way as an unknown one.
                        var stage = await _context.Stages.Where(x => x.StageId == dealDto.StageId && x.Org == LoggedInUser.GetOrganizationId(_httpContextAccessor)).FirstOrDefaultAsync();
                        if (stage == null)
                        {
                            errors = new Dictionary<string, List<string>>
                        {
                            { "stageId", new List<string>() { "The selected stage id is invalid" } }
                        };
                            validationError = new ValidationErrorResponse
                            {
                                Message = "Invalid submitted data",
                                Errors = errors
                            };
                            return response = new ResponseType
                            {
                                StatusCode = 400,
                                Response = validationError,
                                Message = "Invalid submitted data",
                                Errors = new Dictionary<string, List<string>>()
                    {
                        {"title",new List<string>(){"The selected stage id is invalid"}}
                    },
                                Success = false,
                                Result = new { }
                            };
                        }
                    }

                    // The result is not inspected here. It is passed to the customer below and
                    // echoed back in the success response as CustomFields.
                    var customfieldrespose = await _partialRepo.ValidateCustomeFieldAsync(dealDto.CustomFieldsValue, dealDto.OrgId);
                    // Passing null fetches a default user. Its Id becomes the deal's Creater, and
                    // Guid.Empty is stored when no such user is found.
                    User? defaultUser = await _partialRepo.GetUserAsync(null);
                    // Looks the user up by employee id. A missing match is not an error;
                    // LeadByEmpId is then stored as null.
                    var leadByEmpId = await _partialRepo.GetUserAsync(dealDto.EmployeeId, "employee");
                    if (dealDto.TicketCategoryId is not null)
                    {
                        var ticketcat = await _partialRepo.GetCategoryById(dealDto.TicketCategoryId, dealDto.OrgId);
                        if (ticketcat == null)
                        {
                            errors = new Dictionary<string, List<string>>
                        {
                            { "ticketCategoryId", new List<string>() { "The selected categoryid is invalid" } }
                        };
                            validationError = new ValidationErrorResponse
                            {
                                Message = "Invalid submitted data",
                                Errors = errors
                            };
                            return response = new ResponseType
                            {
                                StatusCode = 400,
                                Response = validationError,
                                Message = "Invalid submitted data",
                                Errors = new Dictionary<string, List<string>>()
                    {
                        {"data",new List<string>(){"The selected categoryid is invalid"}}
                    },
                                Success = false,
                                Result = new { }
                            };
                        }
                    }
                    // Unlike board and stage, which are matched against the caller's organization,
                    // this check uses the OrgId from the request, and only when one is supplied.
                    if (dealDto.OrgId is not null)
                    {
                        var org = await _partialRepo.GetOrganizationByIdAsync(requestParams);
                        if (org == null)
                        {
                            errors = new Dictionary<string, List<string>>
                        {
                            { "orgId", new List<string>() { "The selected organization is invalid" } }
                        };
                            validationError = new ValidationErrorResponse
                            {
                                Message = "Invalid submitted data",
                                Errors = errors
                            };
                            return response = new ResponseType
                            {
                                StatusCode = 400,
                                Response = validationError,
                                Message = "Invalid submitted data",
                                Errors = new Dictionary<string, List<string>>()
                    {
                        {"data",new List<string>(){"The selected organization is invalid"}}
                    },
                                Success = false,
                                Result = new { }
                            };
                        }
                    }
                    // Email addresses decide between the create path and the final 400 branch. A
                    // null list is rejected, but an empty list passes, which gives a customer with
                    // no emails and a deal with no CC entries.
                    if (dealDto.EmailAddresses is not null)
                    {
                        // The plain address strings go to the customer record, while the list
                        // built next becomes the deal's EmailCcs.
                        var emailIds = dealDto.EmailAddresses.Select(x => x.Email).ToList();
                        var lst = new List<EmailCC>();
                        if (dealDto.EmailAddresses is not null)
                        {
                            foreach (var email in dealDto.EmailAddresses)
                            {
                                lst.Add(new EmailCC
                                {
                                    Email = email.Email
                                });
                            }
                        }
                        // Tags are copied by name only and are attached to the customer, not to
                        // the deal.
                        var tags = new List<Tag>();
                        if (dealDto.Tags is not null)
                        {
                            foreach (var tag in dealDto.Tags)
                            {
                                tags.Add(new Tag
                                {
                                    Name = tag.Name
                                });
                            }
                        }
                        // Only the first phone number reaches the customer. If PhoneNumbers is
                        // null or empty, this indexing throws, and the general catch below rolls
                        // back and rethrows it.
                        CustomerDto customerdto = new CustomerDto()
                        {
                            Name = dealDto.Name,
                            Email = emailIds,
                            Mobile = dealDto.PhoneNumbers[0].Mobile,
                            OrgId = dealDto.OrgId,
                            Tags = tags,
                            CustomFieldValues = customfieldrespose

                        };
                        var customerRequestParams = new TicketCategoryRequestParams
                        {
                            Fields = "basic",
                        };
                        // Runs inside the open transaction on the shared context, so a later
                        // failure also rolls back any customer row it wrote. Its result is set as
                        // the deal's Customer.
                        var customerResponse = await _customerControllerRepo.GetOrCreateCustomerAsync(customerdto, customerRequestParams);
                        // Turns off automatic change detection for the rest of this context's
                        // lifetime, because nothing here switches it back on. Entities added
                        // explicitly through AddAsync are still tracked.
                        _context.ChangeTracker.AutoDetectChangesEnabled = false;
                        // Derived fields: phone2 takes the second number when there are at least
                        // two, CloseProbability falls back to 0 when none is sent, TimeStamp is
                        // the current UTC time, and CreaterId, TenantId and the stage scope come
                        // from the caller's HTTP context rather than the request.
                        Deal deal = new Deal
                        {
                            Name = dealDto.Name,
                            CreaterId = LoggedInUser.GetEmployeeId(_httpContextAccessor),
                            BoardId = dealDto.BoardId,
                            PipelineId = dealDto.PipelineId,
                            StageId = dealDto.StageId,
                            TicketCategoryId = dealDto.TicketCategoryId,
                            Customer = customerResponse,
                            OrgContact = dealDto.OrgContact,
                            Org = dealDto.OrgId,
                            Priority = dealDto.Priority,
                            EmailCcs = lst,
                            TimeStamp = DateTime.UtcNow,
                            RottingTime = dealDto.RottingTime,
                            Phone = dealDto.PhoneNumbers[0].Mobile,
                            phone2 = dealDto.PhoneNumbers.Count > 1 ? dealDto.PhoneNumbers[1].Mobile : null,
                            CustomFields = dealDto.CustomFields,
                            Label = dealDto.Label,
                            Description = dealDto.Description,
                            CloseProbability = dealDto.Close_probability != null ? dealDto.Close_probability : 0,
                            DealValue = dealDto.deal_value != null ? dealDto.deal_value : null,
                            Currency = dealDto.Currency,
                            Source = dealDto.Source,
                            Campaign = dealDto.Campaign,
                            IsWon = dealDto.IsWon,
                            IsLost = dealDto.IsLost,
                            IsArchived = dealDto.IsArchived,
                            LeadByEmpId = leadByEmpId != null ? leadByEmpId.EmployeeId : null,
                            Creater = defaultUser != null ? defaultUser.Id : Guid.Empty,
                            TenantId = LoggedInUser.GetTenantId(_httpContextAccessor),
                        };
                        // Only marks the deal for insertion; no row exists until SaveChangesAsync
                        // below.
                        await _context.Deals.AddAsync(deal);
                        // If the setting is missing or not an integer, TryParse leaves
                        // dealPerStage at 0, so any stage that already holds a stored deal rejects
                        // new ones.
                        _ = int.TryParse(_configuration["Paginations:DealPerStage"], out int dealPerStage);
                        // The count is a database query, so it includes only deals already saved
                        // in this stage and organization, not the one staged just above. With a
                        // limit of 10, a stage holding 10 saved deals still accepts another, and
                        // the exception starts once 11 are stored.
                        int DealCount = await _context.Deals.Where(x => x.StageId == dealDto.StageId && x.Org == LoggedInUser.GetOrganizationId(_httpContextAccessor)).CountAsync();
                        if (DealCount > dealPerStage)
                        {
                            // Thrown inside the try, so it reaches the CustomForbiddenException
                            // handler, not the general one.
                            throw new CustomForbiddenException("Limit has reached , Cannot create more deals in the stage");
                        }
                        // Writes the customer changes and the deal in one save, still uncommitted
                        // until CommitAsync.
                        await _context.SaveChangesAsync();
                        // The round trip through DealResponseDto means the returned Data is a new
                        // Deal built by AutoMapper from the response DTO rather than the tracked
                        // entity itself.
                        DealResponseDto finalDealResponse = _mapper.Map<DealResponseDto>(deal);
                        Deal finalDeal = _mapper.Map<Deal>(finalDealResponse);
                        // Commit comes after mapping, so a mapping exception still ends in the
                        // general catch and a rollback.
                        await transaction.CommitAsync();
                        // The anonymous object is returned as Result. CustomFields here is the
                        // validation result from earlier, not the deal's own CustomFields value.
                        dynamic responseObj = new
                        {
                            Data = finalDeal,
                            CustomFields = customfieldrespose
                        };
                        return response = new ResponseType
                        {
                            StatusCode = 201,
                            Response = null,
                            Message = "Success",
                            Errors = null,
                            Success = true,
                            Result = responseObj
                        };
                    }
                    else
                    {
                        // Reached only when EmailAddresses is null. As with the other 400
                        // branches, nothing has been saved at this point.
                        errors = new Dictionary<string, List<string>>
                    {
                        { "EmailAddresses", new List<string>() { "Email(s) are required" } }
                    };
                        validationError = new ValidationErrorResponse
                        {
                            Message = "Invalid submitted data",
                            Errors = errors
                        };
                        return response = new ResponseType
                        {
                            StatusCode = 400,
                            Response = validationError,
                            Message = "Invalid submitted data",
                            Errors = new Dictionary<string, List<string>>()
                {
                    {"data",new List<string>(){"Email(s) are required"}}
                },
                            Success = false,
                            Result = new { }
                        };
                    }
                }
                catch (CustomForbiddenException cex)
                {
                    // Rethrows with the same message but a new exception, so the original stack
                    // trace is not kept. The transaction then ends through the using block's
                    // disposal without a commit.
                    throw new CustomForbiddenException(cex.Message);
                }
                catch (Exception ex)
                {
                    if (transaction != null)
                    {
                        // Undoes the customer and deal writes, including a deal that was already
                        // saved but not yet committed.
                        await transaction.RollbackAsync(); // Rollback if any errors occur
                    }
                    // Any other failure, such as a database error or a bad phone list, is turned
                    // into CustomForbiddenException with a fixed prefix added to the original
                    // message.
                    throw new CustomForbiddenException("An exception occurred while creating deal: " + ex.Message);
                }
            }
        }
    }
}
