/*
 * Shape of an API result: a message, a ResultStatus outcome, and FluentValidation failures for
 * invalid input.
 */
using FluentValidation.Results;

namespace obnora.Utils.Wrappers;
using System.Collections.Generic;

using obnora.Utils.Enums;

using static obnora.Services.BaseService;

public interface IApiResult
{

    string Message { get; }
    ResultStatus Status { get; }
    List<ValidationFailure> Errors { get; }
}
