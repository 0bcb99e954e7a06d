/*
 * Turns a CompareType into its comparison operator text, such as ">=" for MoreOrEqual.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages.Emails
{
    public static class CompareTypeExt
    {
        public static string GetConditionSing(this CompareType item)
        {
            // Any value outside the five named members, such as a cast 0, falls through the switch
            // and yields "=".
            string result = "=";

            switch (item)
            {
                case CompareType.Equal:
                    result = "=";
                    break;

                case CompareType.LessOrEqual:
                    result = "<=";
                    break;

                case CompareType.LessThan:
                    result = "<";

                    break;

                case CompareType.MoreThan:
                    result = ">";
                    break;

                case CompareType.MoreOrEqual:
                    result = ">=";
                    break;
            }

            return result;
        }
    }
}
