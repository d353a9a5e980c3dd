namespace obnora.Utils.Enums;

// HTTP status codes under the names that the custom field repository answers with.
public enum APIStatusCode
{
    Ok = 200,
    NotFound = 404,
    Conflict = 409,
    Error = 500
}
