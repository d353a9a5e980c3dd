/*
 * Returns one page of the current account's active contacts as a response object. One database
 * query loads every enabled contact under the user's parent admin, along with its organization,
 * team ids, team users and creator name. Search, sorting and paging then run in memory over that
 * full list.
 */
using Azure;
using obnora.DataContext;
using obnora.DTO;
using obnora.DTO.CustomField;
using obnora.DTO.Pagination;
using obnora.DTO.Report;
using obnora.Models;
using obnora.Repositories.ContactRepo;
using obnora.Services.CustomFields;
using obnora.Services.Deals;
using obnora.Services.OrganizationService;
using obnora.Services.UserService;
using obnora.Utils;
using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;
using System.Net;
using static obnora.Services.Deals.DealsService;
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.Repositories.UserRepo;
using Microsoft.EntityFrameworkCore;
using obnora.DTO.CustomFieldOrganizationDto;
using obnora.Services.EmailService;
using obnora.DTO.Common;
using obnora.DTO.Global.ListDto.OrganizationDtos;
using obnora.DTO.RelatedToModel;
namespace obnora.Repositories.GlobalModulesRepo.ListRepo
{
	public partial class ContactRepo : IContactRepo
	{
		/// <summary>
		/// PageNumber and PageSize come from paginationFilter; order, sortBy and Name drive the
		/// in-memory steps; filterBy is accepted but not read here.
		/// </summary>
		public async Task<ResponseType> GetPagedAllContact(PaginationFilter paginationFilter, string order, string sortBy, string Name, ContactEnums.ContactsFilterBy? filterBy)
		{
			var response = new ResponseType();
			var validFilter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);

			// Contacts are scoped to the parent admin id resolved for this repository's userId, so
			// users under the same admin see the same contacts.
			Guid parentId = await _userService.GetParentAdminForUser(userId);

			// ToListAsync materializes every matching contact before search and paging.
			// TeamMembers joins each team user to UserRoles, so a user with two roles appears
			// twice. Name joins the names with a space only when LastName is set: "Ann" and "Lee"
			// give "Ann Lee"; a null LastName gives "Ann".
			IEnumerable<ViewContactListDto> contacts = await _context.Contact.Include(x=>x.ContactTeams).AsNoTracking()
				.Where(c => c.ParentId == parentId && c.IsDisabled == false)
				.Select(c => new
				{
					Contact = c,
					ContactTeams = c.ContactTeams.Where(ct => ct.IsDisabled == false),
					TeamMembers = _context.ContactTeam
						.Where(team => team.ContactId == c.Id && team.IsDisabled == false)
						.Select(team => new TeamMember
						{
							TeamId = team.TeamId,
							UserId = team.UserId
						})
				})
				.Select(x => new ViewContactListDto
				{
					Id = x.Contact.Id,
					Name = x.Contact.FirstName + (x.Contact.LastName != null ? " " + x.Contact.LastName : ""),
					firstName = x.Contact.FirstName,
					lastName = x.Contact.LastName != null ? x.Contact.LastName : "",
					email = x.Contact.Email,
					phone = x.Contact.Phone,
					Organization = new ViewOrganizationForContactDto
					{
						Id = x.Contact.Organization != null ? x.Contact.Organization.Id : Guid.Empty,
						Name = x.Contact.Organization != null ? x.Contact.Organization.Name : ""
					},
					isActive = x.Contact.IsActive,
					TeamMemberIDs = x.ContactTeams != null ? x.ContactTeams.Where(t => t.IsDisabled == false).Select(team => team.TeamId).ToList() : new List<Guid>(),
					TeamMembers = x.ContactTeams != null
								 ? _context.Users.Where(user => _context.ContactTeam.Where(t => t.ContactId == x.Contact.Id && t.IsDisabled == false).Select(t => t.UserId).Contains(user.Id) && user.IsDisabled == false)
									.Join(_context.UserRoles, user => user.Id, role => role.UserId, (user, role) => new { user, role })
									.Where(x => x.user.IsDisabled == false)
									.Select(x => new ViewUserTeamsDto
									{
										Id = x.user.Id,
										Name = x.user.FirstName + (x.user.LastName != null ? " " + x.user.LastName : ""),
										Img = x.user.Image,
										OwnerImg = x.user.OwnerImg,
										userCode = x.role.RoleId.ToString()
									}).ToList() : new List<ViewUserTeamsDto>(),
					ownerImg = x.Contact.OwnerImg,
					img = x.Contact.Image,
					userName = _context.Users.Where(u => u.Id == x.Contact.CreatedBy).Select(u => u.FirstName + " " + u.LastName).FirstOrDefault(),
					CreatedOn = x.Contact.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
					CreatedBy = x.Contact.CreatedBy,
					Location = x.Contact.Location,
					TimeZone = x.Contact.TimeZone,
					Language = x.Contact.Language,
					CurrencyType = x.Contact.CurrencyType,
					Details = x.Contact.Details
				}).ToListAsync();

			// Name and email match case-insensitively and phone matches as a plain substring. For
			// example, "ann" matches "Ann Lee", and "555" matches phone "0555123".
			if (!string.IsNullOrEmpty(Name))
			{
				contacts = contacts.Where(t => (t.firstName + (t.lastName != null ? " " + t.lastName : "")).ToLower().Contains(Name.ToLower())
					|| (!string.IsNullOrEmpty(t.phone) && t.phone.Contains(Name))
					|| (!string.IsNullOrEmpty(t.email) && t.email.ToLower().Contains(Name.ToLower())));
			}

			// Only the exact string "desc" sorts descending; "DESC" or null sorts ascending.
			bool descending = order == "desc";
			// An unrecognised or null sortBy applies no ordering, so rows keep the order the query
			// returned.
			switch (sortBy)
			{
				case "name":
					contacts = descending ? contacts.OrderByDescending(c => c.firstName) : contacts.OrderBy(c => c.firstName);
					break;
				case "email":
					contacts = descending ? contacts.OrderByDescending(c => c.email) : contacts.OrderBy(c => c.email);
					break;
				case "phone":
					contacts = descending ? contacts.OrderByDescending(c => c.phone) : contacts.OrderBy(c => c.phone);
					break;
				case "organization":
					contacts = descending ? contacts.OrderByDescending(c => c.Organization.Name) : contacts.OrderBy(c => c.Organization.Name);
					break;
				case "isActive":
					contacts = descending ? contacts.OrderByDescending(c => c.isActive) : contacts.OrderBy(c => c.isActive);
					break;
			}

			// The total counts rows after the search filter but before paging, so the client can
			// compute the page count.
			int totalRecords = contacts.Count();
			// The skip count is based on the page number: PageNumber 3 with PageSize 10 skips 20
			// rows and returns rows 21–30.
			var pagedData = contacts
				.Skip((validFilter.PageNumber - 1) * validFilter.PageSize)
				.Take(validFilter.PageSize)
				.ToList();

			// The status is OK even when no contacts match; data is then an empty list and
			// totalRecords is 0.
			response.StatusCode = HttpStatusCode.OK;
			response.Data = new { totalRecords, data = pagedData };
			return response;
		}

	}
}
