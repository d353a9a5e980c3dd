/*
 * Declares asynchronous create, read, update and delete operations and lookups for email
 * signatures, each returning a ResponseType wrapper.
 */
using obnora.DTO.EmailSignature;
using obnora.DTO.EmailTemplate;
using obnora.DTO.Pagination;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.Emails
{
    public interface IEmailSignatureRepo
    {
        Task<ResponseType> GetSignature(Guid Id);
        /// <summary>
        /// Unlike the category and template lists, ordering here is passed as two strings, order
        /// and sortBy, instead of an int code.
        /// </summary>
        Task<ResponseType> GetSignatures(PaginationFilter filter, string? search, string? order, string? sortBy);
        Task<ResponseType> AddSignature(AddEmailSignatureDto dto);
        Task<ResponseType> UpdateSignature(Guid Id, UpdateEmailSignatureDto dto);
        Task<ResponseType> DeleteSignature(Guid Id);
        /// <summary>
        /// Looks up by an email Guid rather than a signature id.
        /// </summary>
        Task<ResponseType> GetSignatureByEmail(Guid emailId);
        Task<ResponseType> GetEmailSignatureDDL();
    }
}
