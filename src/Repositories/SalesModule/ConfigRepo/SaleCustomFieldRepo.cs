using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using obnora.Configurations;
using obnora.DTO.Sales.ConfigDto.SaleCustomFieldDto;
using obnora.Models;
using obnora.Utils.ResponseTypes;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.TokenClaims;

namespace obnora.Repositories.SalesRepo.ConfigRepo
{
    
    public partial class SaleCustomFieldRepo : ISaleCustomFieldRepo
    {  
    } 
}
