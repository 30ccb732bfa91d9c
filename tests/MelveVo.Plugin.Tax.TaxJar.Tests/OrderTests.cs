/*
 * Tests how paid orders become TaxJar order transactions, and how refunds, cancellations, voids
 * and deletions follow them. Each test creates its own order with Scope.OrderAsync, under a number
 * made unique with a GUID unless one is given. It reports the order either through
 * TaxJarManager.SyncOrderTransactionAsync or through one of the host's admin order actions. It
 * then checks two sides: the generic attributes saved on the order (transaction id and refund
 * ids), and what the TaxJar API process holds, read through Host.ReportedAsync or a DELETE on a
 * refund. All tests share one host and one API process, so data from one test is still there in
 * the next.
 */
using System.Net;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Tax.TaxJar.Domain;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Events;

namespace MelveVo.Plugin.Tax.TaxJar.Tests;

/// <summary>
/// Orders reported to TaxJar (behind the licence check, through TaxJarManager), refunds and deletions through the
/// host's order actions, "tax calculation only", and the rules of transactions.
/// Each test's order: 2 books 40.00 and a T-shirt 25.00 to Los Angeles, 7.50 shipping, 6.50 tax, 79.00 in all.
/// </summary>
[Collection("host")]
public class OrderTests(Host host)
{
    /// <summary>
    /// The order attribute that holds the id TaxJar knows the order transaction by. Tests read it
    /// to see whether the order counts as reported.
    /// </summary>
    private static readonly string TransactionId = TaxJarDefaults.OrderTransactionIdAttribute;
    /// <summary>
    /// The order attribute that holds the refund transaction ids, which are joined with commas when
    /// there are several.
    /// </summary>
    private static readonly string RefundIds = TaxJarDefaults.OrderRefundIdsAttribute;

    /// <summary>
    /// Creates and reports a fresh order inside a scope that ends before returning. Ending the
    /// scope empties the static cache again, so the caller's web requests and new scopes do not see
    /// anything this scope cached.
    /// </summary>
    private async Task<Order> ReportedOrderAsync()
    {
        using var s = new Scope(host);
        var order = await s.OrderAsync();
        await s.Manager.SyncOrderTransactionAsync(order);
        return order;
    }

    /// <summary>
    /// The first sync creates the transaction under the custom order number, with an amount of
    /// 72.50 (subtotal 65.00 plus 7.50 shipping, tax excluded) and 6.50 sales tax. Once the id is
    /// saved on the order, a second sync updates that transaction instead of creating another.
    /// </summary>
    [Fact]
    public async Task OrderReported_CreatedThenUpdated_TransactionIdKept()
    {
        using var s = new Scope(host);
        var order = await s.OrderAsync();
        var (created, error) = await s.Manager.SyncOrderTransactionAsync(order);
        Assert.Null(error);
        Assert.Equal((order.CustomOrderNumber, 72.50m, 6.50m), (created.TransactionId, created.Amount, created.SalesTax));
        Assert.Equal(order.CustomOrderNumber, await s.AttributeAsync(order, TransactionId));

        // Only the in-memory order changes. The update must carry the new 7.00 tax both in the
        // manager's result and in what the API now keeps.
        order.OrderTax = 7m;
        Assert.Equal(7m, (await s.Manager.SyncOrderTransactionAsync(order)).TransactionResult.SalesTax);
        Assert.Equal(7m, (decimal)(await host.ReportedAsync(order.CustomOrderNumber))["sales_tax"]);
    }

    [Fact]
    public async Task OrderRefunded_RefundReported()
    {
        var order = await ReportedOrderAsync();
        // The admin refund action with amount=20 must report a refund and save its id on the
        // order.
        await host.Web.PostAsync($"/Admin/Orders/{order.Id}/refund?amount=20", null);

        using var s = new Scope(host);
        var refundId = await s.AttributeAsync(order, RefundIds);
        Assert.StartsWith(order.CustomOrderNumber + "-", refundId);
        // The API answers OK to deleting the refund only if it holds a refund with that id, so
        // this proves the refund was reported. It also removes that refund.
        Assert.Equal(HttpStatusCode.OK, (await host.Api.DeleteAsync("transactions/refunds/" + refundId)).StatusCode);
    }

