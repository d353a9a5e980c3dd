/*
 * Manages survey templates and contact survey responses: create, update, delete and fetch by Guid,
 * paged searches through SearchPage, KPI summaries, lookup of responses by ticket id, and seeding
 * of default questions.
 */
using obnora.DTO;
using obnora.DTO.Survey;
using obnora.Utils.Enums;

namespace obnora.Services.Template;

public interface ISurveyService
{
    Task<Guid> Add(SurveyDto dto);
    Task<bool> Update(Guid Id, SurveyDto dto);
    Task<bool> Delete(Guid id);
    Task<SurveyVM> Get(Guid id);
    /// <summary>
    /// The token is dynamic and nullable, so its shape is not checked at compile time.
    /// </summary>
    Task<SearchPage> GetAll(SurveyType surveyType,SearchPage searchPage, dynamic? token);
    Task<Guid> AddContactSurvey(ContactSurveyVM dto);
    Task<SearchPage> GetContactSurveys(SearchPage search, string startDate, string endDate, int? rating);
    Task<ContactSurveyDto> GetContactSurvey(Guid? customerSurveyId);
    Task<ContactSurveyKPIsDto> GetContactSurveyKPIs();
    Task AddDefaultSurveyQuestions();
    Task<List<ContactSurveyDto>> GetContactSurveyByTicketId(string ticketId);
}
