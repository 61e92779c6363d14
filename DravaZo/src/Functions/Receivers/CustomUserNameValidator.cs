/*
 * Checks the user name and password of an incoming web service call against the single pair given
 * at construction, and logs and rejects any call that does not match both.
 */
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;

namespace DravaZo.Functions.Receivers
{
    public class CustomUserNameValidator : UserNamePasswordValidator
    {
        private string UserName;
        private string Password;

        public CustomUserNameValidator(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public override void Validate(string userName, string password)
        {
            if (userName == null || password == null)
            {
                // Null credentials are rejected before any comparison is made.
                throw new System.ArgumentNullException();
            }

            // The == comparison is ordinal and case-sensitive, so a user name that differs only in
            // case fails.
            if (!((userName == UserName) && (password == Password)))
            {
                Log.Instance.Error("The Web Service Reciever was called with an Incorrect Username or Password.");

                throw new SecurityTokenException("The Web Service Reciever was called with an Incorrect Username or Password.");
            }

            return;
        }
    }

}
