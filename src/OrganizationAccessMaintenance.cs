namespace PasswordVault.Server;

/// <summary>
/// Sweeps each live organization's governance once a minute, so temporary grants that expire are
/// disabled even when no request touches the organization.
/// </summary>
public sealed class OrganizationAccessMaintenance(Store store, VaultService vault, ILogger<OrganizationAccessMaintenance> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        do
        {
            foreach (var scope in store.Run(tx => tx.List<Scope>("scope").Where(s => s.Kind == "organization" && !s.Deleted).Select(s => s.Id).ToArray()))
            {
                // One organization's failure is logged and does not stop the others.
                try { vault.MaintainOrganizationAccess(scope); }
                catch (Exception e) { logger.LogError("Access maintenance of {Scope} failed with {ExceptionType}", scope, e.GetType().Name); }
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