    [Fact]
    public async Task OrderCancelledVoidedOrDeleted_TransactionAndRefundsDeleted()
    {
        // Each operation gets its own reported order with one refund, so every pass starts with a
        // transaction and a refund to remove.
        foreach (var operation in new[] { "cancel", "void", "delete" })
        {
            var order = await ReportedOrderAsync();
            string refundId;
            using (var s = new Scope(host))
            {
                // The refund goes straight through the manager so that a refund id exists before
                // the admin action runs.
                await s.Manager.RefundOrderTransactionAsync(order, 10);
                refundId = await s.AttributeAsync(order, RefundIds);
            }

            await host.Web.PostAsync($"/Admin/Orders/{order.Id}/{operation}", null);

            // ReportedAsync gets null when the API refuses the empty update, which means the order
            // transaction is gone.
            Assert.Null(await host.ReportedAsync(order.CustomOrderNumber));
            // A 404 on the refund shows the admin action deleted the refund too, not only the
            // order.
            Assert.Equal(HttpStatusCode.NotFound, (await host.Api.DeleteAsync("transactions/refunds/" + refundId)).StatusCode);
            using (var s = new Scope(host))
                Assert.Null(await s.AttributeAsync(order, TransactionId));
        }
    }

    /// <summary>
    /// The refunded and voided events are published directly, without the admin pages. With the
    /// flag set, no refund id may be saved and the transaction must survive the void.
    /// </summary>
    [Fact]
    public async Task TaxCalculationOnly_NoRefundNoDeletion()
    {
        var order = await ReportedOrderAsync();
        using var s = new Scope(host);
        // The flag is set on the settings object resolved from this scope and is never saved, so
        // it lasts only as long as that object.
        s.Settings.TaxCalculationOnly = true;
        await s.Get<IEventPublisher>().PublishAsync(new OrderRefundedEvent(order, 10));
        await s.Get<IEventPublisher>().PublishAsync(new OrderVoidedEvent(order));

        Assert.Null(await s.AttributeAsync(order, RefundIds));
        Assert.NotNull(await host.ReportedAsync(order.CustomOrderNumber));
    }

    [Fact]
    public async Task TransactionId_CleanedFromOrderNumber_OrOrderId_AtMost100()
    {
        using var s = new Scope(host);
        var guid = Guid.NewGuid().ToString("N");
        // Creates an order with the given custom number, syncs it, and returns the transaction id
        // that was reported.
        async Task<(Order Order, string Id)> Report(string number)
        {
            var order = await s.OrderAsync(number);
            return (order, (await s.Manager.SyncOrderTransactionAsync(order)).TransactionResult.TransactionId);
        }

        // "#NY/{guid}#" becomes "NY-{guid}": the leading and trailing '#' are dropped and the '/'
        // becomes '-'.
        Assert.Equal("NY-" + guid, (await Report($"#NY/{guid}#")).Id);
        // "#/#" cleans down to nothing, so the transaction id falls back to the order's database
        // id.
        var (bare, id) = await Report("#/#");
        Assert.Equal(bare.Id.ToString(), id);
        // A 32-character GUID plus 100 'x' is cut to 100 characters, which keeps the GUID and 68
        // 'x'.
        Assert.Equal(guid + new string('x', 68), (await Report(guid + new string('x', 100))).Id);
    }

