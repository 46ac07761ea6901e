/*
 * Request and result shape for a page of an organization's chat history: which organization, how
 * many messages (50 unless set), and an optional message id to page before.
 */
using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using System;
using System.Collections.Generic;

namespace NorraTia.Application.Queries.Chat;

public class GetChatHistoryQuery : IQuery<List<ChatMessageDto>>
{
    public Guid OrganizationId { get; set; }
    public int PageSize { get; set; } = 50;
    public Guid? BeforeMessageId { get; set; }
}

public class ChatMessageDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public bool IsEdited { get; set; }
    public DateTime? EditedAt { get; set; }
    public Guid? ReplyToMessageId { get; set; }
}
