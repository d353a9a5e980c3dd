/*
 * Stores survey templates and contacts' answers, and reads them back for the signed-in account.
 * Templates are scoped by the id from ParentId. Answers arrive with only a link token and are
 * filed under the account that owns the matching template. Each submitted survey becomes
 * ContactSurveyQuestion rows holding JSON strings, which StaticAnswers, Rating and ToDtos parse
 * back. The listing methods load the account's answers into memory and filter, search and page
 * them there.
 */
using System.Text.Json;
using obnora.Configurations;
using obnora.DTO;
using obnora.DTO.Survey;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Services.Template;

// Survey templates (one per pipeline and account) and the contacts' answers to them. A contact answers through the
// public link that the deal code mails when a ticket closes: its token is EncryptionHelper.Encrypt of a
// CustomerSurveyTokenVM whose TicketId is the deal's Id. Each answer is kept as {"Questions": answer} JSON.
public class SurveyService : ISurveyService
{
    private readonly DatabaseContext _context;
    private readonly IJwtToken _jwt;
    private readonly ITimezoneHelper _timezoneHelper;

    public SurveyService(DatabaseContext context, IJwtToken jwt, ITimezoneHelper timezoneHelper)
    {
        _context = context;
        _jwt = jwt;
        _timezoneHelper = timezoneHelper;
    }

    /// <summary>
    /// The id that templates and answers are filed under, taken from ExtractParentId for the
    /// token's user.
    /// </summary>
    private async Task<Guid> ParentId() => await new ExtractParentId(_context).GetParentIdAsync(_jwt.ExtractUserId());

    /// <summary>
    /// Decrypts the link token and reads it as JSON. A null result throws here, and a token that
    /// fails to decrypt or parse throws from those calls.
    /// </summary>
    private static CustomerSurveyTokenVM ReadToken(string token) =>
        JsonSerializer.Deserialize<CustomerSurveyTokenVM>(EncryptionHelper.Decrypt(token)) ?? throw new ArgumentException("Invalid survey token.");

    /// <summary>
    /// Static questions come first, then custom ones. A question keeps the Id the client sent or
    /// gets a new Guid, which lets Update tell existing questions from new ones. Answer options are
    /// stored as a JSON array string.
    /// </summary>
    private static List<SurveyQuestion> Questions(SurveyDto dto) =>
        dto.StaticQuestions.Select(q => new SurveyQuestion { Id = q.Id ?? Guid.NewGuid(), isStatic = true, Question = q.Question, QuestionType = (int)q.QuestionType, AnswersJSON = JsonSerializer.Serialize(q.AnswerOptions) })
            .Concat(dto.Questions.Select(q => new SurveyQuestion { Id = q.Id ?? Guid.NewGuid(), Question = q.Question, QuestionType = (int)q.QuestionType, AnswersJSON = JsonSerializer.Serialize(q.AnswerOptions) }))
            .ToList();

    public async Task<Guid> Add(SurveyDto dto)
    {
        var parentId = await ParentId();
        // The pipeline's existence is checked on its id alone.
        if (!await _context.Pipelines.AnyAsync(p => p.Id == dto.PipelineId))
            throw new ArgumentException("Pipeline not found.");
        // One template is allowed per pipeline and account. A duplicate returns Guid.Empty instead
        // of throwing, so callers must test for it.
        if (await _context.Surveys.AnyAsync(s => s.PipelineId == dto.PipelineId && s.UserId == parentId))
            return Guid.Empty;

        var survey = new Survey
        {
            Title = dto.Title,
            SurveyType = dto.SurveyType,
            PipelineId = dto.PipelineId,
            UserId = parentId,
            CreatedById = _jwt.ExtractUserId(),
            SurveyQuestions = Questions(dto).Select(q => { q.Id = Guid.NewGuid(); return q; }).ToList()
        };
        _context.Surveys.Add(survey);
        await _context.SaveChangesAsync();
        return survey.Id;
    }

