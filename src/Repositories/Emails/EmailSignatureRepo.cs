/*
 * Lists, reads, creates, edits and deletes mail signatures for the mail accounts whose UserId is
 * either the signed-in user's id from the JWT or the id GetParentIdAsync returns for that user.
 * AccountEmails builds that scope as a query that has not run yet. AccountSignatures nests it as a
 * filter on signatures, so every read and change goes through the scope, apart from AddSignature's
 * duplicate check. Each public method catches any exception and returns it as a 500 ResponseType,
 * and returns 404 when nothing matches instead of throwing. The class keeps no state beyond the
 * injected context, token reader and timezone helper.
 */
using obnora.Configurations;
using obnora.DTO.EmailSignature;
using obnora.DTO.Pagination;
using obnora.Models;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.Emails
{
    // One signature per mail account (Email) of the signed-in user's account.
    public class EmailSignatureRepo : IEmailSignatureRepo
    {
        private readonly DatabaseContext _context;
        private readonly IJwtToken _jwt;
        private readonly ITimezoneHelper _timezoneHelper;

        public EmailSignatureRepo(DatabaseContext context, IJwtToken jwt, ITimezoneHelper timezoneHelper)
        {
            _context = context;
            _jwt = jwt;
            _timezoneHelper = timezoneHelper;
        }

        // the mail accounts that the user and the account's owner hold
        private async Task<IQueryable<Email>> AccountEmails()
        {
            var userId = _jwt.ExtractUserId();
            var parentId = await new ExtractParentId(_context).GetParentIdAsync(userId);
            // Only the parent-id lookup runs here. The filter stays a query, so callers build it
            // into their own database query instead of loading the accounts into memory.
            return _context.Emails.Where(e => e.UserId == userId || e.UserId == parentId);
        }

        private async Task<IQueryable<EmailSignature>> AccountSignatures()
        {
            var emails = await AccountEmails();
            // Include loads the linked Email so callers can read UserEmail. The emails query is
            // nested into Any, and EF Core sends it as a subquery in the same statement.
            return _context.EmailSignatures.Include(s => s.Email).Where(s => emails.Any(e => e.Id == s.EmailId));
        }

        public async Task<ResponseType> GetSignatures(PaginationFilter filter, string? search, string? order, string? sortBy)
        {
            try
            {
                var timezone = _jwt.ExtractTimezone();
                var format = _jwt.ExtractDateFormat() + " " + _jwt.ExtractTimeFormat();
                var query = await AccountSignatures();
                // A null, empty or whitespace-only search skips filtering. Otherwise both sides
                // are lowercased, so "Sales" matches a signature named "sales team" or an address
                // that contains "sales".
                if (!string.IsNullOrWhiteSpace(search))
                {
                    var s = search.ToLower();
                    query = query.Where(x => x.Name.ToLower().Contains(s) || x.Email!.UserEmail.ToLower().Contains(s));
                }
                // Any order other than "desc" (case ignored), including null, sorts ascending.
                var desc = string.Equals(order, "desc", StringComparison.OrdinalIgnoreCase);
                // sortBy is matched in lowercase: "email" sorts by address and "createdat" by
                // creation time, and null or any other value falls back to the signature name.
                query = (sortBy?.ToLower()) switch
                {
                    "email" => desc ? query.OrderByDescending(x => x.Email!.UserEmail) : query.OrderBy(x => x.Email!.UserEmail),
                    "createdat" => desc ? query.OrderByDescending(x => x.CreatedAt) : query.OrderBy(x => x.CreatedAt),
                    _ => desc ? query.OrderByDescending(x => x.Name) : query.OrderBy(x => x.Name),
                };
                // The count is taken after the search filter and before paging, so totalRecords is
                // the size of the whole filtered list, not of this page.
                var totalRecords = await query.CountAsync();
                // Only an empty filtered list gives 404. A page number past the end still returns
                // 200 with an empty pagedData.
                if (totalRecords == 0)
                    return new ResponseType { StatusCode = 404, Message = "No signatures found!" };

                // PageNumber starts at 1: page 3 with size 10 skips 20 rows and takes up to 10.
                var page = await query.Skip((filter.PageNumber - 1) * filter.PageSize).Take(filter.PageSize).ToListAsync();
                // Dates are converted to the token's timezone and formatted with its date and time
                // formats after the page is loaded, in memory, not in SQL. With 25 records and
                // size 10, totalPages is ceil(2.5) = 3, and on page 3 nextNavigation is 30 < 25,
                // which is false.
                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Email signatures fetched successfully",
                    Success = true,
                    Data = new
                    {
                        pagedData = page.Select(x => new
                        {
                            x.Id, x.Name, x.Signature, x.EmailId, Email = x.Email?.UserEmail,
                            CreatedAt = _timezoneHelper.ConvertToLocalTime(x.CreatedAt, timezone).ToString(format),
                            UpdatedAt = _timezoneHelper.ConvertToLocalTime(x.UpdatedAt, timezone).ToString(format)
                        }),
                        pageNumber = filter.PageNumber,
                        pageSize = filter.PageSize,
                        totalRecords,
                        totalPages = (int)Math.Ceiling(totalRecords / (double)filter.PageSize),
                        previousNavigation = filter.PageNumber > 1,
                        nextNavigation = filter.PageNumber * filter.PageSize < totalRecords
                    }
                };
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred because EF Core wraps database
                // errors, so the inner message carries the database's own text.
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        public async Task<ResponseType> GetSignature(Guid Id)
        {
            try
            {
                // The projection comes before the Id filter, so only the listed fields are read.
                // An Id outside the account's mail accounts gets the same 404 as an unknown one.
                var signature = await (await AccountSignatures())
                    .Select(x => new { x.Id, x.Name, x.Signature, x.EmailId, Email = x.Email!.UserEmail })
                    .FirstOrDefaultAsync(x => x.Id == Id);
                if (signature == null)
                    return new ResponseType { StatusCode = 404, Message = "No such signature found!" };
                return new ResponseType { StatusCode = 200, Message = "Signature fetched successfully!", Success = true, Data = signature };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        public async Task<ResponseType> AddSignature(AddEmailSignatureDto dto)
        {
            try
            {
                // This check runs first, so a mail account outside the user's scope gives 404
                // before the duplicate check is reached.
                if (!await (await AccountEmails()).AnyAsync(e => e.Id == dto.EmailId))
                    return new ResponseType { StatusCode = 404, Message = "Email account not found." };
                // This keeps one signature per mail account. The check looks across all signatures
                // in the table, not only the account's.
                if (await _context.EmailSignatures.AnyAsync(s => s.EmailId == dto.EmailId))
                    return new ResponseType { StatusCode = 409, Message = "This email account already has a signature." };

                // CreatedById is the signed-in user even when the mail account belongs to the
                // parent id.
                var signature = new EmailSignature
                {
                    EmailId = dto.EmailId,
                    Name = dto.Name,
                    Signature = dto.Signature,
                    CreatedById = _jwt.ExtractUserId()
                };
                _context.EmailSignatures.Add(signature);
                await _context.SaveChangesAsync();
                // The Id is read after SaveChangesAsync, once the new row's key is set.
                return new ResponseType { StatusCode = 200, Message = "Signature saved successfully!", Success = true, Data = new { signature.Id } };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        public async Task<ResponseType> UpdateSignature(Guid Id, UpdateEmailSignatureDto dto)
        {
            try
            {
                // The signature is loaded with tracking, so the edits below are written by
                // SaveChangesAsync. An Id outside the account's scope gives 404.
                var signature = await (await AccountSignatures()).FirstOrDefaultAsync(x => x.Id == Id);
                if (signature == null)
                    return new ResponseType { StatusCode = 404, Message = "Signature not found." };

                // EmailId is not changed, so the one-signature-per-account rule from AddSignature
                // still holds after an update.
                signature.Name = dto.Name;
                signature.Signature = dto.Signature;
                // UpdatedAt is set here by hand, and GetSignatures shows it converted to the
                // user's timezone.
                signature.UpdatedAt = DateTime.UtcNow;
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = "Signature updated successfully!", Success = true };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        public async Task<ResponseType> DeleteSignature(Guid Id)
        {
            try
            {
                // This is the same scoped lookup as UpdateSignature, so only a signature of the
                // account's own mail accounts can be removed.
                var signature = await (await AccountSignatures()).FirstOrDefaultAsync(x => x.Id == Id);
                if (signature == null)
                    return new ResponseType { StatusCode = 404, Message = "Signature not found." };

                _context.EmailSignatures.Remove(signature);
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = "Signature deleted successfully.", Success = true };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        // the signature of one mail account, for composing from it
        public async Task<ResponseType> GetSignatureByEmail(Guid emailId)
        {
            try
            {
                // AddSignature allows one signature per mail account, so the first match is the
                // only one. A mail account outside the scope and one without a signature both give
                // 404.
                var signature = await (await AccountSignatures())
                    .Where(x => x.EmailId == emailId)
                    .Select(x => new { x.Id, x.Name, x.Signature, x.EmailId })
                    .FirstOrDefaultAsync();
                if (signature == null)
                    return new ResponseType { StatusCode = 404, Message = "No signature found for this email." };
                return new ResponseType { StatusCode = 200, Message = "Signature fetched successfully!", Success = true, Data = signature };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        // the account's mail accounts, each with whether it has a signature yet
        public async Task<ResponseType> GetEmailSignatureDDL()
        {
            try
            {
                // HasSignature tests the EmailSignature navigation inside the query, so the
                // database works it out for each row. Accounts are sorted by address.
                var emails = await (await AccountEmails())
                    .OrderBy(e => e.UserEmail)
                    .Select(e => new { e.Id, e.UserEmail, HasSignature = e.EmailSignature != null })
                    .ToListAsync();
                // The list is empty only when neither the user nor the parent id holds any mail
                // account.
                if (!emails.Any())
                    return new ResponseType { StatusCode = 404, Message = "No email accounts found." };
                return new ResponseType { StatusCode = 200, Message = "Data retrieved successfully", Success = true, Data = emails };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }
    }
}
