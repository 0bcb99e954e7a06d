/*
 * Records a user's position title with an optional parent user id and name, within an optional
 * customer.
 */
namespace TORTELIO.Storage.Server.Dal.Users
{
    public class UserPositionItem
    {
        public long Id { get; set; }

        public long UserId { get; set; }

        public string Position { get; set; }

        public long? ParentUserId { get; set; }

        public string ParentUserIdName { get; set; }

        public int? CustomerId { get; set; }
    }
}
