// Stand-in for Twilio SMS (not rebuilt here; no outside host is called). Code in obnora.Repositories that
// calls TwilioClient.Init / MessageResource.Create gets these classes instead of Twilio's: each message is
// appended as one JSON line to the file named by the setting "Twilio:OutboxFile" (the SMS "sent" box).
using System.Text.Json;
using Twilio.Types;

namespace obnora.Repositories
{
    public static class TwilioClient
    {
        public static IConfiguration? Configuration { get; set; }

        public static void Init(string username, string password) { }
    }

    public class MessageResource
    {
        public string Sid { get; private set; } = "SM" + Guid.NewGuid().ToString("N");
        public string? Body { get; private set; }
        public string? From { get; private set; }
        public string? To { get; private set; }

        public static MessageResource Create(PhoneNumber to, PhoneNumber? from = null, string? body = null)
        {
            var message = new MessageResource { Body = body, From = from?.ToString(), To = to.ToString() };
            var outbox = TwilioClient.Configuration?["Twilio:OutboxFile"];
            if (string.IsNullOrEmpty(outbox))
                throw new InvalidOperationException("Twilio:OutboxFile is not set.");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outbox))!);
            lock (typeof(MessageResource))
                File.AppendAllText(outbox, JsonSerializer.Serialize(new { message.Sid, message.From, message.To, message.Body },
                    new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) + "\n");
            return message;
        }
    }
}
