/*
 * Turns the stored widget authorization into a Klarna order when nopCommerce processes the
 * payment. The method finds the open widget transaction, takes a lock on the order GUID and reads
 * the row again. It then compares the order total, converted at the row's rate, with the
 * authorized amount; a mismatch resets the row and cancels the authorization. Next it saves the
 * order request and GUID, creates the order and maps each kind of error to a reset, a failure or a
 * message. Finally it sets the payment status from the fraud status and captures at once in
 * authorize-and-capture mode. Each branch that changes the row saves it before returning.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Payments;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

public partial class KlarnaPaymentManager
{
    /// <summary>
    /// Processes widget payment.
    /// </summary>
    /// <param name="request">Request.</param>
    public virtual async Task<ProcessPaymentResult> ProcessWidgetPaymentAsync(ProcessPaymentRequest request)
    {
        KlarnaException? lastError = null;
    
        var result = new ProcessPaymentResult();
    
        var customer = await _customerService.GetCustomerByIdAsync(request.CustomerId);
    
        var settings = await LoadSettingsAsync(request.StoreId);
    
        if (!HasCredentials(settings))
        {
            result.AddError(await GetLocaleStringAsync("Payment.ConfigurationError"));
            return result;
        }
    
        var credentials = GetCredentials(settings);

        // A missing customer skips the lookup and leaves the row null for the token check below.
        var row = customer == null
            ? null
            : await transactionService.GetOpenWidgetTransactionAsync(
                customer.Id, request.StoreId, settings.UseSandbox, (int)settings.Region);

        if (!TokenUsable(row))
        {
            await LogAsync(
                $"Customer {request.CustomerId}, order {request.OrderGuid}: Klarna transaction missing or no longer finalizable. " +
                $"TransactionId={row?.Id}, Status={row?.Status}. The shopper likely ended the Klarna session before confirming the order.");
            result.AddError(await GetLocaleStringAsync("Payment.WidgetSessionExpired"));
            return result;
        }
    
        // The lock is keyed on the order GUID and waits at most KlarnaDefaults.OrderLockWaitMs.
        // The using declaration releases it when the method returns, so every step below runs
        // under it.
        using var orderLock = await KlarnaOrderLock.LockAsync(request.OrderGuid, KlarnaDefaults.OrderLockWaitMs);
    
        if (!orderLock.Entered)
        {
            result.AddError(await GetLocaleStringAsync("Payment.ConfigurationError"));
            return result;
        }

        // The row is read again under the lock, because another call for the same order may have
        // changed it since the first lookup. If the read finds nothing, the earlier copy is kept.
        row = await transactionService.GetByIdAsync(row!.Id) ?? row;

        if (!TokenUsable(row))
        {
            result.AddError(await GetLocaleStringAsync("Payment.WidgetSessionExpired"));
            return result;
        }

        var currency = await _currencyService.GetCurrencyByCodeAsync(row.CurrencyCode);
        // The order total is multiplied by the rate stored on the row and rounded for the row's
        // currency before it is compared with AmountMinor. Example: if this gives 15000 and the
        // row holds 14990, the difference of 10 passes only when
        // KlarnaDefaults.AmountToleranceMinor is 10 or more.
        var expectedMinor = KlarnaMoney.ToMinor(
            await RoundAsync(request.OrderTotal * row.CurrencyRate, currency));
        
        if (Math.Abs(expectedMinor - row.AmountMinor) > KlarnaDefaults.AmountToleranceMinor)
        {
            // The token is read before ResetWidgetTransaction, so the cancel below uses the token
            // the row held before the reset.
            var token = row.AuthorizationToken;
            ResetWidgetTransaction(row);
            
            row.Note =
                $"Order total changed: expected {KlarnaMoney.Format(expectedMinor, row.CurrencyCode)}, actual {KlarnaMoney.Format(row.AmountMinor, row.CurrencyCode)}";
            
            await transactionService.UpdateAsync(row);
    
            // A failed cancel is only logged. The row is already saved, and the total-changed
            // message is returned either way.
            try
            {
                await _klarnaApiClient.CancelAuthorizationAsync(credentials, token!);
            }
            catch (KlarnaException error)
            {
                await LogAsync($"Could not cancel stale Klarna authorization {row.SessionId}: {error.Message}");
            }

            await logger.WarningAsync(
                $"Klarna total mismatch for customer {request.CustomerId}, order {request.OrderGuid}. Auth: {row.Note}");
            
            result.AddError(await GetLocaleStringAsync("Payment.OrderTotalChanged"));
            
            return result;
        }
    
        // Persist the order request (with our order id and notification URL) for order management
        if (string.IsNullOrWhiteSpace(row.OrderRequestJson))
        {
            // The request is built only when empty, so a later attempt on the same authorization
            // keeps the first one. It carries the order GUID, the notification URL with the row's
            // callback secret and the stored address data.
            row.OrderRequestJson = InjectOrderRequestData(
                row.RequestJson, null, request.OrderGuid.ToString(),
                GetNotificationUrl(request.OrderGuid, row.CallbackSecret),
                KlarnaJson.TryDeserialize<KlarnaAuthorizeData>(row.AddressJson));
        }

        // The GUID is saved before Klarna is called, so the row is linked to the order even when
        // creation fails.
        row.OrderGuid = request.OrderGuid;

        await transactionService.UpdateAsync(row);

        KlarnaOrderCreated? created = null;
    
        try
        {
            // Only KlarnaException is caught. Any other exception leaves the method with the GUID
            // already saved.
            created = await CreateOrderFromAuthorizationAsync(row, credentials, KlarnaDefaults.RequestTimeoutSeconds);
        }
        catch (KlarnaException error)
        {
            lastError = error;
        }
    
        if (lastError != null)
        {
            var error = lastError;
            string message;
    
            // The tests run in order, and an error that matches several takes the first: not
            // found, fraud rejection, transient, then 400, conflict or checkout_incomplete, and
            // finally the generic message.
            if (error.IsNotFound)
            {
                ResetWidgetTransaction(row);
                message = await GetLocaleStringAsync("Payment.WidgetSessionExpired");
            }
            else if (error.Mentions(KlarnaStatus.FraudRejected))
            {
                row.Status = KlarnaTransactionStatus.Failed;
                row.AuthorizationToken = null;
                message = await GetLocaleStringAsync("Payment.RejectedByKlarna");
            }
            else if (error.IsTransient)
            {
                // A transient error leaves the status and token as they are; only the note below
                // is written.
                message = await GetLocaleStringAsync("Payment.ConfigurationError");
            }
            else if (error.Status == 400 || error.IsConflict || error.IsCode("checkout_incomplete"))
            {
                // The token is kept from before the reset so the authorization can still be
                // cancelled.
                var staleToken = row.AuthorizationToken;
                ResetWidgetTransaction(row);
                try
                {
                    await _klarnaApiClient.CancelAuthorizationAsync(credentials, staleToken!);
                }
                catch (KlarnaException cancelError)
                {
                    await LogAsync($"Could not cancel Klarna authorization: {cancelError.Message}");
                }
                message = await GetLocaleStringAsync("Payment.OrderTotalChanged");
            }
            else
            {
                message = string.Format(await GetLocaleStringAsync("Payment.ConfigurationErrorWithMessage"), error.Message);
            }

            row.Note = error.Message;

            await transactionService.UpdateAsync(row);

            await logger.ErrorAsync(
                $"Klarna create order error for customer {request.CustomerId}, order {request.OrderGuid}: " +
                $"{KlarnaMoney.Format(row.AmountMinor, row.CurrencyCode)} - {error.Message}", error);

            result.AddError(message);
            return result;
        }
    
        // created is set here because no error was kept. The method type and fraud status are cut
        // to 200 characters.
        result.AuthorizationTransactionId = created!.OrderId;
        result.AuthorizationTransactionCode = KlarnaTextHelper.Truncate(created.AuthorizedPaymentMethod?.Type, 200);
        result.AuthorizationTransactionResult = KlarnaTextHelper.Truncate(created.FraudStatus, 200);
    
        if (KlarnaStatus.Is(created.FraudStatus, KlarnaStatus.FraudRejected))
        {
            row.Status = KlarnaTransactionStatus.Failed;
            row.Note = "Klarna denied the transaction (fraud).";
    
            await transactionService.UpdateAsync(row);
    
            result.AddError(await GetLocaleStringAsync("Payment.RejectedByKlarna"));
    
            return result;
        }

        if (KlarnaStatus.Is(created.FraudStatus, KlarnaStatus.FraudPending))
        {
            // Klarna holds the transaction for manual review.
            result.NewPaymentStatus = PaymentStatus.Pending;
            row.Status = KlarnaTransactionStatus.PendingFraud;
        }
        else
        {
            result.NewPaymentStatus = PaymentStatus.Authorized;
            row.Status = KlarnaTransactionStatus.Authorized;

            // Capture is tried only in authorize-and-capture mode, and only when the fraud status
            // is not pending.
            if (settings.TransactMode == TransactMode.AuthorizeAndCapture)
            {
                var (captured, captureId, failureReason, order) =
                    await AcceptAndCaptureAsync(credentials, created.OrderId, request.OrderGuid.ToString(), null);
    
                if (captured)
                {
                    result.CaptureTransactionId = captureId ?? created.OrderId;
                    result.CaptureTransactionResult = KlarnaStatus.Captured;
                    result.NewPaymentStatus = PaymentStatus.Paid;
    
                    row.Status = KlarnaTransactionStatus.Captured;
                    row.CaptureId = captureId;
    
                    if (order != null)
                    {
                        ApplyOrderSnapshot(row, order);
                    }
                    // If no positive captured amount was recorded, the authorized amount is used.
                    // Example: AmountMinor 15000 with CapturedAmountMinor 0 gives 15000.
                    if (row.CapturedAmountMinor <= 0)
                    {
                        row.CapturedAmountMinor = row.AmountMinor;
                    }
                }
                else
                {
                    // A failed capture leaves the payment Authorized, so the order still goes
                    // through; only the note records the reason.
                    row.Note = $"Klarna order {created.OrderId} authorized but not captured automatically: {failureReason}";
                }
            }
        }
    
        await transactionService.UpdateAsync(row);

        if (showDebugInfo)
        {
            await LogAsync($"Customer {request.CustomerId}, order {request.OrderGuid}, Klarna {created.OrderId}, " +
                           $"Fraud={created.FraudStatus}, Method={created.AuthorizedPaymentMethod?.Type}, Status={result.NewPaymentStatus}: " +
                           $"{KlarnaMoney.Format(row.AmountMinor, row.CurrencyCode)}");
        }
    
        return result;
    }
}
