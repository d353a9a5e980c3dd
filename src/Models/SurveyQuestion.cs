namespace obnora.Models;

public class SurveyQuestion : BaseModel
{
    public bool isStatic { get; set; } = false;
}
