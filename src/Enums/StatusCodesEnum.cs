namespace obnora.Enums;

// Status codes that EmailConfigurationService answers with.
public enum StatusCodesEnum
{
    OK = 200,
    SERVER_ERROR = 500
}
