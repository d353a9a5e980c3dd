// Stand-in for the Bdev.Net.Dns package, which no registry here serves: only the members that
// EmailController calls (a question, a lookup at the given name server, the answers' records), handing on to DnsClient.
using System.Net;

namespace Bdev.Net.Dns
{
    public enum DnsType : ushort { MX = 15 }
    public enum DnsClass : ushort { IN = 1 }

    public class Question(string domain, DnsType type, DnsClass dnsClass)
    {
        public string Domain { get; } = domain;
        public DnsType Type { get; } = type;
        public DnsClass Class { get; } = dnsClass;
    }

    public class Request
    {
        public List<Question> Questions { get; } = [];
        public bool RecursionDesired { get; set; } = true;
        public void AddQuestion(Question question) => Questions.Add(question);
    }

    public class MXRecord(int preference, string domainName)
    {
        public int Preference { get; } = preference;
        public string DomainName { get; } = domainName;
        public override string ToString() => $"Mail Server = {DomainName}, Preference = {Preference}";
    }

    public class Answer(object record)
    {
        public object Record { get; } = record;
    }

    public class Response(Answer[] answers)
    {
        public Answer[] Answers { get; } = answers;
    }

    public static class Resolver
    {
        // The lookup itself is done by the DnsClient package, at the given name server.
        public static Response Lookup(Request request, IPAddress dnsServer, bool useUdp = true)
        {
            var client = new DnsClient.LookupClient(new DnsClient.LookupClientOptions(new IPEndPoint(dnsServer, 53))
                { UseTcpOnly = !useUdp, Recursion = request.RecursionDesired, UseCache = false });
            var answers = request.Questions
                .SelectMany(q => client.Query(q.Domain, (DnsClient.QueryType)q.Type, (DnsClient.QueryClass)q.Class).Answers.MxRecords())
                .Select(mx => new Answer(new MXRecord(mx.Preference, mx.Exchange.Value.TrimEnd('.'))));
            return new Response(answers.ToArray());
        }
    }
}
