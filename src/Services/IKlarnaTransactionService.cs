using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services
{
	/// <summary>
	/// Declares storage for KlarnaTransaction rows: insert, update, and lookups by row id, Klarna
	/// order id, hosted session id, order GUID or store order id. The list queries select rows by
	/// time bounds and limit the result with maxCount. AbandonStaleAsync takes separate cutoffs for
	/// token age and session age, and it returns an int.
	/// </summary>
	public interface IKlarnaTransactionService
	{
		Task InsertAsync(KlarnaTransaction transaction);
		Task UpdateAsync(KlarnaTransaction transaction);
		Task<KlarnaTransaction> GetByIdAsync(int id);
		Task<KlarnaTransaction> GetByKlarnaOrderIdAsync(string klarnaOrderId);
		Task<KlarnaTransaction> GetByHppSessionIdAsync(string hppSessionId);
		Task<IList<KlarnaTransaction>> GetByOrderGuidAsync(Guid orderGuid);
		Task<IList<KlarnaTransaction>> GetByOrderIdAsync(int orderId);
		Task<KlarnaTransaction> GetOpenWidgetTransactionAsync(int customerId, int storeId, bool isTest, int regionId);
		/// <summary>
		/// The exceptId parameter names one row that stays untouched while the customer's other
		/// open widget rows for that store are abandoned.
		/// </summary>
		Task AbandonOpenWidgetTransactionsAsync(int customerId, int storeId, int exceptId);
		Task<IList<KlarnaTransaction>> GetOrphanCandidatesAsync(DateTime beforeUtc, int maxCount);
		Task<IList<KlarnaTransaction>> GetOpenHppAsync(DateTime fromUtc, DateTime toUtc, int maxCount);
		Task<IList<KlarnaTransaction>> GetPendingFraudAsync(DateTime beforeUtc, int maxCount);
		Task<IList<KlarnaTransaction>> GetExpiringAsync(DateTime untilUtc, int maxCount);
		Task<int> AbandonStaleAsync(DateTime tokenBeforeUtc, DateTime sessionBeforeUtc);
	}
}
