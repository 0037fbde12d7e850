#if LORVITOR_UTIL
#else
using System;

namespace PlaybookWizard.Core.Requirements
{
    /// <summary>One typed requirement result.</summary>
    public sealed class ReqResult
    {
        public string Name = "";
        public string Title = "";
        public string Text = "";
        public string Detail = "";
        public ReqState State = ReqState.Unknown;
    }

    /// <summary>The local user's sign-in kind and password age.</summary>
    public sealed class AccountInfo
    {
        public bool MicrosoftAccount;
        public DateTime? PasswordLastSet;
    }
}
#endif
