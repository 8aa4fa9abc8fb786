using System;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;

#nullable enable

namespace Google.Play.Games.Service.Phenotype
{
    /// <summary>
    /// Encapsulates the feature flags snapshot of a checkout.
    /// </summary>
    /// <remarks>
    /// Must be <see cref="CheckIn"/> once the use site is finished with the flags snapshot.
    /// </remarks>
    public sealed class BattlestarFlagsCheckout
    {
        /// <summary>
        /// The token is opaque here and only ever handed back to the check-in action, so a copy
        /// made for tests checks in under the same token as the real checkout.
        /// </summary>
        private readonly string _checkoutToken;
        private readonly Action<string> _checkInAction;

        public ExperimentFlagSnapshot Snapshot { get; }

        public BattlestarFlagsCheckout(ExperimentFlagSnapshot snapshot, string checkoutToken,
            Action<string> checkInAction)
        {
            // All three are required so that CheckIn can never fail on a missing token or action.
            Snapshot = Require.NotNull(snapshot);
            _checkoutToken = Require.NotNull(checkoutToken);
            _checkInAction = Require.NotNull(checkInAction);
        }

        /// <summary>
        /// Returns a copy of <c>realCheckout</c> but with its <see cref="Snapshot"/> replaced by
        /// <c>fakeExperimentFlagSnapshot</c>. Intended for testing use sites in isolation.
        /// </summary>
        public static BattlestarFlagsCheckout WithFakeSnapshotForTest(
            ExperimentFlagSnapshot fakeExperimentFlagSnapshot, BattlestarFlagsCheckout realCheckout)
        {
            // Shares the token and action, so checking in either this copy or the real checkout
            // releases the same checkout; only one of them should be checked in.
            return new BattlestarFlagsCheckout(fakeExperimentFlagSnapshot, realCheckout._checkoutToken,
                realCheckout._checkInAction);
        }

        /// <summary>
        /// Informs Phenotype that this use site is no longer requiring use of the snapshot.
        /// After calling this method, the snapshot referenced by <see cref="Snapshot"/> is stale. Flags at the current
        /// snapshot at next time they are queried. A use site holding a checkout without calling <see cref="CheckIn"/>
        /// may result in the snapshot it observes never being refreshed.
        /// </summary>
        public void CheckIn()
        {
            // Calling this more than once repeats the action with the same token; nothing here
            // guards against that.
            _checkInAction(_checkoutToken);
        }
    }
}
