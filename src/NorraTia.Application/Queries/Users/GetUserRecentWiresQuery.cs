/*
 * Declares the query for a user's recent wires, whose Take defaults to 5. It also declares the
 * result shape: a success flag that starts true and a list of wire DTOs carrying signal and
 * comment counts.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Users;

public class GetUserRecentWiresQuery : IQuery<GetUserRecentWiresResult>
{
    public Guid UserId { get; set; }
    public int Take { get; set; } = 5;
}

public class GetUserRecentWiresResult
{
    public bool IsSuccess { get; set; } = true;
    public List<UserWireDto> Wires { get; set; } = new();
}

public class UserWireDto
{
    public Guid Id { get; set; }
    public string Content { get; set; }
    public DateTime CreatedAt { get; set; }
    public int SignalCount { get; set; }
    public int CommentCount { get; set; }
}
