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
        /// currency's decimal digits and minimum denomination; what rounding leaves over is left to
        /// the caller.
        /// </summary>
        public static List<decimal> DistributeUniformly(IList<decimal> sums, decimal amount, int decimalDigits, decimal minimumDenomination)
        {
            var shares = sums.Select(_ => 0m).ToList();
            var total = sums.Sum();
            if (total == 0m || amount == 0m)
            {
                return shares;
            }

            for (var i = 0; i < sums.Count; i++)
            {
                if (sums[i] == 0m)
                {
                    continue;
                }
                var share = MoneyRound(amount * sums[i] / total, decimalDigits);
                if (minimumDenomination > 0m)
                {
                    share = MoneyRound(MoneyRound(share / minimumDenomination, 0) * minimumDenomination, decimalDigits);
                }
                shares[i] = share;
            }
            return shares;
        }

        public static string MoneyToStringWithCulture(this decimal value)
        {
            return value.ToString("N", CultureInfo.CurrentCulture);
        }
    }
}
