using System;

namespace L2.Net.Login
{
    /// <summary>The login server refused (message 0x01); Message is its reason, shown to the user.</summary>
    public class LoginException : Exception
    {
        public LoginException(string reason) : base(reason) { }
    }
}
