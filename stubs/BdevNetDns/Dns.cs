// Stand-in for the Bdev.Net.Dns package, which no registry here serves: only the members that
// EmailController calls (a question, a lookup over UDP at the given name server, the answers' records).
using System.Net;
using System.Net.Sockets;
using System.Text;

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
        public static Response Lookup(Request request, IPAddress dnsServer, bool useUdp = true)
        {
            var query = new List<byte> { 0x12, 0x34, (byte)(request.RecursionDesired ? 1 : 0), 0, 0, (byte)request.Questions.Count, 0, 0, 0, 0, 0, 0 };
            foreach (var question in request.Questions)
            {
                foreach (var label in question.Domain.TrimEnd('.').Split('.'))
                {
                    query.Add((byte)label.Length);
                    query.AddRange(Encoding.ASCII.GetBytes(label));
                }
                query.AddRange(new byte[] { 0, 0, (byte)question.Type, 0, (byte)question.Class });
            }

            using var udp = new UdpClient();
            udp.Client.ReceiveTimeout = 5000;
            udp.Send(query.ToArray(), query.Count, new IPEndPoint(dnsServer, 53));
            IPEndPoint? from = null;
            var reply = udp.Receive(ref from);

            int position = 12;
            int questions = reply[4] << 8 | reply[5], answers = reply[6] << 8 | reply[7];
            for (int i = 0; i < questions; i++) { ReadName(reply, ref position); position += 4; }
            var result = new List<Answer>();
            for (int i = 0; i < answers; i++)
            {
                ReadName(reply, ref position);
                int type = reply[position] << 8 | reply[position + 1];
                int length = reply[position + 8] << 8 | reply[position + 9];
                position += 10;
                if (type == (int)DnsType.MX)
                {
                    int at = position + 2;
                    result.Add(new Answer(new MXRecord(reply[position] << 8 | reply[position + 1], ReadName(reply, ref at))));
                }
                position += length;
            }
            return new Response(result.ToArray());
        }

        private static string ReadName(byte[] data, ref int position)
        {
            var labels = new List<string>();
            int? resume = null;
            while (data[position] != 0)
            {
                if ((data[position] & 0xC0) == 0xC0)
                {
                    resume ??= position + 2;
                    position = (data[position] & 0x3F) << 8 | data[position + 1];
                    continue;
                }
                labels.Add(Encoding.ASCII.GetString(data, position + 1, data[position]));
                position += data[position] + 1;
            }
            position = resume ?? position + 1;
            return string.Join('.', labels);
        }
    }
}