    public async Task<bool> Update(Guid Id, SurveyDto dto)
    {
        var parentId = await ParentId();
        var survey = await _context.Surveys.Include(s => s.SurveyQuestions).FirstOrDefaultAsync(s => s.Id == Id && s.UserId == parentId)
            ?? throw new KeyNotFoundException("Survey not found.");
        if (!await _context.Pipelines.AnyAsync(p => p.Id == dto.PipelineId))
            throw new ArgumentException("Pipeline not found.");
        // Here a clash with another of the account's templates on the target pipeline throws,
        // whereas Add returns Guid.Empty.
        if (await _context.Surveys.AnyAsync(s => s.Id != Id && s.PipelineId == dto.PipelineId && s.UserId == parentId))
            throw new InvalidOperationException("A Survey already exists for this Pipeline");

        survey.Title = dto.Title;
        survey.SurveyType = dto.SurveyType;
        survey.PipelineId = dto.PipelineId;
        survey.UpdatedAt = DateTime.UtcNow;
        // questions: those sent with a known Id are updated, those left out are removed, the others added
        var requested = Questions(dto);
        // Removal is decided against the requested Ids. A question sent without an Id got a fresh
        // Guid in Questions, so it never matches an existing row and is added below instead.
        _context.SurveyQuestions.RemoveRange(survey.SurveyQuestions.Where(q => requested.All(r => r.Id != q.Id)));
        foreach (var r in requested)
        {
            var question = survey.SurveyQuestions.FirstOrDefault(q => q.Id == r.Id);
            // The added row is given SurveyId but not r.Id.
            if (question == null)
                _context.SurveyQuestions.Add(new SurveyQuestion { SurveyId = Id, isStatic = r.isStatic, Question = r.Question, QuestionType = r.QuestionType, AnswersJSON = r.AnswersJSON });
            else
            {
                question.Question = r.Question;
                question.QuestionType = r.QuestionType;
                question.AnswersJSON = r.AnswersJSON;
                question.isStatic = r.isStatic;
            }
        }
        await _context.SaveChangesAsync();
        return true;
    }

