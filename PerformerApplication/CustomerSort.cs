/*
 * Orders the customer lists: monitors and studios first, then vip, premium, basic and guest
 * customers, and by nickname (ignoring case) within each tier.
 */
using System;
using System.Collections;
using Common.Chat;

namespace Performer_Application_v5.x
{
    public class CustomerSort : IComparer
    {
        private static readonly string[] tiers = { "monitor", "studio", "vip", "premium", "basic", "guest" };

        public int Compare(object x, object y)
        {
            SysCustomer a = (SysCustomer)x;
            SysCustomer b = (SysCustomer)y;
            int result = Rank(a).CompareTo(Rank(b));
            if (result == 0)
                result = string.Compare(a.NickName, b.NickName, StringComparison.OrdinalIgnoreCase);
            return result;
        }

        private static int Rank(SysCustomer customer)
        {
            int index = Array.IndexOf(tiers, customer.Type);
            return index < 0 ? tiers.Length : index;
        }
    }
}
