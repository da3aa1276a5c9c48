using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

public partial class KlarnaPaymentManager : IKlarnaPaymentManager
{
    protected async Task PushOutcomeAsync(KlarnaTransaction row, DateTime? onlyIfBefore = null)
    {
        try
        {
            // Re-fetch rather than trusting the row handed in: the caller's copy can go stale if
            // anything else updated the row in between.
            var latest = await transactionService.GetByIdAsync(row.Id);

            // Callers may pass a timestamp snapshot; if the row has been touched since,
            // bail rather than overwrite the fresher state.
            if (latest is not null && (!onlyIfBefore.HasValue || latest.UpdatedOnUtc < onlyIfBefore.Value))
            {
                await transactionService.UpdateAsync(latest);
            }
        }
        catch (Exception ex)
        {
            await LogAsync($"KlarnaSafeNet-PushOutcome: error updating status for #{row.Id}: {ex.Message}");
        }
    }
}
