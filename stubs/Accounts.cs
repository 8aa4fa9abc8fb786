// Stand-in for the service's accounts module (Google.Hpe.Service.Accounts): the host onboards
// accounts, and others wait on the accounts state.
using System.Collections.Generic;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.Accounts
{
    public interface IAccountsModule
    {
        Observable<AccountsState> AccountsState { get; }
    }

    public sealed record Account(bool IsOnboarded);

    public sealed record AccountsState(IReadOnlyDictionary<string, Account> Accounts);

    public class AccountsModule : IAccountsModule
    {
        public Observable<AccountsState> AccountsState { get; } = new(new AccountsState(new Dictionary<string, Account>()));

        public void Onboard(string accountId)
        {
            var accounts = new Dictionary<string, Account>(AccountsState.Value.Accounts)
            {
                [accountId] = new Account(true)
            };
            AccountsState.Value = new AccountsState(accounts);
        }
    }
}
