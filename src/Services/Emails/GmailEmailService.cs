using System;
using System.Linq;
using System.Threading.Tasks;
using obnora.DTO.Emails;
using obnora.DTO.Emails.Custom;
using obnora.Utils;
using obnora.Utils.ResponseTypes;

namespace obnora.Services.Emails;

public class GmailEmailService : IEmailService
{
    public async Task<ResponseType> GenerateAccessTokenAsync(GenerateAccessTokenDto generateAccessTokenDto)
    {
        ResponseType responseType = new ResponseType();
        try
        {
            responseType.StatusCode = 200;
            responseType.Message = "Access token generate from GMAIL....";
            return responseType;
        }
        catch (Exception ex)
        {
            responseType.StatusCode = 500;
            responseType.Message = ex.Message;
            return responseType;
        }
    }

    public async Task<ResponseType> ConfigureEmailAsync(ConfigureEmailDto configureEmailDto)
    {
        ResponseType responseType = new ResponseType();
        try
        {
            responseType.StatusCode = 500;
            responseType.Message = "Gmail not implemented yet!";
            return responseType;
        }
        catch (Exception ex)
        {
            responseType.StatusCode = 500;
            responseType.Message = ex.Message;
            return responseType;
        }
    }

    public async Task<ResponseType> UpdateEmailConfigurationAsync(UpdateEmailConfigurationDto updateEmailConfiguration)
    {
        ResponseType responseType = new ResponseType();
        try
        {
            responseType.StatusCode = 500;
            responseType.Message = "Gmail not implemented yet!";
            return responseType;
        }
        catch (Exception ex)
        {
            responseType.StatusCode = 500;
            responseType.Message = ex.Message;
            return responseType;
        }
    }
}
