using obnora.Utils.Config;
using Microsoft.Extensions.Options;
using MimeKit;

namespace obnora.Services.Emails
{
    public partial class OutlookEmailService : IEmailService
    {
    }
}
