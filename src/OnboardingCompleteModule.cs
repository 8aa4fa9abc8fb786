using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Utils;
using Google.Play.Games.Observables;

namespace Google.Play.Games.Service.Phenotype
{
    /// <summary>
    /// Module that waits until we have an onboarded account before starting the periodic syncs.
    /// </summary>
    /// <remarks>
    /// Because Phenotype is impacted so much by the account used, we don't want to start periodic syncs until it's
    /// clear what account will be used.
    /// </remarks>
    public class OnboardingCompleteModule : Module<Runnable>
    {
        private readonly IAccountsModule _accountsModule;
        private readonly IPhenotypeModule _phenotypeModuleRef;
        private readonly BuiltScope _operationScope;

        public OnboardingCompleteModule(IAccountsModule accountsModule, IPhenotypeModule phenotypeModuleRef)
            : base(null)
        {
            _accountsModule = Require.NotNull(accountsModule);
            _phenotypeModuleRef = Require.NotNull(phenotypeModuleRef);
            // The wait starts once the module is active; the returned scope is kept only so tests
            // can await it.
            _operationScope = WhenActive().AsyncCall(StartPeriodicSyncsWhenAnyAccountOnboardedAsync);
        }

        private async Task StartPeriodicSyncsWhenAnyAccountOnboardedAsync(CancellationToken cancellationToken)
        {
            // Returns as soon as any account is onboarded, whichever account it is. Cancellation
            // stops the wait before syncs start.
            await _accountsModule.AccountsState.WaitUntil(
                accountsState => accountsState.Accounts.Values.Any(account => account.IsOnboarded), cancellationToken);
            _phenotypeModuleRef.StartPeriodicSyncs();
        }

        public async Task WaitUntilOperationCompletedForTestingAsync()
        {
            await _operationScope;
        }
    }
}
