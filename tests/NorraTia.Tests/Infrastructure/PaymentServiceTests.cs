/*
 * Checks that PaymentService.GetOutstandingBalanceAsync goes from a user to the organization of
 * their membership, then to that organization's Stripe subscription and its customer, and sums
 * what remains on that customer's invoices. StripeConfiguration.StripeClient is process-wide, so
 * the test swaps in a client over a canned handler and restores the previous one in finally,
 * whatever the outcome.
 */
using System.Net;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;
using NorraTia.Tests.Application;
using Stripe;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Outstanding balances through PaymentService on the device-side TenantDbContext (EF InMemory),
/// Stripe answered by the test's own handler.
/// </summary>
public class PaymentServiceTests
{
    /// <summary>
    /// The subscription fetch for sub_org returns customer cus_org. Any other request whose query
    /// names cus_org gets one invoice with 2500 remaining, and everything else gets an empty list,
    /// so a nonzero balance proves the service asked for that customer's invoices.
    /// </summary>
    private sealed class Handler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(request.RequestUri!.AbsolutePath == "/v1/subscriptions/sub_org"
                    ? """{"id":"sub_org","object":"subscription","customer":"cus_org"}"""
                    : request.RequestUri.Query.Contains("customer=cus_org")
                        ? """{"object":"list","data":[{"id":"in_1","object":"invoice","amount_remaining":2500}],"has_more":false}"""
                        : """{"object":"list","data":[],"has_more":false}""", Encoding.UTF8, "application/json")
            });
    }

    [Fact]
    public async Task The_balance_includes_the_open_invoices_of_the_users_organization()
    {
        var org = Guid.NewGuid();
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(org);
        var user = new ApplicationUser { Id = Guid.NewGuid(), UserName = "ann@example.org", Email = "ann@example.org" };
        var subscription = OrganizationSubscription.Create(org, Guid.NewGuid(), BillingInterval.Monthly);
        subscription.SetStripeSubscriptionId("sub_org");
        context.AddRange(user, OrganizationMembership.Create(user.Id, org, OrganizationRole.Member, isPrimary: true), subscription);
        await context.SaveChangesAsync();
        // Keeps the current global client so the finally block can put it back for other tests.
        var previous = StripeConfiguration.StripeClient;
        StripeConfiguration.StripeClient = new StripeClient("sk_test_x", httpClient: new SystemNetHttpClient(new HttpClient(new Handler())));
        try
        {
            var result = await new PaymentService(DispatchProxy.Create<IStripeService, StateOrderTests.Quiet>(), context, NullLogger<PaymentService>.Instance)
                .GetOutstandingBalanceAsync(user.Id.ToString());

            Assert.True(result.IsSuccess, result.Error);
            // The invoice's 2500 remaining, in the currency's smallest unit, comes back as 25.00.
            Assert.Equal(25.00m, result.Value);
        }
        finally
        {
            StripeConfiguration.StripeClient = previous;
        }
    }
}
