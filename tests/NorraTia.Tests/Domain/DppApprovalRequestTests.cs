/*
 * Checks that Resubmit clears both the earlier approval and the earlier rejection on a
 * DppApprovalRequest that needs two approvals. The same two users can then act again, and their
 * two new approvals make the request approved.
 */
using NorraTia.Domain.Entities.Dpp;

namespace NorraTia.Tests.Domain;

public class DppApprovalRequestTests
{
    [Fact]
    public void After_resubmit_earlier_approvers_may_act_again_and_reach_the_required_approvals()
    {
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        var request = DppApprovalRequest.Create(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), requiredApprovals: 2);
        request.Approve(first);
        request.Reject(second, "Wrong photo");

        request.Resubmit("New photo");

        Assert.False(request.HasUserActioned(first));
        Assert.False(request.HasUserActioned(second));
        request.Approve(first);
        Assert.True(request.HasUserActioned(first));
        request.Approve(second);
        Assert.True(request.IsApproved);
    }
}
