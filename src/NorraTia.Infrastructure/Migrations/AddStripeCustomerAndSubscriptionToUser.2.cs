using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorraTia.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddStripeCustomerAndSubscriptionToUser : Migration
    {
    }
}
