// Stand-in for ServiceStack v3 (written from this repository's callers): the authentication
// contracts of ServiceStack.ServiceInterface.Auth that the repository's providers and
// repositories implement, and the session that the host keeps per client.
using System;
using System.Collections.Generic;
using ServiceStack.ServiceInterface.ServiceModel;

namespace ServiceStack.ServiceInterface.Auth
{
    public interface IAuthSession
    {
        string Id { get; set; }
        string UserAuthId { get; set; }
        string UserAuthName { get; set; }
        string UserName { get; set; }
        bool IsAuthenticated { get; set; }
        DateTime CreatedAt { get; set; }
    }

    internal class AuthUserSession : IAuthSession
    {
        public string Id { get; set; }
        public string UserAuthId { get; set; }
        public string UserAuthName { get; set; }
        public string UserName { get; set; }
        public bool IsAuthenticated { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public interface IOAuthTokens
    {
    }

    /// <summary>The authentication request.</summary>
    public class Auth
    {
    }

    public class AuthResponse
    {
        public string UserName { get; set; }
        public string SessionId { get; set; }
        public ResponseStatus ResponseStatus { get; set; }
    }

    /// <summary>An authentication provider; nothing here calls its members.</summary>
    public interface IAuthProvider
    {
    }

    public class UserAuth
    {
        public UserAuth()
        {
            Roles = new List<string>();
        }

        public virtual int Id { get; set; }
        public virtual string UserName { get; set; }
        public virtual string Email { get; set; }
        public virtual string FirstName { get; set; }
        public virtual string LastName { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual List<string> Roles { get; set; }
    }

    public class UserOAuthProvider
    {
    }

    public interface IUserAuthRepository
    {
        bool TryAuthenticate(string userName, string password, out UserAuth userAuth);
    }
}
