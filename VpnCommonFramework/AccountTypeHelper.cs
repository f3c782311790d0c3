/*
 * Maps account-type codes, given as an int or as numeric text, onto AccountType; the text form is
 * parsed by Convert.ToInt32 and then goes through the int mapping.
 */
using System;
using System.ComponentModel;

namespace VpnCommonFramework
{
    public enum AccountType
    {
        Free = 0,
        Paid = 1,
        Expired = 2,
        Trial = 3,
        Unknown = 4
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class AccountTypeHelper
    {
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static AccountType StringToAccountType(String accountType)
        {
            // A null string parses as 0 and so gives Free, while non-numeric text throws
            // FormatException.
            return AccountTypeHelper.IntToAccountType(Convert.ToInt32(accountType));
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static AccountType IntToAccountType(int accountType)
        {
            // Codes differ from the enum's own values: 1 and 4 give Trial, 2 gives Paid, 3 gives
            // Expired, and anything outside 0–4 gives Unknown.
            switch (accountType)
            {
                case 0: return AccountType.Free;
                case 1: return AccountType.Trial;
                case 2: return AccountType.Paid;
                case 3: return AccountType.Expired;
                case 4: return AccountType.Trial;
                default: return AccountType.Unknown;
            }
        }
    }
}
