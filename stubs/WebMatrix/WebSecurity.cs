// Stand-in for WebMatrix.WebData.WebSecurity (Microsoft.AspNet.WebPages.WebData), which needs ASP.NET on
// .NET Framework and cannot be had here. Only UserExists is called; it answers from the user profile table.
using SOLRANEX.DBHelper;

namespace WebMatrix.WebData
{
    public static class WebSecurity
    {
        public static bool UserExists(string userName)
        {
            return UserProfileDBHelper.GetUserProfileWithDeletedByUserName(userName) != null;
        }
    }
}