    [Fact]
    public async Task SalesTax_SharedByTaxableLinesWithRounding_FeeLineExempt()
    {
        using var s = new Scope(host);
        // The 1.00 tax is shared between the taxable lines by their amounts. Books get 40/65 of
        // 1.00, which is 0.6154 rounded to 0.62, and the T-shirt takes the remaining 0.38. The
        // 2.50 payment fee line gets 0 under code 99999. The amount is 65.00 + 7.50 + 2.50 =
        // 75.00.
        var order = await s.OrderAsync(tax: 1.00m, fee: 2.50m);
        await s.Manager.SyncOrderTransactionAsync(order);

        var reported = await host.ReportedAsync(order.CustomOrderNumber);
        var lines = reported["line_items"].AsArray();
        Assert.Equal([0.62m, 0.38m, 0m], lines.Select(line => (decimal)line["sales_tax"]));
        Assert.Equal(["81100", "20010", "99999"], lines.Select(line => (string)line["product_tax_code"]));
        Assert.Equal((75m, 7.50m, 1m), ((decimal)reported["amount"], (decimal)reported["shipping"], (decimal)reported["sales_tax"]));
    }

    [Fact]
    public async Task Refunds_ProportionalOrFullWithLines_IdsKept_NoneBeforeReporting()
    {
        using var s = new Scope(host);
        var order = await s.OrderAsync();
        // Before the order is synced there is no transaction to refund against, so the manager
        // returns the default result.
        Assert.Equal(default, await s.Manager.RefundOrderTransactionAsync(order, 10));

        await s.Manager.SyncOrderTransactionAsync(order);
        // 39.50 is half of the 79.00 order total, so the refund is half of the 72.50 amount
        // (36.25) and half of the 6.50 tax (3.25), both negative. A partial refund like this
        // carries no line items.
        var (half, _) = await s.Manager.RefundOrderTransactionAsync(order, 39.50m);
        await Task.Delay(5); //refund ids end with the time in milliseconds
        // 79.00 is the whole total, so the full negative amount and tax are reported, along with
        // the lines. Their unit prices are −20.00 (40.00 for two books) and −25.00.
        var (full, _) = await s.Manager.RefundOrderTransactionAsync(order, 79m);

        Assert.Equal((-36.25m, -3.25m), (half.Amount, half.SalesTax));
        Assert.Equal((-72.50m, -6.50m), (full.Amount, full.SalesTax));
        Assert.Equal($"{half.TransactionId},{full.TransactionId}", await s.AttributeAsync(order, RefundIds));

        // Deleting a refund answers with its JSON, so reading a refund here also removes it from
        // the API.
        async Task<JsonNode> Refund(string id) =>
            JsonNode.Parse(await (await host.Api.DeleteAsync("transactions/refunds/" + id)).Content.ReadAsStringAsync())["refund"];
        Assert.Null((await Refund(half.TransactionId))["line_items"]);
        Assert.Equal([-20m, -25m], (await Refund(full.TransactionId))["line_items"].AsArray().Select(line => (decimal)line["unit_price"]));
    }

    [Fact]
    public async Task AlreadyReportedOrAlreadyDeleted_TakenAsDone()
    {
        using var s = new Scope(host);
        var attributes = s.Get<IGenericAttributeService>();
        var order = await s.OrderAsync();
        await s.Manager.SyncOrderTransactionAsync(order);

        //the id forgotten: TaxJar answers 422 to the creation, and the order is updated
        await attributes.SaveAttributeAsync<string>(order, TransactionId, null);
        // The tax changes so that the result shows the update went through after the failed
        // creation.
        order.OrderTax = 5m;
        var (again, error) = await s.Manager.SyncOrderTransactionAsync(order);
        Assert.Equal((5m, null), (again.SalesTax, error));
        Assert.Equal(order.CustomOrderNumber, await s.AttributeAsync(order, TransactionId));

        //gone from TaxJar already: 404 for the order and an unknown refund, the ids are cleared all the same
        await host.Api.DeleteAsync("transactions/orders/" + order.CustomOrderNumber);
        // An id the API has never seen is saved as the order's refund list. Deleting the
        // transaction must still succeed and clear the ids.
        await attributes.SaveAttributeAsync(order, RefundIds, "unknown-refund");
        Assert.Equal((true, null), await s.Manager.DeleteOrderTransactionAsync(order, TaxRequestType.Void));
        Assert.Null(await s.AttributeAsync(order, TransactionId));
    }
}
