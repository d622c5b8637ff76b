using System;
using System.Security.Cryptography;
using System.Text;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.UserMessages;
using Framework.Core;
using Framework.Definitions;
using SOLRANEX.DBHelper;

namespace SOLRANEX.UserManagement
{
    /// <summary>Stores a user profile with a hashed password; a user name that is taken is refused.</summary>
    public class RegisterUser : TransformOperationBase<RegisterUserReq, RegisterUserRes>
    {
        protected override void ValidateRequest(RegisterUserReq requestParameter)
        {
            if (UserProfileDBHelper.GetUserProfileWithDeletedByUserName(requestParameter.UserName) != null)
            {
                throw new SOLRANEXBusinessException("The Username is already used before");
            }
        }

        protected override void Execute(RegisterUserReq requestParameter, RegisterUserRes responseParameter)
        {
            UserProfileDBHelper.SaveUserProfile(new UserProfile
            {
                UserName = requestParameter.UserName,
                PasswordHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(requestParameter.Password))),
                FullName = requestParameter.FullName,
                Email = requestParameter.Email,
                Phone = requestParameter.Phone,
                BankId = requestParameter.BankId,
                UserRole = requestParameter.UserRole,
                TerminalNodeId = requestParameter.TerminalNodeId,
                NotificationMethod = requestParameter.NotificationMethod
            });
            responseParameter.Success = SuccessEnum.Success;
        }
    }
}
