/*
 * Turns ApiResult values into MVC action results wrapped in ApiResponse envelopes. A successful
 * result with status Ok becomes a 200 carrying its message, plus its value in the generic form.
 * Every other result goes through ToHttpNonSuccessResult, which maps the status to an HTTP code
 * and envelope. For BadRequest it folds validation errors into a per-property dictionary.
 */
using obnora.Utils.ObjectResults;
using obnora.Utils.Wrappers;
using FluentValidation.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using obnora.Utils.Enums;

namespace obnora.Utils.Extensions
{
    public static class ResultExtensions
    {
        private static readonly OkObjectResult EmptyOkResult = new(ApiResponse.ResponseSuccess());

       


        /// <summary>
        /// Both checks must pass for the success path. A failed result whose status is still Ok
        /// goes to the mapper and comes back as a 200 with only the message.
        /// </summary>
        public static IActionResult ToActionResult(this ApiResult result)
        {
            if (!result.IsSuccess || result.Status != ResultStatus.Ok)
                return result.ToHttpNonSuccessResult();

            return new OkObjectResult(ApiResponse.ResponseSuccess(result.Message));
        }
        /// <summary>
        /// Only this success path puts result.Value in the body, so a result sent to the mapper
        /// loses its value even when the mapper returns 200.
        /// </summary>
        public static IActionResult ToActionResult<T>(this ApiResult<T> result)
        {
            if (!result.IsSuccess || result.Status != ResultStatus.Ok)
                return result.ToHttpNonSuccessResult();

            return new OkObjectResult(ApiResponse<T>.Ok(result.Value, result.Message));
        }

        private static IActionResult ToHttpNonSuccessResult(this IApiResult result)
        {
            var errors = result.Errors;
            var validationErrorModelState = new Dictionary<string, List<string>>();
            // Errors are grouped only for BadRequest with at least one error, and other statuses
            // ignore them. For example, Email "required", Email "invalid" and Name "too long"
            // become Email: [required, invalid] and Name: [too long].
            if (result.Status == ResultStatus.BadRequest && errors.Count > 0)
            {
                foreach (var error in errors)
                {
                    if (!validationErrorModelState.TryGetValue(error.PropertyName, out var descriptions))
                    {
                        descriptions = [];
                        validationErrorModelState[error.PropertyName] = descriptions;
                    }
                    descriptions.Add(error.ErrorMessage);
                }
            }
            // Each status gets its own result type or an explicit StatusCode. The guarded
            // BadRequest arm comes before the plain one, so a non-empty error list sends the
            // dictionary instead of the message. Any status not listed falls through to a 500
            // server-error result.
            return result.Status switch
            {
                ResultStatus.Ok => new OkObjectResult(ApiResponse.ResponseSuccess(result.Message)),
                ResultStatus.Created => new ObjectResult(ApiResponse.ResponseCreated(result.Message))
                {
                    StatusCode = StatusCodes.Status201Created
                },
                ResultStatus.Accepted => new ObjectResult(ApiResponse.ResponseAccepted(result.Message))
                {
                    StatusCode = StatusCodes.Status202Accepted
                },
                ResultStatus.NoContent => new ObjectResult(ApiResponse.ResponseNoContent())
                {
                    StatusCode = StatusCodes.Status204NoContent
                },
                ResultStatus.Found => new ObjectResult(ApiResponse.ResponseFound(result.Message))
                {
                    StatusCode = StatusCodes.Status302Found
                },
                ResultStatus.NotModified => new ObjectResult(ApiResponse.ResponseNotModified(result.Message))
                {
                    StatusCode = StatusCodes.Status304NotModified
                },
                ResultStatus.BadRequest when result.Status == ResultStatus.BadRequest && errors.Count > 0 => new BadRequestObjectResult(ApiResponse.ResponseBadRequest(validationErrorModelState)),
                ResultStatus.BadRequest => new BadRequestObjectResult(ApiResponse.ResponseBadRequest(result.Message)),
                ResultStatus.Unauthorized => new UnauthorizedObjectResult(ApiResponse.ResponseUnauthorized(result.Message)),
                ResultStatus.PaymentRequired => new ObjectResult(ApiResponse.ResponsePaymentRequired(result.Message))
                {
                    StatusCode = StatusCodes.Status402PaymentRequired
                },
                ResultStatus.Forbidden => new ForbiddenObjectResult(ApiResponse.ResponseForbidden(result.Message)),
                ResultStatus.NotFound => new NotFoundObjectResult(ApiResponse.ResponseNotFound(result.Message)),
                ResultStatus.Conflict => new ConflictObjectResult(ApiResponse.ResponseConflict(result.Message)),
                ResultStatus.Gone => new ObjectResult(ApiResponse.ResponseGone(result.Message))
                {
                    StatusCode = StatusCodes.Status410Gone
                },
                ResultStatus.Locked => new ObjectResult(ApiResponse.ResponseLocked(result.Message))
                {
                    StatusCode = StatusCodes.Status423Locked
                },
                _ => new InternalServerErrorObjectResult(ApiResponse.ResponseServerError(result.Message))
            };
        }
    }
}
