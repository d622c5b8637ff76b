/*
 * Registers a user profile after refusing a user name already taken. The password is stored as a
 * random salt and a PBKDF2-SHA256 hash of it, joined by a colon.
 */
using System;
using System.Security.Cryptography;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.UserMessages;
using Framework.Core;
using Framework.Definitions;
using SOLRANEX.DBHelper;

namespace SOLRANEX.UserManagement
{
    /// <summary>Stores a user profile with a salted PBKDF2 hash of the password (salt:hash, hex); a user name that is taken is refused.</summary>
    public class RegisterUser : TransformOperationBase<RegisterUserReq, RegisterUserRes>
    {
        protected override void ValidateRequest(RegisterUserReq requestParameter)
        {
            // The lookup includes deleted profiles, so the name of a deleted user cannot be
            // registered again.
            if (UserProfileDBHelper.GetUserProfileWithDeletedByUserName(requestParameter.UserName) != null)
            {
                throw new SOLRANEXBusinessException("The Username is already used before");
            }
        }

        protected override void Execute(RegisterUserReq requestParameter, RegisterUserRes responseParameter)
        {
            // A fresh 16-byte salt for each user makes equal passwords give different stored
            // values.
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            // 100,000 iterations give a 32-byte key. Convert.ToHexString writes upper-case hex, so
            // the stored text is 32 salt characters, a colon and 64 hash characters, 97 in all.
            UserProfileDBHelper.SaveUserProfile(new UserProfile
            {
                UserName = requestParameter.UserName,
                PasswordHash = Convert.ToHexString(salt) + ":" + Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(requestParameter.Password, salt, 100000, HashAlgorithmName.SHA256, 32)),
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
