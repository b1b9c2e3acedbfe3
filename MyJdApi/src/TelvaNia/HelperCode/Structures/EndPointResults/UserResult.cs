/*
 * User response that returns the User with a token and secret, plus Error.
 */
using MyJdApi.Desktop.Structures;

namespace TelvaNia.HelperCode.Structures.EndPointResults
{
    public class UserResult : Result
    {
        public User User;

        public string Token;

        public string Secret;
    }
}
