using FluentValidation;
using Microsoft.AspNetCore.Mvc;

namespace obnora.DTO.Dashboard
{
    /// <summary>
    /// Holds only an optional Name. A null value means no name filter.
    /// </summary>
    public class UserDDLSearch
    {
        public string? Name { get; set; }
    }

    /// <summary>
    /// Model containing the search/filter criteria used to 
    /// query active Users / Agents from a dropdown list (DDL).
    ///
    /// The `Name` property allows filtering users by their
    /// full name. When provided, the endpoint will return
    /// all active users whose `Name` contains the given value.
    ///
    /// Used with endpoints such as:
    /// - POST /api/Dashboard/GetActiveUserDDL
    /// </summary>
    public class UserDDLRequestDto
    {
        /// <summary>
        /// Optional filter to search for users where the
        /// user's full name contains the provided value.
        ///
        /// If omitted, the endpoint returns all active users.
        /// </summary>
        public string? Name { get; set; }
    }

    /// <summary>
    /// Bound through FromQueryModelBinder rather than the default binder for a complex type.
    /// Renaming Name changes the key that binder reads.
    /// </summary>
    [ModelBinder(BinderType = typeof(FromQueryModelBinder))]
    public class OutputDDLSearchDto
    {
        public string? Name { get; set; }
    }

    public class UserDDLResponseDto
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
    }

    public class UserDDLRequestDtoValidator : AbstractValidator<UserDDLRequestDto>
    {
        public UserDDLRequestDtoValidator()
        {
            // A null or omitted Name passes, because the length rule checks only non-null strings.
            // 50 characters pass and 51 fail. Cascade Stop means any rule added later runs only if
            // this one passes.
            RuleFor(x => x.Name)
                .Cascade(CascadeMode.Stop)
                .MaximumLength(50)
                .WithMessage("Name must not exceed 50 characters.");
        }
    }

    public class TeamDDLSearch
    {
        public string? Title { get; set; }
    }

    public class TeamDDLResponseDto
    {
        public string TeamId { get; set; }
        public string TeamName { get; set; }
    }

    /// <summary>
    /// Targets TeamDDLSearch, so the limit covers Title only. The Name properties on the team
    /// request DTOs get no rule here.
    /// </summary>
    public class TeamDDLRequestDtoValidator : AbstractValidator<TeamDDLSearch>
    {
        public TeamDDLRequestDtoValidator()
        {
            // A null Title passes. 50 characters are allowed.
            RuleFor(x => x.Title)
                .MaximumLength(50)
                .WithMessage("Title must not exceed 50 characters.");
        }
    }

    /// <summary>
    /// Model containing the search/filter criteria used to 
    /// query active teams from a dropdown list (DDL).
    ///
    /// The `Name` property allows filtering teams by their
    /// name. When provided, the endpoint will return
    /// all active teams whose `Name` contains the given value.
    ///
    /// Used with endpoints such as:
    /// - POST /api/Dashboard/GetActiveTeamDDL
    /// </summary>
    public class TeamDDLRequestDto
    {
        /// <summary>
        /// Optional filter to search for teams where the
        /// team's name contains the provided value.
        ///
        /// If omitted, the endpoint returns all active teams.
        /// </summary>
        public string? Name { get; set; }
    }

    [ModelBinder(BinderType = typeof(FromQueryModelBinder))]
    public class OutputTeamDDLSearchDto
    {
        public string? Name { get; set; }
    }
}
