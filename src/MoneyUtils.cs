using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Brarovo.Front.Api.TorvoNia
{
    /// <summary>
    /// Money rounding, spreading and formatting for cheques.
    /// </summary>
    public static class MoneyUtils
    {
        public static decimal MoneyRound(decimal value, int decimals)
        {
            return Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Spreads amount over the items in proportion to their sums. Each share is rounded to the
        /// currency's decimal digits and minimum denomination; the last item with a sum takes what
        /// rounding left over, so the shares add up to amount.
        /// </summary>
        public static List<decimal> DistributeUniformly(IList<decimal> sums, decimal amount, int decimalDigits, decimal minimumDenomination)
        {
            var shares = sums.Select(_ => 0m).ToList();
            var total = sums.Sum();
            var last = Enumerable.Range(0, sums.Count).LastOrDefault(i => sums[i] != 0m);
            if (total == 0m || amount == 0m)
            {
                return shares;
            }

            var distributed = 0m;
            for (var i = 0; i < sums.Count; i++)
            {
                if (sums[i] == 0m || i == last)
                {
                    continue;
                }
                var share = MoneyRound(amount * sums[i] / total, decimalDigits);
                if (minimumDenomination > 0m)
                {
                    share = MoneyRound(MoneyRound(share / minimumDenomination, 0) * minimumDenomination, decimalDigits);
                }
                shares[i] = share;
                distributed += share;
            }
            shares[last] = amount - distributed;
            return shares;
        }

        public static string MoneyToStringWithCulture(this decimal value)
        {
            return value.ToString("N", CultureInfo.CurrentCulture);
        }
    }
}
