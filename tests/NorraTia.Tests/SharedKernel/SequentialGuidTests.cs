/*
 * Checks that two SequentialGuid values made a few milliseconds apart sort in creation order under
 * SQL Server's comparison.
 */
using System.Data.SqlTypes;
using NorraTia.SharedKernel;

namespace NorraTia.Tests.SharedKernel;

public class SequentialGuidTests
{
    [Fact]
    public void NewGuid_ascends_in_SQL_Server_order_with_creation_time()
    {
        var earlier = SequentialGuid.NewGuid();
        Thread.Sleep(5);
        var later = SequentialGuid.NewGuid();

        // SqlGuid compares bytes in SQL Server's order, which differs from Guid.CompareTo.
        Assert.True(new SqlGuid(earlier).CompareTo(new SqlGuid(later)) < 0);
    }
}
