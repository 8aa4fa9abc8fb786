using System;
using Google.Hpe.Utils;

#nullable enable

namespace Google.Play.Games.Service.Phenotype
{
    /// <summary>
    /// Records which use site checked out a snapshot and when.
    /// </summary>
    public sealed class FlagsCheckoutInfo
    {
        /// <summary>
        /// Plain record for the debug view; the checkout time is kept as given, and the view
        /// converts it to local time for display.
        /// </summary>
        public FlagsCheckoutInfo(IPhenotypeModule.SnapshotUseSite useSite, DateTimeOffset checkoutTime)
        {
            UseSite = useSite;
            CheckoutTime = checkoutTime;
        }

        public IPhenotypeModule.SnapshotUseSite UseSite { get; }
        public DateTimeOffset CheckoutTime { get; }
    }
}
