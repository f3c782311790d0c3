/*
 * Defines event data for two API outcomes: a token refresh, given either as an ApiUser or as
 * separate token values, and a login, carrying either the logged-in user or the exception that
 * ended it.
 */
using System;

namespace VpnCommonFramework.Api
{
    public class OAuthTokenRefreshedEventArgs : EventArgs
    {
        private string _AccessToken;
        private string _RefreshToken;
        private DateTime _AccessTokenExpirationDate;
        private AccountType _accountType = AccountType.Unknown;

        /// <summary>
        /// Only this constructor sets User; once it is non-null the getters read the user's values
        /// and the backing fields are ignored, except where the user's token strings are null.
        /// </summary>
        public OAuthTokenRefreshedEventArgs(ApiUser user)
        {
            User = user;
        }

        public OAuthTokenRefreshedEventArgs()
        {
            AccessToken = string.Empty;
            RefreshToken = string.Empty;
            AccessTokenExpirationDate = DateTime.MinValue;
        }

        public OAuthTokenRefreshedEventArgs(string AccessToken, string RefreshToken, DateTime AccessTokenExpirationDate, AccountType AccountType = AccountType.Unknown)
        {
            this.AccessToken = AccessToken;
            this.RefreshToken = RefreshToken;
            this.AccessTokenExpirationDate = AccessTokenExpirationDate;
            this.AccountType = AccountType;
        }

        /// <summary>
        /// The DateTime and AccountType getters fall back only when User is null, since the ?.
        /// result is null only then; the setters only write the backing field.
        /// </summary>
        public string AccessToken { get => User?.AccessToken ?? _AccessToken; set => _AccessToken = value; }
        public string RefreshToken { get => User?.RefreshToken ?? _RefreshToken; set => _RefreshToken = value; }
        public DateTime AccessTokenExpirationDate { get => User?.AccessTokenExpiration ?? _AccessTokenExpirationDate; set => _AccessTokenExpirationDate = value; }
        public AccountType AccountType { get => User?.AccountType ?? _accountType; set => _accountType = value; }
        public ApiUser User { get; }
    }

    public class LoginResponseEventArgs : EventArgs
    {
        private ApiUser _user;
        private Exception _exception;

        /// <summary>
        /// Each constructor leaves at most one of User and Exception set, and the parameterless one
        /// leaves both null.
        /// </summary>
        public LoginResponseEventArgs()
        {
            _user = null;
            _exception = null;
        }

        public LoginResponseEventArgs(ApiUser User)
        {
            _user = User;
            _exception = null;
        }

        public LoginResponseEventArgs(Exception Exception)
        {
            _user = null;
            _exception = Exception;
        }

        public ApiUser User { get => _user; set => _user = value; }
        public Exception Exception { get => _exception; set => _exception = value; }


    }
}
