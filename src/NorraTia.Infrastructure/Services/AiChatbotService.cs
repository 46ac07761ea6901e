/*
 * Answers a user's chat message by loading or creating that user's conversation, storing the
 * message, gathering knowledge-base chunks and a summary of the organization's collection, then
 * asking an Azure OpenAI chat deployment for a reply. The reply comes from a bounded loop in which
 * the model may request tools; the tool service runs them and their results are sent back before
 * the next round. Attachments become image parts or extracted document text in the current user
 * message. The reply, token total, elapsed time and an estimated cost are saved on the
 * conversation, and the other public methods list, read and soft-delete conversations.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Azure.AI.OpenAI;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OpenAI.Chat;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.AiChat;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using Syncfusion.Pdf.Parsing;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// AI Chatbot service using Azure OpenAI Service.
/// </summary>
public class AiChatbotService : IAiChatbotService
{
    private readonly TenantDbContext _context;
    private readonly AzureOpenAIClient _openAIClient;
    private readonly IKnowledgeBaseService _knowledgeBaseService;
    private readonly IVisionPromptService _promptService;
    private readonly ICaseyToolService _caseyToolService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<AiChatbotService> _logger;

    // Pricing per 1K tokens
    private static readonly decimal InputTokenCostPer1K = 0.00025m;
    /// <summary>
    /// Output tokens are priced at four times the input rate; CalculateCost is the only reader of
    /// these two values.
    /// </summary>
    private static readonly decimal OutputTokenCostPer1K = 0.001m;

    // Conversation history limit — keep recent context without exploding token count
    private const int MaxConversationHistoryMessages = 10;

    // Tool calling loop limit
    private const int MaxToolCallRounds = 3;

    public AiChatbotService(
        TenantDbContext context,
        AzureOpenAIClient openAIClient,
        IKnowledgeBaseService knowledgeBaseService,
        IVisionPromptService promptService,
        ICaseyToolService caseyToolService,
        IConfiguration configuration,
        ILogger<AiChatbotService> logger)
    {
        _context = context;
        _openAIClient = openAIClient;
        _knowledgeBaseService = knowledgeBaseService;
        _promptService = promptService;
        _caseyToolService = caseyToolService;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// The user message is added to the context here but saved only by the final SaveChangesAsync,
    /// together with the assistant reply, so a throw before that point (for example from the
    /// knowledge search) leaves the user message unsaved.
    /// </summary>
    public async Task<AiChatResponseDto> SendMessageAsync(
        Guid organizationId,
        Guid userId,
        Guid? conversationId,
        string message,
        List<ChatAttachmentDto>? attachments = null,
        CancellationToken cancellationToken = default)
    {
        // The stopwatch spans the database lookups, the knowledge search, the context query and
        // every model round, not just the model call.
        var sw = Stopwatch.StartNew();

        // 1. Get or create conversation
        AiChatConversation? conversation = null;
        if (conversationId.HasValue)
        {
            // The lookup also matches on userId, so an id that belongs to another user yields null
            // and falls through to creating a fresh conversation instead of failing.
            conversation = await _context.Set<AiChatConversation>()
                .Include(c => c.Messages)
                .FirstOrDefaultAsync(c => c.Id == conversationId.Value && c.UserId == userId, cancellationToken);
        }

        if (conversation == null)
        {
            conversation = AiChatConversation.Create(organizationId, userId);
            _context.Set<AiChatConversation>().Add(conversation);
            // Saving here persists a new conversation at once, even if a later step throws before
            // the final save.
            await _context.SaveChangesAsync(cancellationToken);
        }

        // 2. Build user message content (include attachment info if present)
        var attachmentInfo = attachments?.Any() == true
            ? $" [Attached: {string.Join(", ", attachments.Select(a => a.FileName))}]"
            : string.Empty;

        // The stored content carries the file-name suffix, for example "hello [Attached: a.pdf,
        // b.png]", while the knowledge search, the title and the model's current turn use the bare
        // message; the suffix reaches the model only as history on later turns.
        var userChatMessage = AiChatMessage.CreateUser(conversation.Id, message + attachmentInfo);
        // Step 5 reads history from conversation.Messages, and GenerateResponseAsync drops the
        // last history entry as the current turn, so this message must be the newest one there.
        conversation.AddMessage(userChatMessage);
        _context.Set<AiChatMessage>().Add(userChatMessage);

        // 3. Search knowledge base for relevant context
        var ragChunks = await _knowledgeBaseService.SearchAsync(message, 5, cancellationToken);

        // 4. Build user context (collection data)
        var userContext = await BuildUserContextAsync(organizationId, userId, cancellationToken);

        // 5. Build conversation history for the current session
        var recentMessages = conversation.Messages
            .Where(m => m.Role != "system")
            .OrderBy(m => m.CreatedAt)
            .TakeLast(MaxConversationHistoryMessages)
            .ToList();

        // 6. Generate response via Azure OpenAI
        var (responseText, tokensUsed) = await GenerateResponseAsync(
            message, ragChunks, userContext, recentMessages,
            organizationId, userId, attachments, cancellationToken);

        // Stopped before the save below, so ProcessingTimeMs leaves out the final database write.
        sw.Stop();

        // 7. Record assistant message
        var sourceIds = ragChunks.Any() ? JsonSerializer.Serialize(ragChunks.Select(c => c.ChunkId)) : null;
        // tokensUsed is the sum over all tool rounds, or an estimate when the model call failed,
        // so the cost is an estimate in both cases.
        var estimatedCost = CalculateCost(tokensUsed);

        // sourceIds is a JSON array of the retrieved chunk ids, or null when the search returned
        // nothing.
        var aiMessage = AiChatMessage.CreateAssistant(
            conversation.Id, responseText, tokensUsed, (int)sw.ElapsedMilliseconds, sourceIds);
        conversation.AddMessage(aiMessage);
        conversation.AddCost(estimatedCost);

        _context.Set<AiChatMessage>().Add(aiMessage);

        // 8. Auto-title the conversation from the first message
        if (string.IsNullOrEmpty(conversation.Title) && conversation.MessageCount <= 2)
        {
            // The title comes from the bare message, without the attachment suffix.
            var title = GenerateTitle(message);
            conversation.SetTitle(title);
        }

        // A single save writes both messages, the added cost and any new title together.
        await _context.SaveChangesAsync(cancellationToken);

        // Distinct is needed because several chunks can come from the same document and would
        // otherwise list its title more than once.
        return new AiChatResponseDto
        {
            ConversationId = conversation.Id,
            Response = responseText,
            TokensUsed = tokensUsed,
            ProcessingTimeMs = (int)sw.ElapsedMilliseconds,
            EstimatedCostUsd = estimatedCost,
            RetrievedSources = ragChunks.Select(c => c.DocumentTitle).Distinct().ToList()
        };
    }

    /// <summary>
    /// Soft-deleted conversations are excluded. Ordering falls back to CreatedAt when UpdatedAt is
    /// null, so a conversation that was never updated sorts by its creation time. The projection to
    /// the DTO runs inside the query.
    /// </summary>
    public async Task<List<AiChatConversationDto>> GetConversationsAsync(
        Guid organizationId, Guid userId, int take = 20, CancellationToken cancellationToken = default)
    {
        return await _context.Set<AiChatConversation>()
            .Where(c => c.OrganizationId == organizationId && c.UserId == userId && c.DeletedAt == null)
            .OrderByDescending(c => c.UpdatedAt ?? c.CreatedAt)
            .Take(take)
            .Select(c => new AiChatConversationDto
            {
                Id = c.Id,
                Title = c.Title,
                Status = c.Status,
                MessageCount = c.MessageCount,
                CreatedAt = c.CreatedAt,
                UpdatedAt = c.UpdatedAt
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Messages are returned oldest first, with every stored role included.
    /// </summary>
    public async Task<List<AiChatMessageDto>> GetConversationMessagesAsync(
        Guid conversationId, CancellationToken cancellationToken = default)
    {
        return await _context.Set<AiChatMessage>()
            .Where(m => m.ConversationId == conversationId)
            .OrderBy(m => m.CreatedAt)
            .Select(m => new AiChatMessageDto
            {
                Id = m.Id,
                Role = m.Role,
                Content = m.Content,
                TokensUsed = m.TokensUsed,
                ProcessingTimeMs = m.ProcessingTimeMs,
                CreatedAt = m.CreatedAt
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// The delete is soft: DeletedAt is stamped, which hides the conversation from
    /// GetConversationsAsync. An unknown id is ignored without error.
    /// </summary>
    public async Task DeleteConversationAsync(Guid conversationId, CancellationToken cancellationToken = default)
    {
        var conversation = await _context.Set<AiChatConversation>()
            .FirstOrDefaultAsync(c => c.Id == conversationId, cancellationToken);

        if (conversation != null)
        {
            conversation.DeletedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Returns the reply text and the total tokens. Any exception, cancellation included, is caught
    /// and turned into a canned reply with estimated tokens, so callers always receive a result
    /// from this method.
    /// </summary>
    private async Task<(string Response, int TokensUsed)> GenerateResponseAsync(
        string userMessage,
        List<KnowledgeChunkResult> ragChunks,
        string userContext,
        List<AiChatMessage> conversationHistory,
        Guid organizationId,
        Guid userId,
        List<ChatAttachmentDto>? attachments,
        CancellationToken cancellationToken)
    {
        // The deployment comes from the Casey-specific key first, then the general key, and
        // finally the literal default.
        var deploymentName = _configuration["AzureOpenAI:CaseyDeploymentName"]
            ?? _configuration["AzureOpenAI:DeploymentName"]
            ?? "gpt-5.2";

        try
        {
            var chatClient = _openAIClient.GetChatClient(deploymentName);

            // Build system prompt with RAG context
            var messages = new List<OpenAI.Chat.ChatMessage>
            {
                new SystemChatMessage(await BuildSystemPromptAsync(ragChunks, userContext))
            };

            // Add conversation history (without the current user message — we'll add it with attachments)
            foreach (var msg in conversationHistory.SkipLast(1))
            {
                // Roles other than user and assistant are dropped, so only plain
                // question-and-answer turns reach the model as history.
                if (msg.Role == "user")
                    messages.Add(new OpenAI.Chat.UserChatMessage(msg.Content));
                else if (msg.Role == "assistant")
                    messages.Add(new AssistantChatMessage(msg.Content));
            }

            // Add current user message with attachment context if present
            messages.Add(BuildUserMessageWithAttachments(userMessage, attachments));

            // Build chat options with tools
            var chatOptions = AzureOpenAIHelper.CreateChatOptions(deploymentName, 0.7f, 1500);
            // The same tools are offered in every round, so the model can chain requests across
            // rounds.
            foreach (var tool in BuildChatTools())
                chatOptions.Tools.Add(tool);

            // Tool calling loop: keep calling until the model gives a text response
            var totalTokens = 0;
            var toolCallSummaries = new List<string>();

            // Each round resends the whole growing message list. With three rounds, the model can
            // request tools in rounds one and two and answer in round three. If the third response
            // still asks for tools, those tools are executed but the loop ends and the canned
            // message below is returned.
            for (var round = 0; round < MaxToolCallRounds; round++)
            {
                var response = (await chatClient.CompleteChatAsync(messages, chatOptions, cancellationToken)).Value;

                // Input tokens are counted again each round because the full history is resent, so
                // a reply that uses tools costs more than the same reply given directly.
                totalTokens += response.Usage.InputTokenCount + response.Usage.OutputTokenCount;

                // If no tool calls, we have a text response — return it
                if (response.FinishReason != ChatFinishReason.ToolCalls)
                {
                    // Only the first content part is used; a reply with no parts or with null text
                    // yields the apology string.
                    var responseText = response.Content.Count > 0
                        ? response.Content[0].Text ?? "I'm sorry, I couldn't generate a response."
                        : "I'm sorry, I couldn't generate a response.";

                    if (toolCallSummaries.Count > 0)
                    {
                        // Summaries go into an HTML comment inside the reply text, entries
                        // separated by "|", for example "name({args})=result". They are therefore
                        // stored with the assistant message and sent back as history on later
                        // turns.
                        responseText += $"\n<!--tool_context:{string.Join("|", toolCallSummaries)}-->";
                    }

                    return (responseText, totalTokens);
                }

                // Process tool calls
                var toolCalls = response.ToolCalls;

                // Before the tools run, the assistant message with its tool calls is appended to
                // the list, so each tool result that follows has a request to answer.
                _logger.LogInformation("Casey tool calls requested: {ToolCount} tools in round {Round}",
                    toolCalls.Count, round + 1);

                // Add the assistant message (with tool calls) to conversation
                messages.Add(new AssistantChatMessage(response));

                // Execute each tool call and add results
                foreach (var toolCall in toolCalls)
                {
                    // The tool service receives the raw JSON argument text together with the
                    // organization, the user and the attachments, so tools can act on the same
                    // files the user sent.
                    var toolResult = await _caseyToolService.ExecuteToolAsync(
                        toolCall.FunctionName,
                        toolCall.FunctionArguments.ToString(),
                        organizationId,
                        userId,
                        attachments,
                        cancellationToken);

                    _logger.LogInformation("Casey tool {ToolName} completed, result length: {Length}",
                        toolCall.FunctionName, toolResult.Length);

                    // The result is keyed by toolCall.Id, which lets the model match it to its
                    // request; every requested call gets a result before the next round.
                    messages.Add(new ToolChatMessage(toolCall.Id, toolResult));
                    // Each summary keeps at most 500 characters of the result, which limits how
                    // much tool output is stored in the reply.
                    toolCallSummaries.Add($"{toolCall.FunctionName}({toolCall.FunctionArguments})={TruncateToolResult(toolResult)}");
                }
            }

            // If we exhausted tool call rounds, return what we have
            _logger.LogWarning("Casey reached max tool call rounds ({Max})", MaxToolCallRounds);

            // Reached only when every round ended with tool calls.
            return ("I gathered some information but ran into complexity. Could you try rephrasing your question?", totalTokens);
        }
        catch (Exception ex)
        {
            // The fallback token count is twice the message estimate; a 100-character message
            // gives 25, so 50 tokens are recorded and then costed.
            _logger.LogError(ex, "Error generating AI response via Azure OpenAI");

            // Ultimate fallback
            return (GenerateFallbackResponse(userMessage), EstimateTokens(userMessage) * 2);
        }
    }

    /// <summary>
    /// Builds the Casey tool definitions from the ICaseyToolService.
    /// </summary>
    private List<OpenAI.Chat.ChatTool> BuildChatTools()
    {
        // The definitions are rebuilt from the tool service on every request, and each
        // ParametersJson is passed to the SDK unchanged as the function's parameter schema.
        var chatTools = new List<OpenAI.Chat.ChatTool>();

        foreach (var toolDef in _caseyToolService.GetToolDefinitions())
        {
            chatTools.Add(OpenAI.Chat.ChatTool.CreateFunctionTool(
                toolDef.Name,
                toolDef.Description,
                BinaryData.FromString(toolDef.ParametersJson)));
        }

        return chatTools;
    }

    /// <summary>
    /// Builds a user message that includes text and any image/document attachments.
    /// Uses the OpenAI SDK's multimodal content support for vision models.
    /// </summary>
    private OpenAI.Chat.ChatMessage BuildUserMessageWithAttachments(string userMessage, List<ChatAttachmentDto>? attachments)
    {
        // If no attachments, return a simple text message
        if (attachments == null || attachments.Count == 0)
            return new UserChatMessage(userMessage);

        // Build multimodal content array
        var contentParts = new List<OpenAI.Chat.ChatMessageContentPart>();

        // Build document context that we'll append to the text
        var documentTexts = new StringBuilder();

        // Images become image parts in attachment order and documents become text. Attachments
        // that are neither are skipped without any trace in the message.
        foreach (var attachment in attachments)
        {
            if (attachment.IsImage)
            {
                // Add image as a content part for vision models
                var imageData = BinaryData.FromBytes(attachment.Data);
                _logger.LogInformation("Adding image attachment to Casey message: {FileName} ({ContentType}, {Size} bytes)",
                    attachment.FileName, attachment.ContentType, attachment.Data.Length);
                contentParts.Add(OpenAI.Chat.ChatMessageContentPart.CreateImagePart(imageData, attachment.ContentType));
            }
            else if (attachment.IsDocument)
            {
                // Extract text from documents and append to the message
                var docText = ExtractDocumentText(attachment);
                // Whitespace-only extractions are dropped. Placeholder strings such as the
                // unsupported-type notice are not blank, so they still reach the model.
                if (!string.IsNullOrWhiteSpace(docText))
                {
                    _logger.LogInformation("Extracted {Length} chars from document: {FileName}",
                        docText.Length, attachment.FileName);
                    documentTexts.AppendLine($"--- Content from {attachment.FileName} ---");
                    documentTexts.AppendLine(docText);
                    documentTexts.AppendLine();
                }
            }
        }

        // Build the full text message with document content
        var fullText = new StringBuilder(userMessage);
        // The document header is added only when at least one document produced text.
        if (documentTexts.Length > 0)
        {
            fullText.AppendLine();
            fullText.AppendLine();
            fullText.AppendLine("## Attached Document Content");
            fullText.Append(documentTexts);
        }

        // Add text part first (most models expect text before images)
        contentParts.Insert(0, OpenAI.Chat.ChatMessageContentPart.CreateTextPart(fullText.ToString()));

        // The text part is inserted at index 0, so it comes before the images. A message whose
        // attachments yield no images and no text still holds exactly one text part.
        return new UserChatMessage(contentParts);
    }

    /// <summary>
    /// Extracts readable text from a document attachment (PDF, Excel, text, etc.)
    /// </summary>
    private string ExtractDocumentText(ChatAttachmentDto attachment)
    {
        try
        {
            // Matching uses the declared content type exactly, so a value with parameters such as
            // a charset suffix falls to the default branch.
            switch (attachment.ContentType)
            {
                case "text/plain":
                case "text/csv":
                case "text/tab-separated-values":
                    // Plain text files - just decode as UTF-8
                    return Encoding.UTF8.GetString(attachment.Data);

                case "application/pdf":
                    // PDF - extract text using Syncfusion PDF library
                    return ExtractPdfText(attachment.Data);

                // The spreadsheet is not read; only its name and size are reported, with the size
                // formatted by N0, so 12345 bytes shows as "12,345".
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                    // Excel files - give Casey a message about the file
                    return $"[Excel file: {attachment.FileName} - {attachment.Data.Length:N0} bytes. Please describe what you'd like me to help with regarding this spreadsheet.]";

                default:
                    return $"[Unsupported file type: {attachment.ContentType}]";
            }
        }
        catch (Exception ex)
        {
            // A failure becomes placeholder text, so one unreadable file does not stop the message
            // or the other attachments.
            _logger.LogWarning(ex, "Failed to extract text from {FileName}", attachment.FileName);
            return $"[Could not extract text from {attachment.FileName}]";
        }
    }

    /// <summary>
    /// Extracts text from PDF bytes using Syncfusion PDF library.
    /// </summary>
    private static string ExtractPdfText(byte[] pdfBytes)
    {
        var result = new StringBuilder();

        using var stream = new MemoryStream(pdfBytes);
        using var document = new PdfLoadedDocument(stream);

        var pageCount = document.Pages.Count;
        // For an 80-page PDF, pages 0 to 49 are read and the note reads "showing first 50 of 80
        // pages".
        var maxPages = Math.Min(pageCount, 50); // Limit to 50 pages for performance

        for (var i = 0; i < maxPages; i++)
        {
            var page = document.Pages[i];
            var pageText = page.ExtractText();

            // Pages without text, such as scanned images, add nothing.
            if (!string.IsNullOrWhiteSpace(pageText))
            {
                result.AppendLine(pageText);
            }
        }

        if (pageCount > maxPages)
        {
            result.AppendLine($"[... truncated, showing first {maxPages} of {pageCount} pages]");
        }

        // Limit total extracted text to 50KB to avoid token limits
        var text = result.ToString();
        // The limit counts characters, not bytes, and it is applied after the page note, which can
        // therefore be cut off. A 60,000-character text keeps its first 50,000 characters plus the
        // truncation line, so the result runs slightly over 50,000.
        if (text.Length > 50000)
        {
            text = text.Substring(0, 50000) + "\n[... truncated at 50,000 characters]";
        }

        return text;
    }

    /// <summary>
    /// The prompt is built from the stored prompt, then the collection summary, then the
    /// documentation chunks. Each of the last two sections is left out when it is empty.
    /// </summary>
    private async Task<string> BuildSystemPromptAsync(
        List<KnowledgeChunkResult> ragChunks,
        string userContext)
    {
        var sb = new StringBuilder();

        // Load the system prompt from database (falls back to default if not seeded)
        var systemPrompt = await _promptService.GetPromptAsync("AiChat", "system_prompt");
        // The stored prompt is fetched on every request, so changes to it apply to the next
        // message.
        sb.AppendLine(systemPrompt);

        // Add user context
        if (!string.IsNullOrWhiteSpace(userContext))
        {
            sb.AppendLine();
            sb.AppendLine("## User's Collection Context");
            sb.AppendLine(userContext);
        }

        // Add RAG context
        if (ragChunks.Any())
        {
            sb.AppendLine();
            sb.AppendLine("## Relevant Documentation");
            foreach (var chunk in ragChunks)
            {
                sb.AppendLine($"### Source: {chunk.DocumentTitle}");
                sb.AppendLine(chunk.Content);
                sb.AppendLine();
            }
        }

        return sb.ToString();
    }

    private async Task<string> BuildUserContextAsync(
        Guid organizationId, Guid userId, CancellationToken cancellationToken)
    {
        try
        {
            // A failure anywhere below returns an empty string, so the chat still proceeds and
            // BuildSystemPromptAsync leaves out the collection section.
            var sb = new StringBuilder();

            // Query collection counts using EF Core
            var items = _context.Set<RollingStock>();

            // Get item counts grouped by scale
            var itemStats = await items
                .Where(r => r.OrganizationId == organizationId && r.DeletedAt == null)
                .GroupBy(r => 1)
                .Select(g => new
                {
                    TotalItems = g.Count(),
                    Scales = g.Select(r => r.Scale).Distinct().ToList(),
                    TopManufacturers = g.GroupBy(r => r.Manufacturer)
                        .Select(mg => new { Name = mg.Key, Count = mg.Count() })
                        .OrderByDescending(m => m.Count)
                        .Take(5)
                        .ToList(),
                    TopRoadNames = g.GroupBy(r => r.RoadName)
                        .Select(rg => new { Name = rg.Key, Count = rg.Count() })
                        .OrderByDescending(r => r.Count)
                        .Take(5)
                        .ToList()
                })
                .FirstOrDefaultAsync(cancellationToken);

            // The constant-key GroupBy places all matching rows in one group, so one query returns
            // the count, the scales and both top-five lists. When the organization has no
            // undeleted items there is no group, and itemStats is null.
            if (itemStats != null && itemStats.TotalItems > 0)
            {
                sb.AppendLine($"- Collection size: {itemStats.TotalItems} items");
                if (itemStats.Scales.Any())
                    sb.AppendLine($"- Scales: {string.Join(", ", itemStats.Scales.Where(s => !string.IsNullOrEmpty(s)))}");
                if (itemStats.TopManufacturers.Any())
                    sb.AppendLine($"- Top manufacturers: {string.Join(", ", itemStats.TopManufacturers.Where(m => !string.IsNullOrEmpty(m.Name)).Select(m => $"{m.Name} ({m.Count})"))}");
                if (itemStats.TopRoadNames.Any())
                    sb.AppendLine($"- Top road names: {string.Join(", ", itemStats.TopRoadNames.Where(r => !string.IsNullOrEmpty(r.Name)).Select(r => $"{r.Name} ({r.Count})"))}");
            }

            // Layout count using EF Core
            var layoutsQuery = _context.Set<Layout>();

            // Layouts are counted in a separate query, which runs even when the organization has
            // no items.
            var layoutCount = await layoutsQuery
                .Where(l => l.OrganizationId == organizationId && l.DeletedAt == null)
                .CountAsync(cancellationToken);

            if (layoutCount > 0)
            {
                sb.AppendLine($"- Layouts: {layoutCount}");
            }

            return sb.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to build user context for AI chatbot");
            return string.Empty;
        }
    }

    private static string GenerateTitle(string firstMessage)
    {
        // An 80-character message becomes its first 57 characters plus "...", 60 in all. Line
        // breaks are replaced after truncation and the result is trimmed, so a title can end up
        // shorter than 60.
        var title = firstMessage.Length > 60 ? firstMessage[..57] + "..." : firstMessage;
        return title.Replace('\n', ' ').Replace('\r', ' ').Trim();
    }

    private static decimal CalculateCost(int totalTokens)
    {
        // Rough estimate: assume 70% input, 30% output
        var inputTokens = (int)(totalTokens * 0.7);
        // For 1000 tokens: 700 input cost 0.000175 and 300 output cost 0.0003, 0.000475 in total.
        // The cast truncates, so 15 tokens split into 10 input and 5 output.
        var outputTokens = totalTokens - inputTokens;
        return (inputTokens / 1000m * InputTokenCostPer1K) + (outputTokens / 1000m * OutputTokenCostPer1K);
    }

    private static string GenerateFallbackResponse(string message)
    {
        // Keywords are checked in order and the first match wins, so "layout price" gets the
        // pricing reply. Matching is on substrings, so "escalate" contains "scale" and gets the
        // scale reply.
        var lowerMessage = message.ToLowerInvariant();

        if (lowerMessage.Contains("price") || lowerMessage.Contains("cost") || lowerMessage.Contains("subscription"))
        {
            return "NorraTia offers several subscription tiers starting with a **Free** plan (100 items, 1 user). Paid plans include **Hobbyist** ($19/mo), **Family** ($29/mo), and **Pro** ($49/mo). Visit the Pricing page for full details!";
        }

        if (lowerMessage.Contains("scale") || lowerMessage.Contains("gauge"))
        {
            return "NorraTia supports all model railroad scales including HO (1:87), N (1:160), O (1:48), G (1:22.5), Z (1:220), S (1:64), and more. Your collection can include items from any scale!";
        }

        if (lowerMessage.Contains("layout"))
        {
            return "NorraTia's Layout Management feature lets you track your layouts, including track plans, dimensions, and assigned rolling stock. You can manage multiple layouts and assign equipment to specific locations.";
        }

        return "I'm having trouble connecting to my AI backend right now. Please try again in a moment. In the meantime, feel free to explore NorraTia's features through the sidebar navigation!";
    }

    /// <summary>
    /// Results of up to 500 characters are kept whole; longer ones become 500 characters plus
    /// "...", 503 in all.
    /// </summary>
    private static string TruncateToolResult(string result)
    {
        // Keep tool context concise for embedding in message metadata
        return result.Length <= 500 ? result : result[..500] + "...";
    }

    /// <summary>
    /// The estimate rounds up, so a 10-character text counts as 3 tokens and an empty text as 0.
    /// </summary>
    private static int EstimateTokens(string text)
    {
        // Rough estimate: ~4 characters per token for English text
        return (int)Math.Ceiling(text.Length / 4.0);
    }
}
