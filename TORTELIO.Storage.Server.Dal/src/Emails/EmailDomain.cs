/*
 * Mail domain record tied to a customer and a server by int ids, with extra data kept as a Json
 * string.
 */
namespace TORTELIO.Storage.Server.Dal.Emails
{
    public class EmailDomain
    {
        public long Id { get; set; }

        public string Domain { get; set; }

        public int CustomerId { get; set; }

        public int ServerId { get; set; }

        public string Json { get; set; }
    }
}
