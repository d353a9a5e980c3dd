/*
 * Lists an account's custom fields of one kind (ticket, product, organization or contact), split
 * into fields in use and fields not in use. The account is the parent id resolved from the token's
 * user. Each kind reads its own table with the same projection to CustomFieldDto, ordered by Index
 * then FieldName. Used fields go to UnSortedCustomField and keep that order; unused ones go to
 * sortedCustomField, newest first. Either list can then be re-sorted by the request's sortBy and
 * order, inline in the ticket branch and through the local SortByRequest in the other three, with
 * the same rules.
 */
#pragma warning disable
using AutoMapper;
using obnora.DTO.CommonDto;
using obnora.DTO.Sales.ConfigDto.SaleCustomFieldDto;
using obnora.Models;
using obnora.Utils.ResponseTypes;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.ConfigRepo;

public partial class SaleCustomFieldRepo : ISaleCustomFieldRepo
{
  /// <summary>
  /// Returns NotFound when the chosen kind has no fields and Conflict for an unhandled kind. Other
  /// errors become APIStatusCode.Error.
  /// </summary>
  public async Task<ResponseType> unusedCustomField(CustomFieldFor customFieldFor,string order, string sortBy)
  {
     
    
  var response = new ResponseType();
  var userId = _jwtToken.ExtractUserId();
  var extractParentId = new ExtractParentId(_db);
    // Rows are matched against this resolved id, not the caller's own user id.
    var parentId = await extractParentId.GetParentIdAsync(userId);
  var unusedCustomField = new List<CustomFieldDto>();
  var UnSortedCustomField = new List<CustomFieldDto>(); 
  // In SortByRequest below, a null, empty or "none" order (any case) returns the same list
  // unchanged. An order other than "asc" sorts descending, and an unknown sortBy leaves the list
  // as it is.
  var sortedCustomField = new List<CustomFieldDto>();
  // Sorts the product, organization and contact fields by sortBy and order as the ticket fields are sorted below
  List<CustomFieldDto> SortByRequest(List<CustomFieldDto> fields) =>
      string.IsNullOrEmpty(order) || string.Equals(order, "none", StringComparison.OrdinalIgnoreCase) ? fields : sortBy.ToLower() switch
      {
          "fieldname" => order.ToLower() == "asc" ? fields.OrderBy(x => x.FieldName).ToList() : fields.OrderByDescending(x => x.FieldName).ToList(),
          "fieldtype" => order.ToLower() == "asc" ? fields.OrderBy(x => x.FieldType).ToList() : fields.OrderByDescending(x => x.FieldType).ToList(),
          "isrequired" => order.ToLower() == "asc" ? fields.OrderBy(x => x.IsRequired).ToList() : fields.OrderByDescending(x => x.IsRequired).ToList(),
          _ => fields
      };
  try
  {

      var fetchCustomField =new GetSaleCustomFieldResponseDtoMain(); 
      switch (customFieldFor)
      {
          // Each branch maps the same columns. CustomFieldType and SubType become their enum names
          // through ToString in the projection.
          case CustomFieldFor.Ticket:
          unusedCustomField =  await _db.CustomFieldTickets
          .Where(query => query.UserId == parentId)
          .Select(customField => new CustomFieldDto{
              Id=customField.Id,
              FieldName=customField.FieldName,
              FieldType=customField.CustomFieldType.ToString(),
              SubType=customField.SubType.ToString(),
              IsRequired=customField.IsRequired,
              IsEncrypted=customField.IsEncrypted,
              Index=customField.Index,
              IsUsed=customField.IsUsed,
              FieldMultiValue=customField.FieldMultiValue,
              DefaultValue=customField.DefaultValue,
              PhoneCharacterLength=customField.PhoneCharacterLength,
              CreatedAt=customField.CreatedAt
          })
           .OrderBy(x => x.Index)  // Apply initial ordering by Index
          .ThenBy(x => x.FieldName)  // Apply initial ordering by FieldName
          .ToListAsync(); 
        // An account with no fields of this kind gets NotFound without Data being set. The switch
        // then breaks to the shared return.
        if(!unusedCustomField.Any())
        {
             response.StatusCode = (int) (APIStatusCode.NotFound);
           response.Message =  "Custom Fields not found.";


        }
        else
        {
          // Used fields keep the database order by Index then FieldName, and unused ones are
          // reordered newest CreatedAt first. Example: unused fields created on three different
          // days come out latest first unless a sort is requested below.
          UnSortedCustomField= unusedCustomField.Where(field => field.IsUsed).ToList();
          sortedCustomField = unusedCustomField.Where(field => !field.IsUsed)
                                               .OrderByDescending(field => field.CreatedAt)
                                               .ToList();
            // Example: order "DESC" with sortBy "FieldName" sorts both lists Z to A. Any order
            // other than "asc", compared in lowercase, counts as descending.
            if (!string.IsNullOrEmpty(order) && !string.Equals(order, "none", StringComparison.OrdinalIgnoreCase))
            {
                // Apply sorting based on sortBy
                switch (sortBy.ToLower())
                {
                    case "fieldname":
                        UnSortedCustomField = order.ToLower() == "asc"
                            ? UnSortedCustomField.OrderBy(x => x.FieldName).ToList()
                            : UnSortedCustomField.OrderByDescending(x => x.FieldName).ToList();
                         sortedCustomField = order.ToLower() == "asc"
                             ? sortedCustomField.OrderBy(x => x.FieldName).ToList()
                                 : sortedCustomField.OrderByDescending(x => x.FieldName).ToList();
                        break;
                    case "fieldtype":
                        UnSortedCustomField = order.ToLower() == "asc"
                            ? UnSortedCustomField.OrderBy(x => x.FieldType).ToList()
                            : UnSortedCustomField.OrderByDescending(x => x.FieldType).ToList();
                            sortedCustomField = order.ToLower() == "asc"
                             ? sortedCustomField.OrderBy(x => x.FieldType).ToList()
                                 : sortedCustomField.OrderByDescending(x => x.FieldType).ToList();
                        break;
                    case "isrequired":
                        UnSortedCustomField = order.ToLower() == "asc"
                            ? UnSortedCustomField.OrderBy(x => x.IsRequired).ToList()
                            : UnSortedCustomField.OrderByDescending(x => x.IsRequired).ToList();
                             sortedCustomField = order.ToLower() == "asc"
                             ? sortedCustomField.OrderBy(x => x.IsRequired).ToList()
                                 : sortedCustomField.OrderByDescending(x => x.IsRequired).ToList();
                        break;
                  
                }
            }

           response.StatusCode = (int) (APIStatusCode.Ok);
           response.Message =  "Custom field fetched successfully.";
             // Data carries both lists as an anonymous object whose property names are the two
             // variable names.
             response.Data = new {UnSortedCustomField,sortedCustomField};


        }
          break;
           // Product, organization and contact repeat the ticket steps against their own tables
           // and re-sort through SortByRequest.
           case CustomFieldFor.Product:
          
          unusedCustomField=  await _db.CustomFieldProducts
          .Where(query => query.UserId == parentId)
          .Select(customField => new CustomFieldDto{
              Id=customField.Id,
              FieldName=customField.FieldName,
              FieldType=customField.CustomFieldType.ToString(),
              SubType=customField.SubType.ToString(),
              IsRequired=customField.IsRequired,
              IsEncrypted=customField.IsEncrypted,
              Index=customField.Index,
              IsUsed=customField.IsUsed,
              FieldMultiValue=customField.FieldMultiValue,
              DefaultValue=customField.DefaultValue,
              PhoneCharacterLength=customField.PhoneCharacterLength,
              CreatedAt=customField.CreatedAt
          })
           .OrderBy(x => x.Index)  // Apply initial ordering by Index
          .ThenBy(x => x.FieldName)  // Apply initial ordering by FieldName
          .ToListAsync();  

        if(!unusedCustomField.Any())
        {
             response.StatusCode = (int) (APIStatusCode.NotFound);
           response.Message =  "Custom Fields not found.";


        }
        else
        {
          UnSortedCustomField= unusedCustomField.Where(field => field.IsUsed).ToList();
          sortedCustomField = unusedCustomField.Where(field => !field.IsUsed)
                                               .OrderByDescending(field => field.CreatedAt)
                                               .ToList();
          // SortByRequest returns the same list when order is empty or "none", so the split orders
          // survive unchanged.
          UnSortedCustomField = SortByRequest(UnSortedCustomField);
          sortedCustomField = SortByRequest(sortedCustomField);
           response.StatusCode = (int) (APIStatusCode.Ok);
           response.Message =  "Custom field fetched successfully.";
             response.Data = new {UnSortedCustomField,sortedCustomField};


        }
          break;
           case CustomFieldFor.Organization:
        
          // Organization fields come from CustomFieldOrganizations, with the same owner filter,
          // projection and Index-then-FieldName order.
          unusedCustomField =  await _db.CustomFieldOrganizations
          .Where(query => query.UserId == parentId)
          .Select(customField => new CustomFieldDto{
              Id=customField.Id,
              FieldName=customField.FieldName,
              FieldType=customField.CustomFieldType.ToString(),
              SubType=customField.SubType.ToString(),
              IsRequired=customField.IsRequired,
              IsEncrypted=customField.IsEncrypted,
              Index=customField.Index,
              IsUsed=customField.IsUsed,
              FieldMultiValue=customField.FieldMultiValue,
              DefaultValue=customField.DefaultValue,
              PhoneCharacterLength=customField.PhoneCharacterLength,
              CreatedAt=customField.CreatedAt
          })
          .OrderBy(x => x.Index)  // Apply initial ordering by Index
          .ThenBy(x => x.FieldName)  // Apply initial ordering by FieldName
          .ToListAsync();

        // As with the other kinds, no rows gives NotFound and the shared return after the switch.
        if(!unusedCustomField.Any())
        {
             response.StatusCode = (int) (APIStatusCode.NotFound);
           response.Message =  "Custom Fields not found.";


        }
        else
        {
          UnSortedCustomField= unusedCustomField.Where(field => field.IsUsed).ToList();
          sortedCustomField = unusedCustomField.Where(field => !field.IsUsed)
                                               .OrderByDescending(field => field.CreatedAt)
                                               .ToList();
          UnSortedCustomField = SortByRequest(UnSortedCustomField);
          sortedCustomField = SortByRequest(sortedCustomField);
           response.StatusCode = (int) (APIStatusCode.Ok);
           response.Message =  "Custom field fetched successfully.";
             response.Data = new {UnSortedCustomField,sortedCustomField};


        }
          break; 
          
          case CustomFieldFor.Contact:
          
          // Contact fields come from CustomFieldContacts, with the same owner filter, projection
          // and ordering.
          unusedCustomField =  await _db.CustomFieldContacts
          .Where(query => query.UserId == parentId)
          .Select(customField => new CustomFieldDto{
              Id=customField.Id,
              FieldName=customField.FieldName,
              FieldType=customField.CustomFieldType.ToString(),
              SubType=customField.SubType.ToString(),
              IsRequired=customField.IsRequired,
              IsEncrypted=customField.IsEncrypted,
              Index=customField.Index,
              IsUsed=customField.IsUsed,
              FieldMultiValue=customField.FieldMultiValue,
              DefaultValue=customField.DefaultValue,
              PhoneCharacterLength=customField.PhoneCharacterLength,
              CreatedAt=customField.CreatedAt
          })
           .OrderBy(x => x.Index)  // Apply initial ordering by Index
          .ThenBy(x => x.FieldName)  // Apply initial ordering by FieldName
          .ToListAsync();

        if(!unusedCustomField.Any())
        {
             response.StatusCode = (int) (APIStatusCode.NotFound);
           response.Message =  "Custom Fields not found.";


        }
        else
        {
          UnSortedCustomField= unusedCustomField.Where(field => field.IsUsed).ToList();
          sortedCustomField = unusedCustomField.Where(field => !field.IsUsed)
                                               .OrderByDescending(field => field.CreatedAt)
                                               .ToList();
          UnSortedCustomField = SortByRequest(UnSortedCustomField);
          sortedCustomField = SortByRequest(sortedCustomField);
           response.StatusCode = (int) (APIStatusCode.Ok);
           response.Message =  "Custom field fetched successfully.";
             response.Data = new {UnSortedCustomField,sortedCustomField};


        }
          break;
          // Any other enum value returns Conflict at once, without reading a custom field table.
          default:
          response.StatusCode = (int) (APIStatusCode.Conflict);
           response.Message =  "Please select custom field type.";
          return response;

     }
        // Reached after every handled kind, carrying whichever NotFound or Ok response its branch
        // set.
        return response;
    
        }
        catch(Exception ex)
        {
            // A failed query or sort becomes APIStatusCode.Error, with the inner exception's
            // message when there is one.
            response.StatusCode = (int) (APIStatusCode.Error);
            response.Message = ex.InnerException?.Message ?? ex.Message;
            return response;
        
        
        }
      
  }

}
