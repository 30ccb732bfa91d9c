/*
 * Keeps TaxJar transactions in step with the store's order lifecycle and saves tax exemption types
 * posted from the admin customer and customer role forms. Placed, paid and completed orders go
 * through SyncOrderAsync, which acts only when the event matches the configured
 * TransactionSyncEvent and the license status is readable and not expired. Cancelled, voided and
 * deleted orders remove the transaction, and refunds report the event's amount. Each order path
 * first checks that the plugin is active and that TaxCalculationOnly is off. Debug messages reach
 * the logger only while showDebugInfo is set.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Events;
using Nop.Core.Http.Extensions;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Security;
using Nop.Services.Tax;
using Nop.Web.Areas.Admin.Models.Customers;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Models;
using MelveVo.Plugin.Tax.TaxJar.Domain;
using MelveVo.Plugin.Tax.TaxJar.Logger;

namespace MelveVo.Plugin.Tax.TaxJar.Services
{
    /// <summary>
    /// Represents plugin event consumer
    /// </summary>
    public class EventConsumer :
        IConsumer<EntityDeletedEvent<Order>>,
        IConsumer<ModelReceivedEvent<BaseNopModel>>,
        IConsumer<OrderPaidEvent>,
        IConsumer<OrderPlacedEvent>,
        IConsumer<OrderRefundedEvent>,
        IConsumer<OrderStatusChangedEvent>,
        IConsumer<OrderVoidedEvent>
    {
        #region Fields

        protected readonly TaxJarManager _taxJarManager;
        protected readonly TaxJarSettings _taxJarSettings;
        protected readonly ICustomerService _customerService;
        protected readonly IGenericAttributeService _genericAttributeService;
        protected readonly IHttpContextAccessor _httpContextAccessor;
        protected readonly IPermissionService _permissionService;
        protected readonly ITaxPluginManager _taxPluginManager;
        protected readonly ZENDATRALogger _zendatraLogger;
        /// <summary>
        /// License status source, read in SyncOrderAsync before any transaction is synced.
        /// </summary>
        protected readonly TestDataPlugin _vsn;

        #endregion

        #region Ctor

        public EventConsumer(TaxJarManager taxJarManager,
            TaxJarSettings taxJarSettings,
            ICustomerService customerService,
            IGenericAttributeService genericAttributeService,
            IHttpContextAccessor httpContextAccessor,
            IPermissionService permissionService,
            ITaxPluginManager taxPluginManager,
            ZENDATRALogger zendatraLogger,
            TestDataPlugin vsn)
        {
            _taxJarManager = taxJarManager;
            _taxJarSettings = taxJarSettings;
            _customerService = customerService;
            _genericAttributeService = genericAttributeService;
            _httpContextAccessor = httpContextAccessor;
            _permissionService = permissionService;
            _taxPluginManager = taxPluginManager;
            _zendatraLogger = zendatraLogger;
            _vsn = vsn;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Log a message when showDebugInfo is enabled
        /// </summary>
        /// <param name="message">Message</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        protected async Task LogMessageAsync(string message)
        {
            // With showDebugInfo off, every message from the handlers is dropped silently,
            // including the skip and sync results.
            if (_taxJarSettings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Check reporting skip and log a message
        /// </summary>
        /// <param name="order">Order</param>
        /// <param name="eventName">Event name</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        protected async Task<bool> IsOrderReportingSkippedAsync(Order order, string eventName)
        {
            // A true result means "stop": with TaxCalculationOnly on, handlers compute tax but
            // report nothing to TaxJar, and the skip is logged under the caller's event name.
            if (!_taxJarSettings.TaxCalculationOnly)
                return false;

            await LogMessageAsync($"{eventName}. Order #{order.Id} (Number: {order.CustomOrderNumber}). Skip reporting.");

            return true;
        }

        /// <summary>
        /// Sync an order transaction and log a message
        /// </summary>
        /// <param name="order">Order</param>
        /// <param name="syncEvent">Transaction sync event</param>
        /// <param name="eventName">Event name</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        protected async Task SyncOrderAsync(Order order, TransactionSyncEvent syncEvent, string eventName)
        {
            // Only one sync event is active at a time; for example, with the setting on OrderPaid,
            // an OrderPlaced call returns here before any database lookup.
            if (order == null || _taxJarSettings.TransactionSyncEvent != syncEvent)
                return;

            // The order's customer is loaded so the activity check can take that customer into
            // account; the other handlers check activation without a customer.
            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
            if (!await _taxPluginManager.IsPluginActiveAsync(TaxJarDefaults.SystemName, customer))
                return;

            if (await IsOrderReportingSkippedAsync(order, eventName))
                return;

            // The license gate runs after the cheaper checks so the license source is queried only
            // when a sync would really happen.
            try
            {
                var status = await _vsn.GetLicenseStatusAsync();

                // Expired and trial-expired licenses end the sync quietly, with nothing logged.
                if (status == LicenseStatus.Expired || status == LicenseStatus.TrialExpired)
                {
                    return;
                }
            }
            catch
            {
                // Any failure while reading the license status is treated like an expired license:
                // no sync, no log, no exception to the event publisher.
                return;
            }

            // The manager returns either a transaction, an error text, or neither; the log line
            // below reports whichever is present.
            var (transaction, error) = await _taxJarManager.SyncOrderTransactionAsync(order);
            // When both the transaction and the error are empty, a note is appended that another
            // thread may already have handled the sync.
            await LogMessageAsync($"{eventName}. Order #{order.Id} (Number: {order.CustomOrderNumber}). TaxJar Transaction Sync. Id: {transaction?.TransactionId}, Amount: {transaction?.Amount}, Tax: {transaction?.SalesTax}. {error}" +
                (transaction == null && string.IsNullOrEmpty(error) ? "It's possible that the sync event was handled by another thread." : string.Empty));
        }

        #endregion

        #region Methods

        /// <summary>
        /// Handle model received event
        /// </summary>
        /// <param name="eventMessage">Event message</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task HandleEventAsync(ModelReceivedEvent<BaseNopModel> eventMessage)
        {
            // Only the customer and customer role edit forms carry the exemption field; any other
            // model posted in the admin area is ignored.
            if (eventMessage.Model is not (CustomerModel or CustomerRoleModel))
                return;

            // Both branches are cast to BaseEntity so one generic attribute save below works for
            // either a customer or a role.
            var entity = eventMessage.Model is CustomerModel customerModel
                    ? (BaseEntity)await _customerService.GetCustomerByIdAsync(customerModel.Id)
                    : await _customerService.GetCustomerRoleByIdAsync(((CustomerRoleModel)eventMessage.Model).Id);
            // If no stored entity matches the model's Id, there is nothing to attach the attribute
            // to.
            if (entity == null)
                return;

            if (!await _taxPluginManager.IsPluginActiveAsync(TaxJarDefaults.SystemName))
                return;

            // The exemption type is saved only when the current user may access the admin panel.
            if (!await _permissionService.AuthorizeAsync(StandardPermission.Security.ACCESS_ADMIN_PANEL))
                return;

            // The value is read straight from the posted form, because the admin models have no
            // property for it.
            var (isExemptionType, exemptionType) = await _httpContextAccessor.HttpContext.Request.TryGetFormValueAsync(TaxJarDefaults.ExemptionTypeAttribute);
            // A missing or empty field leaves any stored exemption type unchanged.
            if (isExemptionType && !StringValues.IsNullOrEmpty(exemptionType))
            {
                var exemptionTypeString = exemptionType.ToString();
                // A value outside the known exemption types is replaced by null, so it is saved as
                // null rather than kept as posted.
                if (!TaxJarDefaults.ExemptionTypes.Contains(exemptionTypeString))
                    exemptionTypeString = null;

                await _genericAttributeService.SaveAttributeAsync(entity, TaxJarDefaults.ExemptionTypeAttribute, exemptionTypeString);
            }
        }

        /// <summary>
        /// Handle order placed event
        /// </summary>
        /// <param name="eventMessage">Event message</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task HandleEventAsync(OrderPlacedEvent eventMessage)
        {
            await SyncOrderAsync(eventMessage.Order, TransactionSyncEvent.OrderPlaced, "Order placed");
        }

        /// <summary>
        /// Handle order paid event
        /// </summary>
        /// <param name="eventMessage">Event message</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task HandleEventAsync(OrderPaidEvent eventMessage)
        {
            await SyncOrderAsync(eventMessage.Order, TransactionSyncEvent.OrderPaid, "Order paid");
        }

        /// <summary>
        /// Handle order status changed event
        /// </summary>
        /// <param name="eventMessage">Event message</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task HandleEventAsync(OrderStatusChangedEvent eventMessage)
        {
            var order = eventMessage.Order;
            if (order == null)
                return;

            // A completed order goes through the same sync path as placed and paid, so it syncs
            // only when the setting is OrderCompleted.
            if (order.OrderStatus == OrderStatus.Complete)
            {
                await SyncOrderAsync(order, TransactionSyncEvent.OrderCompleted, "Order completed");

                // The return keeps a completed order from reaching the cancellation branch.
                return;
            }

            // Only Complete and Cancelled get handling; every other status change is ignored.
            if (order.OrderStatus != OrderStatus.Cancelled)
                return;

            if (!await _taxPluginManager.IsPluginActiveAsync(TaxJarDefaults.SystemName))
                return;

            if (await IsOrderReportingSkippedAsync(order, "Order cancelled"))
                return;

            // A cancellation removes the order's transaction, tagged as a cancellation request.
            await _taxJarManager.DeleteOrderTransactionAsync(order, TaxRequestType.OrderCancelled);
        }

        /// <summary>
        /// Handle order refunded event
        /// </summary>
        /// <param name="eventMessage">Event message</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task HandleEventAsync(OrderRefundedEvent eventMessage)
        {
            if (eventMessage.Order == null)
                return;

            if (!await _taxPluginManager.IsPluginActiveAsync(TaxJarDefaults.SystemName))
                return;

            if (await IsOrderReportingSkippedAsync(eventMessage.Order, "Order refunded"))
                return;

            // The refunded amount comes from the event, so a partial refund reports only that
            // amount rather than the order total.
            await _taxJarManager.RefundOrderTransactionAsync(eventMessage.Order, eventMessage.Amount);
        }

        /// <summary>
        /// Handle order voided event
        /// </summary>
        /// <param name="eventMessage">Event message</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task HandleEventAsync(OrderVoidedEvent eventMessage)
        {
            if (eventMessage.Order == null)
                return;

            if (!await _taxPluginManager.IsPluginActiveAsync(TaxJarDefaults.SystemName))
                return;

            if (await IsOrderReportingSkippedAsync(eventMessage.Order, "Order voided"))
                return;

            // Voiding removes the transaction in the same way as a cancellation, but tagged as a
            // void request.
            await _taxJarManager.DeleteOrderTransactionAsync(eventMessage.Order, TaxRequestType.Void);
        }

        /// <summary>
        /// Handle entity deleted event
        /// </summary>
        /// <param name="eventMessage">Event message</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task HandleEventAsync(EntityDeletedEvent<Order> eventMessage)
        {
            if (eventMessage.Entity == null)
                return;

            if (!await _taxPluginManager.IsPluginActiveAsync(TaxJarDefaults.SystemName))
                return;

            if (await IsOrderReportingSkippedAsync(eventMessage.Entity, "Order deleted"))
                return;

            // Deleting the order entity also removes its transaction, tagged as an order deletion.
            await _taxJarManager.DeleteOrderTransactionAsync(eventMessage.Entity, TaxRequestType.OrderDeleted);
        }

        #endregion
    }
}
