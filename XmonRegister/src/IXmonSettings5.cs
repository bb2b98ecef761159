namespace XmonRegister
{
    using System;

    /// <summary>
    /// Exchange settings the product needs: the content filter's quarantine mailbox, and the rights of
    /// the account the product uses to reach mailboxes (each right setter appends errors to strError).
    /// </summary>
    public interface IXmonSettings5
    {
        /// <summary>The quarantine mailbox, or "" when none is set or it cannot be read.</summary>
        string GetQuarantineMailbox();
        bool SetQuarantineMailbox(string strQuarantineMailbox);
        /// <summary>Grants strUserName application impersonation (and on Exchange 2010 and later a throttling policy without EWS limits).</summary>
        bool SetImpersonationRights(String strUserName, ref String strError);
        /// <summary>Grants strUserName full access to every user and shared mailbox (and on Exchange 2010 and later a throttling policy without EWS limits).</summary>
        bool SetDelegationRights(String strUserName, ref String strError);
    }
}
