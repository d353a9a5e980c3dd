/*
 * Lists contacts and organizations for linking, each driven by its own request DTO, and adds a
 * linked organization.
 */
using obnora.DTO.Sales;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo;

public interface ILinkContactAndOrganizationRepo
{
    Task<ResponseType> GetListContactAsync(LinkContactListDto dto);
    Task<ResponseType> GetListOrganizationAsync(LinkOrganizationListDto dto);
    Task<ResponseType> AddOrganizationAsync(AddLinkOrganizationDto dto);
}
