/*
 * Runs the purchase and equip flows of the studio panel: loading store plans, opening browser
 * checkout pages for plans and market items, toggling owned items or the standard pointer, and
 * reloading the market. Each async flow captures pipAccount first and drops its result if the
 * account changed or the object was disposed while awaiting. Busy flags are set before the await
 * and cleared in finally, followed by a re-render. After a checkout page opens, a one-shot
 * Activated handler resyncs the account when the panel regains focus.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SysImage = System.Windows.Controls.Image;

namespace PeldaRo {
internal sealed partial class Studio : IDisposable {
	private async void LoadStorePlans() {
		var account = pipAccount;
		if (account == null) return;
		storeLoading = true;
		try {
			var plans = await account.ReadPlans();
			// Plans are kept only if the account that requested them is still current, so a late
			// reply cannot overwrite another account's plans.
			if (account == pipAccount) storePlans = plans;
		} catch (Exception) {
			// On failure no plans are stored; storeRetryAt is set one minute ahead.
			storeRetryAt = DateTime.UtcNow.AddMinutes(1);
		} finally {
			storeLoading = false;
			if (!disposed) RenderBuyApp();
		}
	}

	private async void BuyPlan(StorePlan plan) {
		var account = pipAccount;
		// A plan checkout starts only for an unlicensed account and never while another is in
		// progress.
		if (account == null || !account.Unlicensed || planCheckout || plan == null) return;
		planCheckout = true;
		buyAppMessage = null;
		RenderBuyApp();
		try {
			var method = await ChoosePayMethod(account);
			if (method == null || disposed || account != pipAccount) return;
			// Plan orders follow the same key-reuse rule as market orders, keyed by offer, profile
			// and payment method.
			if (planOrderOffer != plan.offerId || planOrderAccount != account.Profile || planOrderMethod != method) { planOrderOffer = plan.offerId; planOrderAccount = account.Profile; planOrderMethod = method; planOrderKey = Guid.NewGuid().ToString("D"); }
			var link = await account.OpenPlanOrder(plan.offerId, planOrderKey, method);
			if (disposed || account != pipAccount) return;
			Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
			buyAppMessage = method == PayCrypto ? "BuyAppCryptoOpened" : "BuyAppOpened";
			if (method == PayCrypto) WatchCryptoPurchase(() => account != pipAccount || account.BaseLicenseCurrent);
			EventHandler returned = null;
			// The handler unsubscribes itself, so the resync runs only on the first activation
			// after the page opens.
			returned = delegate { Panel.Activated -= returned; if (!disposed && account == pipAccount) SyncPipAccount(); };
			Panel.Activated += returned;
		} catch (PipHttpError e) {
			if (account != pipAccount) return;
			// An already-owned license is not an error: the message is cleared and the account
			// resynced so the owned state shows.
			if (e.Code == "license_already_owned") { buyAppMessage = null; SyncPipAccount(); }
			else buyAppMessage = e.Code == "purchase_pending" ? "BuyAppPending" : "BuyAppError";
		} catch (Exception) {
			if (account == pipAccount) buyAppMessage = "BuyAppError";
		} finally {
			planCheckout = false;
			if (!disposed) RenderBuyApp();
		}
	}

	private async void ApplyPointerSlot(int index) {
		// A negative index clears the pointer slot with a DELETE and null sku; otherwise the sku
		// at that index is PUT.
		await ChangeMarket(index < 0 ? "DELETE" : "PUT", "POINTER", index < 0 ? null : pointerSkus[index], false);
	}

	private async void RetryMarketAfterDelivery() {
		int[] delays = { 2, 5, 10 };
		// marketRetries advances on each call, so waits are 2, 5, then 10 seconds, and a fourth
		// call returns at once.
		if (marketRetries >= delays.Length) return;
		await Task.Delay(delays[marketRetries++] * 1000);
		// The reload runs only if the market is still offline and no other market change is busy.
		if (!disposed && !marketBusy && inventory != null && inventory.offline) ReloadMarket();
	}

	private async void MarketAction(MarketItem item) {
		var account = pipAccount;
		if (!CanBuy(item) || checkoutBusy) return;
		checkoutBusy = true;
		RenderMarket();
		try {
			var method = await ChoosePayMethod(account);
			if (method == null || disposed || account != pipAccount) return;
			// Repeated taps reuse one order key; a new one is minted only when the
			// offer, item, profile or payment method changes.
			if (pendingOffer != item.offerId || pendingOrderSku != item.sku || pendingOrderProfile != account.Profile || pendingOrderMethod != method) {
				pendingOffer = item.offerId; pendingOrderSku = item.sku;
				pendingOrderProfile = account.Profile; pendingOrderMethod = method;
				pendingOrderKey = Guid.NewGuid().ToString("D");
			}
			var link = await account.OpenMarketOrder(item, pendingOrderKey, method);
			if (disposed || account != pipAccount) return;
			Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
			if (method == PayCrypto) {
				marketFeedback = "MarketCryptoOpened";
				// The sku is copied so the watch checks the collection for this exact item.
				var sku = item.sku;
				WatchCryptoPurchase(() => account != pipAccount || inventory != null && inventory.collection != null && inventory.collection.items.Contains(sku));
			}
			EventHandler returned = null;
			returned = delegate {
				Panel.Activated -= returned;
				if (!disposed && account == pipAccount) SyncPipAccount();
			};
			Panel.Activated += returned;
		} catch (Exception) {
			if (account == pipAccount) marketFeedback = "MarketError";
		} finally {
			checkoutBusy = false;
			if (!disposed) RenderMarket();
		}
	}

	private async void MarketUse() {
		if (marketSku == StandardPointer) {
			UseStandardPointer(!StandardPointerActive());
			return;
		}
		var item = SelectedProduct();
		// An equipped cursor while the system-cursor preference is on turns off the standard
		// pointer instead of unequipping.
		if (item != null && item.category == "CURSOR" && prefs.SystemCursor && Equipped(item)) {
			UseStandardPointer(false);
			return;
		}
		// Equipped items can always be removed; unequipped ones must also be renderable.
		if (item == null || !MarketUsable || !InventoryEditable || !Owned(item) || !Equipped(item) && !CanRenderProduct(item.sku)) return;
		await ChangeMarket(Equipped(item) ? "DELETE" : "PUT", item.slot, item.sku, true);
	}

	private async void ReloadMarket() {
		await ChangeMarket("GET", null, null, false);
	}
}
}
