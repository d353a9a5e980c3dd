namespace obnora.Utils.Constants;

// The HTTP status codes that the services answer with by name.
public enum HttpStatusCodes
{
    OK = 200,
    InternalServerError = 500
}
