/*
 * Outcome codes carried by IApiResult.Status; values follow declaration order, so Ok is 0, not
 * 200.
 */
namespace obnora.Utils.Enums;

// using enum instead of "HttpStatusCode"
public enum ResultStatus
{
	Ok,
	Created,
	Accepted,
	NoContent,
	Found,
	NotModified,
	BadRequest,
	Unauthorized,
	PaymentRequired,
	Forbidden,
	NotFound,
	Conflict,
	Gone,
	Locked,
	InternalServerError
}
