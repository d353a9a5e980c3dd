/*
 * Holds one question entry of a ContactSurvey as a list of strings, along with a survey type and a
 * static flag that defaults to false.
 */
using obnora.Utils.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace obnora.Models
{
    public class ContactSurveyQuestion : BaseModel
    {
        public List<string> SurveyQuestions { get; set; } = new();
        public SurveyType SurveyType { get; set; }
        public bool isStatic { get; set; } = false;
        public Guid ContactSurveyId { get; set; }
        [ForeignKey("ContactSurveyId")]
        public ContactSurvey? ContactSurvey { get; set; }
    }
}