    // removes the template with its questions and the answers given to it
    public async Task<bool> Delete(Guid id)
    {
        var parentId = await ParentId();
        // Answers and their question rows are loaded with the template, so all four sets are
        // removed explicitly, children before parents, in one SaveChangesAsync.
        var survey = await _context.Surveys.Include(s => s.SurveyQuestions).Include(s => s.ConatctSurveys!).ThenInclude(c => c.ContactSurveyQuestions)
            .FirstOrDefaultAsync(s => s.Id == id && s.UserId == parentId);
        if (survey == null) return false;
        _context.contactSurveyQuestions.RemoveRange(survey.ConatctSurveys!.SelectMany(c => c.ContactSurveyQuestions));
        _context.contactSurveys.RemoveRange(survey.ConatctSurveys!);
        _context.SurveyQuestions.RemoveRange(survey.SurveyQuestions);
        _context.Surveys.Remove(survey);
        await _context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// A read-only query with questions, pipeline and creator loaded, shared by Get and GetAll.
    /// </summary>
    private IQueryable<Survey> SurveysWithDetails() =>
        _context.Surveys.Include(s => s.SurveyQuestions).Include(s => s.Pipeline).Include(s => s.CreatedBy).AsNoTracking();

    /// <summary>
    /// Static questions are ordered by QuestionType and custom ones by CreatedAt. An AnswersJSON of
    /// "null" gives an empty options list.
    /// </summary>
    private static SurveyVM ToVM(Survey s) => new()
    {
        Id = s.Id,
        Title = s.Title,
        SurveyType = s.SurveyType,
        CreatedBy = s.CreatedBy?.Name ?? string.Empty,
        Created_at = s.CreatedAt,
        Updated_at = s.UpdatedAt,
        Pipeline = new PipelineInfo { Id = s.PipelineId, Name = s.Pipeline?.Name ?? string.Empty },
        StaticQuestions = s.SurveyQuestions.Where(q => q.isStatic).OrderBy(q => q.QuestionType).Select(q => new SurveyStaticQuestionVM
        {
            Id = q.Id, QuestionType = (SurveyStaticQuestionType)q.QuestionType, Question = q.Question, AnswersJSON = q.AnswersJSON,
            AnswerOptions = JsonSerializer.Deserialize<List<string>>(q.AnswersJSON) ?? new()
        }).ToList(),
        Questions = s.SurveyQuestions.Where(q => !q.isStatic).OrderBy(q => q.CreatedAt).Select(q => new SurveyQuestionVM
        {
            Id = q.Id, QuestionType = (SurveyQuestionType)q.QuestionType, Question = q.Question, AnswersJSON = q.AnswersJSON,
            AnswerOptions = JsonSerializer.Deserialize<List<string>>(q.AnswersJSON) ?? new()
        }).ToList()
    };

    public async Task<SurveyVM> Get(Guid id)
    {
        // Matched on id alone, and an unknown id gives null.
        var survey = await SurveysWithDetails().FirstOrDefaultAsync(s => s.Id == id);
        return survey == null ? null! : ToVM(survey);
    }

    // With a survey link's token: the surveys of the ticket's pipeline; else the signed-in account's surveys.
    public async Task<SearchPage> GetAll(SurveyType surveyType, SearchPage searchPage, dynamic? token)
    {
        var query = SurveysWithDetails().Where(s => s.SurveyType == surveyType);
        // The dynamic token is cast to string, and a null or empty token takes the account branch.
        if (!string.IsNullOrEmpty((string?)token))
        {
            var ticket = ReadToken((string)token);
            // TicketId must be a Guid string, otherwise Guid.Parse throws. A deal that does not
            // exist yields Guid.Empty as pipelineId, which then becomes the filter value.
            var dealId = Guid.Parse(ticket.TicketId!);
            var pipelineId = await _context.Deals.Where(d => d.Id == dealId).Select(d => d.Board.PipelineId).FirstOrDefaultAsync();
            query = query.Where(s => s.PipelineId == pipelineId);
        }
        else
        {
            var parentId = await ParentId();
            query = query.Where(s => s.UserId == parentId);
        }
        if (!string.IsNullOrWhiteSpace(searchPage.Search))
        {
            var search = searchPage.Search.ToLower();
            // Case-insensitive by lowering both sides, and matches on either the title or the
            // pipeline name.
            query = query.Where(s => s.Title.ToLower().Contains(search) || s.Pipeline!.Name!.ToLower().Contains(search));
        }
        // Counted before paging, so TotalCount covers the whole filtered set.
        searchPage.TotalCount = await query.CountAsync();
        // PageNumber is 1-based: page 3 with size 10 skips 20 rows and takes 10.
        var page = await query.OrderByDescending(s => s.CreatedAt).Skip((searchPage.PageNumber - 1) * searchPage.PageSize).Take(searchPage.PageSize).ToListAsync();
        searchPage.Data = page.Select(ToVM).ToList();
        return searchPage;
    }

    public async Task<Guid> AddContactSurvey(ContactSurveyVM dto)
    {
        // No signed-in user is involved here, and the token alone identifies the deal.
        var ticket = ReadToken(dto.Token);
        var dealId = Guid.Parse(ticket.TicketId!);
        var deal = await _context.Deals.Include(d => d.Board).Include(d => d.Contact).FirstOrDefaultAsync(d => d.Id == dealId)
            ?? throw new KeyNotFoundException("Ticket not found.");
        // The template is chosen by the deal's pipeline only, taking the first match. Its UserId
        // becomes the answer's UserId, so the answer is listed under the template owner's account.
        var survey = await _context.Surveys.FirstOrDefaultAsync(s => s.PipelineId == deal.Board.PipelineId)
            ?? throw new KeyNotFoundException("No survey exists for this ticket's pipeline.");

        var contactSurvey = new ContactSurvey
        {
            SurveyId = survey.Id,
            PipelineId = survey.PipelineId,
            UserId = survey.UserId,
            TicketId = ticket.TicketId,
            ClientName = dto.ClientName ?? $"{deal.Contact?.FirstName} {deal.Contact?.LastName}".Trim(),
            ClientEmail = dto.ClientEmail ?? deal.Contact?.Email ?? string.Empty
        };
        // Each submitted survey adds two rows, custom answers then static answers, even when a
        // list is empty. Every answer is its own JSON string wrapped under Questions.
        foreach (var s in dto.Surveys)
        {
            contactSurvey.ContactSurveyQuestions.Add(new ContactSurveyQuestion
            {
                SurveyType = s.SurveyType,
                SurveyQuestions = s.QuesAns.Select(a => JsonSerializer.Serialize(new { Questions = a })).ToList()
            });
            contactSurvey.ContactSurveyQuestions.Add(new ContactSurveyQuestion
            {
                SurveyType = s.SurveyType,
                isStatic = true,
                SurveyQuestions = s.StaticQuesAns.Select(a => JsonSerializer.Serialize(new CustomerSurveyStaticAnswerVMMain { Questions = a })).ToList()
            });
        }
        _context.contactSurveys.Add(contactSurvey);
        await _context.SaveChangesAsync();
        return contactSurvey.Id;
    }

    /// <summary>
    /// The account filter is applied first, then the caller's filter, then newest-first ordering,
    /// and the results are loaded into memory.
    /// </summary>
    private async Task<List<ContactSurvey>> AccountContactSurveys(Func<IQueryable<ContactSurvey>, IQueryable<ContactSurvey>>? filter = null)
    {
        var parentId = await ParentId();
        var query = _context.contactSurveys.Include(c => c.Survey).Include(c => c.Pipeline).Include(c => c.ContactSurveyQuestions)
            .AsNoTracking().Where(c => c.UserId == parentId);
        return await (filter?.Invoke(query) ?? query).OrderByDescending(c => c.CreatedAt).ToListAsync();
    }

    /// <summary>
    /// Parses each stored static-answer JSON string and unwraps its Questions value.
    /// </summary>
    private static List<CustomerSurveyWithStaticQuesAnsDto> StaticAnswers(ContactSurvey c) => c.ContactSurveyQuestions.Where(q => q.isStatic)
        .SelectMany(q => q.SurveyQuestions).Select(j => JsonSerializer.Deserialize<CustomerSurveyWithStaticQuesAnsDtoMain>(j)!.Questions).ToList();

    /// <summary>
    /// The first static Rating answer, parsed as an integer: "4" gives 4, and a missing or
    /// non-numeric answer gives null.
    /// </summary>
    private static int? Rating(ContactSurvey c) =>
        int.TryParse(StaticAnswers(c).FirstOrDefault(a => a.QuestionType == SurveyStaticQuestionType.Rating)?.Answer, out var r) ? r : null;

    private async Task<List<ContactSurveyDto>> ToDtos(List<ContactSurvey> surveys)
    {
        var timezone = _jwt.ExtractTimezone();
        var format = _jwt.ExtractDateFormat() + " " + _jwt.ExtractTimeFormat();
        // TicketId stores the deal id as text, and values that are not Guids map to Guid.Empty for
        // this lookup.
        var dealIds = surveys.Select(c => Guid.TryParse(c.TicketId, out var id) ? id : Guid.Empty).ToList();
        // IgnoreQueryFilters lets deals hidden by global query filters still resolve to their own
        // TicketId.
        var tickets = await _context.Deals.IgnoreQueryFilters().Where(d => dealIds.Contains(d.Id)).ToDictionaryAsync(d => d.Id, d => d.TicketId);
        return surveys.Select(c =>
        {
            Guid? dealId = Guid.TryParse(c.TicketId, out var id) ? id : null;
            return new ContactSurveyDto
            {
                Id = c.Id,
                DealId = dealId,
                PipelineId = c.PipelineId,
                SurveyName = c.Survey?.Title ?? string.Empty,
                TicketId = dealId != null && tickets.TryGetValue(dealId.Value, out var t) ? t ?? string.Empty : c.TicketId ?? string.Empty,
                PipelineName = c.Pipeline?.Name ?? string.Empty,
                CustomerEmail = c.ClientEmail,
                CustomerName = c.ClientName,
                Created_at = _timezoneHelper.ConvertToLocalTime(c.CreatedAt, timezone).ToString(format),
                Ratting = Rating(c)?.ToString() ?? string.Empty,
                Questions = c.ContactSurveyQuestions.Where(q => !q.isStatic).SelectMany(q => q.SurveyQuestions)
                    .Select(j => JsonSerializer.Deserialize<CustomerSurveyWithQuesAnsDtoMain>(j)!.Questions).ToList(),
                StaticQuestions = StaticAnswers(c)
            };
        }).ToList();
    }

    public async Task<SearchPage> GetContactSurveys(SearchPage search, string startDate, string endDate, int? rating)
    {
        var timezone = _jwt.ExtractTimezone();
        var surveys = await AccountContactSurveys(q =>
        {
            // The start bound is local midnight of startDate and is inclusive. The end bound is
            // local midnight of the following day and is exclusive, so the whole end day counts. A
            // date that does not parse leaves that bound open.
            if (DateTime.TryParse(startDate, out var start))
                q = q.Where(c => c.CreatedAt >= _timezoneHelper.ConvertToUtc(start.Date, timezone));
            if (DateTime.TryParse(endDate, out var end))
                q = q.Where(c => c.CreatedAt < _timezoneHelper.ConvertToUtc(end.Date.AddDays(1), timezone));
            return q;
        });
        // Rating and search filters run in memory because answers are stored as JSON. A rating
        // filter drops answers that have no rating.
        if (rating != null)
            surveys = surveys.Where(c => Rating(c) == rating).ToList();
        if (!string.IsNullOrWhiteSpace(search.Search))
        {
            var s = search.Search.ToLower();
            // SearchBy picks one column, and any other value searches survey name, pipeline name
            // and client name together.
            surveys = surveys.Where(c => search.SearchBy switch
            {
                ContactSearchByCol.SurveyName => c.Survey.Title.ToLower().Contains(s),
                ContactSearchByCol.PipelineName => (c.Pipeline?.Name ?? "").ToLower().Contains(s),
                ContactSearchByCol.ClientName => c.ClientName.ToLower().Contains(s),
                _ => c.Survey.Title.ToLower().Contains(s) || (c.Pipeline?.Name ?? "").ToLower().Contains(s) || c.ClientName.ToLower().Contains(s)
            }).ToList();
        }
        // The total is taken after all filters, and then only one page is converted.
        search.TotalCount = surveys.Count;
        search.Data = await ToDtos(surveys.Skip((search.PageNumber - 1) * search.PageSize).Take(search.PageSize).ToList());
        return search;
    }

    public async Task<ContactSurveyDto> GetContactSurvey(Guid? customerSurveyId)
    {
        var surveys = await AccountContactSurveys(q => q.Where(c => c.Id == customerSurveyId));
        // Null when the id is not among the account's answers.
        return (await ToDtos(surveys)).FirstOrDefault()!;
    }

    public async Task<List<ContactSurveyDto>> GetContactSurveyByTicketId(string ticketId) =>
        await ToDtos(await AccountContactSurveys(q => q.Where(c => c.TicketId == ticketId)));

    public async Task<ContactSurveyKPIsDto> GetContactSurveyKPIs()
    {
        var surveys = await AccountContactSurveys();
        // Only answers with a parsable rating count toward the rating figures, while TotalSurveys
        // counts all answers. Ratings 5, 4 and 2 give AverageRating 3.67 and SatisfactionRate
        // 66.67, since two of three are 4 or above.
        var ratings = surveys.Select(Rating).Where(r => r != null).Select(r => r!.Value).ToList();
        return new ContactSurveyKPIsDto
        {
            TotalSurveys = surveys.Count,
            AverageRating = ratings.Any() ? Math.Round(ratings.Average(), 2) : 0,
            SatisfactionRate = ratings.Any() ? Math.Round(100.0 * ratings.Count(r => r >= 4) / ratings.Count, 2) : 0,
            RatingCounts = Enumerable.Range(1, 5).ToDictionary(r => r, r => ratings.Count(x => x == r))
        };
    }

    // gives the account's surveys that have no static questions the default rating and feedback questions
    public async Task AddDefaultSurveyQuestions()
    {
        var parentId = await ParentId();
        // All additions go out in one SaveChangesAsync, and running this again finds no such
        // surveys and adds nothing.
        var surveys = await _context.Surveys.Where(s => s.UserId == parentId && !s.SurveyQuestions.Any(q => q.isStatic)).ToListAsync();
        foreach (var s in surveys)
        {
            _context.SurveyQuestions.Add(new SurveyQuestion { SurveyId = s.Id, isStatic = true, QuestionType = (int)SurveyStaticQuestionType.Rating, Question = "How would you rate our service?", AnswersJSON = "[\"1\",\"2\",\"3\",\"4\",\"5\"]" });
            _context.SurveyQuestions.Add(new SurveyQuestion { SurveyId = s.Id, isStatic = true, QuestionType = (int)SurveyStaticQuestionType.FeedBack, Question = "Any feedback for us?", AnswersJSON = "[]" });
        }
        await _context.SaveChangesAsync();
    }
}
